/*
 * Describes the operating system, processor, CPU clock and .NET Framework versions as an event.
 */
namespace Events
{
    public class NetFrameworkInfo
    {
        public string Version { get; set; }
    }

    public class SystemInfoEvent : Event
    {
        public SystemInfoEvent()
        {
            // Starts as an empty array, so readers can iterate without a null check unless a
            // caller later assigns null.
            NetFramework = new NetFrameworkInfo[0];
        }

        public string OsName { get; set; }

        public string OsVersion { get; set; }

        public int OsBits { get; set; }

        public string Processor { get; set; }

        public NetFrameworkInfo[] NetFramework { get; set; }

        public uint CpuMhz { get; set; }

        public int AppRunOnFrameworkVersion { get; set; }

        public string CurrentFramework { get; set; }
    }
}
