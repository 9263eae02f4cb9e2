using System;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Events;
using NConnectivity.VPN;
using NConnectivity.VPN.Base;

/// <summary>
/// The client's handle on the service's VpnManager over IPC.
/// </summary>
public class VpnService
{
    private static readonly object ChannelLock = new object();
    private readonly VpnManager manager;

    public VpnService()
    {
        lock (ChannelLock)
        {
            if (!ChannelServices.RegisteredChannels.Any(c => c is IpcClientChannel))
            {
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            }
        }
        manager = (VpnManager)Activator.GetObject(typeof(VpnManager), VpnManager.ServiceUri);
    }

    /// <summary>
    /// True when the service answers.
    /// </summary>
    public bool IsAvailable()
    {
        try
        {
            manager.GetState();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public VpnServer[] FetchServers(string email, string passwordHash)
    {
        return manager.FetchServers(WebServices.Resolve(AppConstants.VpnApiUrl), email, passwordHash);
    }

    public VpnServer[] GetCachedServers() => manager.GetCachedServers();

    public CustomVpnServer[] GetCustomServers() => manager.GetCustomServers();

    public Tuple<string, string, bool, string>[] GetServerList() => manager.GetServerList();

    public Tuple<string, string, bool>[] LoadRecentConnects() => manager.LoadRecentConnects();

    public void Connect(string name, string protocol, bool useP2P) => manager.Connect(name, protocol, useP2P);

    public VpnConnectionState GetState() => manager.GetState();

    public VpnMessage[] TakeMessages() => manager.TakeMessages();

    public bool? GetInternetStatus() => manager.GetInternetStatus();

    public void Disconnect() => manager.Disconnect();

    /// <summary>
    /// Disconnects, then checks the way to the internet and to the vendor's services; throws what
    /// the checks throw.
    /// </summary>
    public void RepairNetwork()
    {
        Disconnect();
        NetworkChecks.CheckInternetAccess();
        NetworkChecks.CheckServiceAccess();
    }
}
