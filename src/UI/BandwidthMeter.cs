using Godot;

namespace CortexZero.UI;

/// <summary>
/// Segmented bandwidth bar: used segments are lit, the remaining capacity up to
/// Max is dimmed and outlined, and segments past Max are greyed.
/// </summary>
public partial class BandwidthMeter : Control
{
    public int Used { get; set; }
    /// <summary>Available capacity in segments.</summary>
    public int Max { get; set; } = 4;
    /// <summary>Total segments drawn.</summary>
    public int Ceiling { get; set; } = 8;

    public override void _Draw()
    {
        // At least one segment is drawn so the width division never divides by zero.
        int segments = Mathf.Max(Ceiling, 1);
        float gap = 4f;
        // Segment width shares the space left after gaps: 200 pixels across 8 segments gives 21.5
        // each.
        float w = (Size.X - gap * (segments - 1)) / segments;
        for (int i = 0; i < segments; i++)
        {
            var r = new Rect2(i * (w + gap), 0, w, Size.Y);
            // Used wins over Max, so usage beyond capacity still lights up past Max.
            Color color = i < Used ? new Color("#00F0FF")
                        : i < Max  ? new Color(0f, 0.94f, 1f, 0.22f)
                                   : new Color(0.30f, 0.34f, 0.40f, 0.25f);
            DrawRect(r, color, true);
            if (i < Max) DrawRect(r, new Color(0f, 0.94f, 1f, 0.6f), false, 1f);
        }
    }
}
