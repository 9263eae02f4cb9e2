using System;

public static class TextMatcher
{
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Local time of a tick count: whole seconds since 1970-01-01 UTC.
    /// </summary>
    public static DateTime TicksToDateTime(long ticks)
    {
        return UnixEpoch.AddSeconds(ticks).ToLocalTime();
    }

    /// <summary>
    /// Whole seconds since 1970-01-01 UTC; the fraction of a second is dropped.
    /// </summary>
    public static long DateTimeToTicks(DateTime time)
    {
        return (long)Math.Floor((time.ToUniversalTime() - UnixEpoch).TotalSeconds);
    }

    /// <summary>
    /// The length of a traffic bucket, compared by value.
    /// </summary>
    [Serializable]
    public class Resolution : IEquatable<Resolution>
    {
        public static readonly Resolution Second = new Resolution(1);
        public static readonly Resolution Minute = new Resolution(60);
        public static readonly Resolution Hour = new Resolution(3600);

        public Resolution(int seconds)
        {
            Seconds = seconds;
        }

        public int Seconds { get; private set; }

        public static Resolution GetSeconds() => Second;

        public static Resolution GetMinutes() => Minute;

        public static Resolution GetHours() => Hour;

        public bool Equals(Resolution other) => other != null && other.Seconds == Seconds;

        public override bool Equals(object obj) => Equals(obj as Resolution);

        public override int GetHashCode() => Seconds;
    }
}
