/*
 * Holds one set of traffic-shaping values for each direction (priority, byte and packet limits,
 * delay, delay jitter and drop rate) plus a per-connection flag, and gives the class value
 * equality. Equals(object) rejects null and other runtime types before the private typed Equals
 * compares all thirteen properties. GetHashCode folds the same thirteen values, so instances that
 * compare equal also hash alike.
 */
namespace Events
{
    using System.Diagnostics.CodeAnalysis;

    [System.Serializable]
    public class PriorityInfo
    {
        public PacketPriorityInfo DownloadPriority { get; set; }

        public PacketPriorityInfo UploadPriority { get; set; }

        public ulong DownloadLimit { get; set; }

        public ulong DownloadPacketLimit { get; set; }

        public ulong UploadLimit { get; set; }

        public ulong UploadPacketLimit { get; set; }

        public uint DownloadDelay { get; set; }

        public uint UploadDelay { get; set; }

        public uint DownloadDelayJitter { get; set; }

        public uint UploadDelayJitter { get; set; }

        public decimal DownloadDropRate { get; set; }

        public decimal UploadDropRate { get; set; }

        public bool PerConnectionLimits { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact-type check means a subclass instance never equals a base-class instance,
            // even when every shared value matches.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((PriorityInfo)obj);
        }

        /// <summary>
        /// Assumes other is non-null; it is only reached from the public overload after the null
        /// and type checks.
        /// </summary>
        private bool Equals(PriorityInfo other)
        {
            return DownloadPriority == other.DownloadPriority &&
                   UploadPriority == other.UploadPriority &&
                   DownloadLimit == other.DownloadLimit &&
                   DownloadPacketLimit == other.DownloadPacketLimit &&
                   UploadLimit == other.UploadLimit &&
                   UploadPacketLimit == other.UploadPacketLimit &&
                   DownloadDelay == other.DownloadDelay &&
                   UploadDelay == other.UploadDelay &&
                   DownloadDelayJitter == other.DownloadDelayJitter &&
                   UploadDelayJitter == other.UploadDelayJitter &&
                   DownloadDropRate.Equals(other.DownloadDropRate) &&
                   UploadDropRate.Equals(other.UploadDropRate) &&
                   PerConnectionLimits.Equals(other.PerConnectionLimits);
        }

        /// <summary>
        /// The hash is built from settable properties, so changing an instance while it is a key in
        /// a dictionary or hash set leaves it filed under its old hash, where lookups miss it.
        /// </summary>
        [SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
        public override int GetHashCode()
        {
            // Overflow from repeated multiplication wraps instead of throwing.
            unchecked
            {
                // Each step multiplies by 397 and xors in the next value; if DownloadPriority
                // casts to 1 and UploadPriority to 2, the hash after two steps is 1*397 ^ 2 = 399.
                int hashCode = (int)DownloadPriority;
                hashCode = (hashCode * 397) ^ (int)UploadPriority;
                hashCode = (hashCode * 397) ^ DownloadLimit.GetHashCode();
                hashCode = (hashCode * 397) ^ DownloadPacketLimit.GetHashCode();
                hashCode = (hashCode * 397) ^ UploadLimit.GetHashCode();
                hashCode = (hashCode * 397) ^ UploadPacketLimit.GetHashCode();
                // Casting uint to int here reinterprets values above int.MaxValue as negatives,
                // which is harmless for hashing.
                hashCode = (hashCode * 397) ^ (int)DownloadDelay;
                hashCode = (hashCode * 397) ^ (int)UploadDelay;
                hashCode = (hashCode * 397) ^ (int)DownloadDelayJitter;
                hashCode = (hashCode * 397) ^ (int)UploadDelayJitter;
                hashCode = (hashCode * 397) ^ DownloadDropRate.GetHashCode();
                hashCode = (hashCode * 397) ^ UploadDropRate.GetHashCode();
                hashCode = (hashCode * 397) ^ PerConnectionLimits.GetHashCode();
                return hashCode;
            }
        }
    }
}
