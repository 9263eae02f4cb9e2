namespace Events
{
    /// <summary>
    /// Priority given to a packet; stored and hashed as its int value.
    /// </summary>
    public enum PacketPriorityInfo
    {
        Normal,
    }
}
