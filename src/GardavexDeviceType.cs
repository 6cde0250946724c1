namespace BelneDor
{
    /// <summary>
    /// Device type as the DEVICE_TYPE reply reports it.
    /// </summary>
    public enum GardavexDeviceType
    {
        lEFT_ON_HEAD = 0,
        EARBUDS = 1,
    }
}
