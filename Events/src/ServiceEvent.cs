/*
 * Service start and stop events share an abstract base that only subclasses can construct.
 */
namespace Events
{
    public abstract class ServiceEvent : Event
    {
        protected ServiceEvent()
        {
        }
    }

    public class ServiceStartedEvent : ServiceEvent
    {
    }

    public class ServiceStoppedEvent : ServiceEvent
    {
    }
}
