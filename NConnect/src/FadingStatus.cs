using System;
using System.Drawing;

/// <summary>
/// A short status message shown as a badge that stays for two seconds and fades out over one.
/// </summary>
public class FadingStatus
{
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Fade = TimeSpan.FromSeconds(1);
    private readonly DateTime start = DateTime.Now;

    public FadingStatus(string message, Point anchor, Size dimensions)
    {
        Message = message;
        Anchor = anchor;
        Dimensions = dimensions;
    }

    public string Message { get; private set; }

    public Point Anchor { get; private set; }

    public Size Dimensions { get; private set; }

    public bool IsVisible => DateTime.Now - start < Shown + Fade;

    public float Opacity
    {
        get
        {
            var faded = (DateTime.Now - start - Shown).TotalMilliseconds / Fade.TotalMilliseconds;
            return (float)Math.Max(0, Math.Min(1, 1 - faded)) * 0.7f;
        }
    }
}
