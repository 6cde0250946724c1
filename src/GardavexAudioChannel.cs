namespace BelneDor
{
    /// <summary>
    /// The agent's channel as the AGENT_CHANNEL reply reports it.
    /// </summary>
    public enum GardavexAudioChannel
    {
        LEFT = 0,
        RIGHT = 1,
    }
}
