using System.Runtime.InteropServices;

namespace Galrenor.ClientAPI
{
	#region Delegates

	/// <summary>
	/// The connection problem event handler is invoked when the API detects a connection error.
	/// </summary>
	public delegate void ConnectionProblemEventHandler( int ProblemType, int ProblemId, int Time, string errorMessage );

	/// <summary>
	/// The open result event handler is invoked after calling the Open method when the connection to the server completes.
	/// </summary>
	public delegate void OpenResultEventHandler( int result, string errorMessage );

	/// <summary>
	/// The RequestReplyEventHandler delegate is for events with result data addressed to a specific request.
	/// </summary>
	public delegate void RequestReplyEventHandler( string name, short messageType, MessageData messageData );

	/// <summary>
	/// The ServiceStatusChangedEventHandler delegate is for events about a change in the status of a service.
	/// </summary>
	public delegate void ServiceStatusChangedEventHandler( string service, [MarshalAs( UnmanagedType.U1 )] bool up );

	#endregion

	#region Enumerations

	/// <summary>
	/// Values 0 to 8 match tinType one for one, so a cast between the two keeps its meaning in that
	/// range; tinType also has -1 for invalid.
	/// </summary>
	public enum DATA_TYPES : int
	{
		DT_NULL = 0,
		DT_SCALAR = 1,
		DT_FLOAT = 2,
		DT_TEXT = 3,
		DT_RECURSIVE = 4,
		DT_BLOB = 5,
		DT_ARRAY = 6,
		DT_MAP = 7,
		DT_RINGARRAY = 8,
	}

	/// <summary>
	/// RequestReplyEventHandler passes the message type as a short, so it must be cast to compare
	/// against these int values. No member uses 5.
	/// </summary>
	public enum MESSAGE_TYPES : int
	{
		MT_START_DATA = 1,
		MT_DATA_RECORD = 2,
		MT_END_DATA = 3,
		MT_UPDATE_DATA_RECORD = 4,
		MT_REQUEST_RESTARTED = 6,
		MT_REQUEST_ERROR = -1,
	}

	/// <summary>
	/// These are the codes for the result argument of OpenResultEventHandler. They share the OR_
	/// prefix and overlapping numbers with OPEN_RETURNS, so check which enum applies before
	/// comparing.
	/// </summary>
	public enum OPEN_RESULTS : int
	{
		OR_SUCCESS = 1,
		OR_LOGIN_FAILED = -1,
		OR_TIMEOUT = -2,
		OR_INTERNAL_ERROR = -3,
		OR_SERVER_CONFIG_ERROR = -4,
	}

	public enum OPEN_RETURNS : int
	{
		OR_STARTED = 0,
		OR_BUSY = -1,
		OR_ALREADY_OPEN = -2,
		OR_TECH_ERROR = -3,
		OR_SYNC_ERROR = -4,
	}

	public enum PROBLEM_TYPES : int
	{
		PT_TCP_CONNECTION_PROBLEM = 1,
		PT_RELOGIN_PROBLEM = 2,
		PT_ADMINISTRATOR_LOGOFF = 3,
		PT_QUEUE_SIZE_WARNING = 4,
		PT_QUEUE_SIZE_ERROR = 5,
	}

	/// <summary>
	/// Each value is a distinct power of two, so flags can be combined bitwise.
	/// </summary>
	public enum QOS_FLAGS : int
	{
		QOS_UPDATE_HIT = 2,
		QOS_SNAPSHOT_FAST = 256,
		QOS_SNAPSHOT_COMPLETE = 1024,
	}

	public enum REQUEST_STATUS : int
	{
		RS_UNKNOWN = -1,
		RS_STARTING = 0,
		RS_INTERUPTED = 1,
		RS_PENDING = 2,
		RS_RESTARTED = 3,
		RS_INITIALIZED1 = 4,
		RS_INITIALIZED = 5,
	}

	/// <summary>
	/// Only the two OK codes are non-negative; every other value is negative.
	/// </summary>
	public enum SR_RETURNS : int
	{
		SR_OK = 0,
		SR_OK_INTR = 1,
		SR_DUPL_NAME = -1,
		SR_ILLEGAL_NAME = -2,
		SR_ILLEGAL_SQL = -3,
		SR_NOT_OPEN = -4,
		SR_ILLEGAL_REQUEST_OBJECT = -5,
		SR_NOT_A_TRIGGER = -6,
		SR_REQUEST_USED_FOR_MULTIPLE_SESSIONS = -7,
		SR_QUIT_APPLICATION = -8,
		SR_OK_LIMIT_ORPC_REACHED = -9,
		SR_LIMIT_RPCS_REACHED = -10,
	}

	public enum tinType : int
	{
		TIN_INVALID = -1,
		TIN_NULL = 0,
		TIN_SCALAR = 1,
		TIN_FLOAT = 2,
		TIN_TEXT = 3,
		TIN_RECURSIVE = 4,
		TIN_BLOB = 5,
		TIN_ARRAY = 6,
		TIN_MAP = 7,
		TIN_RINGARRAY = 8,
	}

	/// <summary>
	/// The message types by the names the MDF grid uses; the values are those of MESSAGE_TYPES.
	/// </summary>
	public enum EMessageType : short
	{
		StartOfFile = (short)MESSAGE_TYPES.MT_START_DATA,
		RecordUpdate = (short)MESSAGE_TYPES.MT_DATA_RECORD,
		EndOfFile = (short)MESSAGE_TYPES.MT_END_DATA,
		TupleUpdate = (short)MESSAGE_TYPES.MT_UPDATE_DATA_RECORD,
		FimsReturn = (short)MESSAGE_TYPES.MT_REQUEST_ERROR,
	}

	/// <summary>
	/// Field data types by the names the MDF grid uses; the values are those of DATA_TYPES.
	/// </summary>
	public enum EMessageFieldType : short
	{
		Null = (short)DATA_TYPES.DT_NULL,
		INT64 = (short)DATA_TYPES.DT_SCALAR,
		Double = (short)DATA_TYPES.DT_FLOAT,
		String = (short)DATA_TYPES.DT_TEXT,
		Record = (short)DATA_TYPES.DT_RECURSIVE,
	}

	/// <summary>
	/// OpenResult codes by the names the MDF grid uses; the values are those of OPEN_RESULTS.
	/// </summary>
	public enum ESessionStatus : int
	{
		Ok = (int)OPEN_RESULTS.OR_SUCCESS,
	}

	#endregion
}
