/*
 * Models a rectangular panel with a 22-pixel header, a collapse toggle, rows of info buttons, a
 * centered strip of image buttons along the bottom and a resize grip, and works out all of their
 * hit areas from Location and Size. The host forwards mouse input through BeginPress,
 * HandleMouseDown, HandleMouseMove, HandleMouseUp and OnLeave. These update hover and press flags
 * on the rows and buttons, call Invalidate when the drawing changes, and raise the panel's events.
 * The same row and button geometry serves hit-testing, cursor choice and layout, so changing one
 * formula moves every dependent area together.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Base class for displayables
/// </summary>
public class ItemPanel
{
    /// Base ctor
    public ItemPanel(string name)
    {
        // The name is fixed here and cannot be changed later, because the field is readonly and
        // Name has no setter.
        this.name = name;
    }
    /// <summary>
    /// Identifier of the displayable
    /// </summary>
    public string Name => name;
    /// <summary>
    /// Location of the displayable
    /// </summary>
    public Point Location
    {
        get { return location; }
        // Assigning through this setter raises LocationChanged with the new point, while
        // SetLocation below moves the panel without notifying anyone.
        set { location = value; locationChanged?.Invoke(value); }
    }
    public void SetLocation(System.Drawing.Point point)
    {
        location = point;
    }
    /// <summary>
    /// Called if open state of displayable changed
    /// </summary>
    public event System.Action<bool> ActiveChanged
    {
        // The events in this class keep their handlers in private delegate fields combined by
        // hand, so each field can be invoked directly with ?.Invoke. That call does nothing while
        // the event has no subscribers.
        add { activeChanged = (System.Action<bool>)Delegate.Combine(activeChanged, value); }
        remove { activeChanged = (System.Action<bool>)Delegate.Remove(activeChanged, value); }
    }
    /// <summary>
    /// Called if location of displayable changed
    /// </summary>
    public event System.Action<System.Drawing.Point> LocationChanged
    {
        add { locationChanged = (System.Action<System.Drawing.Point>)Delegate.Combine(locationChanged, value); }
        remove { locationChanged = (System.Action<System.Drawing.Point>)Delegate.Remove(locationChanged, value); }
    }
    /// <summary>
    /// Called if size changed
    /// </summary>
    public event System.Action<System.Drawing.Size> SizeChanged
    {
        // Raised from the Size setter with the stored, already clamped size, which excludes the
        // extra height of the image-button strip.
        add { sizeChanged = (System.Action<System.Drawing.Size>)Delegate.Combine(sizeChanged, value); }
        remove { sizeChanged = (System.Action<System.Drawing.Size>)Delegate.Remove(sizeChanged, value); }
    }
    /// <summary>
    /// Title of the displayable
    /// </summary>
    public string Title
    {
        get { return title; }
        set { title = value; }
    }
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly string name;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action<bool> activeChanged;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action<System.Drawing.Point> locationChanged;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action<System.Drawing.Size> sizeChanged;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string title;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Windows.Forms.HorizontalAlignment textAlignment = System.Windows.Forms.HorizontalAlignment.Center;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Drawing.Color borderColor = AppConstants.InactiveColor;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private InfoRow[] buttons = new InfoRow[] { };
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private string subtitle;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Drawing.Color overlayColor = System.Drawing.Color.FromArgb(0x7d, 0xff, 0xff, 0xff);
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool isExpandable = true;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool isSelected;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool isResizing;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private bool isVisible;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action<System.Drawing.Rectangle> invalidateRequested;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action collapsed;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action<ImageButton> rowChanged;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Action<InfoRow, System.Drawing.Point> buttonClicked;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Windows.Forms.MouseEventHandler mouseDown;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Windows.Forms.MouseEventHandler mouseUp;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.Windows.Forms.MouseEventHandler mouseMove;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private System.EventHandler closed;
    /// <summary>
    /// Holds the clamped size without the image-button strip; the Size getter adds that strip on
    /// each read.
    /// </summary>
    private Size size;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly System.Collections.Generic.IEnumerable<IDrawable> entries = Enumerable.Empty<IDrawable>();
    private int? selectedIndex;
    /// <summary>
    /// Set by HandleMouseMove and cleared by OnLeave, so a repeated leave with no move in between
    /// is ignored.
    /// </summary>
    private bool mouseInside = false;
    private bool headerHovered;
    private bool toggleHovered;
    public bool IsHeaderHovered
    {
        // The toggle square lies inside the header's right end, so the header counts as hovered
        // only when the pointer is not over the toggle.
        get { return headerHovered && !toggleHovered; }
        // Repaints only when the flag actually changes. Invalidate reads only Location and Size,
        // so it does not matter that it runs before the field is updated.
        private set { if (headerHovered != value) Invalidate(); headerHovered = value; }
    }
    public bool IsToggleHovered
    {
        get { return toggleHovered; }
        private set { if (toggleHovered != value) Invalidate(); toggleHovered = value; }
    }
    private bool isOpen = true;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int columnCount = 1;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int minHeight = 50;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int minWidth = 200;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int maxHeight = 700;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int maxWidth = 1000;
    private Point location;
    public bool IsExpandable
    {
        get { return isExpandable; }
        protected set { isExpandable = value; }
    }
    /// <summary>
    /// Overlay color of the panel.
    /// </summary>
    public System.Drawing.Color OverlayColor
    {
        get { return overlayColor; }
        set { overlayColor = value; }
    }
    public IDrawable FindEntryAt(Point point)
    {
        // Returns the first entry, in Entries order, whose rectangle contains the point, so on
        // overlap the earlier entry wins; returns null if none matches.
        return Entries.FirstOrDefault(entry => GeometryExtensions.Contains(point, entry.Location, entry.Size));
    }
    /// <summary>
    /// Occurs if displayable needs redrawing
    /// </summary>
    public event Action<Rectangle> InvalidateRequested
    {
        add { invalidateRequested = (Action<Rectangle>)Delegate.Combine(invalidateRequested, value); }
        remove { invalidateRequested = (Action<Rectangle>)Delegate.Remove(invalidateRequested, value); }
    }
    public void Collapse()
    {
        // Collapsed fires first, and then the IsOpen setter raises ActiveChanged with false.
        collapsed?.Invoke();
        IsOpen = false;
    }
    /// <summary>
    /// Invoked on collapsing
    /// </summary>
    public event Action Collapsed
    {
        add { collapsed = (Action)Delegate.Combine(collapsed, value); }
        remove { collapsed = (Action)Delegate.Remove(collapsed, value); }
    }
    public void Expand()
    {
        // Unlike Collapse, this raises only ActiveChanged(true) through IsOpen, not a separate
        // event.
        IsOpen = true;
    }
    /// <summary>
    /// Invoked if button clicked
    /// </summary>
    public event Action<ImageButton> RowChanged
    {
        add { rowChanged = (Action<ImageButton>)Delegate.Combine(rowChanged, value); }
        remove { rowChanged = (Action<ImageButton>)Delegate.Remove(rowChanged, value); }
    }
    private void OnRowClicked(ImageButton button)
    {
        rowChanged?.Invoke(button);
    }
    private bool IsOverButton(ImageButton button, Point point)
    {
        // Unselected buttons are never hit, since only selected buttons have a place in the bottom
        // strip laid out by GetRowLayout.
        if (!button.IsSelected) return false;
        var layout = GetRowLayout(button);
        return layout.HasValue && GeometryExtensions.Contains(point, layout.Value);
    }
    /// <summary>
    /// Invoked if user clicked an info row
    /// </summary>
    public event Action<InfoRow, Point> ButtonClicked
    {
        add { buttonClicked = (Action<InfoRow, Point>)Delegate.Combine(buttonClicked, value); }
        remove { buttonClicked = (Action<InfoRow, Point>)Delegate.Remove(buttonClicked, value); }
    }
    /// <summary>
    /// Invoked if mouse button is down
    /// </summary>
    public event MouseEventHandler MouseDown
    {
        add { mouseDown = (MouseEventHandler)Delegate.Combine(mouseDown, value); }
        remove { mouseDown = (MouseEventHandler)Delegate.Remove(mouseDown, value); }
    }
    /// <summary>
    /// Invoked if mouse button is up
    /// </summary>
    public event MouseEventHandler MouseUp
    {
        add { mouseUp = (MouseEventHandler)Delegate.Combine(mouseUp, value); }
        remove { mouseUp = (MouseEventHandler)Delegate.Remove(mouseUp, value); }
    }
    /// <summary>
    /// Invoked if mouse is moved
    /// </summary>
    public event MouseEventHandler MouseMove
    {
        add { mouseMove = (MouseEventHandler)Delegate.Combine(mouseMove, value); }
        remove { mouseMove = (MouseEventHandler)Delegate.Remove(mouseMove, value); }
    }
    /// <summary>
    /// Fired if mouse left the displayable
    /// </summary>
    public event EventHandler Closed
    {
        add { closed = (EventHandler)Delegate.Combine(closed, value); }
        remove { closed = (EventHandler)Delegate.Remove(closed, value); }
    }
    public virtual bool IsOpen
    {
        get { return isOpen; }
        // ActiveChanged is raised on every assignment, even when the value does not change.
        set { isOpen = value; activeChanged?.Invoke(isOpen); }
    }
    private bool IsOverGrip(System.Drawing.Point point)
    {
        var grip = GetGripBounds();
        return GeometryExtensions.Contains(point, grip);
    }
    private bool IsOverHeader(System.Drawing.Point point)
    {
        // The header is the full panel width and 22 pixels tall, starting at the panel's top-left
        // corner.
        var header = new Rectangle(Location.X, Location.Y, Size.Width, 22);
        return GeometryExtensions.Contains(point, header);
    }
    private bool IsOverToggle(System.Drawing.Point point)
    {
        // The toggle is a 22×22 square in the top-right corner: at Location (100, 50) with width
        // 200 it spans x 278 to 300 and y 50 to 72.
        var toggle = new Rectangle(Location.X + Size.Width - 22, Location.Y, 22, 22);
        return GeometryExtensions.Contains(point, toggle);
    }
    /// <summary>
    /// Drawable entries of the displayable
    /// </summary>
    public virtual System.Collections.Generic.IEnumerable<IDrawable> Entries => entries;
    public int? SelectedIndex
    {
        get { return selectedIndex; }
        // Repaints only when the index changes; OnLeave resets it to null.
        protected set { if (selectedIndex != value) Invalidate(); selectedIndex = value; }
    }
    public void TouchRow(int index)
    {
        // The index must lie inside Buttons or the array access throws; null slots are skipped.
        if (Buttons[index] != null) Buttons[index].Timestamp = DateTime.Now;
    }
    public bool IsPointInRow(System.Drawing.Point point, int row)
    {
        return GeometryExtensions.Contains(point, GetRowRect(row));
    }
    public void Invalidate(Rectangle area = default(Rectangle))
    {
        // Passing nothing, which is default(Rectangle), asks for the whole panel plus 5 pixels on
        // the right and bottom. An explicit empty rectangle at the origin therefore cannot be
        // requested, since it equals the default.
        invalidateRequested?.Invoke(area == default(Rectangle) ? new Rectangle(Location.X, Location.Y, Size.Width + 5, Size.Height + 5) : area);
    }
    /// <summary>
    /// Buttons to be displayed.
    /// </summary>
    public ImageButton[] Rows
    {
        get { return rows; }
        protected set
        {
            rows = value;
            // Every button in the new array gets OnRowClicked attached, so its clicks surface
            // through RowChanged.
            foreach (var row in rows) row.Clicked += OnRowClicked;
        }
    }
    private ImageButton[] rows = new ImageButton[] { };
    /// <summary>
    /// Needs at least one row, otherwise indexing the empty array throws.
    /// </summary>
    public ImageButton FirstRow => Rows[0];
    public virtual void HandleMouseDown(System.Windows.Forms.MouseEventArgs e)
    {
        Point point = GetMouseLocation(e);
        // Image buttons are checked first; only when none is hit do the emphasized info rows get
        // the click.
        foreach (ImageButton button in Rows)
        {
            if (IsOverButton(button, point) && !button.IsDisabled)
            {
                // The pressed state is cleared before RaiseClick, and the method returns at once
                // after the first matching button, so a button click never also reaches the info
                // rows below; the release still goes through HandleMouseUp once.
                button.IsPressed = false;
                button.RaiseClick();
                return;
            }
        }
        for (int index = 0; index < Buttons.Length; index++)
        {
            InfoRow row = Buttons[index];
            if (row != null && row.HasValue && row.IsEmphasized)
            {
                Rectangle rect = GetButtonRect(index);
                if (GeometryExtensions.Contains(GetMouseLocation(e), rect))
                {
                    // TriggerAndCheck returning true means the row dealt with the click itself, so
                    // ButtonClicked is skipped; either way only the first matching row is
                    // processed.
                    bool handled = row.TriggerAndCheck();
                    if (!handled)
                    {
                        buttonClicked?.Invoke(row, GetMouseLocation(e));
                    }
                    return;
                }
            }
        }
    }
    /// <summary>
    /// A no-op hook that derived panels can override.
    /// </summary>
    public virtual void HandleHoverEmpty(System.Drawing.Point point)
    {
    }
    public virtual void HandleMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
        mouseInside = true;
        foreach (ImageButton button in Rows)
        {
            if (IsOverButton(button, GetMouseLocation(e)))
            {
                if (!button.IsHovered)
                {
                    button.IsHovered = true;
                    // Only selected, enabled buttons are painted with a hover look, so only they
                    // cause a repaint.
                    if (button.IsSelected && !button.IsDisabled) Invalidate();
                }
            }
            else
            {
                if (button.IsHovered)
                {
                    button.IsHovered = false;
                    if (button.IsSelected && !button.IsDisabled) Invalidate();
                }
            }
        }
        for (int index = 0; index < Buttons.Length; index++)
        {
            InfoRow row = Buttons[index];
            // Here IsSelectable serves as the row's hover flag, and rows with an empty
            // PreferredSize are left out, while clicks and cursors still treat them as targets.
            if (row != null && row.HasValue && row.IsEmphasized && row.PreferredSize != System.Drawing.Size.Empty)
            {
                Rectangle rect = GetButtonRect(index);
                if (GeometryExtensions.Contains(GetMouseLocation(e), rect))
                {
                    if (!row.IsSelectable)
                    {
                        row.IsSelectable = true;
                        Invalidate();
                    }
                }
                else
                {
                    if (row.IsSelectable)
                    {
                        row.IsSelectable = false;
                        Invalidate();
                    }
                }
            }
        }
        // Header and toggle hover are refreshed last, and this also forwards the move to MouseMove
        // subscribers.
        UpdateHoverState(e);
    }
    public void OnLeave()
    {
        if (!mouseInside) return;
        mouseInside = false;
        foreach (ImageButton button in Rows)
        {
            button.IsHovered = false;
            // Clears hover on every button, repainting for each one that is selected and enabled.
            if (!button.IsDisabled && button.IsSelected) Invalidate();
        }
        // Goes through the property, so a panel that had a selection also repaints here.
        SelectedIndex = null;
        closed?.Invoke(this, EventArgs.Empty);
    }
    public Rectangle GetRowRect(int row)
    {
        // Rows start below the 22-pixel header and 5 pixels of padding and step 15 pixels apart
        // (row × 10 × 1.5), each 15 tall, so they touch. At Location (100, 50), row 2 is at x 105,
        // y 50+27+30 = 107, with width Size.Width − 10.
        return new Rectangle(Location.X + 5, (int)(Location.Y + 22 + 5 + row * 10 * 1.5f), Size.Width - 10, 15);
    }
    public Rectangle GetLeftPart(int row)
    {
        var rect = GetRowRect(row);
        // Takes the left third of the row, using integer division.
        return new Rectangle(rect.X, rect.Y, rect.Width / 3, rect.Height);
    }
    public Rectangle GetRightPart(int row)
    {
        var rect = GetRowRect(row);
        // Takes the remaining two-thirds; for a width of 190 this gives left 63 plus right 126, so
        // integer division drops one pixel.
        return new Rectangle(rect.X + rect.Width / 3, rect.Y, rect.Width * 2 / 3, rect.Height);
    }
    public Rectangle GetButtonRect(int row)
    {
        // Dereferences the slot without a null check, so callers must check for null first, as the
        // loops in this class do.
        var info = Buttons[row];
        if (info.PreferredSize != System.Drawing.Size.Empty)
        {
            // A row with a preferred size is centered-aligned at the top-left of the right part,
            // or else right-aligned across the whole row. For example, with a row at x 105, width
            // 190 and a preferred size of 40×12, the non-centered case starts at x 105+190−40 =
            // 255. A row with an empty preferred size takes the whole right part.
            var area = info.Alignment == StringAlignment.Center ? GetRightPart(row) : GetRowRect(row);
            var origin = area.Location;
            var preferred = info.PreferredSize;
            var result = info.Alignment == StringAlignment.Center
                    ? new Rectangle(origin, preferred) : new Rectangle(area.X + area.Width - preferred.Width, area.Y, preferred.Width, preferred.Height);
            return result;
        }
        return GetRightPart(row);
    }
    public void UpdateHoverState(System.Windows.Forms.MouseEventArgs e)
    {
        IsHeaderHovered = IsOverHeader(e.Location);
        IsToggleHovered = IsOverToggle(e.Location);
        mouseMove?.Invoke(this, e);
    }
    public void BeginPress(System.Windows.Forms.MouseEventArgs e)
    {
        // Every selected button under the pointer is marked pressed, and HandleMouseUp later
        // releases them all.
        foreach (var button in Rows.Where(candidate => IsOverButton(candidate, e.Location)))
        {
            button.IsPressed = true;
            if (button.IsSelected && !button.IsDisabled) Invalidate();
        }
        mouseDown?.Invoke(this, e);
    }
    public void HandleMouseUp(System.Windows.Forms.MouseEventArgs e)
    {
        foreach (var button in Rows.Where(candidate => candidate.IsPressed))
        {
            button.IsPressed = false;
            if (button.IsSelected && !button.IsDisabled) Invalidate();
        }
        // Depends on the hover state from the latest mouse move, not on the release point;
        // collapsing does not stop the rest of this method.
        if (IsToggleHovered)
        {
            Collapse();
            Invalidate();
        }
        var entry = Entries.FirstOrDefault(candidate => GeometryExtensions.Contains(e.Location, candidate.Location, candidate.Size));
        // Only a marker that is visible or selected takes the click; otherwise, or over anything
        // else, MouseUp subscribers receive the release.
        if (entry is Marker marker && (marker.Visible || marker.Selected))
        {
            (entry as Marker)?.RaiseClicked();
        }
        else mouseUp?.Invoke(this, e);
    }
    /// <summary>
    /// True if the displayable contains given point
    /// </summary>
    public bool ContainsPoint(Point point)
    {
        // Uses the Size getter, so the image-button strip counts as part of the panel.
        Rectangle bounds = new Rectangle(Location.X, Location.Y, Size.Width, Size.Height);
        return GeometryExtensions.Contains(point, bounds);
    }
    public Size Size
    {
        get
        {
            var rowHeight = MaxRowHeight;
            // Any selected button adds its tallest image plus 15 pixels. A stored 200×100 with a
            // tallest image of 24 reads as 200×139. Assigning the read value back stores the
            // larger height, so the panel grows.
            return rowHeight.HasValue ?
                new Size(size.Width, (int)(size.Height + rowHeight.Value + 15))
                : size;
        }
        set
        {
            size = value;
            // Height is clamped to the maximum first and then to the minimum, so if MinHeight
            // exceeds MaxHeight the minimum wins; width follows the same order.
            if (size.Height > MaxHeight)
            {
                size = new Size(size.Width, MaxHeight);
            }
            if (size.Height < MinHeight)
            {
                size = new Size(size.Width, MinHeight);
            }
            if (size.Width > MaxWidth)
            {
                size = new Size(MaxWidth, size.Height);
            }
            if (size.Width < MinWidth)
            {
                size = new Size(MinWidth, size.Height);
            }
            sizeChanged?.Invoke(size);
        }
    }
    private float? MaxRowHeight
    {
        get
        {
            var visibleRows = Rows.Where(row => row.IsSelected).ToArray();
            // Returns null when no button is selected, so Size adds nothing.
            if (!visibleRows.Any()) return null;
            return visibleRows.Max(row => row.ImageHeight);
        }
    }
    /// <summary>
    /// One pixel larger than Size in both directions.
    /// </summary>
    public Rectangle Bounds => new Rectangle(Location, Size + new Size(1, 1));
    /// <summary>
    /// The area below the 22-pixel header, one pixel shorter than the remaining height.
    /// </summary>
    public Rectangle BodyBounds => new Rectangle(Location.X, Location.Y + 22, Size.Width,
            Size.Height - 22 - 1);
    public bool HasRows
    {
        // Matches the test MaxRowHeight uses, so it is true exactly when the strip adds height.
        get { return Rows.Any(row => row.IsSelected); }
    }
    public HorizontalAlignment TextAlignment
    {
        get { return textAlignment; }
        set { textAlignment = value; }
    }
    public System.Drawing.Color BorderColor
    {
        get { return borderColor; }
        set { borderColor = value; }
    }
    public InfoRow[] Buttons
    {
        get { return buttons; }
        set { buttons = value; }
    }
    public string Subtitle
    {
        get { return subtitle; }
        protected set { subtitle = value; }
    }
    /// <summary>
    /// Returns the event location unchanged, so event points are used in the same coordinates as
    /// Location.
    /// </summary>
    internal static System.Drawing.Point GetMouseLocation(System.Windows.Forms.MouseEventArgs e) => e.Location;
    public bool IsSelected
    {
        get { return isSelected; }
        set { isSelected = value; }
    }
    public bool IsResizing
    {
        get { return isResizing; }
        protected set { isResizing = value; }
    }
    public bool IsVisible
    {
        get { return isVisible; }
        set { isVisible = value; }
    }
    internal static System.Windows.Forms.Cursor GetResizeCursor() => System.Windows.Forms.Cursors.SizeNWSE;
    public Rectangle GetGripBounds()
    {
        // The grip is a 15×15 square in the bottom-right corner of the full Size, strip included.
        // At (100, 50) with size 200×139 it starts at (285, 174).
        var grip = new Rectangle(Location.X + Size.Width - 15, Location.Y + Size.Height - 15,
                15, 15);
        return grip;
    }
    public int MinHeight
    {
        get { return minHeight; }
        set { minHeight = value; }
    }
    public int MinWidth
    {
        get { return minWidth; }
        set { minWidth = value; }
    }
    public int MaxHeight
    {
        get { return maxHeight; }
        set { maxHeight = value; }
    }
    public int MaxWidth
    {
        get { return maxWidth; }
        set { maxWidth = value; }
    }
    public int ColumnCount
    {
        get { return columnCount; }
        protected set { columnCount = value; }
    }
    public System.Windows.Forms.Cursor GetCursorAt(System.Drawing.Point point)
    {
        // The resize cursor shows only while a resize is in progress; otherwise emphasized rows
        // and then entries give the lens cursor, and anything else gives the default.
        if (IsResizing && IsOverGrip(point))
        {
            return GetResizeCursor();
        }

        for (int index = 0; index < Buttons.Length; index++)
        {
            InfoRow row = Buttons[index];
            if (row != null && row.HasValue && row.IsEmphasized)
            {
                Rectangle rect = GetButtonRect(index);
                if (GeometryExtensions.Contains(point, rect))
                {
                    return AppConstants.LensCursor;
                }
            }
        }
        if (Entries.Any(entry => GeometryExtensions.Contains(point, entry.Location, entry.Size))) return AppConstants.LensCursor;
        return GetDefaultCursor();
    }
    public string GetTextAt(System.Drawing.Point point)
    {
        var entry = Entries.FirstOrDefault(candidate => GeometryExtensions.Contains(point, candidate.Location, candidate.Size));
        // Returns null when no entry contains the point.
        return entry?.Text;
    }
    internal static System.Windows.Forms.Cursor GetDefaultCursor() => System.Windows.Forms.Cursors.Default;
    public System.Nullable<System.Drawing.RectangleF> GetRowLayout(ImageButton button)
    {
        int? index = GetVisibleIndex(button);
        // A button that is not selected has no position in the strip, so no layout is returned.
        if (!index.HasValue) return default(System.Nullable<System.Drawing.RectangleF>);
        float width = button.ImageWidth;
        float height = button.ImageHeight;
        System.Collections.Generic.List<ImageButton> visible = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Rows, row => row.IsSelected));
        float totalWidth = System.Linq.Enumerable.Sum(visible, row => row.ImageWidth + 10) - 10;
        float offset = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take(visible, index.Value), row => row.ImageWidth + 10);
        // Selected buttons sit in one row with 10-pixel gaps, centered horizontally. With widths
        // 30 and 40 on a 200-wide panel at X 100, the total is 80 and the second button's x is
        // 100+60+40 = 200.
        float x = (float)(Location.X + (Size.Width - totalWidth) / 2f + offset);
        // Each button's bottom edge is 10 pixels above the panel's bottom, measured with the full
        // Size that already includes the strip.
        float y = (float)(Location.Y + Size.Height - 10 - height);
        return new System.Nullable<System.Drawing.RectangleF>(new System.Drawing.RectangleF(x, y, width, height));
    }
    private System.Nullable<int> GetVisibleIndex(ImageButton button)
    {
        var  visible = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Rows, row => row.IsSelected));
        for (int index = 0; index < visible.Count(); index++)
        {
            // Matches with the == operator and returns the position among selected buttons only,
            // or null when the button is not among them.
            if (button == System.Linq.Enumerable.ElementAt(visible, index)) return new System.Nullable<int>(index);
        }
        return default(System.Nullable<int>);
    }
}
