/*
 * Tests the VPN manager that the service exposes over IPC: fetching and caching the server list,
 * adding and removing custom servers, state and error reporting, and connecting over OpenVPN and
 * dial-up protocols. Every test shares the single manager and service process from the StandIns
 * fixture. Each test therefore removes the custom servers it adds and ends every connection with
 * Disconnect, so the next test starts from Disconnected. Login stores the credentials in settings
 * and fetches the server list before the connect tests. ConnectAndWait polls until the state
 * leaves both Disconnected and Connecting, and returns the first settled result.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Events;
using NConnectivity.VPN;
using Xunit;

/// <summary>
/// Joining the "service" collection hands the constructor the one shared StandIns instance and
/// keeps these tests from running in parallel with each other.
/// </summary>
[Collection("service")]
public class ServiceTests
{
    private const string Email = "alice@example.com";
    private readonly StandIns standIns;
    private readonly VpnManager manager;

    public ServiceTests(StandIns standIns)
    {
        this.standIns = standIns;
        this.manager = standIns.Manager;
    }

    private void Login()
    {
        SettingsStore.SetAbsValue("VpnUsername", Email);
        // The stored password is the Hash of password and email, the same form that FetchServers
        // receives, never the plain password.
        SettingsStore.SetAbsValue("VpnPassword", StandIns.Hash("wonderland", Email));
        // Asserting a non-empty list here makes a bad login fail at this point rather than later
        // as a failed connect.
        Assert.NotEmpty(manager.FetchServers(standIns.ApiUrl, Email, StandIns.Hash("wonderland", Email)));
    }

    private CustomVpnServer Custom(string name, string password)
    {
        var config = System.IO.File.ReadAllText(System.IO.Path.Combine(StandIns.ServiceDir, "openvpn", "client.ovpn"));
        return new CustomVpnServer { Name = name, IP = "127.0.0.4", Username = Email, Password = password, OpenVPNConfig = config + "\nremote 127.0.0.4 1194\n" };
    }

    private VpnConnectionState ConnectAndWait(string name, string protocol)
    {
        manager.Connect(name, protocol, false);
        // WaitFor gives up after its default 30 seconds, so a connection stuck in Connecting
        // returns Connecting and fails the caller's assertion.
        StandIns.WaitFor(() => manager.GetState() != VpnConnectionState.Disconnected && manager.GetState() != VpnConnectionState.Connecting);
        return manager.GetState();
    }

    [Fact]
    public void FetchServersKeepsThemForGetCachedServersAndRefusesWrongCredentials()
    {
        var servers = manager.FetchServers(standIns.ApiUrl, Email, StandIns.Hash("wonderland", Email));
        Assert.Equal(new[] { "New York", "Frankfurt", "Tokyo", "Hidden" }, servers.Select(s => s.Name));
        Assert.True(servers[0].P2P);
        // Wrong credentials give an empty array, and the next assertion checks that this does not
        // replace the four servers cached by the first fetch.
        Assert.Empty(manager.FetchServers(standIns.ApiUrl, Email, StandIns.Hash("wrong", Email)));
        Assert.Equal(4, manager.GetCachedServers().Length);
        Assert.True(manager.LastApiRead > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void CustomServersAddListRemove()
    {
        manager.AddCustomServer(Custom("Custom A", "x"));
        manager.AddCustomServer(Custom("Custom B", "y"));
        var names = manager.GetCustomServers().Select(s => s.Name).ToArray();
        // The most recently added custom server is listed first.
        Assert.Equal("Custom B", names[0]);
        Assert.Contains("Custom A", names);
        manager.RemoveCustomServers("Custom A");
        manager.RemoveCustomServers("Custom B");
        // Matching only on the prefix means the test does not need the custom list to be empty.
        Assert.DoesNotContain(manager.GetCustomServers(), s => s.Name.StartsWith("Custom "));
    }

    [Fact]
    public void StateInternetStatusAndUnknownServer()
    {
        Assert.Equal(VpnConnectionState.Disconnected, manager.GetState());
        Assert.True(manager.GetInternetStatus().HasValue);
        // Connecting to an unknown server name throws, and its message must contain "not found".
        var error = Assert.ThrowsAny<Exception>(() => manager.Connect("No such server", "OpenVPN", false));
        Assert.Contains("not found", error.Message);
    }

    [Fact]
    public void OpenVpnConnectsToBuiltInServerRecordsRecentAndDisconnects()
    {
        Login();
        // The queue is drained first, so the messages taken afterwards come only from this
        // connection.
        manager.TakeMessages();
        Assert.Equal(VpnConnectionState.Connected, ConnectAndWait("Tokyo", "OpenVPN"));
        var messages = manager.TakeMessages();
        Assert.Contains(messages, m => m.Type == MessageKind.StateChange && m.Message.Contains("CONNECTED"));
        Assert.Contains(messages, m => m.Type == MessageKind.Log);
        // The server just used heads both the recent-connects list and GetServerList.
        Assert.Equal("Tokyo", manager.LoadRecentConnects()[0].Item1);
        Assert.Equal("Tokyo", manager.GetServerList()[0].Item1);
        manager.Disconnect();
        Assert.Equal(VpnConnectionState.Disconnected, manager.GetState());
    }

    [Fact]
    public void OpenVpnConnectsToCustomServerAndReportsAuthFail()
    {
        Login();
        manager.AddCustomServer(Custom("Custom good", StandIns.Hash("wonderland", Email)));
        manager.AddCustomServer(Custom("Custom bad", "wrong"));
        var script = Custom("Custom script", "x");
        // These directives make the config run a program, and Connect must refuse such a config
        // with a message containing "runs programs".
        script.OpenVPNConfig += "script-security 2\n  --up \"/bin/touch /tmp/ran\"\n";
        manager.AddCustomServer(script);
        // The finally block removes all three servers even when an assertion fails, so later tests
        // see none of them.
        try
        {
            var refused = Assert.ThrowsAny<Exception>(() => manager.Connect("Custom script", "OpenVPN", false));
            Assert.Contains("runs programs", refused.Message);
            Assert.Equal(VpnConnectionState.Connected, ConnectAndWait("Custom good", "OpenVPN"));
            manager.Disconnect();
            manager.TakeMessages();
            Assert.NotEqual(VpnConnectionState.Connected, ConnectAndWait("Custom bad", "OpenVPN"));
            // The auth failure can arrive after the state has settled, so Messages is polled
            // without being drained before TakeMessages collects it.
            StandIns.WaitFor(() => manager.Messages.Any(m => m.Type == MessageKind.AuthFail));
            Assert.Contains(manager.TakeMessages(), m => m.Type == MessageKind.AuthFail);
            manager.Disconnect();
        }
        finally
        {
            manager.RemoveCustomServers("Custom good");
            manager.RemoveCustomServers("Custom bad");
            manager.RemoveCustomServers("Custom script");
        }
    }

    [Fact]
    public void DialUpProtocolsConnectWhenThePortAnswersAndFailWhenNot()
    {
        Login();
        var pptp = new TcpListener(IPAddress.Parse("127.0.0.2"), 1723);
        pptp.Start();
        try
        {
            Assert.Equal(VpnConnectionState.Connected, ConnectAndWait("New York", "PPTP"));
            manager.Disconnect();
        }
        finally
        {
            // Stopping the listener in finally frees the port even when the PPTP assertion fails.
            pptp.Stop();
        }
        Assert.Equal(VpnConnectionState.Error, ConnectAndWait("New York", "L2TP"));
        manager.Disconnect();
        Assert.Equal(VpnConnectionState.Error, ConnectAndWait("New York", "SSTP"));
        manager.Disconnect();
    }
}
