// Stand-in for the Godot engine, written from the game's callers: the containers. A container places its visible
// children by Godot's rules (minimum sizes, expand and fill flags, separations and margins from the theme),
// worked out when a child's rect is read. Default-theme values: separations 4, margins 0.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    public Container() { MouseFilter = MouseFilterEnum.Pass; }

    /// <summary>
    /// Counts every visible Control child. Godot's containers also skip children that are set as
    /// top level.
    /// </summary>
    internal List<Control> SortableChildren() => Children.OfType<Control>().Where(c => c.Visible).ToList();

    // The child's rect in this container, or null when the container leaves its children alone.
    internal virtual Rect2? ChildRect(Control child) => null;

    // Godot's fit_child_in_rect: a child without Fill keeps its minimum size, placed by its shrink flags.
    internal static Rect2 Fit(Control child, Rect2 rect)
    {
        var min = child.GetCombinedMinimumSize();
        var pos = rect.Position;
        var size = rect.Size;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            size.X = min.X;
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) pos.X += rect.Size.X - min.X;
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) pos.X += MathF.Floor((rect.Size.X - min.X) / 2);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            size.Y = min.Y;
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) pos.Y += rect.Size.Y - min.Y;
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) pos.Y += MathF.Floor((rect.Size.Y - min.Y) / 2);
        }
        return new Rect2(pos, size);
    }

    // Shares avail among the expanding slots; one whose share is under its minimum keeps the minimum and leaves the pool.
    internal static float[] Distribute(float[] min, bool[] expand, float avail)
    {
        // Every expanding slot gets an equal share here, as if each had a stretch ratio of 1,
        // whereas Godot weighs the shares by size_flags_stretch_ratio. Example: mins 10, 50, 10,
        // with the first two expanding and avail 100. The rest after the fixed 10 is 90, so the
        // share is 45. That is under 50, so the second slot keeps 50 and leaves the pool. The
        // first slot then gets 100 - 60 = 40.
        var size = (float[])min.Clone();
        var pool = Enumerable.Range(0, min.Length).Where(i => expand[i]).ToList();
        while (pool.Count > 0)
        {
            float rest = avail - Enumerable.Range(0, min.Length).Where(i => !pool.Contains(i)).Sum(i => min[i]);
            float share = rest / pool.Count;
            int small = pool.FindIndex(i => min[i] > share);
            if (small >= 0) { pool.RemoveAt(small); continue; }
            foreach (var i in pool) size[i] = share;
            break;
        }
        return size;
    }

    // Margins around the children (MarginContainer, PanelContainer): left, top, right, bottom.
    internal virtual (float l, float t, float r, float b) Margins => (0, 0, 0, 0);

    internal Rect2? InsetRect(Control child)
    {
        var (l, t, r, b) = Margins;
        return Fit(child, new Rect2(l, t, Size.X - l - r, Size.Y - t - b));
    }

    internal Vector2 InsetMinimum()
    {
        var (l, t, r, b) = Margins;
        var min = Vector2.Zero;
        foreach (var c in SortableChildren()) min = min.Max(c.GetCombinedMinimumSize());
        return min + new Vector2(l + r, t + b);
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }

    private int Separation => ThemeConstantOr("separation", 4);
    private float Along(Vector2 v) => Vertical ? v.Y : v.X;

    internal override Vector2 MinimumSize()
    {
        var kids = SortableChildren();
        float along = 0, across = 0;
        foreach (var c in kids)
        {
            var m = c.GetCombinedMinimumSize();
            along += Along(m);
            across = MathF.Max(across, Vertical ? m.X : m.Y);
        }
        along += Separation * Math.Max(0, kids.Count - 1);
        return Vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    internal override Rect2? ChildRect(Control child)
    {
        var kids = SortableChildren();
        int index = kids.IndexOf(child);
        if (index < 0) return null;
        var mine = Size;
        int sep = Separation;
        var min = kids.Select(c => Along(c.GetCombinedMinimumSize())).ToArray();
        var expand = kids.Select(c => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
        float avail = Along(mine) - sep * (kids.Count - 1);
        var sizes = Distribute(min, expand, avail);
        float ofs = 0;
        if (!expand.Any(e => e))
        {
            float diff = MathF.Max(0, avail - min.Sum());
            ofs = Alignment == AlignmentMode.Center ? MathF.Floor(diff / 2) : Alignment == AlignmentMode.End ? diff : 0;
        }
        for (int i = 0; i < index; i++) ofs += sizes[i] + sep;
        var rect = Vertical ? new Rect2(0, ofs, mine.X, sizes[index]) : new Rect2(ofs, 0, sizes[index], mine.Y);
        return Fit(child, rect);
    }
}

public partial class HBoxContainer : BoxContainer
{
    public HBoxContainer() { }
}

public partial class VBoxContainer : BoxContainer
{
    public new class MethodName : BoxContainer.MethodName { }
    public VBoxContainer() { Vertical = true; }
}

public partial class GridContainer : Container
{
    public GridContainer() { }

    public int Columns { get; set; } = 1;

    private (float[] w, float[] h, float[] x, float[] y) Layout(bool sized)
    {
        var kids = SortableChildren();
        int cols = Math.Max(1, Math.Min(Columns, kids.Count)), rows = (kids.Count + cols - 1) / cols;
        var minW = new float[cols]; var minH = new float[rows];
        var expW = new bool[cols]; var expH = new bool[rows];
        for (int i = 0; i < kids.Count; i++)
        {
            var m = kids[i].GetCombinedMinimumSize();
            int c = i % cols, r = i / cols;
            minW[c] = MathF.Max(minW[c], m.X);
            minH[r] = MathF.Max(minH[r], m.Y);
            expW[c] |= (kids[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0;
            expH[r] |= (kids[i].SizeFlagsVertical & SizeFlags.Expand) != 0;
        }
        int hsep = ThemeConstantOr("h_separation", 4), vsep = ThemeConstantOr("v_separation", 4);
        var size = sized ? Size : Vector2.Zero;
        var w = sized ? Distribute(minW, expW, size.X - hsep * (cols - 1)) : minW;
        var h = sized ? Distribute(minH, expH, size.Y - vsep * Math.Max(0, rows - 1)) : minH;
        var x = new float[cols]; var y = new float[rows];
        for (int c = 1; c < cols; c++) x[c] = x[c - 1] + w[c - 1] + hsep;
        for (int r = 1; r < rows; r++) y[r] = y[r - 1] + h[r - 1] + vsep;
        return (w, h, x, y);
    }

    internal override Vector2 MinimumSize()
    {
        var (w, h, x, y) = Layout(false);
        if (h.Length == 0) return Vector2.Zero;
        return new Vector2(x[^1] + w[^1], y[^1] + h[^1]);
    }

    internal override Rect2? ChildRect(Control child)
    {
        var kids = SortableChildren();
        int index = kids.IndexOf(child);
        if (index < 0) return null;
        var (w, h, x, y) = Layout(true);
        int cols = w.Length, c = index % cols, r = index / cols;
        return Fit(child, new Rect2(x[c], y[r], w[c], h[r]));
    }
}

public partial class MarginContainer : Container
{
    public MarginContainer() { }

    internal override (float l, float t, float r, float b) Margins =>
        (ThemeConstantOr("margin_left", 0), ThemeConstantOr("margin_top", 0), ThemeConstantOr("margin_right", 0), ThemeConstantOr("margin_bottom", 0));
    internal override Vector2 MinimumSize() => InsetMinimum();
    internal override Rect2? ChildRect(Control child) => InsetRect(child);
}

public partial class PanelContainer : Container
{
    public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }

    internal override (float l, float t, float r, float b) Margins =>
        GetThemeStylebox("panel") is StyleBox s ? (s.Margin(0), s.Margin(1), s.Margin(2), s.Margin(3)) : (0, 0, 0, 0);
    internal override Vector2 MinimumSize() => InsetMinimum();
    internal override Rect2? ChildRect(Control child) => InsetRect(child);
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1 }

    private int _scrollV, _scrollH;

    public ScrollContainer() { ClipContents = true; }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    // Scrolling stops where the content's far edge meets the container's.
    public int ScrollVertical { get => _scrollV; set => _scrollV = Math.Clamp(value, 0, (int)MathF.Max(0, Content().Y - Size.Y)); }
    public int ScrollHorizontal { get => _scrollH; set => _scrollH = Math.Clamp(value, 0, (int)MathF.Max(0, Content().X - Size.X)); }

    private Vector2 Content()
    {
        var size = Vector2.Zero;
        foreach (var c in SortableChildren()) size = size.Max(Slot(c).Size);
        return size;
    }

    private Rect2 Slot(Control c)
    {
        var min = c.GetCombinedMinimumSize();
        var size = min;
        // An expanding child is stretched to the whole Size, with no room kept for scroll bars,
        // whereas Godot takes a shown bar's width off the area the child can fill.
        if ((c.SizeFlagsHorizontal & SizeFlags.Expand) != 0) size.X = MathF.Max(Size.X, min.X);
        if ((c.SizeFlagsVertical & SizeFlags.Expand) != 0) size.Y = MathF.Max(Size.Y, min.Y);
        return new Rect2(new Vector2(-_scrollH, -_scrollV), size);
    }

    internal override Vector2 MinimumSize()
    {
        var largest = Vector2.Zero;
        foreach (var c in SortableChildren()) largest = largest.Max(c.GetCombinedMinimumSize());
        // No panel stylebox margins are added here, whereas Godot's ScrollContainer also adds the
        // margins of its "panel" style to its minimum size.
        return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? largest.X : 0, VerticalScrollMode == ScrollMode.Disabled ? largest.Y : 0);
    }

    internal override Rect2? ChildRect(Control child) => Fit(child, Slot(child));

    public void EnsureControlVisible(Control control)
    {
        var own = GetGlobalRect();
        var other = control.GetGlobalRect();
        // Godot also widens the far-edge term by a shown scroll bar's size and requires the
        // container to be an ancestor of control. This stub does neither.
        float dx = MathF.Max(MathF.Min(other.Position.X, own.Position.X), other.End.X - own.Size.X);
        float dy = MathF.Max(MathF.Min(other.Position.Y, own.Position.Y), other.End.Y - own.Size.Y);
        ScrollHorizontal = ScrollHorizontal + (int)(dx - own.Position.X);
        ScrollVertical = ScrollVertical + (int)(dy - own.Position.Y);
    }
}

public partial class Separator : Control
{
    internal override Vector2 MinimumSize() => new(0, ThemeConstantOr("separation", 4));
}

public partial class HSeparator : Separator
{
    public HSeparator() { }
}
