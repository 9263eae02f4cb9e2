/*
 * Shows one of two images at Location, switching to the second while highlighted and reporting the
 * affected region through RegionChanged.
 */
using System;
using System.Drawing;

public class ImageElement : MapElement
{
    public event Action ImageChanged;

    private Image _image;
    private readonly Image _img0;
    private readonly Image _img1;

    public int Width { get; private set; }

    public int Height { get; private set; }
    /// <summary>
    /// Only an assignment that actually changes the image raises RegionChanged; setting the same
    /// state twice does nothing.
    /// </summary>
    public bool Highlighted { set
        {
            if (value && _image != _img1)
            {
                _image = _img1;
                OnRegionChanged();
            }
            if (!value && _image != _img0)
            {
                _image = _img0;
                OnRegionChanged();
            }
        }
    }

    public ImageElement(Image first, Image second)
    {
        _img0 = first;
        _img1 = second;
        _image = first;
        // Size is fixed from the first image, so the second image is hit-tested and bounded with
        // these dimensions.
        Width = _image.Width;
        Height = _image.Height;
    }

    public void RaiseImageChanged()
    {
        ImageChanged?.Invoke();
    }

    public override void Draw(Graphics gr)
    {
        if (Visible)
        {
            gr.DrawImage(_image, Location.X, Location.Y);
        }
    }

    public override bool HitTest(Point loc)
    {
        // The comparisons are inclusive, so a 10-pixel-wide image at X 0 accepts X 10, one pixel
        // past GetBounds.
        return loc.X >= Location.X && loc.X <= (Location.X + Width) && loc.Y >= Location.Y &&
               loc.Y <= (Location.Y + Height);
    }

    public override Region GetRegion()
    {
        return new Region(new Rectangle((int)Location.X, (int)Location.Y, Width, Height));
    }

    public override Rectangle GetBounds()
    {
        return new Rectangle((int)Location.X, (int)Location.Y, Width, Height);
    }
}
