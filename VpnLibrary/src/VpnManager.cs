/*
 * Serves VPN control to local clients: StartIpcServer publishes this one instance on an IPC
 * channel, and clients call its connect, state, message and server-list methods. Connect finds the
 * server among the API list cached in settings and the user's custom servers and picks a config;
 * VpnConnect then builds the matching IVpnConnection on a thread-pool thread and wires its events.
 * State events pass through VpnStateChange into the cached state and the status panel, while log
 * lines and authentication failures fill a capped buffer that TakeMessages empties. Server lists,
 * recent connects and reconnect options live in SettingsStore.
 */
using System.Linq;

/// <summary>
/// Deriving from MarshalByRefObject makes remote callers work on this one instance through a proxy
/// instead of receiving a serialized copy.
/// </summary>
public class VpnManager : System.MarshalByRefObject
{
    /// <summary>
    /// IPC port name that clients connect to.
    /// </summary>
    public const string PortName = "NetBalancerConnect";

    /// <summary>
    /// Name of marshalled object. This name should be embedded into 
    /// well known endpoint (URI) so remote client will be able to
    /// create proxy instance.
    /// </summary>
    public const string marshalledObjectUri = "Connectivity";

    /// <summary>
    /// Name + object URL of marshalled object.
    /// </summary>
    public const string ServiceUri = "ipc://" + PortName + "/" + marshalledObjectUri;

    /// <summary>
    /// Written by VpnStateChange each time the state really changes; repeated reports of the same
    /// state leave it alone.
    /// </summary>
    private System.DateTime lastStateChange;
    public System.DateTime LastStateChange { get { return this.lastStateChange; } set { this.lastStateChange = value; } }
    public string ProductName { get { return VpnStatusPanel.GetProductName(); } }

    /// <summary>
    /// Starts as Disconnected, the enum's zero value. VpnStateChange compares against it to drop
    /// repeats, so setting State from outside skips the status panel update and can make the next
    /// report of that state look like a repeat.
    /// </summary>
    private NConnectivity.VPN.VpnConnectionState vpnState;
    public NConnectivity.VPN.VpnConnectionState State { get { return this.vpnState; } set { this.vpnState = value; } }

    /// <summary>
    /// Set by StartIpcServer and used by StopIpcServer to unregister; it stays null until the
    /// server is started.
    /// </summary>
    private System.Runtime.Remoting.Channels.Ipc.IpcServerChannel server;
    /// <summary>
    /// The connection last built by VpnConnect; Disconnect sets it back to null, and StopIpcServer
    /// disconnects it when it is not already Disconnected.
    /// </summary>
    private IVpnConnection vpnProcess;
    private string vpnGateway;
    /// <summary>
    /// Newest-first buffer of at most 100 messages. It is never changed in place: each writer
    /// builds a new array under messagesLock and swaps it in.
    /// </summary>
    private NConnectivity.VPN.Base.VpnMessage[] vpnMessages = new NConnectivity.VPN.Base.VpnMessage[0];
    /// <summary>
    /// Guards the read-and-replace of vpnMessages in ProcessVpnLog, ProcessAuthFail and
    /// TakeMessages, so a message added while TakeMessages swaps the buffer is neither lost nor
    /// returned twice.
    /// </summary>
    private readonly object messagesLock = new object();

    /// <summary>
    /// Config directives through which OpenVPN runs a program or loads code, which a custom
    /// server's config may not hold: the service runs OpenVPN with its own rights.
    /// </summary>
    private static readonly string[] ProgramDirectives = { "up", "down", "route-up", "route-pre-down", "ipchange", "tls-verify",
        "auth-user-pass-verify", "client-connect", "client-disconnect", "learn-address", "plugin", "iproute", "script-security", "config" };

