using System.Drawing;
using NConnectivity.VPN;

/// <summary>
/// The drawing context the renderers share: the canvas, the mouse, the map's scale and shift,
/// the lens, and the connection state the markers show.
/// </summary>
public class Anchor
{
    public Graphics CanvasGraphics { get; set; }

    public Rectangle ClipRectangle { get; set; }

    public Point MouseLocation { get; set; }

    /// <summary>
    /// The map's shift (in map units), scale and marker zoom: a marker is drawn at
    /// (location + MarkerOffset) * MarkerScale * MarkerZoom.
    /// </summary>
    public PointF MarkerOffset { get; set; }

    public float MarkerScale { get; set; } = 1f;

    public float MarkerZoom { get; set; } = 1f;

    public float MapScale { get; set; } = 1f;

    /// <summary>
    /// Tooltips inside the lens are placed relative to RelativeTo, seen from ScrollLocation.
    /// </summary>
    public bool IsRelative { get; set; }

    public Point ScrollLocation { get; set; }

    public IDrawable RelativeTo { get; set; }

    /// <summary>
    /// The lens: its top-left corner, the place at its centre, a second place, and its scale.
    /// </summary>
    public Point LensLocation { get; set; }

    public IDrawable MyPlace { get; set; }

    public IDrawable RemotePlace { get; set; }

    public float LensScale { get; set; } = 1f;

    public PointF LensOffset { get; set; }

    public VpnConnectionState State { get; set; }

    /// <summary>
    /// The server a connection is being made to.
    /// </summary>
    public string PendingVpnServer { get; set; }

    /// <summary>
    /// The selected server and the one under the mouse.
    /// </summary>
    public ServerConfig CurrentConfig { get; set; }

    public ServerConfig HoveredConfig { get; set; }

    public class ServerConfig
    {
        public string ConfigId { get; set; }
    }
}
