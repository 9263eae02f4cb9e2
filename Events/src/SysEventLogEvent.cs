/*
 * Carries system event log entries, each with a write time, source and message; the array starts
 * null.
 */
namespace Events
{
    using System;

    public class SysEventLogEvent : Event
    {
        public SysEventLogData[] SysEventLog { get; set; }
    }

    public class SysEventLogData
    {
        public DateTime TimeWritten { get; set; }

        public string Source { get; set; }

        public string Message { get; set; }

    }
}
