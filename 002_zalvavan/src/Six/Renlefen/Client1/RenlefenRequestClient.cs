using System;
using System.Data;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// One-shot requests over a streaming client: a table into a DataSet, or a text.
	/// </summary>
	public class RenlefenRequestClient : IDisposable
	{
		private readonly RenlefenStreamingClient m_client;
		private string m_error;
		private int m_errorCode;

		internal RenlefenRequestClient(RenlefenStreamingClient client)
		{
			m_client = client;
			m_client.OnError += (s, code, text) =>
			{
				m_errorCode = code;
				m_error = string.IsNullOrEmpty(text) ? "Error " + code : text;
			};
		}

		/// <summary>
		/// A client for the address ("v1:host:port,c|u" or "v2:host:port"); it connects and logs in
		/// on its first request, so a failed login is reported by that request.
		/// </summary>
		public static RenlefenRequestClient Create(string address, string user, string password)
		{
			return new RenlefenRequestClient(RenlefenStreamingClient.Create(address, user, password));
		}

		/// <summary>
		/// Connects and logs in; a login the server refused is thrown as a RenlefenClientException.
		/// </summary>
		internal void Connect()
		{
			m_error = null;
			m_client.Connect();
			if (m_error != null)
			{
				m_client.Close();
				throw new RenlefenClientException(m_errorCode, m_error);
			}
		}

		/// <summary>
		/// Connects if needed and runs one Get; an error the server reported during it is thrown
		/// as a RenlefenClientException.
		/// </summary>
		private void get(string prl, AcceptFormat format)
		{
			if (!m_client.IsConnected)
				Connect();
			m_error = null;
			try
			{
				m_client.Get(prl, format);
			}
			catch (Exception)
			{
				if (m_error == null)
					throw;
			}
			if (m_error != null)
				throw new RenlefenClientException(m_errorCode, m_error);
		}

		/// <summary>
		/// Gets the table at prl as a DataSet with one table, a column per field.
		/// </summary>
		public DataSet Query(string prl)
		{
			var table = new DataTable("Table");
			RenlefenStreamingClient.OnFieldsetReceivedHandler onFieldset = (s, fieldSet) =>
			{
				table.Columns.Clear();
				foreach (var f in fieldSet)
					table.Columns.Add(f.Nm, columnType(f.Type));
			};
			RenlefenStreamingClient.OnRecordUpdateHandler onUpdate = (s, updates) =>
			{
				foreach (var u in updates)
				{
					var row = table.NewRow();
					foreach (var f in u.Fields)
					{
						if (f != null && f.Value != null)
							row[f.FieldInfo.Id] = f.Value;
					}
					table.Rows.Add(row);
				}
			};
			m_client.OnFieldsetReceived += onFieldset;
			m_client.OnRecordUpdate += onUpdate;
			try
			{
				get(prl, AcceptFormat.Table);
			}
			finally
			{
				m_client.OnFieldsetReceived -= onFieldset;
				m_client.OnRecordUpdate -= onUpdate;
			}
			var ds = new DataSet();
			ds.Tables.Add(table);
			return ds;
		}

		/// <summary>
		/// Gets the item at prl as text in the given format.
		/// </summary>
		public string QueryText(string prl, AcceptFormat format)
		{
			string result = null;
			RenlefenStreamingClient.OnTextHandler onText = (s, text) => result = text;
			m_client.OnText += onText;
			try
			{
				get(prl, format);
			}
			finally
			{
				m_client.OnText -= onText;
			}
			return result;
		}

		private static Type columnType(FieldType type)
		{
			switch (type)
			{
				case FieldType.Bool: return typeof(bool);
				case FieldType.UInt8: return typeof(byte);
				case FieldType.UInt16: return typeof(ushort);
				case FieldType.UInt32: return typeof(uint);
				case FieldType.Int16: return typeof(short);
				case FieldType.Int32: return typeof(int);
				case FieldType.Timestamp:
				case FieldType.Time:
				case FieldType.Date: return typeof(DateTime);
				case FieldType.Decimal: return typeof(object);
				default: return typeof(string);
			}
		}

		public void Dispose()
		{
			m_client.Dispose();
		}
	}
}
