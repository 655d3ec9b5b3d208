// Stand-in for the Godot engine: written from the game's callers (src/), not from GodotSharp.
using System;
using System.Globalization;

namespace Godot;

// Floating-point RGBA, 0..1 per channel.
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) { R = c.R; G = c.G; B = c.B; A = a; }
    // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" (the '#' optional) or a named colour.
    public Color(string code)
    {
        this = Colors.TryNamed(code, out var named) ? named : FromHtml(code);
    }

    public static Color FromHtml(string rgba)
    {
        string h = rgba.StartsWith('#') ? rgba[1..] : rgba;
        if (h.Length is 3 or 4)
        {
            float N(int i) => int.Parse(h.AsSpan(i, 1), NumberStyles.HexNumber) * 17 / 255f;
            return new Color(N(0), N(1), N(2), h.Length == 4 ? N(3) : 1f);
        }
        if (h.Length is 6 or 8)
        {
            float N(int i) => int.Parse(h.AsSpan(i * 2, 2), NumberStyles.HexNumber) / 255f;
            return new Color(N(0), N(1), N(2), h.Length == 8 ? N(3) : 1f);
        }
        throw new ArgumentOutOfRangeException(nameof(rgba), rgba, "Invalid color code.");
    }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1)
    {
        if (saturation == 0) return new Color(value, value, value, alpha);
        float h = (hue - MathF.Floor(hue)) * 6f;
        int i = (int)h % 6;
        float f = h - MathF.Floor(h);
        float p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    public readonly bool IsEqualApprox(Color other) =>
        Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);
    public readonly Color Lerp(Color to, float weight) =>
        new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    // Lower-case "rrggbbaa" without '#'.
    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string Hex(float v) => Math.Clamp((int)MathF.Round(v * 255f), 0, 255).ToString("x2");
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : "");
    }

    public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
    public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public readonly bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
    public override readonly bool Equals(object obj) => obj is Color o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() =>
        $"({R.ToString(CultureInfo.InvariantCulture)}, {G.ToString(CultureInfo.InvariantCulture)}, {B.ToString(CultureInfo.InvariantCulture)}, {A.ToString(CultureInfo.InvariantCulture)})";
}

// The named colours the game uses.
public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);

    internal static bool TryNamed(string name, out Color color)
    {
        // Only black, white and transparent are known here. Any other name falls through to
        // FromHtml, which treats it as a hex code or throws, while Godot recognizes its full set
        // of named colours.
        switch (name.Replace(" ", "").Replace("_", "").ToLowerInvariant())
        {
            case "black": color = Black; return true;
            case "white": color = White; return true;
            case "transparent": color = Transparent; return true;
            default: color = default; return false;
        }
    }
}
