namespace BelneDor
{
    /// <summary>
    /// The kind of device the program talks through, kept in Globals.gDeviceType.
    /// </summary>
    public enum AirohaDeviceType
    {
        DONGLE = 0,
    }
}
