/*
 * Holds a map marker's text, display flags, style and position, with an identifier fixed for each
 * instance.
 */
using System;
using System.Drawing;

internal partial class Marker : IDrawable
{
    /// <summary>
    /// A new GUID for each instance, so GetId differs between markers even when their names match.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString();
    private Anchor _anchor;
    private PointF _location;
    /// <summary>
    /// Defaults to 10 by 10; SetSize is private, so other types can only read the size.
    /// </summary>
    private Size _size = new Size(10, 10);
    private string _name;

    public event Action Clicked;

    public string Text { get; set; }

    public bool Highlighted { get; set; }

    public bool Visible { get; set; } = true;

    public bool Selected { get; set; } = false;

    public Font Font { get; set; } = AppConstants.CaptionRegularFont;

    public Color Color { get; set; } = AppConstants.SecondaryColor;

    public object Tag { get; set; }

    /// <summary>
    /// Invokes the Clicked subscribers; when none are attached the call does nothing.
    /// </summary>
    public void RaiseClicked()
    {
        Clicked?.Invoke();
    }

    public string GetId() => _id;

    public Anchor GetAnchor() => _anchor;

    public void SetAnchor(Anchor anchor) => _anchor = anchor;

    public PointF GetLocation() => _location;

    public void SetLocation(PointF location) => _location = location;

    public Size GetSize() => _size;

    private void SetSize(Size size) => _size = size;

    public string GetName() => _name;

    public void SetName(string name) => _name = name;
}
