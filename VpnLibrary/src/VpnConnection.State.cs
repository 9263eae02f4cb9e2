/*
 * Adds state reporting to VpnConnection and three subclasses that fix its protocol. PPTP and SSTP
 * pass a null pre-shared key to the base constructor, and L2TP passes its own.
 */
using System;
using NConnectivity.VPN;
using OpenVPNUtils;

public partial class VpnConnection
{
    public event Action<string> AuthFail;

    /// <summary>
    /// Sets the state and tells the StateChange subscribers; an error's message goes to the log.
    /// </summary>
    private void ChangeState(VpnConnectionState newState, Exception error)
    {
        this.State = newState;
        if (error != null)
        {
            this.WriteLog(LogType.Log, LogFormatter.Format(error.Message));
        }
        // The new state is stored, and any error logged as one flattened line, before subscribers
        // hear of it, so a handler that reads State sees the new value.
        this.StateChange?.Invoke(this, new StateEventArgs(newState));
    }
}

public class PptpVpnConnection : VpnConnection
{
    public PptpVpnConnection(string vpnEntryName, string serverAddress, string username, string password)
        : base(vpnEntryName, serverAddress, username, password, VpnProtocol.Pptp, null)
    {
    }
}

public class SstpVpnConnection : VpnConnection
{
    public SstpVpnConnection(string vpnEntryName, string serverAddress, string username, string password)
        : base(vpnEntryName, serverAddress, username, password, VpnProtocol.Sstp, null)
    {
    }
}

public class L2tpVpnConnection : VpnConnection
{
    public L2tpVpnConnection(string vpnEntryName, string serverAddress, string username, string password, string preSharedKey)
        : base(vpnEntryName, serverAddress, username, password, VpnProtocol.L2tp, preSharedKey)
    {
    }
}
