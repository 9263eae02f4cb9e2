using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal static class PanelRenderer
{
    public static void DrawPanel(Anchor cvArgs, ItemPanel mapObj)
    {
        if (!mapObj.IsOpen)
            return;

        var graph = cvArgs.CanvasGraphics;
        // The incoming clip is saved so that the finally block can restore it even if drawing
        // throws.
        var clipRegion = GetClip(graph);

        try
        {
            // Clipping to the panel bounds keeps rows and overflowing text from painting outside
            // the panel.
            using (var panelRegion = CreateRegion(mapObj.Bounds)) SetClip(graph, panelRegion);

            using (var overlayBrush = CreateBrush(mapObj.OverlayColor)) graph.FillRectangle(overlayBrush, mapObj.Location.X, mapObj.Location.Y, mapObj.Size.Width, mapObj.Size.Height);

            var trafficBox = mapObj as TrafficBoxControl;
            if (trafficBox != null)
            {
                TrafficBoxRenderer.DrawTrafficBox(cvArgs, trafficBox);
            }

            using (var borderPen = new Pen(mapObj.BorderColor))
            {
                graph.DrawRectangle(borderPen, mapObj.Location.X, mapObj.Location.Y, mapObj.Size.Width, mapObj.Size.Height);
                // The header band is a fixed 22 px high. The title, the close cross and the row
                // layout all assume that height.
                graph.DrawRectangle(borderPen, mapObj.Location.X, mapObj.Location.Y, mapObj.Size.Width, 22);

                var titleSize = graph.MeasureString(mapObj.Title, AppConstants.TitleFont);
                var headerRect = new RectangleF(mapObj.Location.X, mapObj.Location.Y, mapObj.Size.Width, 22f);

                if (mapObj.IsExpandable && mapObj.IsHeaderHovered)
                {
                    using (var hoverBrush = new SolidBrush(Color.FromArgb(40, Color.Gray))) graph.FillRectangle(hoverBrush, headerRect);
                }

                var rectTitleScaled = mapObj.TextAlignment == HorizontalAlignment.Center ?
                    new RectangleF(mapObj.Location.X + (mapObj.Size.Width - titleSize.Width) / 2f, mapObj.Location.Y + (22f - titleSize.Height) / 2f + 2f, mapObj.Size.Width, 22f) :
                    new RectangleF(mapObj.Location.X + 10, mapObj.Location.Y + (22f - titleSize.Height) / 2f + 2f, mapObj.Size.Width, 22f);

                // Draw title text
                using (var titleBrush = new SolidBrush(AppConstants.DefaultTextColor)) graph.DrawString(mapObj.Title, AppConstants.TitleFont, titleBrush, rectTitleScaled);

                // Draw Close Button
                var obox = mapObj.IsToggleHovered ? Color.Red : Color.DimGray;
                using (var pen = new Pen(obox, mapObj.IsToggleHovered ? 2f : 1f))
                {
                    var buffer = 7;
                    // The close cross sits in the rightmost 22 px square, inset 7 px on each side,
                    // which makes it 8x8.
                    var rect = new RectangleF(headerRect.X + headerRect.Width - 22f + buffer, headerRect.Y + buffer, 22 - buffer * 2, 22 - buffer * 2);
                    graph.DrawLine(pen, rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
                    graph.DrawLine(pen, rect.X, rect.Y + rect.Height, rect.X + rect.Width, rect.Y);

                    // Rows whose Timestamp falls within the last 5 seconds count as recently
                    // changed and blink below.
                    var syst = DateTime.Now.Subtract(new TimeSpan(0, 0, 5)); // s that ago

                    if (mapObj.Buttons != null)
                    {
                        for (int itx = 0; itx < mapObj.Buttons.Length; itx++)
                        {
                            InfoRow row = mapObj.Buttons[itx];
                            // A null slot is skipped, but its index still counts toward GetRowRect
                            // positions.
                            if (row is null)
                            {
                            }
                            else
                            {
                                var widgetRect = mapObj.GetRowRect(itx);
                                var label = row.Label;
                                if (label != null)
                                {
                                    var split = label.Split(new[] { '\t' });

                                    // Drawing stops once a row starts within 10 px of the panel's
                                    // bottom. Later rows are not drawn and their PreferredSize is
                                    // not updated.
                                    if (widgetRect.Y >= (mapObj.Location.Y + mapObj.Size.Height - 10))
                                    {
                                        break;
                                    }

                                    TextFormatFlags extraFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis;

                                    var alignment = row.Alignment;
                                    var mouseHover = GeometryExtensions.Contains(cvArgs.MouseLocation, mapObj.GetButtonRect(itx));
                                    // The hover colour and underline apply only to emphasized
                                    // rows.
                                    var allowHover = row.IsEmphasized && mouseHover;
                                    // A centered label of exactly the form "key\tvalue" is split
                                    // into a right-aligned key part and a left-aligned value part.
                                    if (alignment == StringAlignment.Center && split.Length == 2)
                                    {
                                        TextFormatFlags rightFlags = extraFlags | TextFormatFlags.Right;
                                        var leftRect = mapObj.GetLeftPart(itx);
                                        var rightRect = mapObj.GetRightPart(itx);

                                        // Label text is drawn with row.BackgroundColor as its text
                                        // colour.
                                        TextRenderer.DrawText(graph, split[0], AppConstants.SubtitleFont, leftRect, row.BackgroundColor, rightFlags);

                                        TextFormatFlags restFlags = extraFlags | TextFormatFlags.Default;

                                        var colr = allowHover ? AppConstants.AccentColor : row.ValueColor;
                                        TextRenderer.DrawText(graph, split[1], AppConstants.SubtitleFont, rightRect, colr, restFlags);
                                        var sz = TextRenderer.MeasureText(graph, split[1], AppConstants.SubtitleFont, rightRect.Size, restFlags);
                                        // PreferredSize is set from the measured value text on
                                        // every paint, for use outside this method.
                                        row.PreferredSize = sz;
                                        if (allowHover)
                                        {
                                            using (var pen2 = new Pen(colr))
                                            {
                                                // The underline sits 3 px above the bottom of the
                                                // measured text height and spans its width.
                                                graph.DrawLine(pen2, rightRect.X, rightRect.Y + sz.Height - 3, rightRect.X + sz.Width, rightRect.Y + sz.Height - 3);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        TextFormatFlags leftFlags = extraFlags | TextFormatFlags.Left;
                                        TextFormatFlags centerFlags = extraFlags | TextFormatFlags.HorizontalCenter;

                                        TextFormatFlags flags = alignment == StringAlignment.Near ? leftFlags : alignment == StringAlignment.Center ? centerFlags : extraFlags | TextFormatFlags.Right;
                                        TextRenderer.DrawText(graph, split[0], AppConstants.SubtitleFont, widgetRect, row.BackgroundColor, flags);
                                        // The value part is drawn only when the label has a
                                        // non-empty text after the tab.
                                        if (split.Length > 1 && !String.IsNullOrEmpty(split[1]))
                                        {
                                            // During the 5 seconds after a change, the value is
                                            // hidden for the first half of each second, which
                                            // makes it blink. This depends on the panel being
                                            // repainted often enough.
                                            if (!(row.Timestamp > syst) || DateTime.Now.Millisecond > 500)
                                            {
                                                var fm = allowHover ? AppConstants.AccentColor : row.ValueColor;
                                                TextRenderer.DrawText(graph, split[1], AppConstants.SubtitleFont, widgetRect, fm, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis);
                                                var sz = TextRenderer.MeasureText(graph, split[1], AppConstants.SubtitleFont, widgetRect.Size, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis);
                                                row.PreferredSize = sz;
                                                if (allowHover)
                                                {
                                                    using (var pen3 = new Pen(fm))
                                                    {
                                                        // Because the value is right-aligned, the underline
                                                        // runs from the right edge leftward by the measured
                                                        // width.
                                                        graph.DrawLine(pen3, widgetRect.X + widgetRect.Width - sz.Width, widgetRect.Y + sz.Height - 3, widgetRect.X + widgetRect.Width, widgetRect.Y + sz.Height - 3);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (mapObj.Subtitle != null)
                    {
                        // The subtitle uses the area of five rows, starting from row 0, inset by 1
                        // px at the sides and moved up 5 px.
                        var firstRect = mapObj.GetRowRect(0);
                        firstRect.Height *= 5;
                        firstRect.X += 1;
                        firstRect.Y -= 5;
                        firstRect.Width -= 2;
                        firstRect.Height -= 2;

                        // Multi-line subtitles are left-aligned. A single line is centered
                        // horizontally.
                        var extraFlags = mapObj.Subtitle.Contains("\n") ? TextFormatFlags.Default : TextFormatFlags.HorizontalCenter;
                        TextFormatFlags flags = extraFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.WordEllipsis;
                        TextRenderer.DrawText(graph, mapObj.Subtitle, AppConstants.SubtitleFont, firstRect, AppConstants.SecondaryColor, flags);
                    }

                    if (mapObj.HasRows)
                    {
                        foreach (var button in mapObj.Rows)
                        {
                            // Only selected rows get their image and centered text drawn.
                            if (!button.IsSelected)
                            {
                                continue;
                            }
                            var buttonRect = mapObj.GetRowLayout(button);
                            // Rows with no layout (null) are skipped.
                            if (buttonRect.HasValue)
                            {
                                var rowRect = buttonRect.Value;

                                graph.DrawImage(button.CurrentImage, (int)rowRect.X, (int)rowRect.Y);

                                var textSize = graph.MeasureString(button.Text, AppConstants.LabelFont);
                                using var textBrush = new SolidBrush(button.TextColor);
                                graph.DrawString(button.Text, AppConstants.LabelFont, textBrush, rowRect.X + (rowRect.Width - textSize.Width) / 2, rowRect.Y + (rowRect.Height - textSize.Height) / 2 + 1);
                            }
                        }
                    }

                    if (mapObj.SelectedIndex.HasValue)
                    {
                        // Highlight
                        using (SolidBrush brushRows = new SolidBrush(Color.FromArgb(60, Color.Gray)))
                        {
                            var optStartRectCast = mapObj.GetRowRect(mapObj.SelectedIndex.Value);
                            // The highlight covers ColumnCount row heights starting at the
                            // selected index and spans the panel's inner width.
                            optStartRectCast.Height *= mapObj.ColumnCount;
                            optStartRectCast.Width = mapObj.Size.Width - 2;
                            optStartRectCast.X = mapObj.Location.X + 1;

                            graph.FillRectangle(brushRows, optStartRectCast);
                        }
                    }

                    if (mapObj.IsResizing)
                    {
                        var rectMin = mapObj.GetGripBounds();
                        var penMin = Pens.Black;
                        // Two diagonal strokes form the resize grip in the grip's bottom-right
                        // corner.
                        graph.DrawLine(penMin, rectMin.X + rectMin.Width * 0.3f, rectMin.Y + rectMin.Height, rectMin.X + rectMin.Width, rectMin.Y + rectMin.Width * 0.3f);
                        graph.DrawLine(penMin, rectMin.X + rectMin.Width * 0.6f, rectMin.Y + rectMin.Height, rectMin.X + rectMin.Width, rectMin.Y + rectMin.Width * 0.6f);
                    }

                    // The clip is restored before the entries are drawn, so attached components
                    // can paint outside the panel bounds.
                    graph.Clip = clipRegion;

                    ComponentAttacher.AttachAll(cvArgs, mapObj.Entries);
                }
            }
        }
        finally
        {
            graph.Clip = clipRegion;
            clipRegion.Dispose();
        }

        // The shadow is drawn after the clip is restored, because it lies outside the panel
        // rectangle.
        ShadowPainter.DrawShadow(graph, new Rectangle(mapObj.Location, mapObj.Size));
    }

    internal static SolidBrush CreateBrush(Color color)
    {
        return new SolidBrush(color);
    }

    internal static Region GetClip(Graphics graph)
    {
        return graph.Clip;
    }

    internal static Region CreateRegion(Rectangle rect)
    {
        return new Region(rect);
    }

    internal static void SetClip(Graphics graph, Region region)
    {
        graph.Clip = region;
    }
}

internal static class ComponentAttacher
{
    public static void AttachAll(Anchor cvArgs, IEnumerable<IDrawable> tooltips)
    {
        // The list is materialized once so that the sequence is not enumerated twice.
        var tooltipList = tooltips.ToList();
        var animatedTooltips = tooltipList.OfType<IAnimatedDrawable>();
        // Every animated entry is advanced before any entry is drawn. Animated entries are then
        // drawn again in the second loop, along with the rest.
        foreach (var animatedTooltip in animatedTooltips)
        {
            animatedTooltip.CvAssets = cvArgs;
            animatedTooltip.Animate();
        }
        foreach (var toolTipOption in tooltipList)
        {
            toolTipOption.CvAssets = cvArgs;
            toolTipOption.Draw();
        }
    }

    public static void Attach(Anchor cvArgs, IDrawable tooltip)
    {
        tooltip.CvAssets = cvArgs;
        // For a single drawable, CvAssets is set before Animate runs, then the drawable is drawn.
        var animatedTooltip = tooltip as IAnimatedDrawable;
        if (animatedTooltip != null)
        {
            animatedTooltip.Animate();
        }
        tooltip.Draw();
    }
}
