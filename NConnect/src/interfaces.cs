using System.Drawing;

/// <summary>
/// Represents an element that can be drawn.
/// </summary>
public interface IDrawable
{
  /// <summary>
  /// Gets or sets the drawing context the element draws into.
  /// </summary>
  Anchor CvAssets { get; set; }

  /// <summary>
  /// Gets the location, in the coordinates of the surface the element is drawn on.
  /// </summary>
  PointF Location { get; }

  /// <summary>
  /// Gets the size.
  /// </summary>
  Size Size { get; }

  /// <summary>
  /// Gets the text shown for the element.
  /// </summary>
  string Text { get; }

  /// <summary>
  /// Initiates rendering process for the element.
  /// </summary>
  void Draw();
}

/// <summary>
/// Represents an element that can be hit-tested.
/// </summary>
public interface IHitTestable
{
  /// <summary>
  /// Tests whether the anchor hits the element.
  /// </summary>
  bool HitTest(Anchor anchor);
}

/// <summary>
/// Represents an element with a position.
/// </summary>
public interface IPositioned
{
  /// <summary>
  /// Gets the position.
  /// </summary>
  /// <returns>The position</returns>
  Point GetPosition();
}

/// <summary>
/// Represents a drawable element that can be animated.
/// </summary>
public interface IAnimatedDrawable : IDrawable
{
  /// <summary>
  /// Advances the animation.
  /// </summary>
  void Animate();
}
