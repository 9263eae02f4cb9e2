/*
 * Carries a snapshot of machine, processor and operating system details as an event payload.
 * Nearly all values are kept as strings, including counts, flags and clock speeds, so consumers
 * must parse them. The exceptions are the two memory figures, which are ulong, and the install
 * date, which is a DateTime.
 */
namespace Events
{
    using System;

    public class SoftwareInfoEvent : Event
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public SoftwareInfo Info { get; set; }
    }

    public class SoftwareInfo
    {
        public string SystemBootupState { get; set; }

        public string SystemDaylightInEffect { get; set; }

        public string SystemVendor { get; set; }

        public string SystemInfraredSupported { get; set; }

        /// <summary>
        /// The processor count and the yes/no system fields are held as text, not as numbers or
        /// booleans.
        /// </summary>
        public string SystemProcessorsCount { get; set; }

        public string SystemDomain { get; set; }

        public string SystemIsDomain { get; set; }

        public string SystemOwner { get; set; }

        public string SystemDescription { get; set; }

        public string SystemType { get; set; }

        public ulong MemoryInstalled { get; set; }

        public ulong MemoryCapacity { get; set; }

        public string ProcVersion { get; set; }

        public string ProcManufacturer { get; set; }

        public string ProcId { get; set; }

        public string ProcType { get; set; }

        public string ProcDesciption { get; set; }

        public string ProcStatus { get; set; }

        public string ProcExtClock { get; set; }

        public string ProcCurrentClockSpeed { get; set; }

        public string ProcName { get; set; }

        public string OsOrganization { get; set; }

        public string OsSerialNumber { get; set; }

        public string OsCsdNumber { get; set; }

        public string OsRegisteredUser { get; set; }

        /// <summary>
        /// Defaults to DateTime.MinValue when never set, which cannot be told apart from a real
        /// value by type alone.
        /// </summary>
        public DateTime OsInstallDate { get; set; }

        public string OsDirectory { get; set; }

        public string OsCodeSet { get; set; }

        public string OsSystemDirectory { get; set; }

        public string OsSuiteMask { get; set; }

        public string OsBuildNumber { get; set; }

        public string OsVersion { get; set; }

        public string OsName { get; set; }
    }
}
