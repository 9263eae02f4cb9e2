/*
 * Keeps rolling 1000-slot histories of traffic at second, minute and hour resolution, refreshed on
 * a background thread. TrafficHistory.Start launches a loop that about once a second rebuilds the
 * array for the resolution held in the TrafficBoxResolution setting. Each rebuild queries rows
 * from LicenseService.GetAll, turns each row into a TrafficElement and groups the rows by time
 * into TrafficBucket slots. Buckets from the previous pass are carried forward and then
 * overwritten by freshly queried ones for the same time. GetSamples returns the array for the
 * current resolution, and the loop ends when the shared stop event is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// One time slot of a history, holding the elements whose time equals it; an empty list stands for
/// a slot with no rows.
/// </summary>
public class TrafficBucket
{
    readonly DateTime time;
    readonly List<TrafficElement> traffic;

    public TrafficBucket(DateTime time, List<TrafficElement> traffic)
    {
        this.time = time;
        this.traffic = traffic;
    }

    public DateTime Time => time;

    /// <summary>
    /// Totals are summed over the list on every read, so an empty bucket reports 0 and nothing is
    /// cached.
    /// </summary>
    public long UploadTotal => Elements.Sum(t => t.Uploading);

    public long DownloadTotal => Elements.Sum(t => t.Downloading);

    public List<TrafficElement> Elements => traffic;
}

/// <summary>
/// An immutable row of traffic for one remote endpoint and process at one time, with value equality
/// over every field plus ElementType.
/// </summary>
public class TrafficElement : IEquatable<TrafficElement>
{
    readonly DateTime time;
    readonly System.Net.IPEndPoint remote;
    readonly string process;
    readonly string description;
    readonly long uploading;
    readonly long downloading;

    /// <summary>
    /// Builds an element for a live connection: Process gets the full path and Description only its
    /// file name (C:\Tools\x.exe gives x.exe), and both byte counts start at 0.
    /// </summary>
    public static TrafficElement FromConnection(DateTime time, SeriousBit.NetBalancer.Core.Connections.NetworkConnection networkConnection)
    {
        return new TrafficElement(
            time,
            networkConnection.RemoteEndPoint,
            networkConnection.ProcessInfo.Path,
            System.IO.Path.GetFileName(networkConnection.ProcessInfo.Path),
            0L,
            0L
            );
    }

    public TrafficElement(DateTime time, System.Net.IPEndPoint remote, string process, string description, long uploading, long downloading)
    {
        this.time = time;
        this.remote = remote;
        this.process = process;
        this.description = description;
        this.uploading = uploading;
        this.downloading = downloading;
    }

    /// <summary>
    /// Compared in Equals and mixed into GetHashCode, so an instance of a subclass that overrides
    /// this never equals a plain TrafficElement with the same fields.
    /// </summary>
    protected virtual Type ElementType => typeof(TrafficElement);

    public DateTime Time => time;

    public System.Net.IPEndPoint Remote => remote;

    public string Process => process;

    public string Description => description;

    public long Uploading => uploading;

    public long Downloading => downloading;

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("TrafficElementItem");
        stringBuilder.Append(" { ");
        // AppendFields returns true after writing the fields, which gives "TrafficElementItem {
        // Time = ..., Downloading = 0 }" with a space before the closing brace.
        if (AppendFields(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected virtual bool AppendFields(StringBuilder stringBuilder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, instead
        // of letting deep formatting overflow it.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append("Time = ");
        stringBuilder.Append(Time);
        stringBuilder.Append(", Remote = ");
        stringBuilder.Append(remote);
        stringBuilder.Append(", Process = ");
        stringBuilder.Append(process);
        stringBuilder.Append(", Description = ");
        stringBuilder.Append(description);
        stringBuilder.Append(", Uploading = ");
        stringBuilder.Append(uploading);
        stringBuilder.Append(", Downloading = ");
        stringBuilder.Append(downloading);
        return true;
    }

    public static bool operator !=(TrafficElement left, TrafficElement right)
    {
        return !(left == right);
    }

    public static bool operator ==(TrafficElement left, TrafficElement right)
    {
        // The reference check makes two nulls equal; otherwise a null left side gives false and a
        // non-null one defers to Equals, which handles a null right side.
        return (object)left == right || ((object)left != null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Combines ElementType and each field in the same order that Equals compares them,
        // multiplying by a fixed constant between steps, so equal elements always hash equally.
        return (((((EqualityComparer<Type>.Default.GetHashCode(ElementType) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(time)) * -1521134295 + EqualityComparer<System.Net.IPEndPoint>.Default.GetHashCode(remote)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(process)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(description)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(uploading)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(downloading);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as TrafficElement);
    }

    public virtual bool Equals(TrafficElement other)
    {
        // The same reference gives true at once; a null other or a differing ElementType gives
        // false before any field is compared. Remote goes through IPEndPoint.Equals, which
        // compares address and port.
        return (object)this == other || ((object)other != null && ElementType == other.ElementType && EqualityComparer<DateTime>.Default.Equals(time, other.time) && EqualityComparer<System.Net.IPEndPoint>.Default.Equals(remote, other.remote) && EqualityComparer<string>.Default.Equals(process, other.process) && EqualityComparer<string>.Default.Equals(description, other.description) && EqualityComparer<long>.Default.Equals(uploading, other.uploading) && EqualityComparer<long>.Default.Equals(downloading, other.downloading));
    }

    /// <summary>
    /// Copies through the protected copy constructor, so a subclass overriding both keeps its own
    /// type and fields.
    /// </summary>
    public virtual TrafficElement Clone()
    {
        return new TrafficElement(this);
    }

    protected TrafficElement(TrafficElement original)
    {
        time = original.time;
        remote = original.remote;
        process = original.process;
        description = original.description;
        uploading = original.uploading;
        downloading = original.downloading;
    }

    /// <summary>
    /// Lets callers write var (time, remote, process, description, up, down) = element;
    /// </summary>
    public void Deconstruct(out DateTime Time, out System.Net.IPEndPoint Remote, out string Process, out string Description, out long Uploading, out long Downloading)
    {
        Time = this.Time;
        Remote = this.Remote;
        Process = this.Process;
        Description = this.Description;
        Uploading = this.Uploading;
        Downloading = this.Downloading;
    }
}

/// <summary>
/// Holds three 1000-bucket arrays, one per resolution, and refreshes them on its own thread; a tick
/// refreshes only the array for the resolution selected at that moment.
/// </summary>
public class TrafficHistory
{
    /// <summary>
    /// Serves both as the number of buckets per array and as the loop period in milliseconds.
    /// </summary>
    const int TICKS = 1000;
    readonly ManualResetEvent stopRequest;
    /// <summary>
    /// forTicks and move drive the hourly backfill: while forTicks is at most TICKS, ElementsHours
    /// queries one block of move hours further back per pass and advances forTicks by move.
    /// </summary>
    int forTicks = 100;
    int move = 100;

    /// <summary>
    /// Empty until the first pass for that resolution; after that each pass swaps in a new array
    /// instead of writing into the old one, so a reader of GetSamples never sees a half-built
    /// array.
    /// </summary>
    TrafficBucket[] trafficDataSeconds = new TrafficBucket[0];
    TrafficBucket[] trafficDataMinutes = new TrafficBucket[0];
    TrafficBucket[] trafficDataHours = new TrafficBucket[0];

    /// <summary>
    /// True until the first pass for each resolution; that pass queries the full window, and later
    /// passes query only the overlap since the previous pass.
    /// </summary>
    bool firstSecond = true;
    bool firstMinute = true;
    bool firstHour = true;

    DateTime lastSecond;
    DateTime lastMinute;
    DateTime lastHour;

    Thread capture;
    bool paused;

    public TrafficHistory(ManualResetEvent stopRequest)
    {
        this.stopRequest = stopRequest;
    }

    public bool IsPaused { get => paused; set => paused = value; }

    /// <summary>
    /// Returns the live array for the resolution now set, and any value other than seconds or
    /// minutes falls through to hours; the array is empty if that resolution has not had a pass
    /// yet.
    /// </summary>
    public TrafficBucket[] GetSamples()
    {
        var resolution = SettingsStore.GetAbsValue<TextMatcher.Resolution>("TrafficBoxResolution", TextMatcher.Resolution.GetSeconds(), true);

        if (resolution.Equals(TextMatcher.Resolution.GetSeconds()))
        {
            return trafficDataSeconds;
        }
        else if (resolution.Equals(TextMatcher.Resolution.GetMinutes()))
        {
            return trafficDataMinutes;
        }
        else
            return trafficDataHours;
    }

    /// <summary>
    /// Start must come before Stop, which otherwise has no thread to join.
    /// </summary>
    public void Start()
    {
        capture = new Thread(Capture);
        capture.IsBackground = true;
        capture.Start();
    }

    /// <summary>
    /// Does not set stopRequest itself; the owner of the event sets it, and Stop then waits up to
    /// 100 ms for the thread to end.
    /// </summary>
    public void Stop()
    {
        capture.Join(100);
    }

    void Capture()
    {
        try
        {
            var waitTime = 0;
            // The first wait is 0, so a tick runs at once; WaitOne returns true once stopRequest
            // is set, which ends the loop.
            while (!stopRequest.WaitOne(waitTime))
            {
                var start = DateTime.Now;
                // While paused the loop keeps its timing but leaves every array as it was.
                if (!IsPaused)
                {
                    TickElement();
                }
                // Keeps a period of about one second: a tick taking 300 ms waits 700 ms, while one
                // taking 1200 ms gives -200, which is clamped to 0.
                waitTime = (int)(TICKS - (DateTime.Now - start).TotalMilliseconds);
                if (waitTime < 0)
                    waitTime = 0;

                var resolution = SettingsStore.GetAbsValue<TextMatcher.Resolution>("TrafficBoxResolution", TextMatcher.Resolution.GetSeconds(), true);
                // During the hourly backfill the passes run back to back without waiting, so the
                // ten 100-hour blocks load in quick succession.
                if (forTicks <= TICKS && resolution.Equals(TextMatcher.Resolution.GetHours()))
                    waitTime = 0;
            }
        }
        catch (Exception)
        {
        }
    }

    void TickElement()
    {
        try
        {
            var resolution = SettingsStore.GetAbsValue<TextMatcher.Resolution>("TrafficBoxResolution", TextMatcher.Resolution.GetSeconds(), true);

            if (resolution.Equals(TextMatcher.Resolution.GetSeconds()))
            {
                ElementsSeconds();
            }
            else if (resolution.Equals(TextMatcher.Resolution.GetMinutes()))
            {
                ElementsMinutes();
            }
            else
            {
                ElementsHours();
            }
        }
        catch (Exception ex)
        {
            // Any failure in a pass, such as a row whose column fails a cast, is written to the
            // console; the new array is assigned only at the end of a pass, so the old one stays
            // in place.
            Console.WriteLine(ex);
        }
    }

    void ElementsSeconds()
    {
        // now goes through the same TicksToDateTime conversion as the row times, so the dictionary
        // lookups compare times produced by one conversion.
        var now = TextMatcher.TicksToDateTime(TextMatcher.DateTimeToTicks(DateTime.Now));
        var preparedArray = new TrafficBucket[TICKS];
        for (int i = 0; i < preparedArray.Length; i++)
        {
            // Fills the slots oldest first: i = 0 puts now at index 999, and i = 999 puts now
            // minus 999 seconds at index 0.
            preparedArray[TICKS - i - 1] = new TrafficBucket(now.AddSeconds(-i), new List<TrafficElement>());
        }
        // Carries forward the previous pass's buckets that still fall inside the window; older
        // ones drop out because only the window's times are looked up.
        if (firstSecond == false)
        {
            var trafficElementsPreparedDictionary = trafficDataSeconds.ToDictionary(t => t.Time);

            for (int i = 0; i < preparedArray.Length; i++)
            {
                var time = now.AddSeconds(-i);

                if (trafficElementsPreparedDictionary.TryGetValue(time, out var value))
                {
                    preparedArray[TICKS - i - 1] = value;
                }
            }
        }

        // After the first pass the query starts 2 seconds before the previous now, so the latest
        // slots of the last pass are fetched again and replaced; a previous now of 12:00:05 gives
        // from = 12:00:03.
        var from = firstSecond == true ? now.AddSeconds(-TICKS) : lastSecond.AddSeconds(-2);
        lastSecond = now;
        firstSecond = false;
        var elements = LicenseService.GetAll(from, DateTime.Now, TextMatcher.Resolution.GetSeconds());

        // Columns 0 to 6 hold ticks, address bytes or null, port, path, description, upload and
        // download; a blank path becomes null and any other path is cut to its file name. Grouping
        // by time keeps the dictionary keys unique.
        var itemsByKeyByGroup = elements.Select(i => new TrafficElement(
            TextMatcher.TicksToDateTime((long)i[0]),
                        i[1] == null ? null : new System.Net.IPEndPoint(new System.Net.IPAddress((byte[])i[1]), (int)(long)i[2]),
                        i[3] == null || string.IsNullOrWhiteSpace((string)i[3]) ? null : System.IO.Path.GetFileName((string)i[3]),
                        (string)i[4],
            (long)i[5],
                        (long)i[6]
                        )).GroupBy(k => k.Time).Select(g =>
                        {
                            var itemsByKey = g.ToList();
                            return new TrafficBucket(g.Key, itemsByKey);
                        }
                        ).ToDictionary(t => t.Time);

        // For the same time, fresh buckets replace carried-forward ones; rows whose time lies
        // outside the window are ignored.
        for (int i = 0; i < preparedArray.Length; i++)
        {
            var time = now.AddSeconds(-i);

            if (itemsByKeyByGroup.TryGetValue(time, out var value))
            {
                preparedArray[TICKS - i - 1] = value;
            }
        }
        trafficDataSeconds = preparedArray;
    }

    void ElementsMinutes()
    {
        var now = TextMatcher.TicksToDateTime(TextMatcher.DateTimeToTicks(DateTime.Now));
        // Truncates to the whole minute, so 12:34:56 becomes 12:34:00 and every slot time is a
        // whole minute.
        now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        var preparedArray = new TrafficBucket[TICKS];

        for (int i = 0; i < preparedArray.Length; i++)
        {
            preparedArray[TICKS - i - 1] = new TrafficBucket(now.AddMinutes(-i), new List<TrafficElement>());
        }
        if (firstMinute == false)
        {
            var trafficElementsPreparedDictionary = trafficDataMinutes.ToDictionary(t => t.Time);

            for (int i = 0; i < preparedArray.Length; i++)
            {
                var time = now.AddMinutes(-i);

                if (trafficElementsPreparedDictionary.TryGetValue(time, out var value))
                {
                    preparedArray[TICKS - i - 1] = value;
                }
            }
        }

        // Same scheme as for seconds: the full 1000-minute window on the first pass, then from 2
        // minutes before the previous now.
        var from = firstMinute == true ? now.AddMinutes(-TICKS) : lastMinute.AddMinutes(-2);
        lastMinute = now;
        firstMinute = false;
        var to = DateTime.Now;
        var elements = LicenseService.GetAll(from, to, TextMatcher.Resolution.GetMinutes());

        var itemsByKeyByGroup = elements.Select(i => new TrafficElement(
            TextMatcher.TicksToDateTime((long)i[0]),
                        i[1] == null ? null : new System.Net.IPEndPoint(new System.Net.IPAddress((byte[])i[1]), (int)(long)i[2]),
                        i[3] == null || string.IsNullOrWhiteSpace((string)i[3]) ? null : System.IO.Path.GetFileName((string)i[3]),
                        (string)i[4],
                        (long)i[5],
                        (long)i[6]
                        )).GroupBy(k => k.Time).Select(g =>
                        {
                            var itemsByKey = g.ToList();
                            return new TrafficBucket(g.Key, itemsByKey);
                        }
                        ).ToDictionary(t => t.Time);

        for (int i = 0; i < preparedArray.Length; i++)
        {
            var time = now.AddMinutes(-i);

            if (itemsByKeyByGroup.TryGetValue(time, out var value))
            {
                preparedArray[TICKS - i - 1] = value;
            }
        }
        trafficDataMinutes = preparedArray;
    }

    void ElementsHours()
    {
        var now = TextMatcher.TicksToDateTime(TextMatcher.DateTimeToTicks(DateTime.Now));
        // Truncates to the whole hour, so 12:34:56 becomes 12:00:00.
        now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
        var preparedArray = new TrafficBucket[TICKS];
        for (int i = 0; i < preparedArray.Length; i++)
        {
            preparedArray[TICKS - i - 1] = new TrafficBucket(now.AddHours(-i), new List<TrafficElement>());
        }
        if (firstHour == false)
        {
            var trafficElementsPreparedDictionary = trafficDataHours.ToDictionary(t => t.Time);

            for (int i = 0; i < preparedArray.Length; i++)
            {
                var time = now.AddHours(-i);

                if (trafficElementsPreparedDictionary.TryGetValue(time, out var value))
                {
                    preparedArray[TICKS - i - 1] = value;
                }
            }
        }

        var from = firstHour == true ? now.AddHours(-TICKS) : lastHour.AddHours(-2);
        lastHour = now;
        firstHour = false;
        var to = DateTime.Now;
        // The backfill replaces the range: pass one queries now-100h to now, pass two now-200h to
        // now-100h, and so on for ten passes until forTicks reaches 1100; later passes use the
        // from set above and DateTime.Now.
        if (forTicks <= TICKS)
        {
            from = now.AddHours(-forTicks);
            to = now.AddHours(-forTicks + move);
            forTicks += move;
        }
        var elements = LicenseService.GetAll(from, to, TextMatcher.Resolution.GetHours());

        var itemsByKeyByGroup = elements.Select(i => new TrafficElement(
            TextMatcher.TicksToDateTime((long)i[0]),
                        i[1] == null ? null : new System.Net.IPEndPoint(new System.Net.IPAddress((byte[])i[1]), (int)(long)i[2]),
                        i[3] == null || string.IsNullOrWhiteSpace((string)i[3]) ? null : System.IO.Path.GetFileName((string)i[3]),
                        (string)i[4],
                        (long)i[5],
                        (long)i[6]
                        )).GroupBy(k => k.Time).Select(g =>
                        {
                            var itemsByKey = g.ToList();
                            return new TrafficBucket(g.Key, itemsByKey);
                        }
                        ).ToDictionary(t => t.Time);

        for (int i = 0; i < preparedArray.Length; i++)
        {
            var time = now.AddHours(-i);

            if (itemsByKeyByGroup.TryGetValue(time, out var value))
            {
                preparedArray[TICKS - i - 1] = value;
            }
        }
        trafficDataHours = preparedArray;
    }
}
