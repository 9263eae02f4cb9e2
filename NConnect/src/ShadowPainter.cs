/*
 * Paints a soft drop shadow along the bottom and right edges of a rectangle. The shadow is built
 * from three one-pixel lines per edge, each farther out and more transparent than the last.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

public static class ShadowPainter
{
    public static void DrawShadow(Graphics graph, Rectangle rect)
    {
        //soft shadow
        for (int n = 1; n < 4; ++n)
        {
            // n runs from 1 to 3, giving alphas 105, 70 and 35, so the innermost line is the
            // darkest.
            using (var pen = CreatePen(Color.FromArgb(35 * (4 - n), 0, 0, 0)))
            {
                // The bottom line sits n px below the rectangle and starts 4 px in from the left
                // edge, so the shadow appears to come from a light above and to the left.
                var y = rect.Y + rect.Height + (n);
                var x = rect.X;
                graph.DrawLine(pen, x + 4, y, x + rect.Width + (n), y);
                // From the second ring on, a short stub fills the corner where the line starts,
                // rounding the shadow's ends.
                if (n > 1)
                    graph.DrawLine(pen, (x + 4) - 2, y - 1, (x + 4) - 1, y - 1);

                x = rect.X + rect.Width + (n);
                y = rect.Y;
                // The right line mirrors the bottom one: n px right of the edge, starting 4 px
                // down, and ending one pixel short of the bottom line's row so the two don't
                // overlap.
                graph.DrawLine(pen, x, y + 4, x, y + rect.Height + (n) - 1);
                if (n > 1)
                    graph.DrawLine(pen, x - 1, (y + 4) - 2, x - 1, (y + 4) - 1);
            }
        }
    }

    internal static Pen CreatePen(Color color)
    {
        return new Pen(color);
    }
}
