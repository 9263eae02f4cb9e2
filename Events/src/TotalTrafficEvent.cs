/*
 * Reports downloaded and uploaded traffic totals as two unsigned 64-bit values.
 */
namespace Events
{
    public class TotalTrafficEvent : Event
    {
        public ulong Downloaded { get; set; }

        public ulong Uploaded { get; set; }
    }
}
