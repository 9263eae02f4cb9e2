/*
 * A clickable image button for a custom-drawn panel: the constructor builds seven state bitmaps by
 * stretching stock images to one width, then the owning code sets the hover, press, disabled,
 * alternate and highlighted flags and reads CurrentImage, Text and TextColor to paint it.
 * Subscribers hear of a click only when the owner calls RaiseClick. Highlighted acts as a cancel
 * mode: when hovered, the button shows a translated abort label and an alternate image; at rest,
 * it shows the disabled image with red text.
 */
using System;
using System.Drawing;

public class ImageButton
{
    private readonly Bitmap _button;
    private readonly Bitmap _buttonMouseOver;
    private readonly Bitmap _buttonMouseDown;
    private readonly Bitmap _buttonDisabled;
    private readonly Bitmap _buttonAlt;
    private readonly Bitmap _buttonAltMouseOver;
    private readonly Bitmap _buttonAltMouseDown;

    public bool IsSelected { get; set; }

    public string Text
    {
        // Only the getter swaps the label and the stored text stays untouched, so moving the
        // pointer away brings the original text back.
        get { return IsHighlighted && IsHovered ? Localizer.Translate("ABORT", 3, new object[0]) : text; }
        set { text = value; }
    }

    private string text;

    public event Action<ImageButton> Clicked;

    public bool IsHovered { get; set; }
    public bool IsPressed { get; set; }

    public bool IsAlternate { private get; set; }

    public bool IsDisabled { get; set; }

    public bool IsHighlighted { get; set; }

    public float ImageHeight { get; private set; }
    public float ImageWidth { get; private set; }

    public ImageButton(int? customWidth = null)
    {
        IsSelected = true;

        // With no width given, every image is stretched to 120 pixels, so CreateCustomButtonImage
        // always receives a value from here.
        customWidth = customWidth ?? 120;

        _button = CreateCustomButtonImage(ResourceLoader.LoadImage("Button.png"), customWidth);
        _buttonMouseOver = CreateCustomButtonImage(ResourceLoader.LoadImage("ButtonMouseOver.png"), customWidth);
        _buttonMouseDown = CreateCustomButtonImage(ResourceLoader.LoadImage("ButtonMouseDown.png"), customWidth);
        _buttonDisabled = CreateCustomButtonImage(ResourceLoader.LoadImage("ButtonDisabled.png"), customWidth);
        _buttonAlt = CreateCustomButtonImage(ResourceLoader.LoadImage("ButtonAlt.png"), customWidth);
        _buttonAltMouseOver = CreateCustomButtonImage(ResourceLoader.LoadImage("ButtonMouseOverAlt.png"), customWidth);
        _buttonAltMouseDown = CreateCustomButtonImage(ResourceLoader.LoadImage("ButtonMouseDownAlt.png"), customWidth);

        // Size comes from the normal image. All seven bitmaps share its width, and each keeps the
        // height of its own source file.
        ImageHeight = _button.Height;
        ImageWidth = _button.Width;
    }

    public Image CurrentImage
    {
        get
        {
            // Checks run in priority order: disabled beats alternate, which beats highlighted. A
            // pressed image shows only while the pointer is still over the button, so dragging off
            // a pressed button falls back to the resting image.
            if (IsDisabled) {
                return _buttonDisabled;
            } else if (IsAlternate) {
                if (IsPressed && IsHovered) {
                    return _buttonAltMouseDown;
                } else if (IsHovered) {
                    return _buttonAltMouseOver;
                } else {
                    return _buttonAlt;
                }
            } else if (IsHighlighted) {
                if (IsPressed && IsHovered) {
                    return _buttonAltMouseDown;
                } else if (IsHovered) {
                    return _buttonAltMouseOver;
                } else {
                    // A highlighted button at rest uses the disabled image, which goes with the
                    // red text from TextColor.
                    return _buttonDisabled;
                }
            } else {
                if (IsPressed && IsHovered) {
                    return _buttonMouseDown;
                } else if (IsHovered) {
                    return _buttonMouseOver;
                } else {
                    return _button;
                }
            }
        }
    }

    public Color TextColor => IsDisabled || (IsHighlighted && !IsHovered) ? Color.Red : Color.White;

    public void RaiseClick()
    {
        Clicked?.Invoke(this);
    }

    /// <summary>
    /// Stretches a button image sideways. It keeps a 5-pixel cap at each end and tiles the 3-pixel
    /// column strip starting at x=5 across the middle. A null width returns an unchanged copy.
    /// </summary>
    private static Bitmap CreateCustomButtonImage(Bitmap orig, int? customWidth)
    {
        if (customWidth == null) return (Bitmap)orig.Clone();

        var buttonHeight = orig.Height;

        var buttonWidth = customWidth.Value;
        var bitmap = new Bitmap(customWidth.Value, buttonHeight);
        using (var tmpGraph = Graphics.FromImage(bitmap)) {
            var srcRect = new Rectangle(0, 0, 5, buttonHeight);

            tmpGraph.DrawImage(orig, new Rectangle(0, 0, 5, buttonHeight), srcRect, GraphicsUnit.Pixel);

            srcRect = new Rectangle(5, 0, 3, buttonHeight);

            // For width 120, tiles land at x=5, 8, ..., 113. The last one reaches x=115, and the
            // right cap then draws over that column.
            for (var i = 5; i <= buttonWidth - 5; i += 3) {
                tmpGraph.DrawImage(orig, new Rectangle(i, 0, 3, buttonHeight), srcRect, GraphicsUnit.Pixel);
            }

            // The right cap is taken from the source's last 5 columns, so the source image may be
            // narrower or wider than the target.
            srcRect = new Rectangle(orig.Width - 5, 0, 5, buttonHeight);
            tmpGraph.DrawImage(orig, new Rectangle(customWidth.Value - 5, 0, 5, buttonHeight), srcRect, GraphicsUnit.Pixel);
        }

        return bitmap;
    }
}
