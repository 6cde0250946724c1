namespace BelneDor
{
    /// <summary>
    /// Ids of the device library's requests and replies; the library reports them as these numbers.
    /// </summary>
    public enum MessageID
    {
        UNKNOWN = 0,
        DEVICE_TYPE = 1,
        AGENT_CHANNEL = 2,
        TWS_STATUS = 3,
        BATTERY_STATUS = 4,
        SIDETONE_LEVEL = 5,
        DEVICE_INFO = 6,
        ANC_SETTING = 7,
    }
}
