/*
 * Reads country outlines from path-data attributes in an XML document, draws them scaled onto a
 * bitmap, and can blur the result. LoadCountries produces the CountryMap array that Render draws,
 * and ApplyBlur takes the bitmap that Render returns. ToMercator and FromMercator convert between
 * a point holding negated latitude and longitude and map coordinates, and each undoes the other.
 * IpAddressFinder pulls the first IPv4-looking address out of a string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using GDIPlusX;
using GDIPlusX.GDIPlus11.Effects;

public class CountryMap
{
    /// <summary>
    /// The outer index is a closed shape, one per 'Z'-terminated segment; the middle index is a
    /// point; each point is an [x, y] array already offset by XShift and YShift.
    /// </summary>
    public double[][][] Shapes { get; private set; }

    private const float XShift = -110.0f;
    private const float YShift = 5.0f;
    private const float RadOfDegressYAt85N = 57500;
    private const double YCircleLength = 20037508.34;
    private const float RadOfDegressYAt0N = 364.5f;
    private const float RadOfDegressXAt0N = 324f;

    public static CountryMap[] LoadCountries(Stream stream)
    {
        var doc = new XmlDocument();
        doc.XmlResolver = null;

        doc.Load(stream);

        var countryList = new List<CountryMap>();

        foreach (XmlNode parent in doc.ChildNodes[0])
        {
            // Text, comment and similar non-element nodes have null Attributes, so they are
            // skipped.
            if (parent.Attributes == null)
            {
                continue;
            }

            var attribute = parent.Attributes["d"];
            if (attribute == null)
            {
                continue;
            }

            // For example "M1,2L3,4ZM5,6L7,8Z" splits into "M1,2L3,4" and "M5,6L7,8";
            // RemoveEmptyEntries drops the empty piece after the final Z.
            var splittedPath = attribute.Value.Split(new[] { 'Z' }, StringSplitOptions.RemoveEmptyEntries);

            var country = new CountryMap
            {
                Shapes = splittedPath
                    .Select(path =>
                    {
                        // Substring(1) drops the leading command letter, points split on 'L' and
                        // coordinates on ','; "M1,2L3,4" becomes [-109, 7] and [-107, 9] after the
                        // shifts.
                        return path
                             .Substring(1)
                             .Split('L')
                             .Select(x => x.Split(','))
                             .Select(x => new[]
                             {
                                 Convert.ToDouble(x[0], CultureInfo.InvariantCulture) + XShift,
                                 Convert.ToDouble(x[1], CultureInfo.InvariantCulture) + YShift
                             })
                             .ToArray();
                    })
                    .ToArray()
            };

            countryList.Add(country);
        }


        return countryList.ToArray();
    }

    public static Bitmap Render(CountryMap[] countryPaths, float scale, System.Drawing.Size newSize = default(System.Drawing.Size))
    {
        Bitmap finalBitmap;
        // A default size or a zero height falls back to a 200 by 100 bitmap.
        if (newSize != default(Size) && newSize.Height != 0)
        {
            finalBitmap = new Bitmap(newSize.Width, newSize.Height);
        } else
        {
            finalBitmap = new Bitmap(200, 100);
        }

        using (var gr = Graphics.FromImage(finalBitmap))
        {
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gr.PixelOffsetMode = PixelOffsetMode.HighQuality;
            gr.InterpolationMode = InterpolationMode.HighQualityBicubic;

            using var pen = new Pen(Color.FromArgb(255, 94, 94, 94), 1.4f); //контур страны
            using var brush = new SolidBrush(Color.FromArgb(245, 245, 245)); //заливка страны

            foreach (var country in countryPaths)
            {
                foreach (var path in country.Shapes)
                {
                    var points = path
                        .Select(x =>
                        {
                            // Scaling is applied after the load-time shifts, so a stored [-109, 7]
                            // at scale 2 lands at (-218, 14), outside the bitmap.
                            return new PointF((float)x[0] * scale, (float)x[1] * scale);
                        })
                        .ToArray();

                    // Every point gets path point type 1 (line), so each shape is one connected
                    // polyline.
                    using var gp = new GraphicsPath(points, points.Select(x => (byte)1).ToArray());

                    gr.DrawPath(pen, gp);
                    // Filling after stroking paints over the inner half of the outline, so only
                    // the outer part of the pen stays visible.
                    gr.FillPath(brush, gp);
                }
            }
        }
        return finalBitmap;
    }

    public static Bitmap ApplyBlur(Bitmap bm)
    {
        try
        {
            // A blurred copy with radius 3 is returned only when GDI+ 1.1 effects are available;
            // otherwise, or if anything throws, the caller gets null rather than a bitmap.
            if (Info.Ver11Available)
            {
                BlurEffect blur = new BlurEffect(3.0f, false);
                return bm.CloneWithEffect(blur);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public static PointF ToMercator(PointF point)
    {
        var lat = -point.X; /// Север, юг
        var lon = point.Y; /// Запад, восток
        var radOfCircle = YCircleLength / 180;
        var radOfLon = lon * radOfCircle;
        // Mercator latitude ln(tan(45° + lat/2)) expressed in degrees; for lat 0 this is ln(1) =
        // 0.
        var radOfLat = Math.Log(Math.Tan((90 + lat) * Math.PI / (2 * 180))) / (1 * Math.PI / 180);
        radOfLat *= radOfCircle;
        var radOfLatDegress = (float)(radOfLat / RadOfDegressYAt85N);
        var radOfLonDegress = (float)(radOfLon / RadOfDegressYAt85N);

        // Both axes are divided by the same constant; point (0, 0) maps to (364.5, 324), with
        // output X taken from longitude and Y from latitude.
        return new PointF(radOfLonDegress + RadOfDegressYAt0N, radOfLatDegress + RadOfDegressXAt0N);
    }

    public static PointF FromMercator(PointF point)
    {
        var lat = (point.X - RadOfDegressYAt0N) * RadOfDegressYAt85N;
        var lon = -(point.Y - RadOfDegressXAt0N) * RadOfDegressYAt85N;


        // Reverses ToMercator's X axis: (X - 364.5) * 57500 gives projected units, which are then
        // turned back into longitude degrees.
        var lonDeg = lat / YCircleLength * 180;
        double radOfLon = lon / YCircleLength;
        radOfLon *= 180;
        // Inverse Mercator 2·atan(e^y) − 90°; together with the sign flips above,
        // FromMercator(ToMercator(p)) returns p up to float rounding.
        radOfLon = 180 / Math.PI * (2 * Math.Atan(Math.Exp(radOfLon * Math.PI / 180)) - Math.PI / 2);

        return new PointF((float)radOfLon, (float)lonDeg);

    }

}


public static class IpAddressFinder
{
    private const string IpPattern = @"\b(?:[0-9]{1,3}\.){3}[0-9]{1,3}\b";
    private static readonly System.Text.RegularExpressions.Regex Regex = new(IpPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static System.Net.IPAddress FindIpAddress(string source)
    {
        var ipMatch = Regex.Match(source);
        if (ipMatch.Success)
        {
            if (System.Net.IPAddress.TryParse(ipMatch.Value, out var ip))
                return ip;
        }

        return null;
    }
}
