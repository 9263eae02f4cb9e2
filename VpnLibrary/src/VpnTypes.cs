/*
 * Declares the types shared by the manager, the connection classes and IPC clients: connection
 * states and protocols, the state and log event arguments, the message record returned to clients,
 * and the IVpnConnection contract that every connection type fulfils.
 */
using System;

namespace NConnectivity.VPN
{
    /// <summary>
    /// Disconnected is the zero value, so a new VpnManager reports Disconnected before any
    /// connection exists.
    /// </summary>
    public enum VpnConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting,
        TimeOut,
        Error,
        ExternalOnly,
        Exteranl,
    }

    public enum VpnProtocol
    {
        Pptp,
        L2tp,
        Sstp,
    }

    public enum VpnProtocolFlags
    {
        PptpOnly,
        L2tpOnly,
        SstpOnly,
    }

    public class StateEventArgs : EventArgs
    {
        public StateEventArgs(VpnConnectionState newState)
        {
            this.NewState = newState;
        }

        public VpnConnectionState NewState { get; private set; }
    }
}

namespace NConnectivity.VPN.Base
{
    /// <summary>
    /// Marked Serializable because VpnManager returns these messages to IPC clients by value
    /// through remoting.
    /// </summary>
    [Serializable]
    public class VpnMessage
    {
        public DateTime Time { get; set; }

        public string Message { get; set; }

        public MessageKind Type { get; set; }
    }
}

/// <summary>
/// A VPN connection the service drives, whatever its protocol.
/// </summary>
public interface IVpnConnection
{
    event EventHandler<NConnectivity.VPN.StateEventArgs> StateChange;

    event EventHandler<OpenVPNUtils.LogEventArgs> Log;

    event Action<string> AuthFail;

    NConnectivity.VPN.VpnConnectionState State { get; }

    void SetReconnect(bool enableReconnect, int maxReconnects, int txTimeOutSeconds, int cycleWaitTimeInSeconds);

    void Connect(bool remoteDefaultGateway = true);

    void Disconnect();
}

/// <summary>
/// AuthFail is produced only by VpnManager.ProcessAuthFail; the other three come from log types
/// through GetMessageKind.
/// </summary>
public enum MessageKind
{
    StateChange,
    Log,
    Control,
    AuthFail,
}

namespace OpenVPNUtils
{
    public enum LogType
    {
        State,
        Log,
        Management,
    }

    public class LogEventArgs : EventArgs
    {
        /// <param name="unixTime">Whole seconds since 1970-01-01 UTC.</param>
        public LogEventArgs(LogType messageType, string message, long unixTime)
        {
            this.MessageType = messageType;
            this.Message = message;
            // For example, 0 gives the Unix epoch and 90 gives 90 seconds later, both converted to
            // the machine's local time.
            this.Time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTime).ToLocalTime();
        }

        public LogType MessageType { get; private set; }

        public string Message { get; private set; }

        public DateTime Time { get; private set; }
    }

    public static class LogFormatter
    {
        /// <summary>
        /// One trimmed line: line breaks and runs of white space become single spaces.
        /// </summary>
        public static string Format(string message)
        {
            // For example, a\r\n  b\t becomes a b, and null gives an empty string.
            return System.Text.RegularExpressions.Regex.Replace(message ?? "", @"\s+", " ").Trim();
        }
    }
}
