using System.Drawing;

internal partial class Marker
{
    public Anchor CvAssets { get; set; }

    public PointF Location => _location;

    public Size Size => _size;

    /// <summary>
    /// Draws the text at the location, in the accent colour when highlighted; its size becomes
    /// the area that takes clicks.
    /// </summary>
    public void Draw()
    {
        if (!Visible || CvAssets?.CanvasGraphics == null)
        {
            return;
        }
        var graphics = CvAssets.CanvasGraphics;
        var measured = graphics.MeasureString(Text ?? "", Font);
        SetSize(new Size((int)measured.Width + 1, (int)measured.Height + 1));
        using (var brush = new SolidBrush(Highlighted || Selected ? AppConstants.AccentColor : Color))
        {
            graphics.DrawString(Text ?? "", Font, brush, _location);
        }
    }
}
