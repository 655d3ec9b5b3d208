// Stand-in for the Godot engine: written from the game's callers (src/), not from GodotSharp.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public const float Epsilon = 1e-06f;

    public static float Abs(float s) => MathF.Abs(s);

    // Shortest signed arc from `from` to `to`, in (-Pi, Pi].
    public static float AngleDifference(float from, float to)
    {
        float d = (to - from) % Tau;
        return (2f * d) % Tau - d;
    }

    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        return MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
    }

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
    // 20 * log10(linear)
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    /// <summary>
    /// Halves round away from zero here (2.5 gives 3), and RoundToInt below does the same.
    /// GodotSharp's Mathf.Round uses MathF.Round's default, which rounds halves to even (2.5 gives
    /// 2).
    /// </summary>
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int Sign(float s) => float.IsNaN(s) ? 0 : Math.Sign(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Tan(float s) => MathF.Tan(s);
}
