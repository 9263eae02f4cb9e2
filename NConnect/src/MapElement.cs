/*
 * Base for items drawn on the map: subclasses draw, hit-test and report their area, and
 * OnRegionChanged hands the current GetRegion result to RegionChanged subscribers.
 */
using System;
using System.Drawing;

public abstract class MapElement
{
    public Graphics Canvas { get; set; }

    public abstract void Draw(Graphics gr);

    public abstract bool HitTest(Point loc);

    public PointF Location { get; set; } = new PointF(0, 0);

    public abstract Region GetRegion();

    public abstract Rectangle GetBounds();

    public bool Visible { get; set; } = true;

    public event Action<Region> RegionChanged;

    protected void OnRegionChanged()
    {
        RegionChanged?.Invoke(GetRegion());
    }
}