    /// <summary>
    /// The getter takes no lock; because the array is only ever replaced whole, a reader gets
    /// either the old or the new buffer, never a half-built one.
    /// </summary>
    public NConnectivity.VPN.Base.VpnMessage[] Messages { get { return this.vpnMessages; } private set { this.vpnMessages = value; } }
    public System.DateTime LastApiRead
    {
        get
        {
            // FetchServers writes this key after each successful download; before the first one
            // the value is DateTime.MinValue.
            return SettingsStore.GetAbsValue<System.DateTime>("LastApiRead", System.DateTime.MinValue, true);
        }
    }

    public void StartIpcServer()
    {
        // Create IPC server channel.
        var props = new System.Collections.Hashtable();
        props["name"] = "Connectivity";
        // The port name is the pipe name clients connect to; ServiceUri joins it with
        // marshalledObjectUri to form the address clients use.
        props["portName"] = PortName;
        // Low filter level is set both here and on the binary formatter sink below, so remote
        // calls may deserialize only the basic types remoting allows at that level; VpnMessage is
        // marked Serializable so it can be returned across the channel.
        props["typeFilterLevel"] = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

        // Allow every local user to connect.
        props["authorizedGroup"] = GetAuthorizedGroup();

        var binServerProvider = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
        binServerProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

        // The channel gets both the properties, including the authorized group, and the formatter
        // provider. It is then registered, and this instance is marshalled under
        // marshalledObjectUri, in that order.
        this.server = new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel(props, binServerProvider);

        // Register the server channel:
        System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(this.server, false);

        // Expose an object for remote calls:
        System.Runtime.Remoting.RemotingServices.Marshal(this, marshalledObjectUri);
    }
                
