/*
 * Runs a traffic panel whose header holds seven clickable markers and whose body lets a mouse drag
 * select a contiguous run of traffic buckets. Marker clicks flip resolution, link, split and
 * info-text values in SettingsStore and show them as highlights, raising LinkScalesChanged or
 * SplitChanged where those flags change. Pixel columns in the body map to bucket indices counted
 * from the right edge, so the last element of Samples sits at the rightmost column. A drag yields
 * a range through GetSamplesInRange, which SetTrafficBoxData publishes as Selection and through
 * SelectionChanged. A separate locked list records timestamped idle flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Resolution = TextMatcher.Resolution;

public class TrafficBoxControl : ItemPanel
{
    /// <summary>
    /// Raised on every write to IsEnabled, even when the value does not change.
    /// </summary>
    public event Action<bool> EnabledChanged;

    bool trafficBoxEnabled;

    public event Action<bool> LinkScalesChanged;

    public event Action<bool> SplitChanged;

    public event Action<List<TrafficBucket>, Resolution> SelectionChanged;

    public bool IsEnabled
    {
        get
        {
            return trafficBoxEnabled;
        }
        private set
        {
            trafficBoxEnabled = value;
            if (EnabledChanged != null) EnabledChanged(trafficBoxEnabled);
        }
    }

    /// <summary>
    /// Holds bucket indices, not pixels, counted from the right edge of the body; it stays null
    /// after a press until the mouse moves.
    /// </summary>
    public int? SelectionEnd
    {
        get;
        private set;
    }

    public int? SelectionStart
    {
        get;
        private set;
    }

    /// <summary>
    /// Every access to trafficSamples goes through this lock, so LogState and GetStateLog can be
    /// called from different threads.
    /// </summary>
    readonly object trafficDataLocker = new object();

    readonly List<Tuple<DateTime, bool>> trafficSamples = new List<Tuple<DateTime, bool>>();

    readonly Marker trafficBoxResolutionSeconds;
    readonly Marker trafficBoxResolutionMinutes;
    readonly Marker trafficBoxResolutionHours;
    readonly Marker trafficBoxInfoText;
    readonly Marker enabledMarker;
    readonly Marker linkScalesMarker;
    readonly Marker splitMarker;

    /// <summary>
    /// The markers in the header choose the resolution (S, M, H) and switch the graph, linked
    /// scales, split view and info text; the mouse on the body selects a range of samples.
    /// </summary>
    public TrafficBoxControl() : base("TRAFFIC")
    {
        Title = Localizer.Translate("TRAFFIC");
        TextAlignment = HorizontalAlignment.Left;
        Size = new System.Drawing.Size(AppConstants.DoubleLensSize, AppConstants.PanelHeight);
        trafficBoxResolutionSeconds = new Marker { Text = "S" };
        trafficBoxResolutionMinutes = new Marker { Text = "M" };
        trafficBoxResolutionHours = new Marker { Text = "H" };
        enabledMarker = new Marker { Text = "ON" };
        linkScalesMarker = new Marker { Text = "LINK" };
        splitMarker = new Marker { Text = "SPLIT" };
        trafficBoxInfoText = new Marker { Text = "INFO" };
        // Each resolution click stores the new value and clears the selection before the
        // highlights are recomputed.
        trafficBoxResolutionSeconds.Clicked += () => { resetSeconds(); trafficBoxResolutionChanged("TrafficBoxResolution", this); };
        trafficBoxResolutionMinutes.Clicked += () => { resetMinutes(); trafficBoxResolutionChanged("TrafficBoxResolution", this); };
        trafficBoxResolutionHours.Clicked += () => { resetHours(); trafficBoxResolutionChanged("TrafficBoxResolution", this); };
        enabledMarker.Clicked += () => { toggleTraffic(); enabledMarker.Highlighted = IsEnabled; };
        linkScalesMarker.Clicked += () => { toggleScaling(); linkScalesMarker.Highlighted = SettingsStore.GetAbsValue("LinkScalesTrafficBox", false, true); };
        splitMarker.Clicked += () => { toggleSplit(); splitMarker.Highlighted = SettingsStore.GetAbsValue("SplitTrafficBox", false, true); };
        trafficBoxInfoText.Clicked += () => { toggleInfoTextVisible(); trafficBoxInfoTextVisibleChanged("TrafficBoxInfoTextVisible", this); };
        // Entries order sets the header layout: PlaceMarkers walks it in reverse, so INFO ends up
        // rightmost and S leftmost.
        Entries = new[] { trafficBoxResolutionSeconds, trafficBoxResolutionMinutes, trafficBoxResolutionHours, enabledMarker, linkScalesMarker, splitMarker, trafficBoxInfoText };
        MouseDown += sliderHold;
        MouseMove += sliderMoved;
        MouseUp += sliderClicked;
        LocationChanged += point => PlaceMarkers();
        SizeChanged += size => PlaceMarkers();
        // Highlights are read from stored settings so the header matches the saved state from the
        // start.
        UpdateTrafficBoxResolution();
        UpdateTrafficBoxInfoText();
        linkScalesMarker.Highlighted = SettingsStore.GetAbsValue("LinkScalesTrafficBox", false, true);
        splitMarker.Highlighted = SettingsStore.GetAbsValue("SplitTrafficBox", false, true);
        // Samples is assigned while IsEnabled is still false, so the setter accepts it.
        Samples = new TrafficBucket[0];
        Selection = new List<TrafficBucket>();
        PlaceMarkers();
    }

    /// <summary>
    /// Lines the markers up in the header, right to left from the close cross.
    /// </summary>
    void PlaceMarkers()
    {
        // Starts 26 pixels left of the right edge; each marker takes 8 pixels per character plus 8
        // of gap, so INFO (4 chars) takes 40 and lands at Location.X + Width - 66.
        var x = Location.X + Size.Width - 26f;
        foreach (var marker in Entries.Cast<Marker>().Reverse())
        {
            x -= marker.Text.Length * 8 + 8;
            marker.SetLocation(new System.Drawing.PointF(x, Location.Y + 5));
        }
    }

    void UpdateTrafficBoxResolution()
    {
        // A marker is highlighted only when the stored resolution, defaulting to Second, equals
        // its own, so one marker lights for each of the three values.
        trafficBoxResolutionSeconds.Highlighted = SettingsStore.GetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Second, true).Equals(Resolution.Second);
        trafficBoxResolutionMinutes.Highlighted = SettingsStore.GetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Second, true).Equals(Resolution.Minute);
        trafficBoxResolutionHours.Highlighted = SettingsStore.GetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Second, true).Equals(Resolution.Hour);
    }

    void UpdateTrafficBoxInfoText()
    {
        trafficBoxInfoText.Highlighted = SettingsStore.GetAbsValue<bool>("TrafficBoxInfoTextVisible", false, true);
    }

    private void SetTrafficBoxData(List<TrafficBucket> stats)
    {
        // A null list becomes empty; an empty selection turns the graph off and clears both
        // selection indices, while a non-empty one turns it on.
        if (stats == null) stats = new List<TrafficBucket>();

        Selection = stats;

        IsEnabled = stats != null && stats.Count > 0;

        if (!(stats != null && stats.Count > 0))
        {
            SelectionEnd = null;
            SelectionStart = null;
        }

        // Listeners always receive the list and the current stored resolution, even when the list
        // is empty.
        if (SelectionChanged != null) SelectionChanged(stats, SettingsStore.GetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Second, true));
    }

    public List<TrafficBucket> Selection { get; private set; }

    public TimeSpan SelectionDuration
    {
        get
        {
            // Counts one resolution unit per selected bucket: 30 buckets at Minute give 30
            // minutes; any resolution other than Second or Minute counts as hours.
            var resolution = SettingsStore.GetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Second, true);
            if (resolution.Equals(Resolution.Second))
            {
                return TimeSpan.FromSeconds(Selection.Count);
            }
            else if (resolution.Equals(Resolution.Minute))
            {
                return TimeSpan.FromMinutes(Selection.Count);
            }
            else return TimeSpan.FromHours(Selection.Count);
        }
    }

    public void LogState(bool isIdle)
    {
        lock (trafficDataLocker)
        {
            // Each call appends a timestamp and idle flag; entries are never removed here.
            trafficSamples.Add(Tuple.Create(DateTime.Now, isIdle));
        }
    }

    public Tuple<DateTime, bool>[] GetStateLog()
    {
        lock (trafficDataLocker)
        {
            // Returns a copy taken under the lock, so callers can iterate while LogState keeps
            // appending.
            return trafficSamples.ToArray();
        }
    }

    TrafficBucket[] samples;

    public TrafficBucket[] Samples
    {
        get
        {
            return samples;
        }
        set
        {
            // Incoming samples are dropped while the box is enabled, which keeps the data a
            // selection indexes into unchanged until it is turned off.
            if (!IsEnabled)
            {
                samples = value;
            }
        }
    }

    public override IEnumerable<IDrawable> Entries
    {
        get;
    }

    public List<TrafficBucket> GetSelectionAtX(int x)
    {
        // Column to index: the rightmost body pixel gives 0; with body X 10, width 200 and x 205
        // the index is 210 - 205 - 1 = 4.
        int index = BodyBounds.X + BodyBounds.Width - x - 1;
        return GetSamplesInRange(index, index);
    }

    public List<TrafficBucket> GetSamplesInRange(int from, int to)
    {
        // Negative indices come from points at or right of the body's right edge and give null.
        if (from < 0 || to < 0)
        {
            return null;
        }

        // Arguments may come in either order; they are swapped so that from is at most to.
        if (from > to)
        {
            var tmp = to;
            to = from;
            from = tmp;
        }

        // A range reaching past the stored samples gives null rather than a partial list: with 50
        // samples, to = 50 fails while to = 49 passes.
        if (Samples.Length < to + 1)
        {
            return null;
        }

        // Reversing makes index 0 the last element of Samples, matching column 0 at the right
        // edge; GetRange includes both ends, so 2 to 4 returns 3 buckets.
        var ui = Samples.AsEnumerable().Reverse().ToList();
        return ui.GetRange(from, to - from + 1);
    }

    private void sliderClicked(object sender, MouseEventArgs e)
    {
        if (GeometryExtensions.Contains(e.Location, Bounds))
        {
            return;
        }

        // A press that never became a drag (start set, end still null) is dropped on release when
        // both IsVisible and IsSelected are false.
        if (SelectionStart.HasValue && !SelectionEnd.HasValue && !IsVisible && !IsSelected)
        {
            SelectionStart = null;
        }
    }

    private void sliderHold(object sender, MouseEventArgs e)
    {
        // Presses on the grip area, or any press while IsVisible is true, do not start a
        // selection.
        if (IsVisible || GeometryExtensions.Contains(e.Location, GetGripBounds()))
        {
            return;
        }

        if (GeometryExtensions.Contains(e.Location, BodyBounds))
        {
            // A press in the body only records the start index and clears the end; nothing is
            // published until the mouse moves.
            SelectionStart = BodyBounds.X + BodyBounds.Width - e.X - 1;
            SelectionEnd = null;
        }
    }

    private void sliderMoved(object sender, MouseEventArgs e)
    {
        if (IsVisible || GeometryExtensions.Contains(e.Location, GetGripBounds()))
        {
            return;
        }

        if (GeometryExtensions.Contains(e.Location, BodyBounds) && !IsVisible && SelectionStart.HasValue)
        {
            // Start stays where the press was; dragging to either side of it gives the end, and
            // GetSamplesInRange takes the two in either order.
            SelectionEnd = BodyBounds.X + BodyBounds.Width - e.X - 1;

            // Each move recomputes the whole range from the start to the current column; a drag
            // past the stored samples gives null and leaves the previous selection in place.
            var selection = GetSamplesInRange(SelectionStart.Value, SelectionEnd.Value);
            if (selection != null)
            {
                if (!IsEnabled)
                {
                    IsEnabled = true;
                }

                SetTrafficBoxData(selection);
            }
        }
    }

    private void resetSeconds()
    {
        SettingsStore.SetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Second);
        // Clearing publishes an empty list, which turns the graph off and resets both selection
        // indices.
        SetTrafficBoxData(null);
    }

    private void resetMinutes()
    {
        SettingsStore.SetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Minute);
        SetTrafficBoxData(null);
    }

    private void resetHours()
    {
        SettingsStore.SetAbsValue<Resolution>("TrafficBoxResolution", Resolution.Hour);
        SetTrafficBoxData(null);
    }

    private void trafficBoxResolutionChanged(string s, object sender)
    {
        UpdateTrafficBoxResolution();
    }

    private void trafficBoxInfoTextVisibleChanged(string s, object sender)
    {
        UpdateTrafficBoxInfoText();
    }

    private void toggleTraffic()
    {
        // Turning off publishes an empty selection; turning on raises EnabledChanged but keeps the
        // current Selection.
        IsEnabled = !IsEnabled;

        if (!IsEnabled)
        {
            SetTrafficBoxData(null);
        }
    }

    private void toggleScaling()
    {
        // The flag is flipped in SettingsStore first, then listeners get the new value; the
        // constructor's click handler re-reads the store for the highlight.
        var linked = !SettingsStore.GetAbsValue<bool>("LinkScalesTrafficBox", false, true);
        SettingsStore.SetAbsValue<bool>("LinkScalesTrafficBox", linked);

        if (LinkScalesChanged != null)
        {
            LinkScalesChanged(linked);
        }
    }

    private void toggleInfoTextVisible()
    {
        // Only the stored flag flips here; the highlight follows through
        // trafficBoxInfoTextVisibleChanged.
        SettingsStore.SetAbsValue<bool>("TrafficBoxInfoTextVisible", !SettingsStore.GetAbsValue<bool>("TrafficBoxInfoTextVisible", false, true));
    }

    private void toggleSplit()
    {
        var new_value = !SettingsStore.GetAbsValue<bool>("SplitTrafficBox", false, true);
        SettingsStore.SetAbsValue<bool>("SplitTrafficBox", new_value);

        if (SplitChanged != null)
        {
            SplitChanged(new_value);
        }
    }
}
