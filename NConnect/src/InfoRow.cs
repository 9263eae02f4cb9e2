/*
 * A text row for a panel list. The first tab in its label splits a caption from a value, and the
 * row also carries colors, alignment and a Triggered event that the owner fires through
 * TriggerAndCheck.
 */
using System;
using System.Drawing;

public class InfoRow
{
    public Color BackgroundColor { get; set; } = AppConstants.DisabledColor;
    public string Label { get; set; }
    public StringAlignment Alignment { get; set; }

    public Color ValueColor { get; set; } = AppConstants.HintColor;
    public DateTime Timestamp { get; set; }

    public bool IsEmphasized { get; set; }

    public string Tag { get; set; }
    public Size PreferredSize { get; set; }
    public bool IsSelectable { get; set; }

    public event Action Triggered;

    public InfoRow(string text, Color color = default(Color), StringAlignment alignment = StringAlignment.Near)
    {
        // default(Color) marks an omitted color and falls back to the disabled color. The other
        // constructor keeps the property initializers instead.
        if (color == default(Color)) color = AppConstants.DisabledColor;
        BackgroundColor = color;
        Label = text;
        Alignment = alignment;
    }

    public InfoRow(string text, StringAlignment alignment)
    {
        Label = text;
        Alignment = alignment;
    }

    /// <summary>
    /// A value exists only when a tab appears and is not the last character, so "Traffic\t" has
    /// none. ValueText needs a tab to have an index 1.
    /// </summary>
    public bool HasValue => Label.IndexOf('\t') != -1 && !(Label.IndexOf('\t') == Label.Length - 1);

    public string ValueText => Label.Split('\t')[1];

    public bool TriggerAndCheck()
    {
        Triggered?.Invoke();
        // Returns whether any handler is subscribed, which tells the caller whether the trigger
        // did anything.
        return Triggered != null;
    }
}
