/*
 * Manages one VPN connection through the Windows RAS phonebook. Connect writes a phonebook entry
 * for the configured server and protocol, replacing an existing entry of the same name after
 * hanging up its active connection, then starts an asynchronous dial. Results come back only as
 * events from the dial session and the transport client, and each handler turns them into a
 * VpnConnectionState passed to ChangeState. Disconnect hangs up the matching connection and
 * deletes the entry. Connections and network interfaces are tied to this instance only by
 * comparing their names with the entry name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using NConnectivity.VPN;
using NConnectivity.VPN.Base;
using OpenVPNUtils;

public partial class VpnConnection : IDisposable, IVpnConnection
{
    private VpnConnectionState state;
    /// <summary>
    /// These four settings are read only inside Connect, so SetReconnect must be called before
    /// Connect to affect that dial.
    /// </summary>
    private bool reconnectIfDropped;
    private int maxReconnects;
    private int txTimeOutSeconds;
    private int cycleWaitTimeInSeconds;

    public event EventHandler<StateEventArgs> StateChange;

    public event EventHandler<LogEventArgs> Log;

    public event Action<string> Output;

    public VpnConnectionState State
    {
        get
        {
            return this.state;
        }
        private set
        {
            this.state = value;
        }
    }

    /// <summary>
    /// Stores the values without checking them. In Connect, maxReconnects becomes RedialCount,
    /// txTimeOutSeconds becomes RedialPause, and cycleWaitTimeInSeconds is multiplied into
    /// milliseconds for DisconnectTimeout.
    /// </summary>
    public void SetReconnect(bool enableReconnect, int maxReconnects, int txTimeOutSeconds, int cycleWaitTimeInSeconds)
    {
        this.reconnectIfDropped = enableReconnect;
        this.maxReconnects = maxReconnects;
        this.txTimeOutSeconds = txTimeOutSeconds;
        this.cycleWaitTimeInSeconds = cycleWaitTimeInSeconds;
    }

    /// <summary>
    /// The two process-exit events share one handler, so either exit reports Disconnected.
    /// Transport errors are reported as Error.
    /// </summary>
    protected VpnConnection(string vpnEntryName, string serverAddress, string username, string password, VpnProtocol protocol, string preSharedKey)
    {
        this.entryName = vpnEntryName;
        this.serverAddress = serverAddress;
        this.username = username;
        this.password = password;
        this.protocol = protocol;
        this.preSharedKey = preSharedKey;
        this.transportClient = new TransportClient();
        this.transportClient.DotRasProcessExited += this.OnClientDisconnected;
        this.transportClient.OpenVpnProcessExited += this.OnClientDisconnected;
        this.transportClient.ErrorEvent += this.OnClientError;
        this.transportClient.OpenVpnOnly = true;
    }

    private void OnClientError(object sender, ErrorEventArgs e)
    {
        this.ChangeState(VpnConnectionState.Error, e.GetException());
    }

    private void OnClientDisconnected(object sender, ConnectionEventArgs e)
    {
        this.ChangeState(VpnConnectionState.Disconnected, null);
    }

    private void OnClientConnected(object sender, ConnectionEventArgs e)
    {
        this.ChangeState(VpnConnectionState.Connected, null);
    }

    /// <summary>
    /// A failure anywhere before the dial starts is caught and reported as the Error state rather
    /// than thrown. Disconnect, by contrast, rethrows. remoteDefaultGateway is copied to the
    /// entry's RemoteDefaultGateway option.
    /// </summary>
    public void Connect(bool remoteDefaultGateway = true)
    {
        try
        {
            this.ChangeState(VpnConnectionState.Connecting, null);
            this.phonebook = new RasPhonebook();
            this.phonebook.Open(RasPhonebook.GetPhoneBookPath(PhonebookType.AllUsers));
            // GetProtocolFlags and GetDeviceName throw NotImplementedException for any protocol
            // other than PPTP, L2TP or SSTP. The catch below turns that into the Error state.
            DialParameters item = DialParameters.CreateVpnEntry(this.entryName, this.serverAddress, this.GetProtocolFlags(), DotRas.RasDevice.GetDeviceByName(this.GetDeviceName(), DeviceType.Vpn));
            item.NetworkProtocols.IPv6 = false;
            item.Options.ReconnectIfDropped = this.reconnectIfDropped;
            item.Options.PreviewUserPassword = false;
            item.Options.TerminalBeforeDial = false;
            item.Options.UseLogOnCredentials = true;
            item.Options.ShowDialingProgress = false;
            item.Options.SecureFileAndPrint = true;
            item.RedialCount = this.maxReconnects;
            item.RedialPause = this.txTimeOutSeconds;
            item.Options.RemoteDefaultGateway = remoteDefaultGateway;
            // The old entry is removed so that Add does not meet a duplicate name, and its live
            // connection is hung up first. SingleOrDefault throws if two active connections share
            // the name, which also ends in the Error state.
            if (this.phonebook.Items.Contains(item.Name))
            {
                RasConnection rasConnection = RasConnection.GetActiveConnections().SingleOrDefault(this.IsOwnConnection);
                if (rasConnection != null)
                {
                    rasConnection.HangUp();
                }
                this.phonebook.Items.Remove(item.Name);
            }
            this.phonebook.Items.Add(item);
            // The pre-shared key and its option are applied only for L2TP. They are set on the
            // entry after it has been added to the phonebook.
            if (this.protocol == VpnProtocol.L2tp)
            {
                item.SetCredentials(RasPreSharedKey.Client, this.preSharedKey);
                item.Options.UsePreSharedKey = true;
            }
            NetworkCredential credentials = new NetworkCredential(this.username, this.password);
            // DisconnectTimeout is in milliseconds. For example, cycleWaitTimeInSeconds = 30 gives
            // 30 * 1000 = 30000.
            this.dialSession = new DialSession
            {
                EntryName = this.entryName,
                PhonebookPath = RasPhonebook.GetPhoneBookPath(PhonebookType.AllUsers),
                Credentials = credentials,
                DisconnectTimeout = this.cycleWaitTimeInSeconds * 1000
            };
            this.dialSession.ConnectCompleted += this.OnDialStatus;
            this.dialSession.ErrorEvent += this.OnDialError;
            this.dialSession.TraceMessage += this.OnTraceMessage;
            // The credentials are stored with the entry before the one dial; its results are
            // reported through the handlers attached above, not by a return value.
            item.SetCredentials(credentials, true);
            this.dialSession.DialVpnAsync();
        }
        catch (Exception error)
        {
            this.ChangeState(VpnConnectionState.Error, error);
        }
    }

    private RasPhonebook phonebook;
    private readonly string entryName;
    private readonly string serverAddress;
    private readonly string username;
    private readonly string password;
    private readonly VpnProtocol protocol;
    private readonly string preSharedKey;
    private readonly TransportClient transportClient;
    private DialSession dialSession;

    private void OnDialError(object sender, ErrorEventArgs e)
    {
        this.ChangeState(VpnConnectionState.Error, e.GetException());
    }

    /// <summary>
    /// The flags are checked in a fixed order: Connected, Cancelled, TimedOut, then Error. The
    /// first match decides the state. If none is set and Error is null, the state is left
    /// unchanged.
    /// </summary>
    private void OnDialStatus(object sender, StatusEventArgs e)
    {
        if (e.Connected)
        {
            this.ChangeState(VpnConnectionState.Connected, null);
            return;
        }
        if (e.Cancelled)
        {
            this.ChangeState(VpnConnectionState.Disconnected, null);
            return;
        }
        if (e.TimedOut)
        {
            this.ChangeState(VpnConnectionState.TimeOut, null);
            return;
        }
        if (e.Error != null)
        {
            this.ChangeState(VpnConnectionState.Error, e.Error);
        }
    }

    private void OnTraceMessage(object sender, ConnectionInfoEventArgs e)
    {
        this.WriteLog(LogType.State, LogFormatter.Format(e.Message));
    }

    /// <summary>
    /// Nothing is built unless Log has a subscriber. The timestamp is whole seconds since the Unix
    /// epoch in UTC, truncated by the cast. For example, 90.7 seconds becomes 90.
    /// </summary>
    private void WriteLog(LogType logType, string logMessage)
    {
        if (this.Log != null)
        {
            TimeSpan timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1);
            this.Log(this, new LogEventArgs(logType, logMessage, (long)timeSpan.TotalSeconds));
        }
    }

    /// <summary>
    /// Selects the single-protocol flag for the entry, matching the device chosen by GetDeviceName.
    /// </summary>
    private VpnProtocolFlags GetProtocolFlags()
    {
        switch (this.protocol)
        {
            case VpnProtocol.Pptp:
                return VpnProtocolFlags.PptpOnly;
            case VpnProtocol.L2tp:
                return VpnProtocolFlags.L2tpOnly;
            case VpnProtocol.Sstp:
                return VpnProtocolFlags.SstpOnly;
            default:
                throw new NotImplementedException(string.Format("VPN protocol '{0}' not supported.", (int)this.protocol));
        }
    }

    /// <summary>
    /// The returned text is passed to RasDevice.GetDeviceByName with DeviceType.Vpn to pick the
    /// device for the entry.
    /// </summary>
    private string GetDeviceName()
    {
        switch (this.protocol)
        {
            case VpnProtocol.Pptp:
                return "(PPTP)";
            case VpnProtocol.L2tp:
                return "(L2TP)";
            case VpnProtocol.Sstp:
                return "(SSTP)";
            default:
                throw new NotImplementedException(string.Format("VPN protocol '{0}' not supported.", (int)this.protocol));
        }
    }

    /// <summary>
    /// Disconnecting is reported before any work is done. FirstOrDefault hangs up only the first
    /// connection with the entry name. Any failure is reported as Error and then rethrown to the
    /// caller.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            this.ChangeState(VpnConnectionState.Disconnecting, null);
            RasConnection rasConnection = RasConnection.GetActiveConnections().FirstOrDefault(this.IsOwnConnection);
            if (rasConnection != null)
            {
                rasConnection.HangUp();
            }
            using (RasPhonebook rasPhonebook = new RasPhonebook())
            {
                rasPhonebook.Open(true);
                rasPhonebook.Items.Remove(this.entryName);
            }
        }
        catch (Exception error)
        {
            this.ChangeState(VpnConnectionState.Error, error);
            throw;
        }
    }

    /// <summary>
    /// Close does exactly what Disconnect does, including rethrowing its errors.
    /// </summary>
    public void Close()
    {
        this.Disconnect();
    }

    /// <summary>
    /// Returns null when no interface is named after the entry. SingleOrDefault throws if several
    /// interfaces share that name. Single throws unless the interface has exactly one unicast
    /// address, so an interface holding both an IPv4 and an IPv6 address throws.
    /// </summary>
    public IPAddress GetLocalIPAddress()
    {
        NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(this.IsOwnInterface);
        if (networkInterface == null)
        {
            return null;
        }
        return networkInterface.GetIPProperties().UnicastAddresses.Select(address => address.Address).Single();
    }

    /// <summary>
    /// Releases only what Connect created. Either field is still null if Connect never reached its
    /// creation.
    /// </summary>
    public void Dispose()
    {
        if (this.phonebook != null)
        {
            this.phonebook.Dispose();
        }
        if (this.dialSession != null)
        {
            this.dialSession.Dispose();
        }
    }

    /// <summary>
    /// Plain string equality on the entry name, so the match is case-sensitive.
    /// </summary>
    private bool IsOwnConnection(RasConnection x)
    {
        return x.EntryName == this.entryName;
    }

    /// <summary>
    /// Finds the interface whose Name equals the entry name, using case-sensitive equality as
    /// IsOwnConnection does.
    /// </summary>
    private bool IsOwnInterface(NetworkInterface x)
    {
        return x.Name == this.entryName;
    }
}
