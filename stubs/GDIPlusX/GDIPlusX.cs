// Stand-in for the GDI+ 1.1 effects library (GDIPlusX) that CountryMap.ApplyBlur calls; Mono's
// libgdiplus has no GDI+ 1.1 effects. The blur is done here in managed code: three box blurs of
// the radius, which come close to a Gaussian blur.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GDIPlusX
{
    public static class Info
    {
        /// <summary>The effects below are always there.</summary>
        public static bool Ver11Available => true;
    }
}

namespace GDIPlusX.GDIPlus11.Effects
{
    public class BlurEffect
    {
        public BlurEffect(float radius, bool expandEdge)
        {
            Radius = radius;
            ExpandEdge = expandEdge;
        }

        public float Radius { get; private set; }

        public bool ExpandEdge { get; private set; }
    }

    public static class BitmapEffects
    {
        public static Bitmap CloneWithEffect(this Bitmap bitmap, BlurEffect effect)
        {
            var result = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
            }
            var rect = new Rectangle(0, 0, result.Width, result.Height);
            var data = result.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            var radius = Math.Max(1, (int)Math.Round(effect.Radius));
            for (var pass = 0; pass < 3; pass++)
            {
                pixels = BoxBlur(pixels, data.Stride, result.Width, result.Height, radius, true);
                pixels = BoxBlur(pixels, data.Stride, result.Width, result.Height, radius, false);
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            result.UnlockBits(data);
            return result;
        }

        /// <summary>
        /// Each channel becomes the mean of the pixels within radius along one axis; the edges
        /// repeat the border pixel.
        /// </summary>
        private static byte[] BoxBlur(byte[] source, int stride, int width, int height, int radius, bool horizontal)
        {
            var target = new byte[source.Length];
            var length = horizontal ? width : height;
            var lines = horizontal ? height : width;
            for (var line = 0; line < lines; line++)
            {
                for (var channel = 0; channel < 4; channel++)
                {
                    Func<int, int> index = i =>
                    {
                        i = Math.Max(0, Math.Min(length - 1, i));
                        return horizontal ? line * stride + i * 4 + channel : i * stride + line * 4 + channel;
                    };
                    var sum = 0;
                    for (var i = -radius; i <= radius; i++)
                    {
                        sum += source[index(i)];
                    }
                    for (var i = 0; i < length; i++)
                    {
                        target[index(i)] = (byte)(sum / (2 * radius + 1));
                        sum += source[index(i + radius + 1)] - source[index(i - radius)];
                    }
                }
            }
            return target;
        }
    }
}
