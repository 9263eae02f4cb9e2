// Stand-in for the Windows dial-up API (RAS, as the DotRas wrapper offers it), which these machines
// lack. A phonebook keeps its entries in memory; a dial reports Connected when the server answers
// on the TCP port of the entry's protocol (PPTP 1723, L2TP 1701, SSTP 443), TimedOut when it does
// not answer within the session's timeout, and an error when it refuses; active connections can be
// hung up. Only the members VpnConnection calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NConnectivity.VPN;

public enum PhonebookType
{
    AllUsers,
}

public enum DeviceType
{
    Vpn,
}

public enum RasPreSharedKey
{
    Client,
}

namespace DotRas
{
    public class RasDevice
    {
        public string Name { get; private set; }

        public DeviceType DeviceType { get; private set; }

        public static RasDevice GetDeviceByName(string name, DeviceType deviceType)
        {
            // In this stub any name yields a device; DotRas looks the name up among the RAS
            // devices installed on the machine.
            return new RasDevice { Name = name, DeviceType = deviceType };
        }
    }
}

public class RasPhonebook : IDisposable
{
    private static readonly Dictionary<string, Dictionary<string, DialParameters>> Books =
        new Dictionary<string, Dictionary<string, DialParameters>>();

    public static string GetPhoneBookPath(PhonebookType type)
    {
        // This stub points into the temp folder and never writes the file, because entries live
        // only in memory; Windows keeps the all-users phonebook under the ProgramData network
        // connections folder.
        return Path.Combine(Path.GetTempPath(), "rasphone." + type + ".pbk");
    }

    public PhonebookEntries Items { get; private set; }

    public void Open(string path)
    {
        lock (Books)
        {
            if (!Books.ContainsKey(path))
            {
                Books[path] = new Dictionary<string, DialParameters>();
            }
            this.Items = new PhonebookEntries(Books[path]);
        }
    }

    /// <summary>Opens the all-users phonebook.</summary>
    public void Open(bool allUsers)
    {
        this.Open(GetPhoneBookPath(PhonebookType.AllUsers));
    }

    internal static DialParameters Find(string path, string name)
    {
        lock (Books)
        {
            Dictionary<string, DialParameters> book;
            DialParameters entry;
            return Books.TryGetValue(path, out book) && book.TryGetValue(name, out entry) ? entry : null;
        }
    }

    public void Dispose()
    {
    }

    public class PhonebookEntries
    {
        private readonly Dictionary<string, DialParameters> entries;

        internal PhonebookEntries(Dictionary<string, DialParameters> entries)
        {
            this.entries = entries;
        }

        public bool Contains(string name)
        {
            lock (Books) return this.entries.ContainsKey(name);
        }

        public void Add(DialParameters entry)
        {
            lock (Books) this.entries.Add(entry.Name, entry);
        }

        public bool Remove(string name)
        {
            lock (Books) return this.entries.Remove(name);
        }
    }
}

/// <summary>A phonebook entry for a VPN server.</summary>
public class DialParameters
{
    public string Name { get; private set; }

    public string PhoneNumber { get; private set; }

    public VpnProtocolFlags Protocol { get; private set; }

    public DotRas.RasDevice Device { get; private set; }

    public ProtocolOptions NetworkProtocols { get; } = new ProtocolOptions();

    public EntryOptions Options { get; } = new EntryOptions();

    public int RedialCount { get; set; }

    public int RedialPause { get; set; }

    public string PreSharedKey { get; private set; }

    public NetworkCredential Credentials { get; private set; }

    public static DialParameters CreateVpnEntry(string name, string phoneNumber, VpnProtocolFlags protocol, DotRas.RasDevice device)
    {
        return new DialParameters { Name = name, PhoneNumber = phoneNumber, Protocol = protocol, Device = device };
    }

    public void SetCredentials(RasPreSharedKey kind, string key)
    {
        this.PreSharedKey = key;
    }

    public void SetCredentials(NetworkCredential credentials, bool saveForAllUsers)
    {
        this.Credentials = credentials;
    }

    public class ProtocolOptions
    {
        public bool IPv6 { get; set; }
    }

