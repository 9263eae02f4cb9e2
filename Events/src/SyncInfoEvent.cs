/*
 * Defines the settings that govern what a sync component reports and which commands it accepts.
 * The obsolete SyncSettingsEvent carries flat IsReporting flags directly on the event.
 * SyncInfoEvent instead wraps a SyncSettingsInfo whose constructor turns most reporting and
 * command acceptance on. The two shapes name their flags differently, for example
 * IsReportingCpuLoadPerProcess against ReportCpuLoads. Some members exist in only one of them,
 * such as AlertWhenSyncIsOffline and MaxEvents.
 */
namespace Events
{
    using System;

    /// <summary>
    /// Any use of this type produces a compiler warning that points to SyncInfoEvent.
    /// </summary>
    [Obsolete("Use SyncInfoEvent instead")]
    public class SyncSettingsEvent : Event
    {
        public bool IsSyncEnabled { get; set; }

        public bool AcceptsCommands { get; set; }

        public bool IsReportingConnections { get; set; }

        public bool IsReportingLoopbackConnection { get; set; }

        public bool IsReportingProcesses { get; set; }

        public bool IsReportingIcons { get; set; }

        public bool IsReportingPriorities { get; set; }

        public bool IsReportingRules { get; set; }

        public bool IsReportingFilters { get; set; }

        public bool IsReportingUrls { get; set; }

        public bool IsReportingCpuLoadPerProcess { get; set; }

        public bool IsReportingSystemInfo { get; set; }

        public bool IsReportingInternalIp { get; set; }

        public bool IsReportingExternalIp { get; set; }

        public bool IsReportingConnectionsTraffic { get; set; }

        public bool IsReportingProcessesTraffic { get; set; }

        public bool IsReportingRulesTraffic { get; set; }

        public bool IsReportingFiltersTraffic { get; set; }

        public bool IsReportingProtocolsTraffic { get; set; }

        public bool IsReportingSysEventLog { get; set; }

        public bool AlertWhenSyncIsOffline { get; set; }
    }

    [System.Serializable]
    public class SyncSettingsInfo
    {
        /// <summary>
        /// Flags left out here keep false or null: Enabled, ReportUrls, ReportTimeout, AppServers,
        /// Username and both hashes. ReportLoopbackConnections and ReportSystemInfo are explicitly
        /// set to false.
        /// </summary>
        public SyncSettingsInfo()
        {
            ReportIcons = true;
            ReportFilters = true;
            ReportFiltersTraf = true;
            ReportRules = true;
            ReportRulesTraf = true;
            ReportPriorities = true;
            ReportCpuLoads = true;
            ReportProcesses = true;
            ReportProcessTrafByPid = true;
            ReportConnections = true;
            ReportConnectionsTraffic = true;
            ReportLoopbackConnections = false;
            ReportProtocolsTraf = true;
            ReportSystemInfo = false;
            ReportInternalIp = true;
            ReportExternalIp = true;
            ReportSysEventLog = true;
            EventsReportingFrequency = 180;
            // 1000 * 1000 gives 1,000,000 and fits easily in int.
            MaxEvents = 1000 * 1000;
            TimeResolution = 10;
            ChangeIdWhenMachineNameChanges = true;
            AcceptConsoleCommands = true;
            AcceptAdminCommands = true;
            AcceptShutdownCommands = true;
            AcceptPasswordChangesCommand = true;
            AcceptAutomaticUpdatesCommand = true;
        }

        /// <summary>
        /// Stays false by default, so sync is off until turned on, even though most reporting flags
        /// start true.
        /// </summary>
        public bool Enabled { get; set; }

        #region Information To Report

        public bool ReportIcons { get; set; }

        public bool ReportUrls { get; set; }

        public bool ReportFilters { get; set; }

        public bool ReportFiltersTraf { get; set; }

        public bool ReportRules { get; set; }

        public bool ReportRulesTraf { get; set; }

        public bool ReportPriorities { get; set; }

        public bool ReportCpuLoads { get; set; }

        public bool ReportProcesses { get; set; }

        public bool ReportProcessTrafByPid { get; set; }

        public bool ReportConnections { get; set; }

        public bool ReportConnectionsTraffic { get; set; }

        public bool ReportLoopbackConnections { get; set; }

        public bool ReportProtocolsTraf { get; set; }

        public bool ReportSystemInfo { get; set; }

        public bool ReportInternalIp { get; set; }

        public bool ReportExternalIp { get; set; }

        public bool ReportSysEventLog { get; set; }

        #endregion

        public bool ChangeIdWhenMachineNameChanges { get; set; }

        public int MaxEvents { get; set; }

        public int EventsReportingFrequency { get; set; }

        public uint TimeResolution { get; set; }

        public int ReportTimeout { get; set; }

        /// <summary>
        /// Null by default, not an empty array, so readers must handle null before iterating.
        /// </summary>
        public string[] AppServers { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Two hash values are stored side by side; ValidateUserEvent carries the same username and
        /// two-hash trio.
        /// </summary>
        public string PasswordHash { get; set; }

        public string PasswordHash2 { get; set; }

        /// <summary>
        /// All five command-acceptance flags default to true in the constructor.
        /// </summary>
        public bool AcceptConsoleCommands { get; set; }

        public bool AcceptAdminCommands { get; set; }

        public bool AcceptShutdownCommands { get; set; }

        public bool AcceptPasswordChangesCommand { get; set; }

        public bool AcceptAutomaticUpdatesCommand { get; set; }
    }

    public class SyncInfoEvent : Event
    {
        public SyncSettingsInfo Info { get; set; }
    }
}
