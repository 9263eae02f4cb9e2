/*
 * Draws overlay elements, status badges and bitmaps onto a Graphics surface. DrawBadge fills a
 * half-alpha shadow shifted 2 pixels, then the background in the same rounded shape, then centred
 * white text. CreateRoundedRect builds that shape: a plain rectangle for a non-positive radius, a
 * pill from CreatePill once the radius reaches half the shorter side, and otherwise four corner
 * arcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// Basic graphics utility.
/// </summary>
internal static class GraphicsHelpers
{
  /// <summary>
  /// Renders the overlay elements.
  /// </summary>
  public static void DrawOverlays(Graphics graphics, IEnumerable<MapElement> elements)
  {
    // Elements are drawn in enumeration order, so later ones paint over earlier ones.
    foreach (var element in elements)
    {
      element.Draw(graphics);
    }
  }

  /// <summary>
  /// Renders a status message on a rounded, shadowed background.
  /// </summary>
  public static void DrawBadge(Graphics graphics, FadingStatus status)
  {
    if (status == null || !status.IsVisible) return;

    // Color.FromArgb throws for alpha outside 0 to 255, so Opacity must lie between 0 and 1. The
    // cast truncates, so 0.5 gives 127 for the background and 63 for the shadow.
    int backAlpha = (int)(status.Opacity * 255f);
    using var backBrush = new SolidBrush(Color.FromArgb(backAlpha, Color.Black));
    using var shadowBrush = new SolidBrush(Color.FromArgb(backAlpha / 2, Color.Black));

    var rect = new Rectangle(status.Anchor, status.Dimensions);
    // With anchor (10,10) and size 100x30 the shape becomes (11,11,96,26). The shadow is filled at
    // (13,13), and the background back at (11,11).
    rect.X += 1;
    rect.Y += 1;
    rect.Width -= 4;
    rect.Height -= 4;
    rect.Offset(2, 2);
    using (var shadowPath = CreateRoundedRect(rect, 5f)) graphics.FillPath(shadowBrush, shadowPath);
    rect.Offset(-2, -2);
    using (var backPath = CreateRoundedRect(rect, 5f)) graphics.FillPath(backBrush, backPath);
    // The text is inset 5 pixels on each side, which gives (16,11,86,26) in the same example.
    rect.X += 5;
    rect.Y += 0;
    rect.Width -= 10;
    rect.Height -= 0;
    TextRenderer.DrawText(graphics, status.Message, AppConstants.SubtitleFont, rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.WordEllipsis);
  }

  /// <summary>
  /// Renders a bitmap at the given point.
  /// </summary>
  public static void DrawBitmapAt(Graphics graphics, Bitmap bitmap, Point location)
  {
    graphics.DrawImage(bitmap, location);
  }
            
  static GraphicsPath CreateRoundedRect(RectangleF rect, float radius)
  {
    if (radius <= 0f) // zero or negative radius
    {
      var path = new GraphicsPath();
      path.AddRectangle(rect);
      path.CloseFigure();
      return path;
    }
    else if (radius >= Math.Min(rect.Width, rect.Height) / 2.0) // too big radius
    {
      return CreatePill(rect);
    }
    else // ok
    {
      var diameter = radius * 2f;
      var size = new SizeF(diameter, diameter);
      var arc = new RectangleF(rect.Location, size);
      var roundedPath = new GraphicsPath();

      // Corners are added clockwise from the top-left. The path joins consecutive arcs with
      // straight edges, and CloseFigure joins the last arc back to the first.
      roundedPath.AddArc(arc, 180, 90);

      arc.X = rect.Right - diameter;
      roundedPath.AddArc(arc, 270, 90);

      arc.Y = rect.Bottom - diameter;
      roundedPath.AddArc(arc, 0, 90);

      arc.X = rect.Left;
      roundedPath.AddArc(arc, 90, 90);

      roundedPath.CloseFigure();
      return roundedPath;
    }
  }

  static GraphicsPath CreatePill(RectangleF rect)
  {
    var path = new GraphicsPath();
    try
    {
      // A wide rectangle gets semicircles at its left and right ends, a tall one at its top and
      // bottom, and a square becomes a circle. If adding the arcs throws, an ellipse over the
      // rectangle is used.
      if(rect.Width > rect.Height)
      {
        var diameter = rect.Height;
        var size = new SizeF(diameter, diameter);
        var arc = new RectangleF(rect.Location, size);

        path.AddArc(arc, 90, 180);

        arc.X = rect.Right - diameter;
        path.AddArc(arc, 270, 180);
      }
      else if (rect.Width < rect.Height)
      {
        var diameter = rect.Width;
        var size = new SizeF(diameter, diameter);
        var arc = new RectangleF(rect.Location, size);

        path.AddArc(arc, 180, 180);

        arc.Y = rect.Bottom - diameter;
        path.AddArc(arc, 0, 180);
      }
      else
      {
        path.AddEllipse(rect);
      }
    }
    catch
    {
      path.AddEllipse(rect);
    }
    finally
    {
      path.CloseFigure();
    }
    return path;
  }
}
