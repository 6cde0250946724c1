namespace BelneDor
{
    /// <summary>
    /// The partner link as the TWS_STATUS reply reports it.
    /// </summary>
    public enum GardavexConnectionStatus
    {
        DISCONNECTED = 0,
        CONNECTED = 1,
    }
}
