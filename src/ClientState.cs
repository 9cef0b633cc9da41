namespace Ralvonia.HostComms
{
    /// <summary>
    /// Declaration order runs from Uninitialised to Disconnected, so the underlying int values rise
    /// in that order.
    /// </summary>
    enum ClientState
    {
        /** Not connected, uninitialised timer. */
        Uninitialised,
        /** Connected, but not established. */
        Connected,
        /** Socket link is open. */
        Established,
        /** The client has sent a message and is waiting for a positive ACK. */
        AwaitingAcknowledgement,
        /** The client has received an ACK, but is awaiting a final response. */
        AwaitingResponse,
        /** The Client has sent an ACK, and is awaiting the EOT. */
        AwaitingEOT,
        /** Disconnected. */
        Disconnected
    }
}
