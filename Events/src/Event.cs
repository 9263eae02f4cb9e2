namespace Events
{
    /// <summary>
    /// Base of every message the service and its clients exchange.
    /// </summary>
    [System.Serializable]
    public abstract class Event
    {
    }
}
