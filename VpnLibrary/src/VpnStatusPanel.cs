/// <summary>
/// The status the service shows for the current connection; VpnManager sets it as the state
/// changes.
/// </summary>
public static class VpnStatusPanel
{
    public static string StatusTitle { get; private set; }

    public static string StatusText { get; private set; }

    public static bool Busy { get; private set; }

    public static bool Connected { get; private set; }

    public static bool Connecting { get; private set; }

    public static bool Disconnecting { get; private set; }

    public static bool Disconnected { get; private set; }

    public static bool Failed { get; private set; }

    public static void SetStatusTitle(string title) { StatusTitle = title; }

    public static void SetStatusText(string text) { StatusText = text; }

    public static void SetStatusBusy(bool busy) { Busy = busy; }

    public static void SetConnected(bool value) { Connected = value; }

    public static void SetConnecting(bool value) { Connecting = value; }

    public static void SetDisconnecting(bool value) { Disconnecting = value; }

    public static void SetDisconnected(bool value) { Disconnected = value; }

    public static void SetFailed(bool value) { Failed = value; }

    /// <summary>
    /// The name of the program that hosts the status, from its assembly.
    /// </summary>
    public static string GetProductName()
    {
        var entry = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(VpnStatusPanel).Assembly;
        return entry.GetName().Name;
    }
}
