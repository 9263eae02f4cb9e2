/*
 * Exercises the client's panels, renderers, map projection, traffic database aggregation and small
 * helpers by driving them directly and checking labels, pixels and returned values. Three static
 * server holders are shared by several tests, and ServerInfoShowsTheServerAndItsPing changes
 * Tokyo's Ping, so those tests rely on the assembly-wide setting that turns off parallel runs.
 * Settings written through SettingsStore persist between tests, so tests that change a setting put
 * it back to null at the end. Private members are reached by reflection where no public path
 * exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Events;
using Mono.Data.Sqlite;
using NConnect;
using NConnectivity.VPN;
using Xunit;

public class ClientTests
{
    /// <summary>
    /// Builds a holder around a fresh VpnServer, so each static server below has its own instance
    /// with name, address, place and coordinates.
    /// </summary>
    private static VpnServerHolder Holder(string name, string ip, string city, string country, string code, float lat, float lon)
    {
        return new VpnServerHolder(new VpnServer { Name = name, IP = ip, City = city, Country = country, CountryCode = code, Lat = lat, Lon = lon });
    }

    private static readonly VpnServerHolder Tokyo = Holder("Tokyo", "127.0.0.4", "Tokyo", "Japan", "JP", 35.68f, 139.69f);
    private static readonly VpnServerHolder Frankfurt = Holder("Frankfurt", "127.0.0.3", "Frankfurt", "Germany", "DE", 50.11f, 8.68f);
    private static readonly VpnServerHolder NewYork = Holder("New York", "127.0.0.2", "New York", "United States", "US", 40.71f, -74.01f);

    [Fact]
    public void ServerListFiltersAndPutsRecentFirst()
    {
        var panel = new ServerListPanel();
        // With an empty filter and a recent list of Tokyo then Frankfurt, each server adds a
        // name-and-code row followed by an address row. Recent servers come first, in the
        // recent-list order, and the rest follow.
        panel.SetServers(new[] { NewYork, Frankfurt, Tokyo }, "", new[] { "Tokyo", "Frankfurt" });
        Assert.Equal(new[] { "Tokyo\tJP", "127.0.0.4", "Frankfurt\tDE", "127.0.0.3", "New York\tUS", "127.0.0.2" }, panel.Buttons.Select(b => b.Label));
        // The filter matches the country name regardless of case. Address rows carry no tab, so
        // the single tabbed label means Frankfurt is the only server left.
        panel.SetServers(new[] { NewYork, Frankfurt, Tokyo }, "germany", new string[0]);
        Assert.Equal("Frankfurt\tDE", panel.Buttons.Single(b => b.Label.Contains("\t")).Label);
        // A filter made of the address digits without dots still picks out Tokyo as the first
        // match.
        panel.SetServers(new[] { NewYork, Frankfurt, Tokyo }, "127004", new string[0]);
        Assert.Same(Tokyo, panel.GetFirstFilteredServer());

        // The connected server's row can be clicked before any list is set.
        var fresh = new ServerListPanel();
        // Receives the server raised by ServerSelected.
        VpnServerHolder picked = null;
        fresh.ServerSelected += server => picked = server;
        // Only the current server is set, so row 0 holds it even though SetServers was never
        // called.
        fresh.SetCurrentServer(Tokyo);
        // A point 2 pixels inside row 0's rectangle, used for both the move and the press.
        var row = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, fresh.GetRowRect(0).X + 2, fresh.GetRowRect(0).Y + 2, 0);
        // A move is sent first, then the press that raises ServerSelected.
        fresh.HandleMouseMove(row);
        fresh.HandleMouseDown(row);
        Assert.Same(Tokyo, picked);
    }

    [Fact]
    public void ServerInfoShowsTheServerAndItsPing()
    {
        var panel = new ServerInfoPanel();
        // Tokyo is shared, so its Ping is reset to null to get the pending placeholder "...".
        Tokyo.Ping = null;
        panel.ShowServer(Tokyo, VpnConnectionState.Disconnected);
        Assert.Contains(panel.Buttons, b => b.Label == "In\tTokyo, Japan");
        Assert.Contains(panel.Buttons, b => b.Label == "Ping\t...");
        Tokyo.Ping = 12;
        // RefreshPing re-reads the holder's Ping. A positive value is shown in ms and -1 is shown
        // as Timeout.
        panel.RefreshPing();
        Assert.Contains(panel.Buttons, b => b.Label == "Ping\t12 ms");
        Tokyo.Ping = -1;
        panel.RefreshPing();
        Assert.Contains(panel.Buttons, b => b.Label == "Ping\tTimeout");
        // Marking the shown server connected turns the first-row button into DISCONNECT.
        panel.UpdateConnectionState("Tokyo", VpnConnectionState.Connected);
        Assert.Equal("DISCONNECT", panel.FirstRow.Text);
    }

    [Fact]
    public void AccountShowsTrialDaysLeftThenExpired()
    {
        // Points the web service at a local port from StandIns.FreePort and backdates the first
        // start by 3.5 days. The panel reports this as a trial with 11 days left.
        SettingsStore.SetAbsValue("WebServicesUrl", "http://127.0.0.1:" + StandIns.FreePort());
        SettingsStore.SetAbsValue<DateTime?>("FirstStart", DateTime.Now.AddDays(-3.5));
        var panel = new AccountPanel();
        Assert.Equal("License\ttrial", panel.Buttons[1].Label);
        Assert.Equal("\t11 days left", panel.Buttons[2].Label);
        // At 20 days the trial is expired and the first-row button offers activation. FirstStart
        // is cleared afterwards so other tests see no trial start.
        SettingsStore.SetAbsValue<DateTime?>("FirstStart", DateTime.Now.AddDays(-20));
        panel.RefreshLicense();
        Assert.Equal("\texpired", panel.Buttons[2].Label);
        Assert.Equal("ACTIVATE", panel.FirstRow.Text);
        SettingsStore.SetAbsValue<DateTime?>("FirstStart", null);
    }

    [Fact]
    public void LocationShowsThePlaceAndTraffic()
    {
        var panel = new LocationPanel();
        // Coordinates are shown with three decimals, after country and city and before the IP.
        panel.ShowLocation(new GeoLocation("127.0.0.1", "US", "United States", "Boston", 42.36, -71.06));
        Assert.Equal(new[] { "Country\tUnited States", "City\tBoston", "Latitude\t42.360", "Longitude\t-71.060", "IP\t127.0.0.1" },
            panel.Buttons.Take(5).Select(b => b.Label));
        // Arguments are the download rate, the upload rate, the total download and the total
        // upload. Units step by 1024, so 1536 shows as 1.5 KB/s and 3*1024*1024 as 3.0 MB.
        panel.UpdateTraffic(1536, 0, 3 * 1024 * 1024, 10);
        Assert.Contains(panel.Buttons, b => b.Label == "Traffic\t▼ 1.5 KB/s  ▲ 0 B/s");
        Assert.Contains(panel.Buttons, b => b.Label == "Total traffic\t▼ 3.0 MB  ▲ 10 B");
    }

    [Fact]
    public void TrafficRowsAreSummedIntoBucketsOfEachResolution()
    {
        // Each run uses its own temporary database file, and SettingsStore points the service at
        // it.
        var db = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        SettingsStore.SetAbsValue("TrafficDatabase", db);
        // Times are whole ticks from TextMatcher. Dividing and multiplying by 3600 truncates now
        // to a multiple of 3600, e.g. 7205 becomes 7200.
        var now = TextMatcher.DateTimeToTicks(DateTime.Now);
        var hour = now / 3600 * 3600;
        using (var connection = new SqliteConnection("Data Source=" + db))
        {
            connection.Open();
            var command = connection.CreateCommand();
            // Creates the schema from the repository's traffic.sql before any rows are inserted.
            command.CommandText = File.ReadAllText(Path.Combine(StandIns.Repo, "NConnect", "traffic.sql"));
            command.ExecuteNonQuery();
            // Rows are {time, upload, download}: two fall in the first minute of the hour and one
            // at hour+70 falls in the second minute.
            foreach (var row in new[] { new long[] { hour + 5, 100, 1000 }, new long[] { hour + 6, 50, 10 }, new long[] { hour + 70, 1, 2 } })
            {
                // Column order is time, address bytes, port 443, path, name, upload, download.
                // These positions give the indices 0, 1, 5 and 6 read back below.
                command.CommandText = "INSERT INTO traffic VALUES (@t, @a, 443, '/usr/bin/app', 'app', @u, @d)";
                // Parameters are cleared for each row because the same command object is reused.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@t", row[0]);
                command.Parameters.AddWithValue("@a", IPAddress.Parse("127.0.0.4").GetAddressBytes());
                command.Parameters.AddWithValue("@u", row[1]);
                command.Parameters.AddWithValue("@d", row[2]);
                command.ExecuteNonQuery();
            }
        }
        // The query covers the whole hour, from hour to hour+3599 inclusive.
        var from = TextMatcher.TicksToDateTime(hour);
        var to = TextMatcher.TicksToDateTime(hour + 3599);
        // Per-second resolution keeps all three rows separate.
        Assert.Equal(3, LicenseService.GetAll(from, to, TextMatcher.Resolution.Second).Count());
        var minutes = LicenseService.GetAll(from, to, TextMatcher.Resolution.Minute).ToList();
        // Minute buckets: the rows at hour+5 and hour+6 sum to 150 up and 1010 down under time
        // hour. The row at hour+70 forms the next bucket at hour+60.
        Assert.Equal(new object[] { hour, 150L, 1010L }, new[] { minutes[0][0], minutes[0][5], minutes[0][6] });
        Assert.Equal(hour + 60, minutes[1][0]);
        // One hour bucket sums all rows to 151 up and 1012 down, and keeps the address bytes in
        // column 1.
        var hours = LicenseService.GetAll(from, to, TextMatcher.Resolution.Hour).Single();
        Assert.Equal(new object[] { hour, 151L, 1012L }, new[] { hours[0], hours[5], hours[6] });
        Assert.Equal(IPAddress.Parse("127.0.0.4").GetAddressBytes(), hours[1]);
        // Clears the setting and removes the file so later tests start without it.
        SettingsStore.SetAbsValue<string>("TrafficDatabase", null);
        File.Delete(db);
    }

    [Fact]
    public void BearingWedgeEndsOnTheOwnPlaceAboveAndBelowTheLens()
    {
        // The lens centre is at (85, 610); one place lies above it, one below.
        foreach (var place in new[] { new Point(223, 238), new Point(300, 760) })
        {
            // Each place gets a fresh white 800x800 canvas. The bearing must leave a non-white
            // pixel near the place, whether it lies above or below the lens centre.
            using (var bitmap = new Bitmap(800, 800))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                var marker = new Marker();
                marker.SetLocation(place);
                // The lens is placed at (10, 535), and the marker is the own place the wedge
                // points to.
                PositionRenderer.DrawBearing(new Anchor { CanvasGraphics = graphics, LensLocation = new Point(10, 535), MyPlace = marker });
                // Checks the 3x3 block around the place, so a line ending one pixel off still
                // passes.
                Assert.Contains(new[] { -1, 0, 1 }.SelectMany(dx => new[] { -1, 0, 1 }.Select(dy => bitmap.GetPixel(place.X + dx, place.Y + dy))),
                    pixel => pixel.ToArgb() != Color.White.ToArgb());
            }
        }
    }

    [Fact]
    public void PanelIsDrawnIntoABitmap()
    {
        // The panel sits at (10, 10) and is drawn onto a new bitmap whose pixels start fully
        // transparent.
        var panel = new AccountPanel { Location = new Point(10, 10) };
        using (var bitmap = new Bitmap(300, 200))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            PanelRenderer.DrawPanel(new Anchor { CanvasGraphics = graphics, ClipRectangle = new Rectangle(0, 0, 300, 200) }, panel);
            // (10, 50) lies inside the panel and is filled with the inactive colour, while (5, 5)
            // lies outside it and stays transparent.
            Assert.Equal(AppConstants.InactiveColor.ToArgb(), bitmap.GetPixel(10, 50).ToArgb());
            Assert.Equal(0, bitmap.GetPixel(5, 5).A);
        }
    }

    [Fact]
    public void MapIsRenderedFromTheShippedData()
    {
        CountryMap[] map;
        // Loads country shapes from the embedded world.xml resource of the main assembly.
        using (var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("world.xml"))
        {
            map = CountryMap.LoadCountries(stream);
        }
        Assert.True(map.Length > 100);
        // Renders at scale 1 into 800x700. ToMercator gives pixel positions in the same space.
        using (var bitmap = CountryMap.Render(map, 1f, new Size(800, 700)))
        {
            // Points are (latitude, longitude). (5, 20) is on land and drawn in RGB 245, while
            // (30, -40) is open sea and left transparent.
            var africa = CountryMap.ToMercator(new PointF(5f, 20f));
            var atlantic = CountryMap.ToMercator(new PointF(30f, -40f));
            Assert.Equal(Color.FromArgb(245, 245, 245).ToArgb(), bitmap.GetPixel((int)africa.X, (int)africa.Y).ToArgb());
            Assert.Equal(0, bitmap.GetPixel((int)atlantic.X, (int)atlantic.Y).A);
            using (var blurred = CountryMap.ApplyBlur(bitmap))
            {
                // Walks the land point's row from x = 0 to the first non-transparent pixel of the
                // unblurred map. In the blurred copy, the pixel just left of it must be partly
                // transparent.
                var coast = Enumerable.Range(0, 800).Select(x => new Point(x, (int)africa.Y)).First(p => bitmap.GetPixel(p.X, p.Y).A > 0);
                Assert.InRange(blurred.GetPixel(coast.X - 1, coast.Y).A, 1, 254);
            }
        }

        // The lens background of one place is built anew for another zoom.
        PositionRenderer.SetShapes(map);
        // The private background builder takes two coordinates and a zoom. The same place at zoom
        // 2 must give a different bitmap object than at zoom 1.
        var background = typeof(PositionRenderer).GetMethod("GetMapBackgroundBitmap", BindingFlags.NonPublic | BindingFlags.Static);
        var first = background.Invoke(null, new object[] { 100f, 100f, 1f });
        Assert.NotSame(first, background.Invoke(null, new object[] { 100f, 100f, 2f }));
    }

    [Fact]
    public void ItemPanelClampsItsSizeAndHitTestsRowsAndEntries()
    {
        // Setting Size clamps each dimension separately: width to MinWidth..MaxWidth and height to
        // MinHeight..MaxHeight.
        var panel = new ServerListPanel { Location = new Point(100, 100) };
        panel.Size = new Size(5000, 10);
        Assert.Equal(new Size(panel.MaxWidth, panel.MinHeight), panel.Size);
        panel.Size = new Size(10, 5000);
        Assert.Equal(new Size(panel.MinWidth, panel.MaxHeight), panel.Size);
        // With the panel at (100, 100), row 1 is inset 5 pixels at each side, starts at y = 142
        // and is 15 pixels high.
        Assert.Equal(new Rectangle(105, 142, panel.Size.Width - 10, 15), panel.GetRowRect(1));
        // (110, 130) falls in row 0 and not in row 1.
        Assert.True(panel.IsPointInRow(new Point(110, 130), 0));
        Assert.False(panel.IsPointInRow(new Point(110, 130), 1));
        // The first entry is a Marker labelled REFRESH, and a point 2 pixels inside its location
        // hits it. (0, 0) lies outside the panel and hits nothing.
        var refresh = (Marker)panel.Entries.First();
        var inside = Point.Round(refresh.Location + new SizeF(2, 2));
        Assert.Equal("REFRESH", panel.GetTextAt(inside));
        Assert.Null(panel.FindEntryAt(new Point(0, 0)));
    }

    [Fact]
    public void RoundUpScaleGivesReadableMaxima()
    {
        // TrafficBoxRenderer is fetched by name and its private RoundUpScale by reflection.
        // Expected: 0 stays 0, 1500 → 2000, 25000 → 30000, 250000 → 300000, and 5000000 is already
        // round and stays.
        var round = typeof(MainWindow).Assembly.GetType("TrafficBoxRenderer").GetMethod("RoundUpScale", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(0L, round.Invoke(null, new object[] { 0L }));
        Assert.Equal(2000L, round.Invoke(null, new object[] { 1500L }));
        Assert.Equal(30000L, round.Invoke(null, new object[] { 25000L }));
        Assert.Equal(300000L, round.Invoke(null, new object[] { 250000L }));
        Assert.Equal(5000000L, round.Invoke(null, new object[] { 5000000L }));
    }

    [Fact]
    public void GetSamplesInRangeSwapsEndsAndChecksBounds()
    {
        // Five samples one second apart, at indices 0 to 4.
        var box = new TrafficBoxControl();
        var start = DateTime.Now;
        box.Samples = Enumerable.Range(0, 5).Select(i => new TrafficBucket(start.AddSeconds(i), new System.Collections.Generic.List<TrafficElement>())).ToArray();
        // The ends are given in reverse, so (3, 1) returns indices 3, 2, 1 in that order.
        var range = box.GetSamplesInRange(3, 1);
        Assert.Equal(new[] { start.AddSeconds(3), start.AddSeconds(2), start.AddSeconds(1) }, range.Select(b => b.Time));
        // Either end outside 0..4 gives null, and equal ends give one sample.
        Assert.Null(box.GetSamplesInRange(-1, 2));
        Assert.Null(box.GetSamplesInRange(0, 5));
        Assert.Single(box.GetSamplesInRange(4, 4));
    }

    /// <summary>
    /// Builds a box with one sample per argument, one second apart. Each sample holds a single
    /// element whose download is that value.
    /// </summary>
    private static TrafficBoxControl Box(params long[] downloads)
    {
        var box = new TrafficBoxControl();
        var start = DateTime.Now;
        box.Samples = downloads.Select((download, i) => new TrafficBucket(start.AddSeconds(i),
            new System.Collections.Generic.List<TrafficElement> { new TrafficElement(start, null, "app", "app", 0, download) })).ToArray();
        return box;
    }

    [Fact]
    public void TrafficBarsEndAtTheRightEdgeAndNoTrafficDrawsTheBaseline()
    {
        // Settings that affect layout are fixed so the pixel positions below hold: one box, no
        // info text, per-second samples.
        SettingsStore.SetAbsValue("SplitTrafficBox", false);
        SettingsStore.SetAbsValue("TrafficBoxInfoTextVisible", false);
        SettingsStore.SetAbsValue("TrafficBoxResolution", TextMatcher.Resolution.Second);
        foreach (var download in new[] { 5000L, 0L })
        {
            var box = Box(download, download, download);
            var body = box.BodyBounds;
            // With traffic, the test row is half way up the body. With none, it is the bottom
            // edge, where the baseline is drawn.
            var y = download == 0 ? body.Bottom : body.Y + body.Height / 2;
            using (var bitmap = new Bitmap(body.Right + 10, body.Bottom + 10))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                TrafficBoxRenderer.DrawTrafficBox(new Anchor { CanvasGraphics = graphics }, box);
                // Only the rightmost columns are drawn. The last column is coloured, while 4
                // pixels left of the edge and near the left side stay white.
                Assert.NotEqual(Color.White.ToArgb(), bitmap.GetPixel(body.Right - 1, y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(body.Right - 4, y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(body.X + 1, y).ToArgb());
            }
        }
    }

    [Fact]
    public void DraggingTheSelectionKeepsItsStartWhereThePressWas()
    {
        // 100 samples with no traffic.
        var box = Box(new long[100]);
        // Maps a sample index to an x coordinate counted from the right edge. Index 0 is the last
        // column of the body, and index 20 is 20 pixels to its left.
        System.Windows.Forms.MouseEventArgs At(int index) => new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1,
            box.BodyBounds.Right - index - 1, box.BodyBounds.Y + 20, 0);
        box.BeginPress(At(20));
        box.HandleMouseMove(At(10));
        // Press at 20 and drag to 10: the selection covers 10 to 20 inclusive, 11 samples.
        Assert.Equal(11, box.Selection.Count);
        // Dragging past the press to 30 gives 20 to 30, still 11 samples, and the start stays at
        // the pressed index 20.
        box.HandleMouseMove(At(30));
        Assert.Equal(11, box.Selection.Count);
        Assert.Equal(20, box.SelectionStart);
    }

    [Fact]
    public void MercatorRoundTripsAndPointsNorthUp()
    {
        // The PointF holds (latitude, longitude).
        var boston = new PointF(42.36f, -71.06f);
        var back = CountryMap.FromMercator(CountryMap.ToMercator(boston));
        // The projection and its inverse agree to three decimals.
        Assert.Equal(boston.X, back.X, 3);
        Assert.Equal(boston.Y, back.Y, 3);
        // Higher latitude maps to smaller y (north up), and larger longitude maps to larger x
        // (east right).
        Assert.True(CountryMap.ToMercator(new PointF(60, 0)).Y < CountryMap.ToMercator(new PointF(-10, 0)).Y);
        Assert.True(CountryMap.ToMercator(new PointF(0, 100)).X > CountryMap.ToMercator(new PointF(0, -100)).X);
    }

    [Fact]
    public void AddressesAreFoundAndLocated()
    {
        // An address inside surrounding text is found. Text without one, or with an octet above
        // 255, gives null.
        Assert.Equal(IPAddress.Parse("10.1.2.3"), IpAddressFinder.FindIpAddress("<ip>10.1.2.3</ip>"));
        Assert.Null(IpAddressFinder.FindIpAddress("no address"));
        Assert.Null(IpAddressFinder.FindIpAddress("999.1.1.1"));
        // The location lookup covers these loopback addresses. An address outside its ranges, an
        // IPv6 address and null all give null.
        Assert.Equal("Tokyo", IpHelper.GetLocation(IPAddress.Parse("127.0.0.4")).Value.GetCity());
        Assert.Equal("CA", IpHelper.GetLocation(IPAddress.Parse("127.9.9.9")).Value.GetCountryCode());
        Assert.Null(IpHelper.GetLocation(IPAddress.Parse("8.8.8.8")));
        Assert.Null(IpHelper.GetLocation(IPAddress.Parse("fe80::1")));
        Assert.Null(IpHelper.GetLocation(null));
    }

    [Fact]
    public void HashUtilSaltsThePasswordWithTheEmail()
    {
        // The hash matches StandIns.Hash on the same pair and changes with the email, so the email
        // acts as salt. Its length is 88 even for empty input.
        Assert.Equal(StandIns.Hash("pw", "a@b.c"), HashUtil.HashString("pw", "a@b.c"));
        Assert.NotEqual(HashUtil.HashString("pw", "a@b.c"), HashUtil.HashString("pw", "x@b.c"));
        Assert.Equal(88, HashUtil.HashString("", "").Length);
    }
}
