/*
 * Lays out and paints tooltips on a canvas. GetTooltipBounds measures the text, places a box
 * beside the item (or at an offset the item supplies) and pulls it left if it would run off the
 * clip area. DrawTooltip uses those bounds to fill a translucent white background. It then draws
 * the first text line as a title and the remaining lines in a regular font below it, followed by a
 * grey border and a ShadowPainter shadow.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

internal static class TooltipRenderer
{
    const int TOOLTIP_POINTER_SIZE = 10;

    public static void DrawTooltip(Anchor anchor, IDrawable toolTip, bool useScroll = true)
    {
        var graph = anchor.CanvasGraphics;
        var rect = GetTooltipBounds(anchor, toolTip, useScroll);

        using var brush = CreateSolidBrush(Color.FromArgb(190, Color.White));

        FillBackground(graph, brush, rect);

        var text = toolTip.Text;
        var lines = text.Split('\n');
        var titleText = lines[0];

        if (lines.Length > 1)
        {
            // The leading "\n" pushes the remaining lines down one row, so the title can be drawn
            // in the same rectangle without overlapping them. Each of these lines is trimmed.
            var restText =
                "\n" + String.Join("\n", Enumerable.Select(Enumerable.Skip(lines, 1), l => l.Trim()));
            DrawTextLine(graph, restText, AppConstants.CaptionRegularFont, rect, AppConstants.SecondaryColor, TextFormatFlags.Default);
        }else
        {
            // just to be pretty :*
            rect = new Rectangle(rect.Location, new Size(rect.Width - 5, (int)(rect.Height - 7)));
        }
        TextRenderer.DrawText(graph, titleText, AppConstants.CaptionFont, rect, AppConstants.SecondaryColor, TextFormatFlags.Default);

        // border and shadow
        graph.DrawRectangle(Pens.Gray, rect);
        ShadowPainter.DrawShadow(graph, rect);
    }

    public static Rectangle GetTooltipBounds(Anchor anchor, IDrawable toolTip, bool useScroll = true)
    {
        var text = toolTip.Text.Trim();
        // Relative anchors measure the item against RelativeTo and the scroll position; otherwise
        // plain bounds are used. With useScroll false the map scale is replaced by 1.
        var rect = anchor.IsRelative ? GeometryExtensions.GetBoundsRelativeTo(toolTip, anchor.ScrollLocation, anchor.RelativeTo, useScroll ? anchor.MapScale : 1f, 0) : GeometryExtensions.GetBounds(toolTip, useScroll ? anchor.MapScale : 1f, 0);
        var textSize = MeasureText(anchor.CanvasGraphics, text, AppConstants.CaptionRegularFont);
        var textLines = text.Split('\n').Length;
        // Beyond four lines, one extra pixel per line break is added to the measured height; for
        // example, 6 lines gain 5 px.
        if (textLines > 4)
        {
            textSize = new SizeF(textSize.Width, textSize.Height + textLines - 1);
        }

        // By default the box sits 25 px past the item's right edge, one item-height down. Items
        // implementing IPositioned supply that offset themselves.
        var x = rect.Width + 25;
        var y = rect.Height;

        if (toolTip is IPositioned)
        {
            var position = ((IPositioned)toolTip).GetPosition();
            x = position.X;
            y = position.Y;
        }

        var rectTextPointer = new Rectangle(rect.X + x, rect.Y + y, (int)textSize.Width + TOOLTIP_POINTER_SIZE, (int)textSize.Height + TOOLTIP_POINTER_SIZE);

        // If the right edge passes the clip width minus 10, the box moves so that it ends 10 px
        // before the clip edge. For example, with a clip width of 300, X 250 and width 80, it ends
        // at 330 > 290, so X becomes 210.
        if (rectTextPointer.X + rectTextPointer.Width > anchor.ClipRectangle.Width - TOOLTIP_POINTER_SIZE)
        {
            rectTextPointer = new Rectangle(new Point(anchor.ClipRectangle.Width - rectTextPointer.Width - 10, rectTextPointer.Y), rectTextPointer.Size);
        }

        return rectTextPointer;
    }

    internal static SolidBrush CreateSolidBrush(Color color)
    {
        return new SolidBrush(color);
    }

    internal static void FillBackground(Graphics graph, Brush brush, Rectangle rect)
    {
        graph.FillRectangle(brush, rect);
    }

    internal static void DrawTextLine(IDeviceContext dc, string text, Font font, Rectangle rect, Color color, TextFormatFlags flags)
    {
        TextRenderer.DrawText(dc, text, font, rect, color, flags);
    }

    internal static SizeF MeasureText(Graphics graph, string text, Font font)
    {
        return graph.MeasureString(text, font);
    }
}
