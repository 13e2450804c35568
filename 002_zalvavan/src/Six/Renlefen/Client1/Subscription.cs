using System;
using System.Collections.Generic;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// A request or subscription of a client, found by its id in the replies.
	/// </summary>
	public class Subscription
	{
		internal Subscription(RenlefenStreamingClient client, int id, string prl, FieldInfo[] fieldSet, AcceptFormat format, int minTimeBetweenUpdates)
		{
			Client = client;
			Id = id;
			Prl = prl;
			FieldSet = fieldSet;
			Format = format;
			MinTimeBetweenUpdates = minTimeBetweenUpdates;
		}

		public RenlefenStreamingClient Client { get; private set; }
		public int Id { get; private set; }
		public string Prl { get; private set; }
		public FieldInfo[] FieldSet { get; internal set; }
		public AcceptFormat Format { get; private set; }
		public int MinTimeBetweenUpdates { get; private set; }

		/// <summary>
		/// Set when the server answered the subscription with an error.
		/// </summary>
		public bool Error { get; internal set; }

		/// <summary>
		/// Key of each record, by record id, from the initial table.
		/// </summary>
		internal readonly Dictionary<ulong, string> Keys = new Dictionary<ulong, string>();
		internal ulong LastRecordId;
		internal readonly EncodingDictionary Dictionary = new EncodingDictionary();
		internal DateTime LastDelivery;
	}
}
