namespace Six.Renlefen.Client1
{
    /// <summary>
    /// Describes a client that retrieves data and subscribes to updates from the streaming server.
    /// </summary>
    public interface IRenlefenStreamingClient
    {
        /// <summary>
        /// The handler types are nested in RenlefenStreamingClient, so this interface cannot be
        /// compiled apart from that class.
        /// </summary>
        event RenlefenStreamingClient.OnInitTableHandler OnInitTable;
        event RenlefenStreamingClient.OnTableFilledHandler OnTableFilled;
        event RenlefenStreamingClient.OnRecordUpdateHandler OnRecordUpdate;
        event RenlefenStreamingClient.OnClearTableHandler OnClearTable;
        event RenlefenStreamingClient.OnErrorHandler OnError;
        event RenlefenStreamingClient.OnConnectingHandler OnConnecting;
        event RenlefenStreamingClient.OnConnectedHandler OnConnected;
        event RenlefenStreamingClient.OnDisconnectedHandler OnDisconnected;
        event RenlefenStreamingClient.OnFieldsetReceivedHandler OnFieldsetReceived;
        event RenlefenStreamingClient.OnTextHandler OnText;
        event RenlefenStreamingClient.OnTimingInfoHandler OnTimingInfo;

        /// <summary>
        /// Requests the data identified by <paramref name="prl"/> in the given format.
        /// </summary>
        void Get(string prl, AcceptFormat format);

        /// <summary>
        /// Subscribes to updates of the data identified by <paramref name="prl"/>.
        /// </summary>
        void Subscribe(string prl, out Subscription subscription);

        /// <summary>
        /// Subscribes to updates of the data identified by <paramref name="prl"/>, with a minimum time between updates.
        /// </summary>
        void Subscribe(string prl, int minTimeBetweenUpdates, out Subscription subscription);

        /// <summary>
        /// Ends the given subscription.
        /// </summary>
        void Unsubscribe(Subscription subscription);
    }
}
