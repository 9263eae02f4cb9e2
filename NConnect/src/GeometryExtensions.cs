/*
 * Converts the map positions of drawable items into screen rectangles and points, both for the map
 * and for the zoomed lens. Map coordinates are multiplied by a scale, and for the lens also by
 * LensZoom. Results are truncated to whole pixels.
 */
using System;
using System.Drawing;

public static class GeometryExtensions
{
    public static Rectangle GetBounds(this IDrawable item, float size, int pad = 0)
    {
        return GetBounds(item, PointF.Empty, size, 1, pad);
    }

    public static Rectangle GetBounds(this IDrawable item, PointF origin, float size, float zoom, int pad = 0)
    {
        Size itemSize = item.Size;
        // Centres the item's pixel size on its scaled position. For example, Location (10,20),
        // size 2, zoom 1, a 22 by 22 item and pad 2 give the rectangle (7,27,26,26).
        var dotX = (item.Location.X + origin.X) * size * zoom - itemSize.Width / 2f;
        var dotY = (item.Location.Y + origin.Y) * size * zoom - itemSize.Height / 2f;
        return new Rectangle((int)dotX - pad, (int)dotY - pad, itemSize.Width + pad * 2, itemSize.Height + pad * 2);
    }

    public static Point GetLocation(this IDrawable item, float size)
    {
        var xOffs = item.Location.X * size;
        var yOffs = item.Location.Y * size;
        return new Point((int)xOffs, (int)yOffs);
    }

    public static Point ToScreenPoint(this PointF pt, PointF origin, float zoom)
    {
        var xOffs = (pt.X + origin.X) * zoom;
        var yOffs = (pt.Y + origin.Y) * zoom;
        return new Point((int)xOffs, (int)yOffs);
    }

    public static Rectangle GetBoundsRelativeTo(this IDrawable item, Point origin, IDrawable centered, float minimapScale, int pad = 0)
    {
        // OffsetFrom makes (loc + orig) * scale * zoom equal (loc - centered) * scale * zoom + 75
        // + origin. So the centered item lands 75 pixels right of and below origin, and its
        // neighbours keep their zoomed offsets from it.
        var orig = centered.Location.OffsetFrom(origin, minimapScale);
        var rect = item.GetBounds(orig, minimapScale, AppConstants.LensZoom, pad);
        return rect;
    }

    public static bool IsNear(this IDrawable x, IDrawable y, float minimapScale)
    {
        var pt1 = x.Location;
        var pt2 = y.Location;

        // The distance is measured in zoomed lens pixels, so two items are near when they would
        // sit under 75 pixels apart in the lens.
        var dist = Math.Sqrt(Math.Pow(pt1.X - pt2.X, 2) + Math.Pow(pt1.Y - pt2.Y, 2)) * AppConstants.LensZoom * minimapScale;

        return dist < 75;
    }

    public static bool Contains(this Point pos, RectangleF rect)
    {
        var x = rect.X;
        var y = rect.Y;
        var x2 = x + rect.Width;
        var y2 = y + rect.Height;

        // Edges count as inside on all four sides.
        return pos.X >= x && pos.X <= x2 && pos.Y >= y && pos.Y <= y2;
    }
    public static bool Contains(this Point pos, PointF pt, SizeF sz)
    {
        // Position and size are truncated to whole pixels before the test.
        var rect = new Rectangle((int)pt.X, (int)pt.Y, (int)sz.Width, (int)sz.Height);
        var x = rect.X;
        var y = rect.Y;
        var x2 = x + rect.Width;
        var y2 = y + rect.Height;

        return pos.X >= x && pos.X <= x2 && pos.Y >= y && pos.Y <= y2;
    }

    public static PointF OffsetFrom(this PointF pt, Point p, float lensScale)
    {
        var x2 = -pt.X + (75f / AppConstants.LensZoom / lensScale);
        var y2 = -pt.Y + (75f / AppConstants.LensZoom / lensScale);
        x2 += p.X / AppConstants.LensZoom / lensScale;
        y2 += p.Y / AppConstants.LensZoom / lensScale;
        return new PointF(x2, y2);
    }

    public static double DistanceTo(this PointF a, PointF b)
    {
        return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
    }
}
