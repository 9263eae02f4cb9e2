/*
 * Holds application settings, with every default assigned in the constructor, including a nested
 * DefaultPriority. XmlSerializer skips the properties marked XmlIgnore and calls the parameterless
 * constructor. As a result, after an XML round trip those properties keep their constructor
 * defaults instead of any stored values. The remaining public properties, including the file paths
 * and hotkeys, are written and read back.
 */
namespace Events
{
    using System.Xml.Serialization;

    [System.Serializable]
    public class SettingsInfo
    {
        public SettingsInfo()
        {
            // Only the two priorities, the two byte limits and the per-connection flag are set
            // here; packet limits, delays, jitter and drop rates stay at zero.
            DefaultPriority = new PriorityInfo
            {
                DownloadPriority = PacketPriorityInfo.Normal,
                UploadPriority = PacketPriorityInfo.Normal,
                DownloadLimit = 30000,
                UploadLimit = 30000,
                PerConnectionLimits = false,
            };

            LevelSeverity = 50;
            SeverityMultiplier = 1;
            LimitDownloadTraffic = false;
            DownloadTrafficLimit = 100000;
            LimitUploadTraffic = false;
            UploadTrafficLimit = 100000;
            HighPriorityForAck = false;
            CountIgnoredProcessesTraffic = false;
            CheckBandwidth = true;
            BandwidthRecalculate = true;
            // 3600000 equals 60*60*1000.
            BandwidthRecalculateInterval = 3600000;
            BandwidthRecalculationLimit = 0.8f;
            // 100000 * 1000 / 8 is evaluated as an int constant (12,500,000) and then widened to
            // ulong; larger factors that pass int.MaxValue would fail to compile as a constant
            // overflow.
            BandwidthManualDownValue = 100000 * 1000 / 8;
            BandwidthManualUpValue = 100000 * 1000 / 8;
            LimitMultipleInstancesAsOne = false;
            RulesFirst = true;
            UsePriorityFile = false;
            // The defaults are fixed absolute paths, and they are used only when UsePriorityFile
            // or UseRulesFile is turned on.
            PriorityFile = @"c:\priorities.xml";
            PriorityFileInterval = 1;
            UseRulesFile = false;
            RulesFile = @"c:\rules.xml";
            RulesFileInterval = 5;
            PreferredLatency = 0;
            FastTrafficDetection = false;
            BalancingEnabled = true;
            DpiEnabled = false;
            VirtualConnectionsEnabled = true;
            TelemetryEnabled = true;
            DbEnabled = true;
            DbFlushInterval = 15 * 60;
            // Ages are written as day counts times 24*60*60 (86,400): 14 days is 1,209,600, 30
            // days is 2,592,000 and the 90-day prune age is 7,776,000. The two resolutions are 60
            // and 300, and DbFlushInterval is 900.
            DbAggregationAge1 = 14 * 24 * 60 * 60;
            DbAggregationResolution1 = 1 * 60;
            DbAggregationAge2 = 30 * 24 * 60 * 60;
            DbAggregationResolution2 = 5 * 60;
            DbPruneAge = 90 * 24 * 60 * 60;
            TrafficResolution = 1;
        }

        /// <summary>
        /// The constructor never assigns this, so it defaults to false.
        /// </summary>
        public bool LogErrorsToSystemEventsLog { get; set; }

        public bool LimitMultipleInstancesAsOne { get; set; }

        public bool CountIgnoredProcessesTraffic { get; set; }

        public bool CheckBandwidth { get; set; }

        public float BandwidthRecalculationLimit { get; set; }

        public bool BandwidthRecalculate { get; set; }

        public int BandwidthRecalculateInterval { get; set; }

        public ulong BandwidthManualUpValue { get; set; }

        public ulong BandwidthManualDownValue { get; set; }

        public int LevelSeverity { get; set; }

        public int SeverityMultiplier { get; set; }

        public bool LimitDownloadTraffic { get; set; }

        public ulong DownloadTrafficLimit { get; set; }

        public bool LimitUploadTraffic { get; set; }

        public ulong UploadTrafficLimit { get; set; }

        public bool HighPriorityForAck { get; set; }

        public ushort PreferredLatency { get; set; }

        public PriorityInfo DefaultPriority { get; set; }

        public bool FastTrafficDetection { get; set; }

        public bool RulesFirst { get; set; }

        public bool UsePriorityFile { get; set; }

        public string PriorityFile { get; set; }

        public int PriorityFileInterval { get; set; }

        public bool UseRulesFile { get; set; }

        public string RulesFile { get; set; }

        public int RulesFileInterval { get; set; }

        /// <summary>
        /// Unlike the priority and rules files, the filters-file settings get no constructor
        /// default: false, null and 0.
        /// </summary>
        public bool UseFiltersFile { get; set; }

        public string FiltersFile { get; set; }

        public int FiltersFileInterval { get; set; }

        public bool BalancingEnabled { get; set; }

        /// <summary>
        /// Both hotkey strings are null unless assigned.
        /// </summary>
        public string BalancingToggleHotkey { get; set; }

        public string BlockTrafficHotkey { get; set; }

        /// <summary>
        /// The XmlIgnore properties from here on are never persisted through XmlSerializer.
        /// </summary>
        [XmlIgnore]
        public bool TelemetryEnabled { get; set; }

        [XmlIgnore]
        public bool DpiEnabled { get; set; }

        [XmlIgnore]
        public bool VirtualConnectionsEnabled { get; set; }

        [XmlIgnore]
        public bool DbEnabled { get; set; }

        [XmlIgnore]
        public int DbFlushInterval { get; set; }

        [XmlIgnore]
        public long DbAggregationAge1 { get; set; }

        [XmlIgnore]
        public long DbAggregationResolution1 { get; set; }

        [XmlIgnore]
        public long DbAggregationAge2 { get; set; }

        [XmlIgnore]
        public long DbAggregationResolution2 { get; set; }

        [XmlIgnore]
        public long DbPruneAge { get; set; }

        [XmlIgnore]
        public uint TrafficResolution { get; set; }
    }
}