    /// <summary>
    /// Undoes StartIpcServer and drops an active VPN. The three steps share one try block, so if
    /// one throws, the method ends silently and the later steps do not run; calling it before
    /// StartIpcServer passes a null channel to UnregisterChannel.
    /// </summary>
    public void StopIpcServer()
    {
        try
        {
            // Disconnect the published object.
            System.Runtime.Remoting.RemotingServices.Disconnect(this);

            // Release the channel
            System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(this.server);

            if (this.vpnProcess != null && this.vpnProcess.State != NConnectivity.VPN.VpnConnectionState.Disconnected)
            {
                this.vpnProcess.Disconnect();
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Returning null gives the published object an infinite remoting lease; with the default lease
    /// it would be disconnected after a period without calls, and clients would then get errors.
    /// </summary>
    public override object InitializeLifetimeService() 
    {
        return null;     // Hacked object's lifetime
    }

    /// <summary>
    /// Translates the World SID, S-1-1-0, into its account name, so the group is found on Windows
    /// installs where it is not called Everyone. The fallback applies only when the result is not
    /// an NTAccount; a SID that cannot be mapped throws from Translate instead.
    /// </summary>
    public static string GetAuthorizedGroup()
    {
        var sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
        var identityReference = sid.Translate(typeof (System.Security.Principal.NTAccount));            
        var ntAccount = identityReference as System.Security.Principal.NTAccount;            

        return (ntAccount != null) ? ntAccount.Value : "Everyone";
    }

    /// <summary>
    /// Creates a VPN connection.
    /// </summary>
    /// <param name="name">Name of VPN server.</param>
    /// <param name="protocol">VPN protocol used for the connection.</param>
    /// <param name="useP2P">P2P option used for the connection.</param>
    public void Connect(string name, string protocol, bool useP2P)
    {
        // Cached API servers come before custom ones, so when both lists hold the same name the
        // cached server is used. Names compare exactly, case included. GetCachedServers does not
        // catch, so a malformed stored list throws out of Connect.
        var vpnServer = this.GetCachedServers().Concat(this.GetCustomServers())
            .FirstOrDefault(s => s.Name == name);

        if (vpnServer == null)
        {
            throw new System.ApplicationException("VPN server '" + name + "' not found.");
        }

        var appPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        // Paths hang off the folder of the entry assembly, so the openvpn folder must sit beside
        // the running program.
        var ovpnPath = appPath + @"\openvpn\openvpn.exe";

        // A custom server is recognized by its runtime type, not by a flag; any other VpnServer
        // takes the built-in path.
        var customVpnServer = vpnServer as Events.CustomVpnServer;

        if (customVpnServer != null)
        {
            // Custom VPN server.
            if ((customVpnServer.OpenVPNConfig ?? "").Split('\n')
                .Select(line => line.Trim().Split(' ', '\t')[0].Trim('"', '\'').TrimStart('-').ToLowerInvariant())
                .Intersect(ProgramDirectives).Any())
            {
                throw new System.ApplicationException("The OpenVPN config of '" + name + "' runs programs, which a custom server's config may not.");
            }
            // GetTempFileName creates an empty file with a unique name; the custom config is
            // written there, and its path goes to the OpenVPN connection.
            var configPath = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(configPath, customVpnServer.OpenVPNConfig);

            // The custom path passes -1 for the port where the built-in path reads the OpenVPNPort
            // setting (default -1). It also uses the server's own credentials and is the only call
            // with customConfig true.
            this.VpnConnect(protocol, "NetBalancer", customVpnServer.Name, customVpnServer.IP,
                customVpnServer.Username, customVpnServer.Password, "netbalancer", ovpnPath, useP2P, -1, configPath,
                SettingsStore.GetAbsValue<bool>("DnsLeak", false, true), true, vpnServer.P2P);
        }
        else
        {
            // Built-in VPN server.
            var configPath = appPath + @"\openvpn\client.ovpn";
            // Built-in servers all use the shared credentials from VpnDefaults and the client.ovpn
            // in the openvpn folder.
            var username = VpnDefaults.GetUsername();
            var password = VpnDefaults.GetPassword();

            // Connect returns as soon as the work is queued; success or failure shows up later,
            // only through the state and message members.
            this.VpnConnect(protocol, "NetBalancer", vpnServer.Name, vpnServer.IP, username, password,
                "netbalancer", ovpnPath, useP2P, SettingsStore.GetAbsValue<int>("OpenVPNPort", -1, true), configPath,
                SettingsStore.GetAbsValue<bool>("DnsLeak", false, true), false, vpnServer.P2P);
        }
    }

    /// <summary>
    /// Records a successful connect. The new (server, protocol, P2P) tuple is placed ahead of the
    /// stored history, duplicates by server name are dropped, and at most 25 entries are kept. Any
    /// failure is swallowed, and the history is then simply not updated.
    /// </summary>
    private void AddLastConnect(string serverName, string protocol, bool useP2P)
    {
        try
        {
            var connects = SequenceExtensions.DistinctBy(
                new[] { System.Tuple.Create(serverName, protocol, useP2P) }.Concat(this.LoadRecentConnects()),
                t => t.Item1).Take(25).ToArray();

            SettingsStore.SetAbsValue("LastVpnConnects", JsonStorage.Serialize(connects, false));
        }
        catch (System.Exception)
        {
        }
    }

    public System.Tuple<string, string, bool>[] LoadRecentConnects()
    {
        try
        {
            // An empty or whitespace value, a missing key, or JSON that fails to parse all yield
            // an empty array; duplicate server names are dropped again on read.
            var lastConnects = SettingsStore.GetAbsValue<string>("LastVpnConnects", "", true);

            if (StringUtils.IsEmpty(lastConnects))
            {
                return new System.Tuple<string, string, bool>[0];
            }

            return SequenceExtensions.DistinctBy(
                JsonStorage.Deserialize<System.Tuple<string, string, bool>[]>(lastConnects),
                t => t.Item1).ToArray();
        }
        catch (System.Exception)
        {
            return new System.Tuple<string, string, bool>[0];
        }
    }

    public System.Tuple<string, string, bool, string>[] GetServerList()
    {
        // Every listed server gets the protocol and P2P flag of the most recent connect, or
        // OpenVPN with P2P on when there is none. For example, with history [(B, PPTP, false)]
        // each tuple reads (name, PPTP, false, country).
        var recent = this.LoadRecentConnects();
        var protocol = "OpenVPN";
        var useP2P = true;

        var last = recent.FirstOrDefault();
        if (last != null)
        {
            protocol = last.Item2;
            useP2P = last.Item3;
        }

        // Custom servers are concatenated ahead of the cached ones, then OrderByKeysOf arranges
        // them against the recent list, matching each server name to the recent tuple's name.
        return SequenceExtensions.OrderByKeysOf(
            this.GetCustomServers().Concat<Events.VpnServer>(this.GetCachedServers())
                .Select(s => System.Tuple.Create(s.Name, protocol, useP2P, s.CountryCode)),
            recent, s => s.Item1, r => r.Item1).ToArray();
    }

    /// <summary>
    /// Everything runs on a thread-pool thread: status panel, driver install, building the
    /// connection and wiring its events, then Connect. Nothing here catches an exception from that
    /// work, and the caller of Connect never sees it.
    /// </summary>
    private void VpnConnect(string protocol, string providerName, string vpnServerName, string vpnServerIP, 
        string vpnServerUserName, string vpnServerPassword, string vpnEntryName,
        string vpnPath, bool useP2P, int openVPNPort, string openVPNConfigPath, bool dnsLeak, bool customConfig,
        bool serverP2P)
    {
        System.Threading.ThreadPool.QueueUserWorkItem(
            o =>
            {
                // Set status.
                VpnStatusPanel.SetStatusTitle(vpnServerIP);
                VpnStatusPanel.SetStatusText(vpnServerName);
                VpnStatusPanel.SetStatusBusy(serverP2P);

                // Install the VPN drivers.
                if (protocol == "OpenVPN")
                {
                    // Queries the TAP driver's hardware id and installs the driver when the answer
                    // is empty or does not mention tap0901, so a machine that already has the
                    // driver skips the install.
                    var output = RunApp("openvpn/tapinstall.exe", "hwids tap0901");
                    if (string.IsNullOrWhiteSpace(output) || !output.Contains("tap0901"))
                    {
                        RunApp("openvpn/tapinstall.exe", "install OemVista.inf tap0901");
                    }
                }

                this.vpnGateway = vpnServerIP;

                // Create the VPN process.
                this.vpnProcess = CreateVPNProcess(protocol, providerName, this.vpnGateway, vpnServerUserName,
                    vpnServerPassword, vpnEntryName, vpnPath,
                    useP2P, openVPNPort, openVPNConfigPath, dnsLeak, customConfig);
                // Reconnect options come from settings, defaulting to off, 3 attempts, 10 and 60,
                // and are set before Connect starts the connection.
                this.vpnProcess.SetReconnect(
                    SettingsStore.GetAbsValue<bool>("ReconnectOnDrop", false, true),
                    SettingsStore.GetAbsValue<int>("ReconnectAtempts", 3, true),
                    SettingsStore.GetAbsValue<int>("ReconnectWait", 10, true),
                    SettingsStore.GetAbsValue<int>("ReconnectTimeout", 60, true));

                // Handlers are attached before Connect so that no state or log event of this
                // attempt is missed. On Connected, the server is recorded in the recent list
                // before VpnStateChange updates the cached state.
                this.vpnProcess.StateChange += (s, e) =>
                {
                    if (e.NewState == NConnectivity.VPN.VpnConnectionState.Connected)
                    {
                        this.AddLastConnect(vpnServerName, protocol, useP2P);
                    }
                    this.VpnStateChange(e.NewState);
                };
                this.vpnProcess.Log += this.ProcessVpnLog;
                this.vpnProcess.AuthFail += this.ProcessAuthFail;

                // Connect to VPN.
                this.vpnProcess.Connect(true);
            });
    }

    /// <summary>
    /// Maps the OpenVPN log types onto message kinds. A value outside the three throws; since this
    /// runs inside ProcessVpnLog, the exception goes back to whoever raised Log and the buffer is
    /// left unchanged.
    /// </summary>
    private static MessageKind GetMessageKind(OpenVPNUtils.LogType type)
    {
        switch (type)
        {
            case OpenVPNUtils.LogType.State:
                return MessageKind.StateChange;
            case OpenVPNUtils.LogType.Log:
                return MessageKind.Log;
            case OpenVPNUtils.LogType.Management:
                return MessageKind.Control;
            default:
                throw new System.NotImplementedException(type.ToString());
        }
    }

    private void ProcessVpnLog(object sender, OpenVPNUtils.LogEventArgs e)
    {
        // Take(99) keeps the first 99 entries and one new message is added, so the buffer never
        // exceeds 100: with 100 stored, the last entry is dropped and the count stays at 100.
        lock (this.messagesLock) this.vpnMessages = SequenceExtensions.Prepend(this.vpnMessages.Take(99), new NConnectivity.VPN.Base.VpnMessage
        {
            Time = e.Time,
            Message = e.Message,
            Type = GetMessageKind(e.MessageType)
        }).ToArray();
    }

    private void ProcessAuthFail(string message)
    {
        // Same 100-message cap as ProcessVpnLog. The failure carries no time of its own, so the
        // local time of arrival is stored.
        lock (this.messagesLock) this.vpnMessages = SequenceExtensions.Prepend(this.vpnMessages.Take(99), new NConnectivity.VPN.Base.VpnMessage
        {
            Time = System.DateTime.Now,
            Message = message,
            Type = MessageKind.AuthFail
        }).ToArray();
    }

    private void VpnStateChange(NConnectivity.VPN.VpnConnectionState state)
    {
        // A repeated state returns at once, so LastStateChange keeps the time of the first report
        // and the panel is not redrawn.
        if (this.vpnState == state)
        {
            return;
        }

        this.vpnState = state;
        this.LastStateChange = System.DateTime.Now;

        // Reset UI.
        VpnStatusPanel.SetConnected(false);
        VpnStatusPanel.SetDisconnected(false);
        VpnStatusPanel.SetConnecting(false);
        VpnStatusPanel.SetFailed(false);
        VpnStatusPanel.SetDisconnecting(false);

        switch (state)
        {
            default:
                return;
            case NConnectivity.VPN.VpnConnectionState.Connected:
                VpnStatusPanel.SetConnected(true);
                return;
            case NConnectivity.VPN.VpnConnectionState.Connecting:
                VpnStatusPanel.SetConnecting(true);
                return;
            case NConnectivity.VPN.VpnConnectionState.Disconnecting:
                VpnStatusPanel.SetDisconnecting(true);
                return;
            // Disconnected, Error and TimeOut all set both Failed and Disconnected, so an ordinary
            // Disconnect also shows as failed.
            case NConnectivity.VPN.VpnConnectionState.Disconnected:
            case NConnectivity.VPN.VpnConnectionState.Error:
            case NConnectivity.VPN.VpnConnectionState.TimeOut:
                VpnStatusPanel.SetFailed(true);
                VpnStatusPanel.SetDisconnected(true);
                return;
        }
    }

    /// <summary>
    /// Protocol names must match exactly, case included: OpenVPN works, while openvpn throws
    /// NotSupportedException, which surfaces inside the VpnConnect work item. Only OpenVPN uses the
    /// path, port, config, P2P and DNS settings, and it runs the process at High priority.
    /// </summary>
    private static IVpnConnection CreateVPNProcess(string protocol, string providerName, string vpnServerIP, 
        string vpnServerUserName, string vpnServerPassword,
        string vpnEntryName, string ovpnPath, bool useP2P, int ovpnPort, string ovpnConfigPath,
        bool dnsLeak, bool customConfig)
    {
        if (protocol == "PPTP")
        {
            return new PptpVpnConnection(providerName, vpnServerIP, vpnServerUserName, vpnServerPassword);
        }
        else if (protocol == "SSTP")
        {
            return new SstpVpnConnection(providerName, vpnServerIP, vpnServerUserName, vpnServerPassword);
        }
        else if (protocol == "L2TP")
        {
            return new L2tpVpnConnection(providerName, vpnServerIP, vpnServerUserName, vpnServerPassword, vpnEntryName);
        }
        else if (protocol == "OpenVPN")
        {
            return new OpenVpnConnection(ovpnPath, vpnServerIP, useP2P, ovpnPort, ovpnConfigPath, vpnServerUserName,
                vpnServerPassword, dnsLeak, System.Diagnostics.ProcessPriorityClass.High, customConfig);
        }
        else
        {
            throw new System.NotSupportedException(string.Format("Unsupported VPN protocol: {0}", protocol));
        }
    }

    /// <summary>
    /// Gets the internet status.
    /// </summary>
    /// <returns></returns>
    public System.Nullable<bool> GetInternetStatus()
    {
        return InternetStatus.IsAvailable();
    }

    /// <summary>
    /// Disconnects the VPN.
    /// </summary>
    public void Disconnect()
    {
        // The connection is dropped after Disconnect and the Disconnected state is pushed at once,
        // even when no connection existed, so the panel shows disconnected without waiting for the
        // connection's own event.
        if (this.vpnProcess != null)
        {
            this.vpnProcess.Disconnect();
        }
        this.vpnProcess = null;

        this.VpnStateChange(NConnectivity.VPN.VpnConnectionState.Disconnected);
    }

    /// <summary>
    /// Gets the vpn connection state.
    /// </summary>
    /// <returns>VPN state.</returns>
    public NConnectivity.VPN.VpnConnectionState GetState()
    {
        // Returns the state cached by VpnStateChange; it does not ask the connection.
        return this.State;
    }

    public string GetProductName()
    {
        return VpnStatusPanel.GetProductName();
    }

    public NConnectivity.VPN.Base.VpnMessage[] TakeMessages()
    {
        // Hands the whole buffer to the caller and leaves an empty one in the same locked step, so
        // each message reaches exactly one caller, newest first.
        lock (this.messagesLock)
        {
            var msgs = this.Messages;
            this.Messages = new NConnectivity.VPN.Base.VpnMessage[0];
            return msgs;
        }
    }

    /// <summary>
    /// Gets the available VPN servers via the API.
    /// </summary>
    /// <returns>A list of VPN servers.</returns>
    public Events.VpnServer[] FetchServers(string apiUrl, string apiUser, string apiPassword)
    {
        try
        {
            // apiUrl is a format string: {0} receives the escaped user name and {1} the escaped
            // password, so a user named a b arrives as a%20b.
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                string.Format(apiUrl, System.Uri.EscapeDataString(apiUser), System.Uri.EscapeDataString(apiPassword)));

            // A fresh connection group with keep-alive off, no-cache headers and BypassCache make
            // each call open a new connection and skip every cache; the timeout is 30000 ms, or 30
            // seconds.
            req.KeepAlive = false;
            req.ConnectionGroupName = System.Guid.NewGuid().ToString();
            req.Headers[System.Net.HttpRequestHeader.Pragma] = "no-cache";
            req.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
            req.Timeout = 30000;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

            using (var res = req.GetResponse())
            using (var stream = res.GetResponseStream())
            {
                var str = "";
                if (stream != null)
                {
                    using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        str = reader.ReadToEnd();
                    }
                }
                // The read time and raw body are stored only after a body is read, and before
                // parsing. A body that fails to parse is therefore already stored when the catch
                // returns the empty array, and GetCachedServers will read it later.
                SettingsStore.SetAbsValue("LastApiRead", System.DateTime.Now);
                SettingsStore.SetAbsValue("VpnServers", str);
                return ParseServers(str);
            }
        }
        catch
        {
            // Any failure, including a bad format string or a network error, returns an empty
            // array; unless the failure came from parsing, the stored list and LastApiRead stay as
            // they were.
            return new Events.VpnServer[0];
        }
    }

    internal static Events.VpnServer[] ParseServers(string json)
    {
        // Whitespace or empty input gives an empty array; anything else is deserialized, and a
        // parse error is thrown to the caller.
        if (StringUtils.IsEmpty(json))
            return new Events.VpnServer[0];

        return JsonStorage.Deserialize<Events.VpnServer[]>(json);
    }

    /// <summary>
    /// Gets the available VPN servers, not using the API.
    /// </summary>
    /// <returns>A list of VPN servers.</returns>
    public Events.VpnServer[] GetCachedServers()
    {
        // Unlike GetCustomServers, this method catches nothing, so a malformed stored list throws
        // to the caller.
        var servers = new Events.VpnServer[0];

        var vpnServerStore = SettingsStore.GetAbsValue<string>("VpnServers", "", true);

        if (!StringUtils.IsEmpty(vpnServerStore))
        {
            servers = JsonStorage.Deserialize<Events.VpnServer[]>(vpnServerStore);
        }

        return servers;
    }

    /// <summary>
    /// Gets the custom VPN servers.
    /// </summary>
    /// <returns>A list of custom VPN servers.</returns>
    public Events.CustomVpnServer[] GetCustomServers()
    {
        var customServers = new Events.CustomVpnServer[0];
        // Any read or parse failure is swallowed and gives an empty array.
        try
        {
            var customServerStore = SettingsStore.GetAbsValue<string>("CustomVpnServers", "", true);

            if (!StringUtils.IsEmpty(customServerStore))
            {
                customServers = JsonStorage.Deserialize<Events.CustomVpnServer[]>(customServerStore);
            }
        }
        catch (System.Exception)
        {
        }
        return customServers;
    }

    /// <summary>
    /// Deletes the custom VPN server.
    /// </summary>
    /// <param name="name">Name of custom VPN server to delete.</param>
    public void RemoveCustomServers(string name)
    {
        // Removes every server with that exact name. Because an unreadable store reads as empty,
        // this then overwrites it with an empty list.
        var customServers = this.GetCustomServers().Where(x => x.Name != name).ToArray();

        SettingsStore.SetAbsValue("CustomVpnServers", JsonStorage.Serialize(customServers, false));
    }

    /// <summary>
    /// Adds the custom VPN server.
    /// </summary>
    /// <param name="customServer">Custom VPN server to add.</param>
    public void AddCustomServer(Events.CustomVpnServer customServer)
    {
        // There is no check for an existing server of the same name; the new server is put first,
        // and Connect and the server list use the first match.
        var customServers = SequenceExtensions.Prepend(this.GetCustomServers(), customServer).ToArray();

        SettingsStore.SetAbsValue("CustomVpnServers", JsonStorage.Serialize(customServers, false));
    }

    /// <summary>
    /// Runs an application.
    /// </summary>
    /// <param name="relative">Relative app path.</param>
    /// <param name="args">Application arguments.</param>
    /// <returns>Applicaton standard output.</returns>
    private static string RunApp(string relative, string args)
    {
        // Set vars.
        var appPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\" + relative;

        // Setup process start info.
        var psi = new System.Diagnostics.ProcessStartInfo(appPath, args);
        // No window is shown and only standard output goes to a pipe; standard error is not
        // redirected.
        psi.CreateNoWindow = true;
        psi.ErrorDialog = true;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.WorkingDirectory = System.IO.Directory.GetParent(appPath).FullName;

        // Run process as admin.
        if (System.Environment.OSVersion.Version.Major >= 6)
        {
            psi.Verb = "runas";
        }

        // Start process and read output.
        using var p = System.Diagnostics.Process.Start(psi);
        var output = "";
        using (var sr = p.StandardOutput)
        {
            output += sr.ReadToEnd();
            System.Console.WriteLine(output);
        }

        // Wait for process to exit.
        var exited = false;
        // Polls every 100 ms until the process has exited, with no time limit.
        while (!exited)
        {
            p.WaitForExit(100);
            exited = p.HasExited;
        }

        // Return standard output.
        return output;
    }
}
