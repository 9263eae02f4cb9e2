/*
 * Tests the service side's pieces one at a time, from list and log keeping to connection state
 * handling and OpenVPN command lines. Private and static members are reached through Call, which
 * picks the first method with the given name and argument count and rethrows the inner exception
 * of a failed invocation. ServiceStopTests runs a service of its own to check that both an IPC
 * stop request and SIGTERM end it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using NConnectivity.VPN;
using OpenVPNUtils;
using Xunit;

public class ServiceRuleTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private static object Call(object target, string name, params object[] args)
    {
        // A Type target means a static method on that type. A VpnConnection, subclass included, is
        // searched on VpnConnection itself, because reflection on a derived type does not return
        // its base class's private methods.
        var type = target as Type ?? (target is VpnConnection ? typeof(VpnConnection) : target.GetType());
        // Overloads are told apart only by argument count, and the first match wins.
        var method = type.GetMethods(Private).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try
        {
            return method.Invoke(target is Type ? null : target, args);
        }
        catch (TargetInvocationException e)
        {
            // Unwrapping lets callers see the error the method threw rather than
            // TargetInvocationException.
            throw e.InnerException;
        }
    }

    [Fact]
    public void OrderByKeysOfPutsKnownKeysFirstInKeyOrder()
    {
        // Worked trace: the keys come from the first letter, so a=0, b=1, c=2 and d=3. The key
        // list 3, 1, 3 puts d first, then b, and the repeated 3 adds nothing. a and c have no key
        // and follow in their input order.
        var ordered = SequenceExtensions.OrderByKeysOf(new[] { "a", "b", "c", "d" }, new[] { 3, 1, 3 }, s => s[0] - 'a', k => k);
        Assert.Equal(new[] { "d", "b", "a", "c" }, ordered);
    }

    [Fact]
    public void RecentConnectsAreDistinctByNameNewestFirstAndCappedAt25()
    {
        var manager = new VpnManager();
        SettingsStore.SetAbsValue("LastVpnConnects", "");
        for (var i = 0; i < 30; i++)
        {
            // Adds server0 to server29 in turn, then server28 again below with another protocol
            // and flag.
            Call(manager, "AddLastConnect", "server" + i, "OpenVPN", false);
        }
        Call(manager, "AddLastConnect", "server28", "PPTP", true);
        var recent = manager.LoadRecentConnects();
        // Capped at 25 and newest first. The repeat moves server28 to the front with its new
        // values and drops its older entry, leaving server29 second.
        Assert.Equal(25, recent.Length);
        Assert.Equal(Tuple.Create("server28", "PPTP", true), recent[0]);
        Assert.Equal("server29", recent[1].Item1);
        Assert.Single(recent, r => r.Item1 == "server28");
        // When a name appears twice in the stored JSON, only the first entry survives. Text that
        // is not JSON loads as an empty list.
        SettingsStore.SetAbsValue("LastVpnConnects", "[{\"Item1\":\"x\",\"Item2\":\"L2TP\",\"Item3\":true},{\"Item1\":\"x\",\"Item2\":\"SSTP\",\"Item3\":false}]");
        Assert.Equal("L2TP", manager.LoadRecentConnects().Single().Item2);
        SettingsStore.SetAbsValue("LastVpnConnects", "not json");
        Assert.Empty(manager.LoadRecentConnects());
    }

    [Fact]
    public void ParseServersOfEmptyTextIsEmpty()
    {
        // ParseServers is static and reached through the type. Whitespace alone counts as empty.
        Assert.Empty((Events.VpnServer[])Call(typeof(VpnManager), "ParseServers", ""));
        Assert.Empty((Events.VpnServer[])Call(typeof(VpnManager), "ParseServers", "  "));
    }

    [Fact]
    public void MessagesKeepTheNewest100()
    {
        var manager = new VpnManager();
        for (var i = 0; i < 120; i++)
        {
            Call(manager, "ProcessVpnLog", this, new LogEventArgs(LogType.Log, "line " + i, 0));
        }
        Call(manager, "ProcessAuthFail", "AUTH_FAILED");
        Assert.Equal(100, manager.Messages.Length);
        Assert.Equal(MessageKind.AuthFail, manager.Messages[0].Type);
        Assert.Equal("line 119", manager.Messages[1].Message);
        // A time of 0 is read as Unix seconds and converted to local time.
        Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), manager.Messages[1].Time);
        // TakeMessages returns what is kept and leaves the list empty.
        Assert.Equal(100, manager.TakeMessages().Length);
        Assert.Empty(manager.Messages);
    }

    [Fact]
    public void VpnStateChangeSetsTheStatusPanel()
    {
        var manager = new VpnManager();
        // Each state sets the static flags of VpnStatusPanel. TimeOut counts as both failed and
        // disconnected, and Reconnecting clears failed, connected and connecting.
        Call(manager, "VpnStateChange", VpnConnectionState.Connecting);
        Assert.True(VpnStatusPanel.Connecting && !VpnStatusPanel.Connected);
        Call(manager, "VpnStateChange", VpnConnectionState.Connected);
        Assert.True(VpnStatusPanel.Connected && !VpnStatusPanel.Connecting);
        Call(manager, "VpnStateChange", VpnConnectionState.TimeOut);
        Assert.True(VpnStatusPanel.Failed && VpnStatusPanel.Disconnected && !VpnStatusPanel.Connected);
        Call(manager, "VpnStateChange", VpnConnectionState.Reconnecting);
        Assert.False(VpnStatusPanel.Failed || VpnStatusPanel.Connected || VpnStatusPanel.Connecting);
        // GetState reports the last state passed in.
        Assert.Equal(VpnConnectionState.Reconnecting, manager.GetState());
    }

    [Fact]
    public void IpAddressConverterConvertsBothWays()
    {
        // IpAddressConverter is non-public and found by name in the VpnManager assembly. Passing
        // true lets Activator use a non-public constructor.
        var converter = (TypeConverter)Activator.CreateInstance(typeof(VpnManager).Assembly.GetType("IpAddressConverter"), true);
        Assert.True(converter.CanConvertTo(typeof(IPAddressValue)));
        var v4 = (IPAddressValue)converter.ConvertTo(IPAddress.Parse("10.1.2.3"), typeof(IPAddressValue));
        Assert.Equal(AddressFamilyKind.IPv4, v4.AddressClass);
        // IPv4 addresses still take a 16-byte Ip array, and AddressClass tells the family.
        Assert.Equal(16, v4.Ip.Length);
        Assert.Equal(IPAddress.Parse("10.1.2.3"), converter.ConvertFrom(v4));
        var v6 = (IPAddressValue)converter.ConvertTo(IPAddress.Parse("fe80::1"), typeof(IPAddressValue));
        Assert.Equal(IPAddress.Parse("fe80::1"), converter.ConvertFrom(v6));
        // An Unknown address class converts back to null.
        Assert.Null(converter.ConvertFrom(new IPAddressValue { AddressClass = AddressFamilyKind.Unknown, Ip = new byte[16] }));
        // A null address converted to IPv4Address gives IPAddress.Any.
        Assert.Equal(IPAddress.Any.GetAddressBytes(), ((IPv4Address)converter.ConvertTo(null, typeof(IPv4Address))).Ip);
        Assert.Equal(IPAddress.Parse("::2"), converter.ConvertFrom(converter.ConvertTo(IPAddress.Parse("::2"), typeof(IPv6Address))));
        // A string is parsed as an address.
        Assert.Equal(IPAddress.Parse("1.2.3.4"), converter.ConvertFrom("1.2.3.4"));
    }

    /// <summary>
    /// Reaches the base constructor with any protocol value and entry name, including ones that no
    /// built-in connection type takes.
    /// </summary>
    private class OddProtocolConnection : VpnConnection
    {
        public OddProtocolConnection(string entryName, VpnProtocol protocol)
            : base(entryName, "127.0.0.1", "u", "p", protocol, null)
        {
        }
    }

    [Fact]
    public void DialStatusIsReadInOrderConnectedCancelledTimedOutError()
    {
        var connection = new PptpVpnConnection("entry", "127.0.0.1", "u", "p");
        // Flags are read in a fixed order: Connected wins over TimedOut, Cancelled over Error, and
        // TimedOut over Error. Empty event args leave the state as it was, and an Error alone
        // gives Error.
        Call(connection, "OnDialStatus", this, new StatusEventArgs { Connected = true, TimedOut = true });
        Assert.Equal(VpnConnectionState.Connected, connection.State);
        Call(connection, "OnDialStatus", this, new StatusEventArgs { Cancelled = true, Error = new Exception() });
        Assert.Equal(VpnConnectionState.Disconnected, connection.State);
        Call(connection, "OnDialStatus", this, new StatusEventArgs { TimedOut = true, Error = new Exception() });
        Assert.Equal(VpnConnectionState.TimeOut, connection.State);
        Call(connection, "OnDialStatus", this, new StatusEventArgs());
        Assert.Equal(VpnConnectionState.TimeOut, connection.State);
        Call(connection, "OnDialStatus", this, new StatusEventArgs { Error = new Exception("x") });
        Assert.Equal(VpnConnectionState.Error, connection.State);
    }

    [Fact]
    public void UnsupportedProtocolIsReportedAsErrorAndDisconnectRethrows()
    {
        var states = new System.Collections.Generic.List<VpnConnectionState>();
        // 7 is outside the protocols the connection knows, so Connect reports Connecting then
        // Error through StateChange instead of throwing.
        var connection = new OddProtocolConnection("odd", (VpnProtocol)7);
        connection.StateChange += (s, e) => states.Add(e.NewState);
        connection.Connect();
        Assert.Equal(new[] { VpnConnectionState.Connecting, VpnConnectionState.Error }, states.ToArray());

        var nameless = new OddProtocolConnection(null, VpnProtocol.Pptp);
        // A null entry name makes Disconnect throw an ArgumentException, and the state is left at
        // Error.
        Assert.ThrowsAny<ArgumentException>(() => nameless.Disconnect());
        Assert.Equal(VpnConnectionState.Error, nameless.State);
    }

    [Fact]
    public void ManagementStateLinesMapToStates()
    {
        // MapState turns OpenVPN management state words into states. WAIT and AUTH both count as
        // connecting, and an unknown word gives null.
        Assert.Equal(VpnConnectionState.Connecting, OpenVpnConnection.MapState("WAIT"));
        Assert.Equal(VpnConnectionState.Connecting, OpenVpnConnection.MapState("AUTH"));
        Assert.Equal(VpnConnectionState.Connected, OpenVpnConnection.MapState("CONNECTED"));
        Assert.Equal(VpnConnectionState.Reconnecting, OpenVpnConnection.MapState("RECONNECTING"));
        Assert.Equal(VpnConnectionState.Disconnecting, OpenVpnConnection.MapState("EXITING"));
        Assert.Null(OpenVpnConnection.MapState("TOTALLY_UNKNOWN"));

        var connection = new OpenVpnConnection("openvpn", "127.0.0.2", false, -1, "c.ovpn", "u", "p", false,
            System.Diagnostics.ProcessPriorityClass.Normal, false);
        var log = new System.Collections.Generic.List<LogEventArgs>();
        string authFail = null;
        connection.Log += (s, e) => log.Add(e);
        connection.AuthFail += m => authFail = m;
        // A >STATE line carries Unix seconds, the state word and further fields. The state is
        // applied and logged with that time.
        connection.ProcessLine(">STATE:1700000000,CONNECTED,SUCCESS,10.213.0.2,127.0.0.2,1194,,");
        Assert.Equal(VpnConnectionState.Connected, connection.State);
        Assert.Equal(LogType.State, log[0].MessageType);
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), log[0].Time.ToUniversalTime());
        // A >LOG line logs the text after the time and flag fields.
        connection.ProcessLine(">LOG:1700000001,I,Peer Connection Initiated");
        Assert.Equal("Peer Connection Initiated", log[1].Message);
        // A >PASSWORD line raises AuthFail with the text after the colon, and a >FATAL line sets
        // Error.
        connection.ProcessLine(">PASSWORD:Verification Failed: 'Auth'");
        Assert.Equal("Verification Failed: 'Auth'", authFail);
        connection.ProcessLine(">FATAL:cannot open tun");
        Assert.Equal(VpnConnectionState.Error, connection.State);
    }

    [Fact]
    public void OpenVpnArgumentsFollowPortProtocolAndCustomConfig()
    {
        // A TCP preference with port 443 writes that port after the host, followed by tcp-client.
        SettingsStore.SetAbsValue<bool?>("PreferredOpenVPN_TCP", true);
        var builtIn = new OpenVpnConnection("openvpn", "127.0.0.2", false, 443, "c.ovpn", "u", "p", false,
            System.Diagnostics.ProcessPriorityClass.Normal, false);
        Assert.Contains("--remote 127.0.0.2 443 --proto tcp-client", builtIn.GetArguments(1));
        SettingsStore.SetAbsValue<bool?>("PreferredOpenVPN_TCP", null);
        // With the preference cleared and port -1, the host is written without a port, followed by
        // --connect-retry-max 1.
        var ownPort = new OpenVpnConnection("openvpn", "127.0.0.2", false, -1, "c.ovpn", "u", "p", false,
            System.Diagnostics.ProcessPriorityClass.Normal, false);
        Assert.Contains("--remote 127.0.0.2 --connect-retry-max 1", ownPort.GetArguments(1));
        var custom = new OpenVpnConnection("openvpn", "127.0.0.2", false, 443, "c.ovpn", "u", "p", false,
            System.Diagnostics.ProcessPriorityClass.Normal, true);
        // With the last constructor flag true, no --remote is written. SetReconnect's 3, 10 and 60
        // come out as retry maximum, retry delay and poll timeout.
        custom.SetReconnect(true, 3, 10, 60);
        Assert.DoesNotContain("--remote", custom.GetArguments(1));
        Assert.Contains("--connect-retry 10 --connect-retry-max 3 --server-poll-timeout 60", custom.GetArguments(1));
    }
}

/// <summary>
/// Not in the 'service' collection, because each test here starts and ends a service of its own.
/// </summary>
public class ServiceStopTests
{
    [Fact]
    public void StopIpcServerEndsServing()
    {
        // A StandIns of its own, so the server stopped here belongs to this test alone.
        using (var standIns = new StandIns())
        {
            Assert.Equal(VpnConnectionState.Disconnected, standIns.Manager.GetState());
            try
            {
                standIns.Manager.StopIpcServer();
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                // The server closes the channel the call came in on before it can answer.
            }
            // Once the server is stopped, further calls fail.
            Assert.ThrowsAny<Exception>(() => standIns.Manager.GetState());
        }
    }

    [Fact]
    public void SigtermEndsTheServiceWhileClientsPoll()
    {
        using (var service = StandIns.Start("mono", "SeriousBit.NetBalancer.Service.exe", StandIns.ServiceDir))
        {
            var manager = StandIns.Connect();
            // Waits until the service answers. Exceptions while it is still starting count as not
            // ready.
            Assert.True(StandIns.WaitFor(() =>
            {
                try
                {
                    return manager.GetState() == VpnConnectionState.Disconnected;
                }
                catch (Exception)
                {
                    return false;
                }
            }));
            var polling = true;
            // Eight background threads call GetState every 5 ms and ignore errors, so SIGTERM
            // arrives while remote calls are in flight.
            var pollers = Enumerable.Range(0, 8).Select(i => new System.Threading.Thread(() =>
            {
                while (polling)
                {
                    try
                    {
                        manager.GetState();
                    }
                    catch (Exception)
                    {
                    }
                    System.Threading.Thread.Sleep(5);
                }
            }) { IsBackground = true }).ToList();
            pollers.ForEach(t => t.Start());
            System.Threading.Thread.Sleep(1000);
            // Sends SIGTERM through the Mono.Unix syscall, which lets the service shut down on its
            // own.
            Mono.Unix.Native.Syscall.kill(service.Id, Mono.Unix.Native.Signum.SIGTERM);
            var ended = service.WaitForExit(10000);
            // Killed if still running after 10 s so no process outlives the test; the assertion
            // below still fails.
            if (!ended)
            {
                service.Kill();
            }
            polling = false;
            // The pollers stop and are joined for up to 5 s each. As background threads they
            // cannot keep the run alive.
            pollers.ForEach(t => t.Join(5000));
            Assert.True(ended);
        }
    }
}