    public class EntryOptions
    {
        public bool ReconnectIfDropped { get; set; }
        public bool PreviewUserPassword { get; set; }
        public bool TerminalBeforeDial { get; set; }
        public bool UseLogOnCredentials { get; set; }
        public bool ShowDialingProgress { get; set; }
        public bool SecureFileAndPrint { get; set; }
        public bool RemoteDefaultGateway { get; set; }
        public bool UsePreSharedKey { get; set; }
    }
}

public class RasConnection
{
    private static readonly List<RasConnection> Active = new List<RasConnection>();
    private TcpClient link;

    public string EntryName { get; private set; }

    public static IEnumerable<RasConnection> GetActiveConnections()
    {
        lock (Active) return Active.ToArray();
    }

    internal static RasConnection Add(string entryName, TcpClient link)
    {
        var connection = new RasConnection { EntryName = entryName, link = link };
        lock (Active) Active.Add(connection);
        return connection;
    }

    public void HangUp()
    {
        lock (Active) Active.Remove(this);
        this.link.Close();
    }
}

public class StatusEventArgs : EventArgs
{
    public bool Connected { get; set; }

    public bool Cancelled { get; set; }

    public bool TimedOut { get; set; }

    public Exception Error { get; set; }
}

public class ConnectionInfoEventArgs : EventArgs
{
    public ConnectionInfoEventArgs(string message)
    {
        this.Message = message;
    }

    public string Message { get; private set; }
}

public class ConnectionEventArgs : EventArgs
{
}

/// <summary>The notifications of the dialer's transport; nothing here raises them.</summary>
public class TransportClient
{
    public event EventHandler<ConnectionEventArgs> DotRasProcessExited;

    public event EventHandler<ConnectionEventArgs> OpenVpnProcessExited;

    public event EventHandler<ErrorEventArgs> ErrorEvent;

    public bool OpenVpnOnly { get; set; }
}

/// <summary>Dials a phonebook entry in the background.</summary>
public class DialSession : IDisposable
{
    public string EntryName { get; set; }

    public string PhonebookPath { get; set; }

    public NetworkCredential Credentials { get; set; }

    /// <summary>Milliseconds to wait for the server's answer.</summary>
    public int DisconnectTimeout { get; set; }

    public event EventHandler<StatusEventArgs> ConnectCompleted;

    public event EventHandler<ErrorEventArgs> ErrorEvent;

    public event EventHandler<ConnectionInfoEventArgs> TraceMessage;

    public static int GetPort(VpnProtocolFlags protocol)
    {
        switch (protocol)
        {
            case VpnProtocolFlags.PptpOnly:
                return 1723;
            case VpnProtocolFlags.L2tpOnly:
                return 1701;
            default:
                return 443;
        }
    }

    public void DialVpnAsync()
    {
        var entry = RasPhonebook.Find(this.PhonebookPath, this.EntryName);
        if (entry == null)
        {
            this.ErrorEvent?.Invoke(this, new ErrorEventArgs(new InvalidOperationException("Entry '" + this.EntryName + "' cannot be dialed.")));
            return;
        }
        Task.Run(() =>
        {
            var port = GetPort(entry.Protocol);
            this.TraceMessage?.Invoke(this, new ConnectionInfoEventArgs("Dialing " + entry.PhoneNumber + ":" + port + " as " + this.Credentials.UserName));
            var client = new TcpClient();
            var status = new StatusEventArgs();
            try
            {
                // Dialing here is only a TCP connect to the port. Windows RAS builds the tunnel
                // and authenticates, and L2TP runs over UDP, so this stub never checks credentials
                // or a pre-shared key.
                var connect = client.ConnectAsync(entry.PhoneNumber, port);
                if (!connect.Wait(this.DisconnectTimeout))
                {
                    status.TimedOut = true;
                    client.Close();
                }
                else
                {
                    RasConnection.Add(this.EntryName, client);
                    status.Connected = true;
                    this.TraceMessage?.Invoke(this, new ConnectionInfoEventArgs("Connected to " + entry.PhoneNumber));
                }
            }
            catch (Exception e)
            {
                client.Close();
                status.Error = e.GetBaseException();
            }
            this.ConnectCompleted?.Invoke(this, status);
        });
    }

    public void Dispose()
    {
    }
}
