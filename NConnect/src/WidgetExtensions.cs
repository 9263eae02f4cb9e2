/*
 * Renders an item panel: a clipped, tinted box with a 22-px header, title, close cross, text rows,
 * an optional subtitle, selected row buttons, a selection highlight and a resize grip. DrawPanel
 * saves the canvas clip, clips to the panel while painting its contents, then restores the clip
 * before drawing the panel's entries through ComponentAttacher. It draws the outer shadow last.
 * Row layout comes from the panel's own rectangle methods, and drawing writes back each value's
 * measured size to the row's PreferredSize. ComponentAttacher binds drawables to the anchor,
 * animates those that support it and draws them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal static class PanelRenderer
{
    public static void DrawPanel(Anchor anchor, ItemPanel panel)
    {
        // A closed panel draws nothing, not even its shadow.
        if (!panel.IsOpen)
            return;

        var graph = anchor.CanvasGraphics;
        // The original clip is restored in finally whatever happens inside, so a failed draw
        // cannot leave later painting clipped to this panel.
        var clipRegion = GetClip(graph);

        try
        {
            using (var panelRegion = CreateRegion(panel.Bounds)) SetClip(graph, panelRegion);

            using (var overlayBrush = CreateBrush(panel.OverlayColor)) graph.FillRectangle(overlayBrush, panel.Location.X, panel.Location.Y, panel.Size.Width, panel.Size.Height);

            var trafficBox = panel as TrafficBoxControl;
            if (trafficBox != null)
            {
                TrafficBoxRenderer.DrawTrafficBox(anchor, trafficBox);
            }

            using (var borderPen = new Pen(panel.BorderColor))
            {
                graph.DrawRectangle(borderPen, panel.Location.X, panel.Location.Y, panel.Size.Width, panel.Size.Height);
                // The second rectangle outlines the fixed 22-px header band at the top of the
                // panel.
                graph.DrawRectangle(borderPen, panel.Location.X, panel.Location.Y, panel.Size.Width, 22);

                var titleSize = graph.MeasureString(panel.Title, AppConstants.TitleFont);
                var headerRect = new RectangleF(panel.Location.X, panel.Location.Y, panel.Size.Width, 22f);

                if (panel.IsExpandable && panel.IsHeaderHovered)
                {
                    using (var hoverBrush = new SolidBrush(Color.FromArgb(40, Color.Gray))) graph.FillRectangle(hoverBrush, headerRect);
                }

                // Centred titles are placed by the measured width; otherwise they are inset 10 px.
                // In both cases the text is centred vertically in the 22-px header and nudged 2 px
                // down.
                var rectTitleScaled = panel.TextAlignment == HorizontalAlignment.Center ?
                    new RectangleF(panel.Location.X + (panel.Size.Width - titleSize.Width) / 2f, panel.Location.Y + (22f - titleSize.Height) / 2f + 2f, panel.Size.Width, 22f) :
                    new RectangleF(panel.Location.X + 10, panel.Location.Y + (22f - titleSize.Height) / 2f + 2f, panel.Size.Width, 22f);

                // Draw title text
                using (var titleBrush = new SolidBrush(AppConstants.DefaultTextColor)) graph.DrawString(panel.Title, AppConstants.TitleFont, titleBrush, rectTitleScaled);

                // Draw Close Button
                var crossColor = panel.IsToggleHovered ? Color.Red : Color.DimGray;
                using (var pen = new Pen(crossColor, panel.IsToggleHovered ? 2f : 1f))
                {
                    var buffer = 7;
                    // With buffer 7, the cross sits in an 8x8 box whose left edge is 15 px in from
                    // the header's right end and whose top is 7 px down. It is drawn 2 px thick
                    // and red while hovered.
                    var rect = new RectangleF(headerRect.X + headerRect.Width - 22f + buffer, headerRect.Y + buffer, 22 - buffer * 2, 22 - buffer * 2);
                    graph.DrawLine(pen, rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
                    graph.DrawLine(pen, rect.X, rect.Y + rect.Height, rect.X + rect.Width, rect.Y);

                    // Rows stamped within the last five seconds have their value blink.
                    var blinkSince = DateTime.Now.Subtract(new TimeSpan(0, 0, 5));

                    if (panel.Buttons != null)
                    {
                        for (int index = 0; index < panel.Buttons.Length; index++)
                        {
                            InfoRow row = panel.Buttons[index];
                            // Null rows are skipped but still keep their index, so later rows keep
                            // their layout slots.
                            if (row is null)
                            {
                            }
                            else
                            {
                                var widgetRect = panel.GetRowRect(index);
                                var label = row.Label;
                                if (label != null)
                                {
                                    // A tab separates a row's label from its value; split[1] is
                                    // absent when the label has no tab.
                                    var split = label.Split(new[] { '\t' });

                                    // The first row starting within 10 px of the panel's bottom
                                    // ends the loop, so no later row is drawn either.
                                    if (widgetRect.Y >= (panel.Location.Y + panel.Size.Height - 10))
                                    {
                                        break;
                                    }

                                    TextFormatFlags extraFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis;

                                    var alignment = row.Alignment;
                                    var mouseHover = GeometryExtensions.Contains(anchor.MouseLocation, panel.GetButtonRect(index));
                                    // Only emphasised rows react to hover: their value turns to
                                    // the accent colour and is underlined.
                                    var allowHover = row.IsEmphasized && mouseHover;
                                    // A centred row with exactly one tab draws a two-column row:
                                    // the label right-aligned in the left part and the value in
                                    // the right part. Any other row draws both pieces in the same
                                    // row rectangle.
                                    if (alignment == StringAlignment.Center && split.Length == 2)
                                    {
                                        TextFormatFlags rightFlags = extraFlags | TextFormatFlags.Right;
                                        var leftRect = panel.GetLeftPart(index);
                                        var rightRect = panel.GetRightPart(index);

                                        TextRenderer.DrawText(graph, split[0], AppConstants.SubtitleFont, leftRect, row.BackgroundColor, rightFlags);

                                        TextFormatFlags restFlags = extraFlags | TextFormatFlags.Default;

                                        var valueColor = allowHover ? AppConstants.AccentColor : row.ValueColor;
                                        TextRenderer.DrawText(graph, split[1], AppConstants.SubtitleFont, rightRect, valueColor, restFlags);
                                        var sz = TextRenderer.MeasureText(graph, split[1], AppConstants.SubtitleFont, rightRect.Size, restFlags);
                                        // The value's measured size is stored on the row each time
                                        // it is drawn, for code that reads PreferredSize.
                                        row.PreferredSize = sz;
                                        if (allowHover)
                                        {
                                            using (var underlinePen = new Pen(valueColor))
                                            {
                                                // The underline sits 3 px above the bottom of the
                                                // measured text and spans its measured width from
                                                // the left of the right part.
                                                graph.DrawLine(underlinePen, rightRect.X, rightRect.Y + sz.Height - 3, rightRect.X + sz.Width, rightRect.Y + sz.Height - 3);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        TextFormatFlags leftFlags = extraFlags | TextFormatFlags.Left;
                                        TextFormatFlags centerFlags = extraFlags | TextFormatFlags.HorizontalCenter;

                                        // Near gives left alignment, Center gives horizontal
                                        // centring and any other value gives right alignment for
                                        // the label.
                                        TextFormatFlags flags = alignment == StringAlignment.Near ? leftFlags : alignment == StringAlignment.Center ? centerFlags : extraFlags | TextFormatFlags.Right;
                                        TextRenderer.DrawText(graph, split[0], AppConstants.SubtitleFont, widgetRect, row.BackgroundColor, flags);
                                        if (split.Length > 1 && !String.IsNullOrEmpty(split[1]))
                                        {
                                            // Recent rows show their value only when the clock's
                                            // milliseconds are past 500, so it blinks about once a
                                            // second. Older rows always show it.
                                            if (!(row.Timestamp > blinkSince) || DateTime.Now.Millisecond > 500)
                                            {
                                                var valueColor = allowHover ? AppConstants.AccentColor : row.ValueColor;
                                                TextRenderer.DrawText(graph, split[1], AppConstants.SubtitleFont, widgetRect, valueColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis);
                                                var sz = TextRenderer.MeasureText(graph, split[1], AppConstants.SubtitleFont, widgetRect.Size, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis);
                                                row.PreferredSize = sz;
                                                if (allowHover)
                                                {
                                                    using (var underlinePen = new Pen(valueColor))
                                                    {
                                                        // The right-aligned value is underlined from its
                                                        // measured left edge to the row's right edge.
                                                        graph.DrawLine(underlinePen, widgetRect.X + widgetRect.Width - sz.Width, widgetRect.Y + sz.Height - 3, widgetRect.X + widgetRect.Width, widgetRect.Y + sz.Height - 3);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (panel.Subtitle != null)
                    {
                        var firstRect = panel.GetRowRect(0);
                        // The subtitle borrows the first row's slot, made five rows tall, moved up
                        // 5 px and inset 1 px on each side. For example, (10,40,200,20) becomes
                        // (11,35,198,98).
                        firstRect.Height *= 5;
                        firstRect.X += 1;
                        firstRect.Y -= 5;
                        firstRect.Width -= 2;
                        firstRect.Height -= 2;

                        // Multi-line subtitles keep default alignment so their lines line up,
                        // while single lines are centred.
                        var extraFlags = panel.Subtitle.Contains("\n") ? TextFormatFlags.Default : TextFormatFlags.HorizontalCenter;
                        TextFormatFlags flags = extraFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.WordEllipsis;
                        TextRenderer.DrawText(graph, panel.Subtitle, AppConstants.SubtitleFont, firstRect, AppConstants.SecondaryColor, flags);
                    }

                    if (panel.HasRows)
                    {
                        foreach (var button in panel.Rows)
                        {
                            // Only selected row buttons are painted here, each with its current
                            // image and centred text, and only when the panel gives them a layout.
                            if (!button.IsSelected)
                            {
                                continue;
                            }
                            var buttonRect = panel.GetRowLayout(button);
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

                    if (panel.SelectedIndex.HasValue)
                    {
                        // Highlight
                        using (SolidBrush brushRows = new SolidBrush(Color.FromArgb(60, Color.Gray)))
                        {
                            var highlightRect = panel.GetRowRect(panel.SelectedIndex.Value);
                            // The highlight covers ColumnCount rows' worth of height from the
                            // selected row and spans the panel's inner width, 1 px in from each
                            // border.
                            highlightRect.Height *= panel.ColumnCount;
                            highlightRect.Width = panel.Size.Width - 2;
                            highlightRect.X = panel.Location.X + 1;

                            graph.FillRectangle(brushRows, highlightRect);
                        }
                    }

                    if (panel.IsResizing)
                    {
                        var grip = panel.GetGripBounds();
                        var gripPen = Pens.Black;
                        // The grip is two diagonal strokes starting at 30% and 60% across its
                        // bottom edge.
                        graph.DrawLine(gripPen, grip.X + grip.Width * 0.3f, grip.Y + grip.Height, grip.X + grip.Width, grip.Y + grip.Width * 0.3f);
                        graph.DrawLine(gripPen, grip.X + grip.Width * 0.6f, grip.Y + grip.Height, grip.X + grip.Width, grip.Y + grip.Width * 0.6f);
                    }

                    // The clip is restored before attaching entries, so they can draw outside the
                    // panel's bounds. The finally block then sets it again and disposes it.
                    graph.Clip = clipRegion;

                    ComponentAttacher.AttachAll(anchor, panel.Entries);
                }
            }
        }
        finally
        {
            graph.Clip = clipRegion;
            clipRegion.Dispose();
        }

        // The shadow falls outside the panel, so it is drawn after the clip is restored.
        ShadowPainter.DrawShadow(graph, new Rectangle(panel.Location, panel.Size));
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
    /// <summary>
    /// The list is built first so the input is enumerated only once. Animated entries are all bound
    /// and animated before anything is drawn, then every entry, animated ones included, is bound
    /// again and drawn.
    /// </summary>
    public static void AttachAll(Anchor anchor, IEnumerable<IDrawable> tooltips)
    {
        var tooltipList = tooltips.ToList();
        var animatedTooltips = tooltipList.OfType<IAnimatedDrawable>();
        foreach (var animatedTooltip in animatedTooltips)
        {
            animatedTooltip.CvAssets = anchor;
            animatedTooltip.Animate();
        }
        foreach (var tooltip in tooltipList)
        {
            tooltip.CvAssets = anchor;
            tooltip.Draw();
        }
    }

    /// <summary>
    /// Single-item form: binds the anchor first, since Animate and Draw run after it, then animates
    /// if supported and draws.
    /// </summary>
    public static void Attach(Anchor anchor, IDrawable tooltip)
    {
        tooltip.CvAssets = anchor;
        var animatedTooltip = tooltip as IAnimatedDrawable;
        if (animatedTooltip != null)
        {
            animatedTooltip.Animate();
        }
        tooltip.Draw();
    }
}
