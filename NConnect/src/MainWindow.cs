/*
 * Runs the client's main window. OnPaint draws the world map, the server marks, the panels and at
 * most one dialog, and mouse input is routed to them. Login and server loading go through
 * VpnService on pool threads and return to the UI thread with BeginInvoke. A 500 ms timer then
 * polls the service state, traffic and active connections, and repaints. The fields servers,
 * selected, hovered, pendingServer, state and dialog are shared by input handlers, polling and
 * painting. stopRequest is handed to the traffic history and the pinger, and is set when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using NConnect;
using NConnectivity.VPN;
using SeriousBit.NetBalancer.Core.Connections;

/// <summary>
/// The client's window: the map with the servers, the panels and dialogs over it, and the tray
/// icon; it joins them to the service through VpnService.
/// </summary>
public class MainWindow : Form
{
    /// <summary>
    /// Manual-reset, so once set it stays set for every waiter. It is only set when the window
    /// closes or Exit runs.
    /// </summary>
    private readonly ManualResetEvent stopRequest = new ManualResetEvent(false);
    private readonly VpnService service = new VpnService();
    private readonly CountryMap[] map;
    private readonly AccountPanel accountPanel = new AccountPanel();
    private readonly LocationPanel locationPanel = new LocationPanel();
    private readonly ServerListPanel serverListPanel = new ServerListPanel();
    private readonly ServerInfoPanel serverInfoPanel = new ServerInfoPanel();
    private readonly TrafficBoxControl trafficBox = new TrafficBoxControl();
    private readonly TextBox emailBox = new TextBox { Width = 200 };
    private readonly TextBox passwordBox = new TextBox { Width = 200, UseSystemPasswordChar = true };
    private readonly TextBox searchBox = new TextBox { Width = 150 };
    private readonly TextElement statusText = new TextElement { Font = AppConstants.TitleFont, Brush = Brushes.DimGray, Location = new PointF(10, 10) };
    private readonly ImageElement menuButton = new ImageElement(ResourceLoader.LoadImage("ButtonAlt.png"), ResourceLoader.LoadImage("ButtonMouseOverAlt.png"));
    private readonly Marker userPlace = new Marker { Text = AppConstants.UserLocationLabel };
    private readonly TrafficHistory trafficHistory;
    private readonly ServerPinger pinger;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
    /// <summary>
    /// Empty until a login succeeds, and emptied again when polling the service fails. While it is
    /// empty, Poll does not call the service.
    /// </summary>
    private VpnServerHolder[] servers = new VpnServerHolder[0];
    private VpnServerHolder selected;
    private VpnServerHolder hovered;
    /// <summary>
    /// Name of the server last asked to connect. The polled state is read as this server's state,
    /// and servers are matched to it by Name.
    /// </summary>
    private string pendingServer;
    private VpnConnectionState state = VpnConnectionState.Disconnected;
    /// <summary>
    /// The single open dialog, or null. Showing another dialog replaces it. While it is set, it
    /// takes all mouse input and the map is drawn blurred.
    /// </summary>
    private ItemPanel dialog;
    private FadingStatus badge;
    /// <summary>
    /// The rendered map, cached at mapScale. Setting it to null makes the next paint render it
    /// again.
    /// </summary>
    private Bitmap mapBitmap;
    private Bitmap blurredMap;
    private float mapScale = 1f;
    private GeoLocation userLocation;
    private NetworkConnection[] connections = new NetworkConnection[0];
    private NotifyIcon trayIcon;
    private Point mouse;
    /// <summary>
    /// -1 means there is no earlier sample, so the first poll reports a speed of zero instead of
    /// the whole counter total.
    /// </summary>
    private long lastReceived = -1;
    private long lastSent = -1;
    /// <summary>
    /// Lets the auto-connect run at most once per window, even when the server list is loaded again
    /// after a refresh or an error.
    /// </summary>
    private bool autoConnectDone;

    public MainWindow()
    {
        Text = AppConstants.FullAppName;
        ClientSize = new Size(1000, 700);
        DoubleBuffered = true;
        BackColor = Color.FromArgb(220, 230, 240);
        Icon = ResourceLoader.LoadIcon();
        KeyPreview = true;
        // Country shapes are loaded once from the embedded world.xml and shared with
        // PositionRenderer.
        using (var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("world.xml"))
        {
            map = CountryMap.LoadCountries(stream);
        }
        PositionRenderer.SetShapes(map);
        searchBox.TextChanged += (s, e) => ShowServers();
        Controls.Add(searchBox);
        Controls.Add(emailBox);
        Controls.Add(passwordBox);
        // The real text boxes stay hidden until the login dialog asks for them; PlaceLoginBoxes
        // then positions them over the drawn dialog.
        emailBox.Visible = passwordBox.Visible = false;
        emailBox.Text = SettingsStore.GetAbsValue("VpnUsername", "", true);

        foreach (var panel in Panels)
        {
            // Any panel's repaint request repaints the whole window; the area it passes is
            // ignored.
            panel.InvalidateRequested += area => Invalidate();
        }
        serverListPanel.ServerSelected += Select;
        // A server's menu request selects that server and then goes through the same connect logic
        // as the info panel's button.
        serverListPanel.ServerMenuRequested += server => { Select(server); Connect(server); };
        // A list refresh logs in again with the stored account.
        serverListPanel.Refreshed += () => LoadServers(null, SettingsStore.GetAbsValue("VpnUsername", "", true), SettingsStore.GetAbsValue("VpnPassword", "", true));
        // The pinned server is always the selected one, whatever server the event carries.
        serverListPanel.PinnedChanged += server => serverListPanel.SetPinnedServer(selected);
        // The info panel's button always acts on the currently selected server.
        serverInfoPanel.FirstRow.Clicked += button => Connect(selected);
        locationPanel.FirstRow.Clicked += button => RefreshLocation();
        accountPanel.ActivateClicked += ShowActivation;
        accountPanel.FirstRow.Clicked += button => ShowActivation();
        trafficBox.SelectionChanged += (buckets, resolution) => Invalidate();
        menuButton.Location = new PointF(10, 40);

        trafficHistory = new TrafficHistory(stopRequest);
        // The pinger reads servers through this lambda, so after a reload it sees the new array.
        pinger = new ServerPinger(stopRequest, () => servers);
        // Marshalled with BeginInvoke so panels are only touched on the UI thread. Only the
        // selected server's info panel needs its ping redrawn.
        pinger.PingCompleted += result => BeginInvoke(new MethodInvoker(() =>
        {
            if (result.VpnServer == selected)
            {
                serverInfoPanel.RefreshPing();
            }
            Invalidate();
        }));
        // A Windows Forms timer, so Poll runs on the UI thread and never overlaps itself.
        timer.Tick += (s, e) => Poll();
        LayoutPanels();
    }

    /// <summary>
    /// The info panel knows no failed or reconnecting state: a failed connect shows as
    /// disconnected, a reconnect as connecting.
    /// </summary>
    private VpnConnectionState PanelState => state == VpnConnectionState.Error || state == VpnConnectionState.TimeOut
        ? VpnConnectionState.Disconnected
        : state == VpnConnectionState.Reconnecting ? VpnConnectionState.Connecting : state;

    private IEnumerable<ItemPanel> Panels => new ItemPanel[] { accountPanel, locationPanel, serverListPanel, serverInfoPanel, trafficBox };

    /// <summary>
    /// The dialog when one is open, else the open panels, topmost first.
    /// </summary>
    private IEnumerable<ItemPanel> MousePanels => dialog != null ? new[] { dialog } : Panels.Where(p => p.IsOpen).Reverse();

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        trafficHistory.Start();
        timer.Start();
        // Called only once the window is shown, so its handle exists for the BeginInvoke calls
        // that Start, LoadServers and RefreshLocation make from pool threads.
        Start();
        RefreshLocation();
    }

    /// <summary>
    /// Logs in with the stored account, or asks for one; tells when the service cannot be reached.
    /// </summary>
    private void Start()
    {
        if (!service.IsAvailable())
        {
            // The dialog's start action starts the service on a pool thread. It then runs Start
            // again on the UI thread whether or not that worked, so a service that is still
            // unreachable brings this dialog back.
            ShowDialog(DialogFactory.CreateServiceStoppedDialog(() => { }, (elevated, onStarted) => ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    ServiceStarter.StartNetBalancerService();
                    BeginInvoke(new MethodInvoker(Start));
                }
                catch (Exception)
                {
                    BeginInvoke(new MethodInvoker(Start));
                }
            })));
            return;
        }
        var email = SettingsStore.GetAbsValue("VpnUsername", "", true);
        var password = SettingsStore.GetAbsValue("VpnPassword", "", true);
        // Blank means null, empty or whitespace. Either value missing sends the user to the login
        // dialog.
        if (Filters.IsBlank(email) || Filters.IsBlank(password))
        {
            ShowLogin();
        }
        else
        {
            LoadServers(null, email, password);
        }
    }

    private void ShowLogin()
    {
        ShowDialog(DialogFactory.CreateLoginDialog(busy =>
        {
            emailBox.Visible = passwordBox.Visible = busy;
            PlaceLoginBoxes();
        }, ShowError, LoadServers, emailBox, passwordBox));
        // Placed again after ShowDialog has centred the dialog, because the boxes are positioned
        // from the dialog's location.
        PlaceLoginBoxes();
    }

    private void PlaceLoginBoxes()
    {
        if (dialog is LoginDialog)
        {
            // The offsets match the drawn fields. A dialog at (300, 200) puts the e-mail box at
            // (375, 232) and the password box at (375, 258).
            emailBox.Location = new Point(dialog.Location.X + 75, dialog.Location.Y + 32);
            passwordBox.Location = new Point(dialog.Location.X + 75, dialog.Location.Y + 58);
        }
    }

    /// <summary>
    /// An unhandled error: the error dialog, with a report to send.
    /// </summary>
    public void ShowError(Exception ex)
    {
        ShowDialog(DialogFactory.CreateErrorDialog(this, ex.Message, ex, ex.ToString()));
    }

    private void ShowError(string message)
    {
        // ShowLogin is handed to the message dialog, the same as for a failed login in
        // LoadServers.
        ShowDialog(new MessageDialog(Localizer.Translate("ERROR", 142), message, null, null, ShowLogin));
    }

    /// <summary>
    /// Fetches the servers for the account through the service (the loading dialog meanwhile),
    /// then shows them on the map and in the list, ordered by the recent connects.
    /// </summary>
    private void LoadServers(LoginDialog login, string email, string passwordHash)
    {
        // The loading dialog replaces any login dialog. It stays until the fetch ends in an error,
        // a message or CloseDialog.
        ShowDialog(DialogFactory.CreateServerLoadingDialog(ClientRectangle));
        ThreadPool.QueueUserWorkItem(o =>
        {
            Events.VpnServer[] fetched;
            try
            {
                fetched = service.FetchServers(email, passwordHash);
            }
            catch (Exception ex)
            {
                // A failure is shown on the UI thread and ends the load without touching servers
                // or the stored account.
                BeginInvoke(new MethodInvoker(() => ShowServiceError(ex)));
                return;
            }
            BeginInvoke(new MethodInvoker(() =>
            {
                // An empty answer counts as a failed login. The account is stored only after
                // servers have come back.
                if (fetched.Length == 0)
                {
                    ShowDialog(new MessageDialog(Localizer.Translate("LOGIN"), Localizer.Translate("Wrong e-mail or password, or no servers for this account."), null, null, ShowLogin));
                    return;
                }
                // The values passed in become the stored account, so the next Start logs in
                // without asking.
                SettingsStore.SetAbsValue("VpnUsername", email);
                SettingsStore.SetAbsValue("VpnPassword", passwordHash);
                emailBox.Visible = passwordBox.Visible = false;
                CloseDialog();
                // The list shown is built from the service's custom servers followed by its cached
                // ones, visible ones only. It is not built from the fetched array itself.
                servers = service.GetCustomServers().Concat(service.GetCachedServers()).Where(s => s.Visible)
                    .Select(s => new VpnServerHolder(s)).ToArray();
                ShowServers();
                pinger.Start();
                AutoConnect();
            }));
        });
    }

    private void ShowServers()
    {
        // The order comes from the names in the service's server list, and the search box text
        // filters the list. This runs on every keystroke in the search box.
        var order = service.GetServerList().Select(s => s.Item1).ToArray();
        serverListPanel.SetServers(servers, searchBox.Text, order);
        Invalidate();
    }

    private void AutoConnect()
    {
        var last = service.LoadRecentConnects().FirstOrDefault();
        if (autoConnectDone || last == null || !SettingsStore.GetAbsValue("AutoConnect", false, true))
        {
            return;
        }
        // Marked done before the server is looked up, so a recent server that is no longer in the
        // list is not tried again.
        autoConnectDone = true;
        var server = servers.FirstOrDefault(s => s.Name == last.Item1);
        if (server != null)
        {
            Select(server);
            // The recent entry holds the server name and the protocol last used with it.
            ConnectWith(server, last.Item2);
        }
    }

    private void Select(VpnServerHolder server)
    {
        selected = server;
        // Only the server being connected shows the live state; any other selection shows as
        // disconnected.
        serverInfoPanel.ShowServer(server, server != null && server.Name == pendingServer ? PanelState : VpnConnectionState.Disconnected);
        serverInfoPanel.Expand();
        Invalidate();
    }

    /// <summary>
    /// The info panel's button: disconnects from the server it shows, asks before switching
    /// servers, else connects with the preferred protocol, asking when it is "Ask me each time".
    /// </summary>
    private void Connect(VpnServerHolder server)
    {
        if (server == null)
        {
            return;
        }
        // For the same server while a connect is active or under way, the button acts as
        // disconnect. After an error or timeout it connects again instead.
        if (server.Name == pendingServer && state != VpnConnectionState.Disconnected && state != VpnConnectionState.Error && state != VpnConnectionState.TimeOut)
        {
            Disconnect();
            return;
        }
        // For another server while connected or connecting, the user confirms first. Confirming
        // disconnects, then chooses a protocol for the new server.
        if (pendingServer != null && (state == VpnConnectionState.Connected || state == VpnConnectionState.Connecting))
        {
            ShowDialog(DialogFactory.CreateConnectDialog(pendingServer, server, action => action(), s => { Disconnect(); ChooseProtocol(s); }));
            return;
        }
        ChooseProtocol(server);
    }

    private void ChooseProtocol(VpnServerHolder server)
    {
        // An unset preference uses the built-in default protocol. Only an empty stored value makes
        // the user pick from the server's protocols.
        var preferred = SettingsStore.GetAbsValue("PreferredVPN", "OpenVPN", true);
        if (preferred != "")
        {
            ConnectWith(server, preferred);
            return;
        }
        // A server without a protocol list gives a dialog with no rows.
        var protocols = new VpnProtocolDialog(server.Protocols ?? new string[0]);
        foreach (var row in protocols.Rows)
        {
            // Each row is named by its protocol, and that text is what gets sent to the service.
            row.Clicked += button => { CloseDialog(); ConnectWith(server, button.Text); };
        }
        protocols.Location = new Point((ClientSize.Width - protocols.Size.Width) / 2, (ClientSize.Height - protocols.Size.Height) / 2);
        ShowDialog(protocols);
    }

    private void ConnectWith(VpnServerHolder server, string protocol)
    {
        // Set before the call, so it names this server even when the service throws. Poll then
        // reads the outcome into state.
        pendingServer = server.Name;
        try
        {
            service.Connect(server.Name, protocol, server.P2P);
        }
        catch (Exception ex)
        {
            ShowServiceError(ex);
        }
    }

    private void Disconnect()
    {
        try
        {
            service.Disconnect();
        }
        catch (Exception ex)
        {
            ShowServiceError(ex);
        }
    }

    /// <summary>
    /// A service that cannot be reached gets the service-stopped dialog; a service of another
    /// version (its answers do not deserialize) means the client needs an update; anything else is
    /// an error to report.
    /// </summary>
    private void ShowServiceError(Exception ex)
    {
        if (ex is System.Runtime.Serialization.SerializationException || ex is TypeLoadException || ex is MissingMethodException)
        {
            ShowDialog(DialogFactory.CreateUpdateRequiredDialog("Update required: the service and the client versions differ. Please install the latest version."));
        }
        else if (ex is System.Runtime.Remoting.RemotingException)
        {
            // An unreachable service restarts the flow in Start, which shows the service-stopped
            // dialog for as long as the service stays down.
            Start();
        }
        else
        {
            ShowDialog(DialogFactory.CreateErrorDialog(this, ex.Message, ex, ex.ToString()));
        }
    }

    /// <summary>
    /// Every half second: the connection state and messages from the service, the traffic, the
    /// active connections, the samples of the traffic history, and a repaint.
    /// </summary>
    private void Poll()
    {
        // The service is only asked once servers are loaded.
        if (servers.Length > 0)
        {
            try
            {
                var newState = service.GetState();
                service.TakeMessages();
                // OnStateChanged runs only when the state changes, not on every tick.
                if (newState != state)
                {
                    state = newState;
                    OnStateChanged();
                }
            }
            catch (Exception ex)
            {
                // Emptying servers stops further service calls here until a reload, so a broken
                // link raises one dialog rather than one per tick.
                servers = new VpnServerHolder[0];
                ShowServiceError(ex);
            }
        }
        // Panel state, connections, traffic and history samples refresh on every tick, even when
        // no servers are loaded.
        serverInfoPanel.UpdateConnectionState(pendingServer, PanelState);
        connections = NetworkConnection.GetActive();
        UpdateTraffic();
        trafficBox.Samples = trafficHistory.GetSamples();
        Invalidate();
    }

    private void OnStateChanged()
    {
        // The list marks a current server only while connected.
        serverListPanel.SetCurrentServer(state == VpnConnectionState.Connected ? servers.FirstOrDefault(s => s.Name == pendingServer) : null);
        // Settled states get a fading badge; Connecting and the other transitional states get
        // none.
        if (state == VpnConnectionState.Connected || state == VpnConnectionState.Disconnected || state == VpnConnectionState.Error || state == VpnConnectionState.TimeOut)
        {
            badge = new FadingStatus(pendingServer + ": " + state, new Point(ClientSize.Width / 2 - 110, 10), new Size(220, 40));
        }
        if (state == VpnConnectionState.Connected)
        {
            ShowServers();
            if (SettingsStore.GetAbsValue("MinimizeOnConnect", false, true))
            {
                // Minimizing triggers OnResize, which hides the window to the tray.
                WindowState = FormWindowState.Minimized;
            }
        }
    }

    /// <summary>
    /// Speed since the last poll and totals, from the OS's interface counters.
    /// </summary>
    private void UpdateTraffic()
    {
        long received = 0, sent = 0;
        // Loopback is left out. The totals are IPv4 counters summed over all other interfaces.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var stats = ni.GetIPv4Statistics();
            received += stats.BytesReceived;
            sent += stats.BytesSent;
        }
        var seconds = timer.Interval / 1000.0;
        // Speed is the change divided by the timer interval, not by the measured time. For
        // example, 1,000,000 then 1,250,000 received bytes give 250,000 / 0.5 = 500,000 bytes per
        // second. A drop in the total, as when an interface goes away, is clamped to zero.
        var down = lastReceived < 0 ? 0 : (ulong)Math.Max(0, (received - lastReceived) / seconds);
        var up = lastSent < 0 ? 0 : (ulong)Math.Max(0, (sent - lastSent) / seconds);
        lastReceived = received;
        lastSent = sent;
        locationPanel.UpdateTraffic(down, up, (ulong)received, (ulong)sent);
    }

    /// <summary>
    /// Asks the vendor's info service where this machine is; REFRESH again while it takes long
    /// aborts it.
    /// </summary>
    private void RefreshLocation()
    {
        // A second REFRESH while one is running cancels it and resets the panel instead of
        // starting another.
        if (locationPanel.IsRefreshing)
        {
            locationPanel.CancelRefresh();
            locationPanel.BeginRefresh(null);
            return;
        }
        var cancel = new CancellationTokenSource();
        locationPanel.BeginRefresh(cancel);
        ThreadPool.QueueUserWorkItem(o =>
        {
            try
            {
                // Ten-second timeout. The same response text gives both the location (parsed as
                // XML) and the address.
                var request = (HttpWebRequest)WebRequest.Create(WebServices.Resolve("https://vendor.example/api/info"));
                request.Timeout = 10000;
                string text;
                using (var response = request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    text = reader.ReadToEnd();
                }
                var doc = new XmlDocument();
                doc.LoadXml(text);
                var location = new GeoLocation(doc.DocumentElement);
                var address = IpAddressFinder.FindIpAddress(text);
                // Cancellation is only checked after the request has finished. A cancelled refresh
                // still runs to the end, but its result is dropped.
                if (!cancel.IsCancellationRequested)
                {
                    BeginInvoke(new MethodInvoker(() => ShowLocation(location, address)));
                }
            }
            catch (WebException ex)
            {
                if (!cancel.IsCancellationRequested)
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        locationPanel.BeginRefresh(null);
                        // RefreshLocation and a BeginInvoke-wrapped ShowDialog are passed on to
                        // the network error dialog.
                        ShowDialog(DialogFactory.CreateNetworkErrorDialog(ex, service, RefreshLocation, d => BeginInvoke(new MethodInvoker(() => ShowDialog(d))), this, ClientRectangle, ex.ToString()));
                    }));
                }
            }
        });
    }

    private void ShowLocation(GeoLocation location, IPAddress address)
    {
        userLocation = location;
        locationPanel.BeginRefresh(null);
        locationPanel.ShowLocation(location);
        accountPanel.IpAddress = address?.ToString();
        accountPanel.UserLocation = location;
        // Latitude and longitude are projected with CountryMap.ToMercator to place the user's
        // marker on the map.
        userPlace.SetLocation(CountryMap.ToMercator(new PointF((float)location.Latitude, (float)location.Longitude)));
        Invalidate();
    }

    /// <summary>
    /// ACTIVATE: BUY opens the pricing page; ACTIVATE asks the licence service again and says what
    /// it answered.
    /// </summary>
    private void ShowActivation()
    {
        ShowDialog(DialogFactory.CreateActivationDialog(ShowDialog, () =>
        {
            accountPanel.RefreshLicense();
            ShowDialog(new MessageDialog(Localizer.Translate("ACTIVATION", 2423), LicenseService.CheckIfActivated()
                ? Localizer.Translate("Your copy is activated.")
                : Localizer.Translate("The licence service did not activate this copy.")));
        }));
    }

    private void ShowDialog(ItemPanel panel)
    {
        // Replaces any open dialog; the old one simply stops being drawn and stops getting input.
        dialog = panel;
        // Dialogs without a position are centred, and message dialogs always are.
        if (panel.Location == Point.Empty || panel is MessageDialog)
        {
            panel.Location = new Point((ClientSize.Width - panel.Size.Width) / 2, (ClientSize.Height - panel.Size.Height) / 2);
        }
        panel.InvalidateRequested += area => Invalidate();
        // Checked later on the UI thread, so that collapsing an older, already replaced dialog
        // does not close the newer one.
        panel.Collapsed += () => BeginInvoke(new MethodInvoker(() =>
        {
            if (dialog == panel)
            {
                CloseDialog();
            }
        }));
        // The blur is made from the current map. With no map yet, OnPaint makes both the map and
        // the blur.
        blurredMap = mapBitmap == null ? null : CountryMap.ApplyBlur(mapBitmap);
        Invalidate();
    }

    private void CloseDialog()
    {
        // blurredMap is kept, but OnPaint only uses it while a dialog is open.
        dialog = null;
        Invalidate();
    }

    /// <summary>
    /// Reset layout: every panel open again, in its default place.
    /// </summary>
    private void ResetLayout()
    {
        foreach (var panel in Panels)
        {
            panel.Expand();
        }
        LayoutPanels();
    }

    /// <summary>
    /// The default places of the panels: account and location on the left, the server list and
    /// info on the right, the traffic graph at the bottom.
    /// </summary>
    private void LayoutPanels()
    {
        accountPanel.Location = new Point(10, 70);
        locationPanel.Location = new Point(10, 70 + accountPanel.Size.Height + 10);
        // Right-aligned with a 10-pixel margin. A 1000-pixel-wide client and a 300-pixel list give
        // x = 690.
        serverListPanel.Location = new Point(ClientSize.Width - serverListPanel.Size.Width - 10, 40);
        serverInfoPanel.Location = new Point(ClientSize.Width - serverInfoPanel.Size.Width - 10, 40 + serverListPanel.Size.Height + 10);
        // Centred horizontally, 10 pixels above the bottom.
        trafficBox.Location = new Point((ClientSize.Width - trafficBox.Size.Width) / 2, ClientSize.Height - trafficBox.Size.Height - 10);
        searchBox.Location = new Point(serverListPanel.Location.X, 12);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Minimizing always goes to the tray. Other resizes lay the panels out again unless the
        // LayoutOnResize setting is off.
        if (WindowState == FormWindowState.Minimized)
        {
            MinimizeToTray();
        }
        else if (SettingsStore.GetAbsValue("LayoutOnResize", true, true) && Visible)
        {
            LayoutPanels();
        }
    }

    private void MinimizeToTray()
    {
        Hide();
        // A new tray icon is made on each minimize and RestoreFromTray disposes it. The tray
        // menu's messages show as balloon tips.
        trayIcon = TrayIcons.CreateTrayIcon(AppConstants.FullAppName, ResourceLoader.LoadIcon() ?? Icon, (s, a) => RestoreFromTray());
        trayIcon.ContextMenuStrip = MenuCreator.CreateTrayMenu(ResetLayout, ShowDialog, text => trayIcon?.ShowBalloonTip(500, AppConstants.FullAppName, text, ToolTipIcon.Info));
    }

    private void RestoreFromTray()
    {
        if (trayIcon != null)
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        }
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close with a server in play is held back. If connected, the user is asked
        // whether to disconnect and exit; if connecting or disconnecting, the close waits. Both
        // dialogs are given Exit.
        if (e.CloseReason == CloseReason.UserClosing && pendingServer != null)
        {
            if (state == VpnConnectionState.Connected)
            {
                e.Cancel = true;
                ShowDialog(DialogFactory.CreateDisconnectExitDialog(ShowDialog, stopRequest, action => ThreadPool.QueueUserWorkItem(o =>
                {
                    // Disconnect runs on a pool thread, before the dialog's follow-up action.
                    Disconnect();
                    action();
                }), invoker => Invoke(invoker), Exit, ClientRectangle));
                return;
            }
            if (state == VpnConnectionState.Connecting || state == VpnConnectionState.Disconnecting)
            {
                e.Cancel = true;
                ShowDialog(DialogFactory.CreateVpnWaitDialog(state, pendingServer, service, Exit));
                return;
            }
        }
        // Set before the close goes ahead, so the traffic history and the pinger sharing it can
        // stop.
        stopRequest.Set();
        base.OnFormClosing(e);
    }

    private void Exit()
    {
        // Clearing pendingServer first lets the Close below pass the check in OnFormClosing.
        pendingServer = null;
        stopRequest.Set();
        Close();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each notch scales by 1.1: 1 becomes 1.1, then 1.21. Scrolling down divides instead. The
        // map is then rendered anew at (800, 700) times the scale.
        mapScale = e.Delta > 0 ? mapScale * AppConstants.MapScaleStep : mapScale / AppConstants.MapScaleStep;
        mapBitmap = null;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The topmost panel under the pointer gets the press, or the dialog alone when one is
        // open. The map and the menu button react only when no dialog is open.
        var panel = MousePanels.FirstOrDefault(p => p.ContainsPoint(e.Location));
        if (panel != null)
        {
            panel.BeginPress(e);
            panel.HandleMouseDown(e);
        }
        else if (dialog == null)
        {
            var server = ServerAt(e.Location);
            if (server != null)
            {
                Select(server);
            }
            else if (menuButton.HitTest(e.Location))
            {
                // The menu button opens the tray menu at the click, with its messages shown as
                // message dialogs instead of balloon tips.
                MenuCreator.CreateTrayMenu(ResetLayout, ShowDialog, text => ShowDialog(new MessageDialog(AppConstants.ProductName, text))).Show(this, e.Location);
            }
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        mouse = e.Location;
        Cursor cursor = Cursors.Default;
        foreach (var panel in MousePanels)
        {
            if (panel.ContainsPoint(e.Location))
            {
                panel.HandleMouseMove(e);
                cursor = panel.GetCursorAt(e.Location);
            }
            else
            {
                panel.OnLeave();
            }
        }
        // A server counts as hovered only when no dialog is open and no panel covers the pointer.
        // Hovering a server shows the lens cursor.
        hovered = dialog == null && !MousePanels.Any(p => p.ContainsPoint(e.Location)) ? ServerAt(e.Location) : null;
        menuButton.Highlighted = menuButton.HitTest(e.Location);
        Cursor = hovered != null ? AppConstants.LensCursor : cursor;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Copied to a list first, because a handler may open or close a dialog or panel and change
        // which panels match.
        foreach (var panel in MousePanels.Where(p => p.ContainsPoint(e.Location)).ToList())
        {
            panel.HandleMouseUp(e);
        }
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        foreach (var panel in MousePanels)
        {
            panel.OnLeave();
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (dialog == null && serverListPanel.IsOpen && serverListPanel.ContainsPoint(e.Location))
        {
            serverListPanel.HandleHoverEmpty(e.Location);
        }
    }

    private VpnServerHolder ServerAt(Point point)
    {
        // Marks are padded by 2 pixels at mapScale with zoom 1. Where marks overlap, the last
        // server in the array wins.
        return servers.LastOrDefault(s => GeometryExtensions.GetBounds(s, PointF.Empty, mapScale, 1f, 2).Contains(point));
    }

    private Anchor CreateAnchor(Graphics graphics)
    {
        // The lens sits 165 pixels above the bottom-left corner. Marker, map and lens all use
        // mapScale.
        return new Anchor
        {
            CanvasGraphics = graphics,
            ClipRectangle = ClientRectangle,
            MouseLocation = mouse,
            MarkerScale = mapScale,
            MapScale = mapScale,
            State = state,
            PendingVpnServer = pendingServer,
            CurrentConfig = selected == null ? null : new Anchor.ServerConfig { ConfigId = selected.Id },
            HoveredConfig = hovered == null ? null : new Anchor.ServerConfig { ConfigId = hovered.Id },
            LensLocation = new Point(10, ClientSize.Height - 165),
            MyPlace = userPlace,
            LensScale = mapScale,
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // After a zoom the map is rendered lazily here. A dialog opened before this point also
        // gets its blur here.
        if (mapBitmap == null)
        {
            mapBitmap = CountryMap.Render(map, mapScale, new Size((int)(800 * mapScale), (int)(700 * mapScale)));
            blurredMap = dialog == null ? null : CountryMap.ApplyBlur(mapBitmap);
        }
        // The drawing order sets the stacking: map, connection lines, server marks, tooltip,
        // bearing and targets, panels, status text and menu button, badge, and the dialog last so
        // it covers everything.
        g.DrawImage(dialog != null && blurredMap != null ? blurredMap : mapBitmap, 0, 0);
        var anchor = CreateAnchor(g);

        if (userLocation != null)
        {
            // Connection lines start at the user's marker, so they are drawn only once a location
            // is known.
            ConnectionDrawing.DrawConnections(g, userPlace.Location, connections, mapScale);
        }
        ComponentAttacher.AttachAll(anchor, servers);
        if (hovered != null)
        {
            TooltipRenderer.DrawTooltip(anchor, hovered, false);
        }
        if (userLocation != null)
        {
            PositionRenderer.DrawBearing(anchor);
            PositionRenderer.DrawTargets(anchor, servers);
        }
        foreach (var panel in Panels)
        {
            PanelRenderer.DrawPanel(anchor, panel);
        }
        // Shows the product name until a connect is asked for, then that server's name and state.
        statusText.Text = pendingServer == null ? AppConstants.ProductName : pendingServer + ": " + state;
        statusText.Canvas = g;
        GraphicsHelpers.DrawOverlays(g, new MapElement[] { statusText, menuButton });
        GraphicsHelpers.DrawBadge(g, badge);
        if (dialog != null)
        {
            PanelRenderer.DrawPanel(anchor, dialog);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the timer and the traffic history and removes any tray icon, so neither keeps
        // running nor stays in the tray after the window.
        timer.Stop();
        trafficHistory.Stop();
        trayIcon?.Dispose();
        base.OnFormClosed(e);
    }
}
