/*
 * Renders a traffic chart control: per-column download and upload bars, a cursor line with an info
 * box, and a shaded range selection. DrawTrafficBox drives each paint. With samples it draws the
 * graph, then a cursor and info box at the mouse, or at the rightmost column when a setting asks
 * for it. Selection positions are offsets counted leftward from the body's right edge, so x is the
 * right edge minus the offset minus 1. With no samples it shows a loading text. RoundUpScale sets
 * the bar scale, and BuildInfoLines summarises the buckets under the cursor or in the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using NConnect;
using System.Drawing.Drawing2D;
using System.Diagnostics;

internal static class TrafficBoxRenderer
{
  public static void DrawTrafficBox(Anchor anchor, TrafficBoxControl control)
  {
    var hasSamples = control.Samples.Length != 0;
    var selectionStart = control.SelectionStart;

    if (hasSamples)
    {
      DrawGraph(anchor, control);

      // The hover cursor is shown only while no selection has been started, so it does not compete
      // with the range display.
      if (GeometryExtensions.Contains(anchor.MouseLocation, control.BodyBounds) && !control.SelectionStart.HasValue)
      {
        var mouseX = anchor.MouseLocation.X;
        DrawCursorLine(anchor, control, mouseX);                 
        var buckets = control.GetSelectionAtX(mouseX);
        DrawInfoBox(anchor, control, buckets, mouseX);                             
      }
      else if (!selectionStart.HasValue && SettingsStore.GetAbsValue<bool>("TrafficBoxInfoTextVisible", false, true))
      {
        // This fallback position uses the control's Location and Size, not BodyBounds, to find the
        // rightmost column.
        var mouseX = control.Location.X + control.Size.Width - 1;
        DrawCursorLine(anchor, control, mouseX);
        
        var buckets = control.GetSelectionAtX(mouseX);
        DrawInfoBox(anchor, control, buckets, mouseX);       
      }
    }

    if (selectionStart.HasValue)
    {
      var selectionEnd = control.SelectionEnd;
      if (!selectionEnd.HasValue)
      {
        if (GeometryExtensions.Contains(anchor.MouseLocation, control.BodyBounds))
        {
          // This turns the mouse x into an offset from the right edge. With BodyBounds X 10 and
          // Width 200, a mouse x of 150 gives 10 + 200 - 150 - 1 = 59.
          selectionEnd = control.BodyBounds.X + control.BodyBounds.Width - anchor.MouseLocation.X - 1;
        }
        else
        {
          // With an open selection and the mouse outside the body nothing more is drawn, and this
          // also skips the loading text below.
          return;
        }
      }

      var infos = control.GetSamplesInRange(selectionStart.Value, selectionEnd.Value);

      // Offsets are turned back into x values. The swap then makes lineMouseX the left edge, so
      // the fill width is never negative.
      var lineMouseX = control.BodyBounds.X + control.BodyBounds.Width - selectionStart.Value - 1;
      var lineScaleX = control.BodyBounds.X + control.BodyBounds.Width - selectionEnd.Value - 1;

      if(lineMouseX > lineScaleX)
      {
        var t = lineScaleX;
        lineScaleX = lineMouseX;
        lineMouseX = t;
      }

      // The boundary lines are drawn only in the first half of each second, so they blink across
      // repaints.
      if (DateTime.Now.Millisecond < 500)
      {
        anchor.CanvasGraphics.DrawLine(Pens.DodgerBlue, lineMouseX, control.BodyBounds.Y, lineMouseX, control.BodyBounds.Y + control.BodyBounds.Height);
        anchor.CanvasGraphics.DrawLine(Pens.DodgerBlue, lineScaleX, control.BodyBounds.Y, lineScaleX, control.BodyBounds.Y + control.BodyBounds.Height);
      }

      const int alphaChannel = 50;
      // Only the pen's Brush is used, giving a translucent dark fill over the selected columns.
      using (var hi = new Pen(Color.FromArgb(alphaChannel, alphaChannel, alphaChannel, alphaChannel)))      
      {
        anchor.CanvasGraphics.FillRectangle(hi.Brush, lineMouseX, control.BodyBounds.Y, lineScaleX - lineMouseX, control.BodyBounds.Height);
        if (infos?.Count > 0)
        {
          DrawInfoBox(anchor, control, infos, lineMouseX);
        }
      }
    }

    // Draw 'Loading...'

    if (!hasSamples)

    {
      var textTload = Localizer.Translate("Loading...", 350, new object[0]);      
      var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
      TextRenderer.DrawText(anchor.CanvasGraphics, textTload, AppConstants.TitleFont, control.BodyBounds, AppConstants.SecondaryColor, flags);
    }
  }

  /// <summary>
  /// Renders the "Traffic Box" (bar chart with traffic segments and graph.)
  /// </summary>
  static void DrawGraph(Anchor anchor, TrafficBoxControl control)
  {
    var graph = anchor.CanvasGraphics;
    // The smoothing mode is turned off for crisp one-pixel bars and restored at the end, leaving
    // the Graphics as it was found.
    var GSmode = graph.SmoothingMode;
    graph.SmoothingMode = SmoothingMode.None;

    var split = SettingsStore.GetAbsValue<bool>("SplitTrafficBox", false, true);

    var upColor = SettingsStore.GetAbsValue<Color>("UpColor", System.Drawing.Color.Red, true);

    using (var pOut = new Pen(upColor))
    using (var pIn = new Pen(SettingsStore.GetAbsValue<Color>("DownColor", System.Drawing.Color.Green, true)))
    using (var pUnlim = new Pen(System.Drawing.Color.FromArgb(255, 185, 45)))
    {
      Rectangle graphBox = control.BodyBounds;
      // h is one pixel below the body and half is its midline. With Y 10 and Height 100, h is 111
      // and half is 10 + 101 / 2 = 60.
      int h = graphBox.Y + graphBox.Height + 1, half = graphBox.Y + (h - graphBox.Y) / 2;
      int x0 = graphBox.X + graphBox.Width, cw = graphBox.Width;

      // Only the newest samples that fit, one per pixel column, are kept, in their original
      // oldest-first order.
      var items = control.Samples
        .AsEnumerable()
        .Reverse()
        .Take(cw)
        .Reverse()
        .ToList();
        

      var resn = SettingsStore.GetAbsValue<TextMatcher.Resolution>("TrafficBoxResolution", TextMatcher.Resolution.GetSeconds(), true);

      // Bucket totals are divided by this to give bytes per second: 1 for seconds, 60 for minutes,
      // and 3600 for any other resolution.
      var resamountPerSec = resn.Equals(TextMatcher.Resolution.GetSeconds()) ? 1L : (resn.Equals(TextMatcher.Resolution.GetMinutes()) ? 60L : 3600L);

      // Each peak rate is rounded up to a readable scale value, so the tallest bar stays within
      // the box.
      var maxD = RoundUpScale(SequenceExtensions.MaxOrDefault(items.Select(i => i.DownloadTotal / resamountPerSec).ToList()));
      var maxU = RoundUpScale(SequenceExtensions.MaxOrDefault(items.Select(i => i.UploadTotal / resamountPerSec).ToList()));

      if (SettingsStore.GetAbsValue<bool>("LinkScalesTrafficBox", false, true))
      {
        maxD = maxU = Math.Max(maxD, maxU);
      }

      long maxV = maxU > maxD ? maxU : maxD;
      // With no traffic at all the scale is zero; the bars then divide by 1, which draws zero
      // traffic as any other scale does.
      long barMax = Math.Max(maxV, 1);
      var ind = 0;
      foreach (var item in items)
      {
        // The last sample is drawn at x0 - 1, also with fewer samples than columns, so each
        // column keeps the sample that GetSelectionAtX finds there.
        var x = x0 - (items.Count - ind);
        if(split)
        {
          // In split mode, upload grows up from the midline and download grows down, each against
          // its own maximum (at least 1) and half the height.
          var h2 = (int)Math.Round(graphBox.Height / 2.0 * item.UploadTotal / resamountPerSec / Math.Max(maxU, 1));
          var h1 = (int)Math.Round(graphBox.Height / 2.0 * item.DownloadTotal / resamountPerSec / Math.Max(maxD, 1));
          graph.FillRectangle(pOut.Brush, x, half - h2, 1, h2);
          graph.FillRectangle(pIn.Brush, x, half, 1, h1);
        }
        else
        {          
          // hl and hh are top y values; a larger rate gives a smaller y.
          var hl = (int)Math.Round(graphBox.Height * (double)(barMax - item.DownloadTotal / resamountPerSec) / barMax) + graphBox.Y;
          // Each bar runs from its top y down to h, one pixel under the body.
          graph.FillRectangle(pIn.Brush, x, hl, 1, h - hl);
          var hh = (int)Math.Round(graphBox.Height * (double)(barMax - item.UploadTotal / resamountPerSec) / barMax) + graphBox.Y;
          graph.FillRectangle(pOut.Brush, x, hh, 1, h - hh);

          // The overlap up to the lower of the two rates is painted orange. With barMax 1000,
          // Height 100 and Y 0, a download of 500 gives hl 50 and an upload of 200 gives hh 80, so
          // rows 80 to 100 are orange.
          graph.FillRectangle(pUnlim.Brush, x, Math.Max(hh, hl), 1, h - Math.Max(hh, hl));
        }
        ind++;
      }

      if (split)
        graph.DrawLine(Pens.Gray, graphBox.X, half, graphBox.X + graphBox.Width, half);

      var measureFont = AppConstants.CaptionRegularFont;
      using (var txtBrush = new SolidBrush(AppConstants.SecondaryColor))
      { 

        if (split)
        {
          var dss = ByteSizeFormatter.Format((ulong)maxD, false) + "/s";
          var uss = ByteSizeFormatter.Format((ulong)maxU, false) + "/s";
        
          graph.DrawString(uss, measureFont, txtBrush, graphBox.X, graphBox.Y);
          // The lower scale label sits 15 pixels above the body's bottom edge.
          graph.DrawString(dss, measureFont, txtBrush, graphBox.X, graphBox.Y + graphBox.Height - 15);
        }
        else
        {
          var dss = ByteSizeFormatter.Format((ulong)maxV, false) + "/s";
          graph.DrawString(dss, measureFont, txtBrush, graphBox.X, graphBox.Y);
          graph.DrawString("0", measureFont, txtBrush, graphBox.X, graphBox.Y + graphBox.Height - 15);
        }

        // restore

        graph.SmoothingMode = GSmode;
      }
    }
  }

  static void DrawCursorLine(Anchor anchor, TrafficBoxControl control, int mouseX)
  {
    var graph = anchor.CanvasGraphics;
    graph.DrawLine(Pens.Gray, mouseX, control.BodyBounds.Y, mouseX, control.BodyBounds.Y + control.BodyBounds.Height);
  }


  static void DrawInfoBox(Anchor anchor, TrafficBoxControl control, List<TrafficBucket> infos, int mouseX)
  {
    var graph = anchor.CanvasGraphics;

    if (infos is { Count: > 0 })
    {
      var lines = BuildInfoLines(infos);
      var sizes = lines.Select(line => graph.MeasureString(line, AppConstants.CaptionRegularFont)).ToArray();
      var cSize = sizes.Max(size => size.Width);

      // The comparison uses the absolute x. When the cursor is further right than the widest line
      // is wide, the box goes to the left of the cursor, otherwise to its right.
      var isWideCheck = mouseX > (int)cSize;

      using (var brush = new Pen(Color.FromArgb(150, 255, 255, 255)))
      {
        if (!isWideCheck)
        {
          // Place on the right
          graph.FillRectangle(brush.Brush, mouseX + 5, control.BodyBounds.Y + 5, cSize, lines.Length * 20 + 10);
          for (int i = 0; i < lines.Length; i++)
          {
            graph.DrawString(lines[i], AppConstants.CaptionRegularFont, Brushes.Gray, mouseX + 5, control.BodyBounds.Y + i * 20 + 10);
          }
        }
        else
        {
          // Place on the left
          var x = mouseX - cSize - 5;
          graph.FillRectangle(brush.Brush, x, control.BodyBounds.Y + 5, cSize, lines.Length * 20 + 10);
          for (int i = 0; i < lines.Length; i++)
          {
            var line = lines[i];
            var numSize = graph.MeasureString(line, AppConstants.CaptionRegularFont);
            // On the left side each line is right-aligned by its own measured width, so every line
            // ends 5 pixels left of the cursor.
            graph.DrawString(lines[i], AppConstants.CaptionRegularFont, Brushes.Gray, mouseX - numSize.Width - 5, control.BodyBounds.Y + i * 20 + 10);
          }
        }
      }
    }
  }

  static string[] BuildInfoLines(List<TrafficBucket> infos)
  {
    // Distinct non-null processes and remote addresses across all buckets. Location points are
    // deduplicated separately, so two addresses at one place count as one location.
    var processes = infos.SelectMany(i => i.Elements.Select(p => p.Process)).Where(n => n != null).Distinct().ToList();
    var ips = infos.SelectMany(i => i.Elements.Select(p => p.Remote?.Address)).Where(n => n != null).Distinct().ToList();
    var ipCoords = SequenceExtensions.DistinctBy(ips.Select(n => IpHelper.GetLocation(n)?.Value).Where(n => n != null), n => n.GetPoint()).ToList();
    var location = (IpHelper.Location)null;
    // A single named place is shown only when exactly one remote address was seen.
    if (ips.Count == 1)
    {
      location = IpHelper.GetLocation(ips[0])?.Value;
    }
    
    // infos[0] needs a non-empty list. DrawInfoBox checks this before calling.
    var timestamp = string.Format("{0:yyyy-MM-dd HH:mm:ss}", infos[0].Time);
    if(infos is { Count: > 1 })
    {
      var s = SequenceExtensions.MinBy(infos, i => i.Time).Time;
      var e = SequenceExtensions.MaxBy(infos, i => i.Time).Time;
      var resn = SettingsStore.GetAbsValue<TextMatcher.Resolution>("TrafficBoxResolution", TextMatcher.Resolution.GetSeconds(), true);
      if(resn.Equals(TextMatcher.Resolution.GetSeconds()))
      {
        // The span counts both ends and truncates. Buckets 4.0 seconds apart give +5s, and 4.9
        // seconds apart also give +5s.
        var sec = (int)(e - s).TotalSeconds + 1;
        timestamp = $"{s:yyyy-MM-dd HH:mm:ss} +{sec}" + Localizer.Translate("s", 70, new object[0]);
      }
      else if (resn.Equals(TextMatcher.Resolution.GetMinutes()))
      {
        var min = (int)(e - s).TotalMinutes + 1;
        timestamp = $"{s:yyyy-MM-dd HH:mm:ss} +{min}" + Localizer.Translate("m", 71, new object[0]);
      }
      else
      {
        var hour = (int)(e - s).TotalHours + 1;
        timestamp = $"{s:yyyy-MM-dd HH:mm:ss} +{hour}" + Localizer.Translate("h", 72, new object[0]);
      }
    }
    // Four lines: the time, the download and upload totals, and either the process file name or a
    // process count. The last is the city with its country code, the country name if the city is
    // blank, the single address, or a count of distinct locations.
    var lines = new[]
    {
        timestamp,
        "▼ " + ByteSizeFormatter.Format((ulong)infos.Sum(i => i.DownloadTotal), false) + "  ▲ " + ByteSizeFormatter.Format((ulong)infos.Sum(i => i.UploadTotal), false),
        processes.Count == 1 ? System.IO.Path.GetFileName(processes[0]) : $"{processes.Count} " + Localizer.Translate("processes", 130, new object[0]),
        location != null ? (Filters.IsBlank(location.GetCity()) ? location.GetCountryName() : location.GetCity() + ", " + location.GetCountryCode()) : (ips.Count == 1 ? string.Format("{0}", ips[0]) : $"{ipCoords.Count} " + Localizer.Translate("locations", 349, new object[0]))
      };
    return lines;
  }
  
  static long RoundUpScale(long v)
  {
    // mp grows in steps of 1000 until mp times 1000 reaches v. qt then climbs by 1 up to 10, by 10
    // up to 100, then by 100, until qt times mp covers v. So 500 gives 1000, 2500 gives 3000,
    // 15000 gives 20000, 1500000 gives 2000000, and 0 gives 0.
    long mp = 1000;
    while (mp * 1000 < v)
    {
      mp *= 1000;
    }

    long qt = 0;
    while (qt * mp < v)
    {
      if (qt < 10) qt += 1;
      else if (qt < 100) qt += 10;
      else qt += 100;
    }

    return qt * mp;
  }
}
