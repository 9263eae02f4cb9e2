/*
 * Draws a string at Location and takes its hit area from Canvas.MeasureString, so Canvas must be
 * set before bounds, regions or hit tests are requested.
 */
using System.Drawing;

internal class TextElement : MapElement
{
    public Font Font { get; set; }

    public Brush Brush { get; set; }

    public string Text { get; set; }

    public override void Draw(Graphics gr)
    {
        // Null or empty Text draws nothing, but the measuring methods do not make this check.
        if (!string.IsNullOrEmpty(Text))
        {
            gr.DrawString(Text, Font, Brush, Location);
        }
    }

    public override bool HitTest(Point loc)
    {
        var rc = GetBounds();

        if (loc.X < rc.X) return false;
        if (loc.X > (rc.X + rc.Width)) return false;
        // Edges count as inside, and the measured width and height are truncated to int before the
        // comparison.
        return loc.Y >= rc.Y && !(loc.Y > (rc.Y + rc.Height));
    }

    public override Region GetRegion()
    {
        var size = Canvas.MeasureString(Text, Font);
        return new Region(new Rectangle((int)Location.X, (int)Location.Y, (int)size.Width, (int)size.Height));
    }

    public override Rectangle GetBounds()
    {
        var size = Canvas.MeasureString(Text, Font);
        return new Rectangle((int)Location.X, (int)Location.Y, (int)size.Width, (int)size.Height);
    }
}
