namespace BelneDor
{
    /// <summary>
    /// Status of a device library call or reply, as the library reports it.
    /// </summary>
    public enum StatusCode
    {
        STATUS_SUCCESS = 0,
        STATUS_FAIL = 1,
        STATUS_CANCEL = 2,
        STATUS_TIMEOUT = 3,
        STATUS_UNKNOWN = 4,
    }
}
