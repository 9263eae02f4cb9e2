/// <summary>
/// Null limits leave the corresponding direction unlimited; holds the chosen server with them.
/// </summary>
public class VpnSessionState
{
    public NConnect.VpnServerHolder VpnServer { get; set; }

    public long? UploadLimit { get; set; }

    public long? DownloadLimit { get; set; }
}
