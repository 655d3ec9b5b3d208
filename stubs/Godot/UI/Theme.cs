// Stand-in for the Godot engine, written from the game's callers: Theme, ThemeDB, Font, StyleBox, StyleBoxFlat and the
// text enums. Fonts have no glyphs: a character is 0.6 × the font size wide and a line 1.4 × the size high.
using System;
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1 }
public enum VerticalAlignment : long { Top = 0, Bottom = 2 }

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, WordSmart = 3 }
    public enum OverrunBehavior : long { NoTrimming = 0, TrimEllipsis = 3 }
    public enum VisibleCharactersBehavior : long { CharsBeforeShaping = 0, CharsAfterShaping = 1 }
    [Flags]
    public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2 }
    public enum Direction : long { Auto = 0 }
    public enum Orientation : long { Horizontal = 0 }
}

public partial class Font : Resource
{
    internal Font() { }

    internal static float Advance(int fontSize) => fontSize * 0.6f;
    internal static int LineHeight(int fontSize) => (int)MathF.Ceiling(fontSize * 1.4f);

    // Widest line by the fixed advance, one line height per line.
    internal static Vector2 Measure(string text, int fontSize)
    {
        var lines = (text ?? "").Split('\n');
        int widest = 0;
        foreach (var l in lines) widest = Math.Max(widest, l.Length);
        return new Vector2(widest * Advance(fontSize), lines.Length * LineHeight(fontSize));
    }

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new((text ?? "").Length * Advance(fontSize), LineHeight(fontSize));
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new Font();
    public static int FallbackFontSize { get; set; } = 16;
}

public partial class StyleBox : Resource
{
    // -1: the style's own margin applies.
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    internal virtual float StyleMargin(int side) => 0;

    // Margin on a side (left, top, right, bottom) that content keeps from the box's edge.
    internal float Margin(int side)
    {
        float m = side switch { 0 => ContentMarginLeft, 1 => ContentMarginTop, 2 => ContentMarginRight, _ => ContentMarginBottom };
        return m >= 0 ? m : StyleMargin(side);
    }
}

public partial class StyleBoxFlat : StyleBox
{
    public StyleBoxFlat() { }

    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public bool DrawCenter { get; set; } = true;
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public bool AntiAliasing { get; set; } = true;

    internal override float StyleMargin(int side) =>
        side switch { 0 => BorderWidthLeft, 1 => BorderWidthTop, 2 => BorderWidthRight, _ => BorderWidthBottom };
}

// Items are kept by type, kind ("colors", "constants", "font_sizes", "fonts", "styles") and name;
// a type variation falls back to its base type.
public partial class Theme : Resource
{
    private readonly Dictionary<(string type, string kind, string name), object> _items = new();
    private readonly Dictionary<string, string> _baseTypes = new();

    public Theme() { }

    public Font DefaultFont { get; set; }

    internal bool TryGetItem(string type, string kind, string name, out object value)
    {
        for (var t = type; t != null; t = _baseTypes.GetValueOrDefault(t))
            if (_items.TryGetValue((t, kind, name), out value)) return true;
        value = null;
        return false;
    }

    // A "Type/kind/name" entry from a .tres theme, or "Type/base_type".
    internal void SetItem(string key, object value)
    {
        var parts = key.Split('/');
        if (parts.Length == 2 && parts[1] == "base_type") { _baseTypes[parts[0]] = value?.ToString(); return; }
        if (parts.Length != 3) return;
        if (parts[1] is "constants" or "font_sizes") value = Convert.ToInt32(value);
        _items[(parts[0], parts[1], parts[2])] = value;
    }

    public StyleBox GetStylebox(StringName name, StringName themeType) =>
        TryGetItem(themeType, "styles", name, out var v) ? v as StyleBox : null;
}
