/*
 * Draws geo-located network connections onto a map and works out where each one's marker sits.
 * DrawConnections resolves each connection's remote address to a location through IpHelper and
 * drops connections with no location. For each remaining one, DrawConnection fills a small marker
 * circle with a drop shadow and draws a faint arc to it from a scaled origin point. GetPointRect
 * is the single place that turns a location into a marker rectangle, so GetConnectionBounds gives
 * the same box that DrawConnection fills. The small internal helpers wrap the pens, brushes,
 * lookups and IDs the drawing code uses.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using Microsoft.FSharp.Core;
using SeriousBit.NetBalancer.Core.Connections;

internal static class ConnectionDrawing
{
    /// <summary>
    /// Draws every connection that resolves to a location, using the default pen and brush, an
    /// unscaled offset and a scale of 1. Connections whose endpoint, address or location is missing
    /// are filtered out rather than drawn at a default spot.
    /// </summary>
    public static void DrawConnections(Graphics gfx, PointF pt, IEnumerable<NetworkConnection> netCons, float radius)
    {
        var pairs = netCons
            .Select(netCon =>
            {
                var endPoint = GetEndPoint(netCon);
                // A null endpoint gives a null address, which FindLocation receives as is. An
                // empty F# option comes back as null here, so ?.Value yields null for an unknown
                // location.
                var address = endPoint == null ? null : GetAddress(endPoint);
                return new ConLocPair<NetworkConnection, IpHelper.Location>(netCon, FindLocation(address)?.Value);
            })
            .Where(x => x.Location != null)
            .ToList();

        foreach (var pair in pairs)
        {
            DrawConnection(gfx, pt, pair.Connection, null, null, pair.Location, PointF.Empty, radius, 1f);
        }
    }

    /// <summary>
    /// highlighted takes precedence over selected when both match netCon by system ID; a highlight
    /// gives an orange pen 1.6 wide and the highlight brush, while a selection only swaps the fill
    /// brush. loc2 is a map-space offset added before scaling.
    /// </summary>
    private static void DrawConnection(Graphics gfx, PointF pt, NetworkConnection netCon, NetworkConnection highlighted, NetworkConnection selected, IpHelper.Location loc, PointF loc2, float radius, float scale)
    {
        Pen linePen = GetDefaultPen();
        Brush circleBrush = GetDefaultBrush();
        if (highlighted != null && GetConnectionId(highlighted) == GetConnectionId(netCon))
        {
            linePen = CreatePen(Color.DarkOrange, 1.6f);
            circleBrush = GetHighlightBrush();
        }
        else if (selected != null && GetConnectionId(selected) == GetConnectionId(netCon))
        {
            circleBrush = GetNeighborBrush();
        }

        var pointRect = GetPointRect(loc, loc2, radius, scale, 0);

        // The shadow is the same rectangle shifted 2 px right and down and drawn first, so the
        // marker covers all but a thin dark crescent.
        var pointShadowRect = new Rectangle(pointRect.X + 2, pointRect.Y + 2, pointRect.Width, pointRect.Height);
        using var br = new SolidBrush(Color.FromArgb(100, 50, 50, 50));

        gfx.FillEllipse(br, pointShadowRect);
        gfx.FillEllipse(circleBrush, pointRect);
        gfx.DrawEllipse(linePen, pointRect);

        // The origin is scaled by radius only, while the marker uses radius times scale, so the
        // two agree only when scale is 1.
        float scaledX = pt.X * radius;
        float scaledY = pt.Y * radius;
        int targetX = pointRect.X + pointRect.Width / 2;
        int targetY = pointRect.Y + pointRect.Height / 2;

        using (var penShadow = new Pen(Color.FromArgb(40, 20, 20, 20)))
        {
            // The middle control point is the midpoint of the two ends raised by 10 px, which bows
            // the line upward. For example, from (0,0) to (100,50) it passes near (50,15).
            gfx.DrawCurve(penShadow, new[]
            {
                new PointF(scaledX, scaledY),
                new PointF((targetX + scaledX) / 2f, (targetY + scaledY) / 2f - 10f),
                new PointF(targetX, targetY)
            });
        }
    }

    /// <summary>
    /// Projects the location with CountryMap.ToMercator, adds the offset, scales it and centres a 7
    /// px box on the result, grown by inflate on every side. For example, a projected point (10,20)
    /// with radius 2 and scale 1 gives x = 20 - 3.5 = 16.5, truncated to (16,36,7,7); inflate 2
    /// would give (14,34,11,11).
    /// </summary>
    private static Rectangle GetPointRect(IpHelper.Location loc, PointF offset, float radius, float scale, int inflate = 0)
    {
        float size = 7f;
        PointF point = CountryMap.ToMercator(GetLocationPoint(loc));
        float x = (point.X + offset.X) * radius * scale - size / 2f;
        float y = (point.Y + offset.Y) * radius * scale - size / 2f;
        return new Rectangle((int)x - inflate, (int)y - inflate, (int)size + inflate * 2, (int)size + inflate * 2);
    }

    /// <summary>
    /// Returns Rectangle.Empty when the connection has no location. Here the scale argument goes
    /// into GetPointRect's radius slot with scale 1, matching how DrawConnections places markers.
    /// </summary>
    public static Rectangle GetConnectionBounds(this NetworkConnection netConn, float scale)
    {
        IPEndPoint endPoint = GetEndPoint(netConn);
        IPAddress address = endPoint == null ? null : GetAddress(endPoint);
        IpHelper.Location loc = FindLocation(address)?.Value;
        if (loc == null) return Rectangle.Empty; else return GetPointRect(loc, PointF.Empty, scale, 1f, 0);
    }

    internal static Pen GetDefaultPen()
    {
        return Pens.DodgerBlue;
    }

    internal static Brush GetDefaultBrush()
    {
        return Brushes.DeepSkyBlue;
    }

    internal static System.Guid GetConnectionId(NetworkConnection netCon)
    {
        return netCon.GetSysId();
    }

    internal static Pen CreatePen(Color color, float width)
    {
        return new Pen(color, width);
    }

    internal static Brush GetHighlightBrush()
    {
        return Brushes.Yellow;
    }

    internal static Brush GetNeighborBrush()
    {
        return Brushes.LimeGreen;
    }

    internal static PointF GetLocationPoint(IpHelper.Location loc)
    {
        return loc.GetPoint();
    }

    internal static IPEndPoint GetEndPoint(NetworkConnection netCon)
    {
        return netCon.RemoteEndPoint;
    }

    internal static IPAddress GetAddress(IPEndPoint endPoint)
    {
        return endPoint.Address;
    }

    internal static FSharpOption<IpHelper.Location> FindLocation(IPAddress address)
    {
        return IpHelper.GetLocation(address);
    }
}
