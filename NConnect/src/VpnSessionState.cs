/// <summary>
/// A server with its ping before and after one ping; null where it had none yet.
/// </summary>
public class VpnSessionState
{
    public NConnect.VpnServerHolder VpnServer { get; set; }

    public long? PreviousPing { get; set; }

    public long? Ping { get; set; }
}
