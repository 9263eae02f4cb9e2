/*
 * Draws a round magnifier lens onto an anchor's canvas: a cached circular map of country outlines
 * around the anchor's own place, nearby drawables attached inside an elliptical clip, ring
 * outlines, and a shaded wedge pointing from the lens toward that place. SetShapes must supply the
 * country array before the first background is built, because the builder iterates it directly and
 * a null array throws there. Backgrounds are cached by rounded position and zoom. The cache owns
 * the bitmap it hands out and disposes the previous one when a new key is built.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

using Math = System.Math;

public static class PositionRenderer
{
    public static void SetShapes(CountryMap[] countries)
    {
        PositionRenderer.countries = countries;
    }

    public static void DrawTargets(Anchor anchor, System.Collections.Generic.IEnumerable<IDrawable> polyObjects)
    {
        // LensOffset is set only while this call runs. The outer finally always clears it, even
        // when drawing throws.
        try
        {
            var gfx = anchor.CanvasGraphics;
            var lens = anchor.LensLocation;
            var center = anchor.MyPlace;
            var other = anchor.RemotePlace;
            float lensScale = anchor.LensScale;

            // rect is the lens area inset by one pixel. It serves as the clip ellipse and is also
            // drawn as the middle ring.
            Rectangle rect = new Rectangle(lens.X + 1, lens.Y + 1,147,147);

            Bitmap background = GetMapBackgroundBitmap(center.Location.X, center.Location.Y, lensScale);

            using SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb(100, 50, 50, 50));

            // Alpha 100 makes this a translucent dark disc beneath the map image.
            gfx.FillEllipse(backgroundBrush,lens.X + 1, lens.Y + 1,151,151);

            gfx.DrawImage(background, lens);

            anchor.LensOffset = GeometryExtensions.OffsetFrom(center.Location, lens, lensScale);

            GraphicsPath clipPath = new GraphicsPath();

            // The current clip is saved so it can be put back before the rings are drawn. Only the
            // attached items are confined to the lens ellipse; the rings are not.
            var clip = gfx.Clip;
            try
            {
                clipPath.AddEllipse(rect);
                
                gfx.SetClip(clipPath);

                foreach (var item in polyObjects)
                {
                    if (GeometryExtensions.IsNear(item, center, lensScale))
                    {
                        ComponentAttacher.Attach(anchor, item);
                    }
                }

                gfx.Clip = clip;
                
                using (Pen outerPen = new Pen(Color.Gray, 1.6f))
                    using (Pen innerPen = new Pen(Color.LightGray, 1.6f))
                    {
                        gfx.DrawEllipse(outerPen, lens.X - 1, lens.Y - 1, 151, 151);

                        gfx.DrawEllipse(innerPen, rect);

                        gfx.DrawEllipse(Pens.White, lens.X, lens.Y, 149, 149);

                        // The remote place is attached after the clip is restored, so it is not
                        // clipped to the lens. It is attached only when IsNear accepts it.
                        if (other != null)
                            if (GeometryExtensions.IsNear(other, center, lensScale))
                            {
                                ComponentAttacher.Attach(anchor, other);
                            }

                    }
            }
            finally
            {
                clipPath?.Dispose();
            }
            
        }
        finally
        {
            anchor.LensOffset = PointF.Empty;
        }
    }
    
    /// <summary>
    /// Holds the last background key and bitmap. Both start null, so the first call always builds a
    /// bitmap. Callers receive this same bitmap, and it is disposed once a different key replaces
    /// it.
    /// </summary>
    private static System.Tuple<string, Bitmap> cachedBackground = new System.Tuple<string, Bitmap>(null, null);

    public static void DrawBearing(Anchor anchor)
    {

        Graphics gfx = anchor.CanvasGraphics;
        Point left = anchor.LensLocation;
        IDrawable center = anchor.MyPlace;
        float lensScale = anchor.LensScale;

        // The lens centre is the lens corner plus 75, half of its 150-pixel width. The target is
        // the place's location times lensScale, in canvas pixels.
        double distance = Math.Sqrt(Math.Pow((left.X + 75 - center.Location.X * lensScale),2) + Math.Pow((left.Y + 75 - center.Location.Y * lensScale),2));

        float dx = center.Location.X * lensScale - (left.X + 75);

        double cos = dx / distance;

        // dx/distance is the sine of the angle measured from straight down, so Asin yields -90 to
        // 90 degrees.
        double angle = Math.Asin(cos) / Math.PI * 180;

        // Targets above the lens centre are mirrored to 180 - angle, which covers the upper half
        // that Asin alone cannot reach.
        if (left.Y + 75 > center.Location.Y * lensScale)
        {
            angle = 180 - angle;
        }

        gfx.TranslateTransform(left.X + 75,left.Y + 75);

        // Rotating by -angle places (0, distance) exactly on the target. For example, a target
        // directly to the right gives angle 90, and the vertex maps to (distance, 0).
        gfx.RotateTransform(-(float)angle);

        Point plane_vertex = new Point(0,(int)distance);

        var distance_from_center = distance / 2;

        // The second circle has the centre-to-vertex segment as its diameter, so it meets the
        // radius-75 lens circle at the points where lines from the vertex touch the lens. For
        // example, distance 150 gives a = 37.5 and points (±64.95, 37.5). A target within 75 of
        // the lens centre gives NaN points.
        Geometry.ComputeCircleIntersections(0, 0, (float)75, 0, (float)distance / 2, (float)distance_from_center, out PointF Left, out PointF Right);

        gfx.DrawLine(Pens.LightGray, Left, plane_vertex);

        gfx.DrawLine(Pens.LightGray, Right, plane_vertex);

        PointF[] plane = new PointF[] { Left, Right, plane_vertex };

        // Type 1 marks each point as a line point, and FillPath closes the triangle back to the
        // first point.
        byte[] types = new byte[] { 1, 1, 1 };

        using (Brush wedgeBrush = new SolidBrush(Color.FromArgb(50, 50, 50, 50)))
        using (GraphicsPath planePath = new GraphicsPath(plane, types))
        {
            gfx.FillPath(wedgeBrush, planePath);
        }

        // Returns the canvas to the identity transform so that later drawing is neither translated
        // nor rotated.
        gfx.ResetTransform();
    }

    private static CountryMap[] countries;


    static Bitmap GetMapBackgroundBitmap(float x, float y, float zoom)
    {
        // {0:0} rounds, so the background is rebuilt only when the rounded position or a zoom
        // changes. For example, 12.4 and 7.6 with LensZoom 2 and zoom 1 give "12-8-2-1".
        string key = string.Format("{0:0}-{1:0}-{2}-{3}", x, y, AppConstants.LensZoom, zoom);

        if (cachedBackground.Item1 != null && cachedBackground.Item1 == key)
            return cachedBackground.Item2;

        // This is a 150-pixel square centred on the scaled position. For example, x 10, LensZoom
        // 2 and zoom 5 give X = 100 - 75 = 25.
        Rectangle rect = new Rectangle(
            (int)(x * AppConstants.LensZoom * zoom) - 150 / 2,
            (int)(y * AppConstants.LensZoom * zoom) - 150 / 2,
            150,
            150);

        using (Bitmap square = new Bitmap(rect.Width, rect.Height))
        {
            using (Pen outline = new Pen(Color.FromArgb(255, 94, 94, 94), 1.4f))
            using (Brush fill = new SolidBrush(Color.FromArgb(245, 245, 245)))
            using (Graphics g = Graphics.FromImage(square))
            {

                g.SmoothingMode = SmoothingMode.HighQuality;

                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                g.FillRectangle(Brushes.White,0,0,square.Width,square.Height);

                // Each shape is a list of [x, y] pairs, scaled by zoom and LensZoom and shifted
                // into square-local pixels. With the example above, the position (10, 10) itself
                // maps to (75, 75), the centre of the square.
                foreach (var country in countries)
                foreach (double[][] shape in country.Shapes)
                {
                    PointF[] pointFs = shape
                        .Select(element =>
                            new PointF((float)element[0] * zoom * AppConstants.LensZoom - rect.X,
                                (float)element[1] * zoom * AppConstants.LensZoom - rect.Y)).ToArray();

                    using GraphicsPath path = new GraphicsPath(pointFs, pointFs.Select(element => (byte)1).ToArray());

                    g.DrawPath(outline, path);

                    g.FillPath(fill, path);


                }

            }

            using TextureBrush textureBrush = new TextureBrush(square);

            Bitmap result = new Bitmap(rect.Width, rect.Height);

            
            // Painting the square through a texture brush into an ellipse gives a round map.
            // result is a new 32-bit ARGB bitmap, so the area outside the ellipse stays
            // transparent.
            using (Graphics g = Graphics.FromImage(result))
            {
                g.FillEllipse(textureBrush, 0, 0, rect.Width, rect.Height);

                // The old bitmap is disposed before the new one is stored, so a caller still
                // holding an earlier result now has a disposed image.
                cachedBackground?.Item2?.Dispose();

                cachedBackground = new System.Tuple<string, Bitmap>(key, result);

                return result;
            }
        }
    }
}
