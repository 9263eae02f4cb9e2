/*
 * Drives the real main window through its own private fields and protected input handlers, reading
 * state by reflection and pumping the Windows Forms message loop until asynchronous work lands.
 * Each test opens a window with Open, waits with Pump, and acts with Click or by raising a dialog
 * row's click. It then checks labels, settings or the state field, and always closes through Shut
 * in a finally block. The constructor writes the settings every test relies on, and xunit builds a
 * new instance per test, so each test starts from them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NConnect;
using NConnectivity.VPN;
using Xunit;

/// <summary>
/// The client's jobs through the window Main creates, driven by its own handlers, against the
/// stand-ins and the service.
/// </summary>
[Collection("service")]
public class MainWindowTests
{
    private const string Email = "alice@example.com";
    /// <summary>
    /// The fixture shared by the 'service' collection, injected by xunit. Only its WebPort is read
    /// here.
    /// </summary>
    private readonly StandIns standIns;

    public MainWindowTests(StandIns standIns)
    {
        this.standIns = standIns;
        // Points the client's web calls at StandIns.WebPort on the loopback address.
        SettingsStore.SetAbsValue("WebServicesUrl", "http://127.0.0.1:" + standIns.WebPort);
        SettingsStore.SetAbsValue("VpnUsername", Email);
        // The stored password is StandIns.Hash of the password and email, the same form the login
        // test later expects the window to save.
        SettingsStore.SetAbsValue("VpnPassword", StandIns.Hash("wonderland", Email));
        SettingsStore.SetAbsValue("PreferredVPN", "OpenVPN");
        // With AutoConnect off, a window connects only when a test asks.
        // AutoConnectAtStartConnectsToTheLastServer turns it on for itself.
        SettingsStore.SetAbsValue("AutoConnect", false);
        SettingsStore.SetAbsValue("MinimizeOnConnect", false);
        SettingsStore.SetAbsValue("CustomVpnServers", "");
    }

    private static T Get<T>(MainWindow window, string field)
    {
        // GetField returns null for an unknown name, so a mistyped field fails with
        // NullReferenceException rather than an assertion. The cast to T throws if the field holds
        // another type.
        return (T)typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    private static object Call(object target, string method, params object[] args)
    {
        // Looks up by name alone, so the name must belong to a single overload among the public
        // and non-public instance methods. The protected Control handlers such as OnMouseDown are
        // reached this way.
        return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(target, args);
    }

    private static bool Pump(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // The window belongs to this thread, so its timers, invoked callbacks and input only run
        // while DoEvents is called here. The 20 ms sleep keeps the loop from spinning.
        while (DateTime.Now < end && !condition())
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // Checked once more after the deadline, so a condition that came true during the last
        // sleep still counts.
        return condition();
    }

    private static MainWindow Open(bool waitForServers = true)
    {
        var window = new MainWindow();
        window.Show();
        if (waitForServers)
        {
            // Servers only arrive after a login with the stored credentials. The login test passes
            // false because it starts with no password stored.
            Assert.True(Pump(() => Get<VpnServerHolder[]>(window, "servers").Length > 0), "no servers");
        }
        return window;
    }

    private static void Shut(MainWindow window)
    {
        try
        {
            // Disconnects first and ignores any failure, because a connected window answers Close
            // with a question dialog instead of closing, as the connect test shows.
            new VpnService().Disconnect();
        }
        catch (Exception)
        {
        }
        // pendingServer is reset by reflection before Close. The auto-connect test reads this
        // field to see which server was used.
        typeof(MainWindow).GetField("pendingServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, null);
        window.Close();
        window.Dispose();
    }

    private static ItemPanel Dialog(MainWindow window) => Get<ItemPanel>(window, "dialog");

    private static void Click(MainWindow window, Point point)
    {
        // Left button, one click. The move comes first so the window sets its hovered server
        // before the press, as a real pointer would.
        var args = new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0);
        Call(window, "OnMouseMove", args);
        Call(window, "OnMouseDown", args);
        Call(window, "OnMouseUp", args);
    }

    private static Point MarkerOf(MainWindow window, string name)
    {
        // Single throws if the name is missing or listed twice.
        var server = Get<VpnServerHolder[]>(window, "servers").Single(s => s.Name == name);
        // Uses the window's current mapScale, so the point follows any zoom. The centre uses
        // integer halves: bounds at X 100 with width 11 give X 105.
        var bounds = GeometryExtensions.GetBounds(server, PointF.Empty, Get<float>(window, "mapScale"), 1f, 0);
        return new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
    }

    [Fact]
    public void LoginShowsServersOnTheMapAndInTheListAndRefusesEmptyFields()
    {
        // With no stored password, the window starts on the login dialog and has no servers, hence
        // Open(false).
        SettingsStore.SetAbsValue<string>("VpnPassword", null);
        var window = Open(false);
        try
        {
            Assert.True(Pump(() => Dialog(window) is LoginDialog));
            var login = Dialog(window);
            var email = Get<TextBox>(window, "emailBox");
            var password = Get<TextBox>(window, "passwordBox");
            // An empty email is refused with a message dialog whose first row returns to the login
            // dialog.
            email.Text = "";
            login.Rows[0].RaiseClick();
            Assert.Equal("Please enter your email", Dialog(window).Subtitle);
            Dialog(window).Rows[0].RaiseClick();
            Assert.True(Pump(() => Dialog(window) is LoginDialog));
            // Both fields are set before each attempt rather than relying on values typed earlier.
            Get<TextBox>(window, "emailBox").Text = Email;
            Get<TextBox>(window, "passwordBox").Text = "";
            Dialog(window).Rows[0].RaiseClick();
            Assert.Equal("Please enter your password", Dialog(window).Subtitle);
            Dialog(window).Rows[0].RaiseClick();
            Pump(() => Dialog(window) is LoginDialog);
            Get<TextBox>(window, "emailBox").Text = Email;
            Get<TextBox>(window, "passwordBox").Text = "wonderland";
            Dialog(window).Rows[0].RaiseClick();
            // A valid login fills the three servers the local web service lists and closes the
            // dialog.
            Assert.True(Pump(() => Get<VpnServerHolder[]>(window, "servers").Length == 3));
            Assert.Null(Dialog(window));
            var list = Get<ServerListPanel>(window, "serverListPanel");
            Assert.Contains(list.Buttons, b => b.Label == "Tokyo\tJP");
            // The window saves the hash, not the typed password, matching the value the
            // constructor stores.
            Assert.Equal(StandIns.Hash("wonderland", Email), SettingsStore.GetAbsValue<string>("VpnPassword", null, true));

            // The search matches on country as well as on the row labels: 'germany' leaves the
            // Frankfurt row followed by one row labelled with an address.
            Get<TextBox>(window, "searchBox").Text = "germany";
            Assert.Equal(new[] { "Frankfurt\tDE", "127.0.0.3" }, list.Buttons.Select(b => b.Label));
            Get<TextBox>(window, "searchBox").Text = "";
        }
        finally
        {
            Shut(window);
        }
    }

    [Fact]
    public void SelectingAServerShowsItsInfoAndPing()
    {
        var window = Open();
        try
        {
            // Clicking a marker selects its server and fills the info panel. The ping row appears
            // only after a measurement finishes, hence Pump.
            Click(window, MarkerOf(window, "Frankfurt"));
            var info = Get<ServerInfoPanel>(window, "serverInfoPanel");
            Assert.Contains(info.Buttons, b => b.Label == "In\tFrankfurt, Germany");
            Assert.True(Pump(() => info.Buttons.Any(b => b.Label.StartsWith("Ping\t") && b.Label.EndsWith(" ms"))));
            // A move with no button pressed only updates hovered, without selecting anything.
            Call(window, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, MarkerOf(window, "Tokyo").X, MarkerOf(window, "Tokyo").Y, 0));
            Assert.Equal("Tokyo", Get<VpnServerHolder>(window, "hovered").Name);
            using (var bitmap = new Bitmap(window.ClientSize.Width, window.ClientSize.Height))
            {
                window.DrawToBitmap(bitmap, window.ClientRectangle);
                var tokyo = MarkerOf(window, "Tokyo");
                // ToArgb of zero is transparent black, so any other colour means something was
                // painted at the centre of Tokyo's marker.
                Assert.NotEqual(0, bitmap.GetPixel(tokyo.X, tokyo.Y).ToArgb());
            }
            var scale = Get<float>(window, "mapScale");
            // A wheel delta of 120 is one notch, which multiplies mapScale by
            // AppConstants.MapScaleStep. The result is compared to three decimal places.
            Call(window, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 120));
            Assert.Equal(scale * AppConstants.MapScaleStep, Get<float>(window, "mapScale"), 3);
        }
        finally
        {
            Shut(window);
        }
    }

    [Fact]
    public void ConnectOverOpenVpnAsksBeforeSwitchingAndExitAsksWhileConnected()
    {
        var window = Open();
        try
        {
            var info = Get<ServerInfoPanel>(window, "serverInfoPanel");
            Click(window, MarkerOf(window, "Tokyo"));
            // FirstRow of the info panel is the connect button for the selected server. Its text
            // flips to DISCONNECT once connected.
            info.FirstRow.RaiseClick();
            Assert.True(Pump(() => Get<VpnConnectionState>(window, "state") == VpnConnectionState.Connected));
            Assert.Equal("DISCONNECT", info.FirstRow.Text);
            // The connected server is moved to the top of the list.
            Assert.Equal("Tokyo\tJP", Get<ServerListPanel>(window, "serverListPanel").Buttons[0].Label);
            Assert.Equal("Tokyo: Connected", Get<FadingStatus>(window, "badge").Message);

            // Close while connected is refused: the window stays visible and asks before
            // disconnecting. CloseDialog dismisses the question without acting.
            window.Close();
            Assert.True(window.Visible);
            Assert.Equal("Disconnect VPN and exit?", Dialog(window).Subtitle);
            Call(window, "CloseDialog");

            Click(window, MarkerOf(window, "Frankfurt"));
            // Connect on a different server while connected asks before switching instead of
            // connecting.
            info.FirstRow.RaiseClick();
            Assert.Equal("Disconnect from Tokyo and connect to Frankfurt?", Dialog(window).Subtitle);
            Call(window, "CloseDialog");

            Click(window, MarkerOf(window, "Tokyo"));
            // The same row on the connected server disconnects it.
            info.FirstRow.RaiseClick();
            Assert.True(Pump(() => Get<VpnConnectionState>(window, "state") == VpnConnectionState.Disconnected));
            Assert.Equal("CONNECT", info.FirstRow.Text);

            // The state is forced to Connecting by reflection. Close in that state shows a wait
            // message naming the last server, Tokyo.
            typeof(MainWindow).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, VpnConnectionState.Connecting);
            window.Close();
            Assert.Equal("Please wait, you are still connecting to Tokyo.", Dialog(window).Subtitle);
        }
        finally
        {
            Shut(window);
        }
    }

    [Fact]
    public void AutoConnectAtStartConnectsToTheLastServer()
    {
        SettingsStore.SetAbsValue("AutoConnect", true);
        // LastVpnConnects is a JSON list of tuples: Item1 is the server name, Item2 the protocol
        // and Item3 a flag. With AutoConnect on, the window connects to the first entry once the
        // servers load.
        SettingsStore.SetAbsValue("LastVpnConnects", "[{\"Item1\":\"Frankfurt\",\"Item2\":\"OpenVPN\",\"Item3\":false}]");
        var window = Open();
        try
        {
            Assert.True(Pump(() => Get<VpnConnectionState>(window, "state") == VpnConnectionState.Connected));
            // pendingServer keeps the name of the server the connection was made to.
            Assert.Equal("Frankfurt", Get<string>(window, "pendingServer"));
        }
        finally
        {
            Shut(window);
            // Set back here as well, because the value stays in the settings file after this test.
            SettingsStore.SetAbsValue("AutoConnect", false);
        }
    }

    [Fact]
    public void AskMeEachTimeShowsTheProtocolDialog()
    {
        // An empty PreferredVPN means no fixed protocol, so connecting opens the protocol dialog.
        SettingsStore.SetAbsValue("PreferredVPN", "");
        var window = Open();
        try
        {
            Click(window, MarkerOf(window, "Frankfurt"));
            Get<ServerInfoPanel>(window, "serverInfoPanel").FirstRow.RaiseClick();
            var protocols = Assert.IsType<VpnProtocolDialog>(Dialog(window));
            protocols.Rows.Single(r => r.Text == "PPTP").RaiseClick();
            // PPTP is expected to end in the Error state here rather than connect.
            Assert.True(Pump(() => Get<VpnConnectionState>(window, "state") == VpnConnectionState.Error));
        }
        finally
        {
            Shut(window);
        }
    }

    [Fact]
    public void LocationTrafficAndTheTrafficGraphFillIn()
    {
        // A fresh database under the temp folder, named by a GUID, so no earlier traffic counts.
        var db = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        SettingsStore.SetAbsValue("TrafficDatabase", db);
        // Second resolution lets a row written three seconds ago land among the box's samples.
        SettingsStore.SetAbsValue("TrafficBoxResolution", TextMatcher.Resolution.Second);
        using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + db))
        {
            connection.Open();
            var command = connection.CreateCommand();
            // Creates the schema from the repository's traffic.sql, then adds one row stamped
            // three seconds ago in TextMatcher ticks. Its last column is 900, which later shows as
            // DownloadTotal.
            command.CommandText = File.ReadAllText(Path.Combine(StandIns.Repo, "NConnect", "traffic.sql")) +
                "INSERT INTO traffic VALUES (" + TextMatcher.DateTimeToTicks(DateTime.Now.AddSeconds(-3)) + ", NULL, NULL, '/usr/bin/app', 'app', 700, 900);";
            command.ExecuteNonQuery();
        }
        var window = Open();
        try
        {
            var location = Get<LocationPanel>(window, "locationPanel");
            // The city and the IP come from the local web service.
            Assert.True(Pump(() => location.Buttons.Any(b => b.Label == "City\tBoston")));
            Assert.Contains(Get<AccountPanel>(window, "accountPanel").Buttons, b => b.Label == "IP\t127.0.0.1");
            // A total that still ends in '...' is not taken as filled in.
            Assert.True(Pump(() => location.Buttons.Any(b => b.Label.StartsWith("Total traffic\t▼ ") && !b.Label.EndsWith("..."))));
            var box = Get<TrafficBoxControl>(window, "trafficBox");
            // Waits for exactly 1000 samples, one of which carries the 900 from the inserted row.
            Assert.True(Pump(() => box.Samples.Length == 1000 && box.Samples.Any(s => s.DownloadTotal == 900)));
        }
        finally
        {
            Shut(window);
            // Clears the setting and deletes the file, so later tests use the default database.
            SettingsStore.SetAbsValue<string>("TrafficDatabase", null);
            File.Delete(db);
        }
    }

    [Fact]
    public void ActivationAsksTheLicenceServiceWhichRefuses()
    {
        var window = Open();
        try
        {
            // The account panel's first row opens the activation dialog. Its second row sends the
            // request, whose refusal arrives asynchronously.
            Get<AccountPanel>(window, "accountPanel").FirstRow.RaiseClick();
            Assert.Equal("ACTIVATION", Dialog(window).Title);
            Dialog(window).Rows[1].RaiseClick();
            Assert.True(Pump(() => Dialog(window)?.Subtitle == "The licence service did not activate this copy."));
        }
        finally
        {
            Shut(window);
        }
    }

    [Fact]
    public void TrayMenuSettingsMinimizeAndRestore()
    {
        // Starts with DnsLeak off, so the menu item turns it on.
        SettingsStore.SetAbsValue("DnsLeak", false);
        var window = Open();
        try
        {
            // Xvfb has no window manager to carry out a minimize: the step it would start is called.
            Call(window, "MinimizeToTray");
            // Minimizing creates the tray icon and hides the window. Restoring drops the icon
            // again, leaving the field null.
            Assert.NotNull(Get<NotifyIcon>(window, "trayIcon"));
            Assert.False(window.Visible);
            var menu = Get<NotifyIcon>(window, "trayIcon").ContextMenuStrip;
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Enable DNS Leak Protection").PerformClick();
            Assert.True(SettingsStore.GetAbsValue("DnsLeak", false, true));
            var port = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Preferred OpenVPN Port");
            // The TCP 443 choice stores both the TCP preference and the port.
            port.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "TCP 443 (just works)").PerformClick();
            Assert.True(SettingsStore.GetAbsValue<bool?>("PreferredOpenVPN_TCP", null, true));
            Assert.Equal(443, SettingsStore.GetAbsValue("OpenVPNPort", -1, true));
            // Default and a second DNS click undo both changes, because the constructor does not
            // reset these keys and they stay in the settings file for later tests.
            port.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Default").PerformClick();
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Enable DNS Leak Protection").PerformClick();
            Get<ServerListPanel>(window, "serverListPanel").Collapse();
            // Reset UI Layout reopens the server list collapsed just before.
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Reset UI Layout").PerformClick();
            Assert.True(Get<ServerListPanel>(window, "serverListPanel").IsOpen);
            Call(window, "RestoreFromTray");
            Assert.True(window.Visible);
            Assert.Null(Get<NotifyIcon>(window, "trayIcon"));
        }
        finally
        {
            Shut(window);
        }
    }

    [Fact]
    public void NetworkErrorOffersRepairAndUpdateAndErrorDialogsShow()
    {
        var window = Open();
        try
        {
            // A free port with nothing listening makes the next location request fail.
            SettingsStore.SetAbsValue("WebServicesUrl", "http://127.0.0.1:" + StandIns.FreePort());
            Call(window, "RefreshLocation");
            Assert.True(Pump(() => Dialog(window)?.Title == "NETWORK ERROR"));
            // A SerializationException from the service is shown as needing an update, a different
            // dialog from other errors.
            Call(window, "ShowServiceError", new System.Runtime.Serialization.SerializationException());
            Assert.Equal("UPDATE REQUIRED", Dialog(window).Title);
            // Any other exception shows ERROR, with its message at the start of the subtitle.
            window.ShowError(new InvalidOperationException("broken"));
            Assert.Equal("ERROR", Dialog(window).Title);
            Assert.StartsWith("broken", Dialog(window).Subtitle);
            string report = null;
            // The report form is handled from another thread. It waits up to 20 s for an open
            // ErrorReport, then reads MailUri and closes the form through Invoke on the form's own
            // thread. If no form appears, report stays null and the assertions below fail.
            var watcher = new Thread(() =>
            {
                ErrorReport form = null;
                StandIns.WaitFor(() => (form = Application.OpenForms.OfType<ErrorReport>().FirstOrDefault()) != null, 20);
                form?.Invoke(new Action(() => { report = form.MailUri; form.Close(); }));
            });
            watcher.Start();
            // The first row of the error dialog opens the report form; Join then waits for the
            // watcher to finish.
            Dialog(window).Rows[0].RaiseClick();
            watcher.Join();
            Assert.StartsWith("mailto:" + AppConstants.SupportEmail, report);
            // The message reaches the mail link percent-encoded, so it is decoded before the
            // check.
            Assert.Contains("broken", Uri.UnescapeDataString(report));
        }
        finally
        {
            Shut(window);
        }
    }
}

/// <summary>
/// Being in the 'service' collection gives this class the same StandIns fixture, and xunit does not
/// run it at the same time as MainWindowTests.
/// </summary>
[Collection("service")]
public class ServiceStoppedTests
{
    public ServiceStoppedTests(StandIns standIns)
    {
    }

    [Fact]
    public void ServiceStoppedDialogStartsTheServiceThroughNet()
    {
        // Stops the running service by matching its command line, then waits up to 10 s for the
        // file in /tmp to be gone.
        StandIns.Run("pkill", "-f SeriousBit.NetBalancer.Service.exe");
        StandIns.WaitFor(() => !File.Exists("/tmp/NetBalancerConnect"), 10);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the client's build output first on PATH, so the program the client runs to start
        // the service is found there.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(StandIns.Repo, "NConnect", "bin", "Debug", "net48") + ":" + path);
        var window = new MainWindow();
        try
        {
            window.Show();
            var start = DateTime.Now.AddSeconds(20);
            // Pumps messages without sleeping for up to 20 s, until the stopped-service dialog
            // shows.
            while (DateTime.Now < start && (typeof(MainWindow).GetField("dialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window) as ItemPanel)?.Title != "SERVICE STOPPED")
            {
                Application.DoEvents();
            }
            var dialog = (ItemPanel)typeof(MainWindow).GetField("dialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
            Assert.Equal("SERVICE STOPPED", dialog.Title);
            // The dialog's first row starts the service. Up to 40 s are then allowed for servers
            // to load, and the test passes if the service answers again.
            dialog.Rows[0].RaiseClick();
            var end = DateTime.Now.AddSeconds(40);
            while (DateTime.Now < end && ((NConnect.VpnServerHolder[])typeof(MainWindow).GetField("servers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).Length == 0)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(new VpnService().IsAvailable());
        }
        finally
        {
            // PATH is put back even when an assertion failed.
            Environment.SetEnvironmentVariable("PATH", path);
            window.Close();
            window.Dispose();
        }
    }
}
