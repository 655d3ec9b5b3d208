// Stand-in for the Godot engine: written from the game's callers (src/), not from GodotSharp.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public const float Epsilon = 1e-06f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => MathF.Abs(s);
    public static double Abs(double s) => Math.Abs(s);

    // Shortest signed arc from `from` to `to`, in (-Pi, Pi].
    public static float AngleDifference(float from, float to)
    {
        float d = (to - from) % Tau;
        return (2f * d) % Tau - d;
    }
    public static double AngleDifference(double from, double to)
    {
        double d = (to - from) % Math.Tau;
        return (2.0 * d) % Math.Tau - d;
    }

    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        return MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
    }
    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        return Math.Abs(a - b) < Math.Max(1e-14 * Math.Abs(a), 1e-14);
    }
    public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || MathF.Abs(a - b) < tolerance;
    public static bool IsEqualApprox(double a, double b, double tolerance) => a == b || Math.Abs(a - b) < tolerance;

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
    public static double LerpAngle(double from, double to, double weight) => from + AngleDifference(from, to) * weight;
    // 20 * log10(linear)
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.685889638065037;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static double MoveToward(double from, double to, double delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    public static int Sign(int s) => Math.Sign(s);
    public static int Sign(float s) => float.IsNaN(s) ? 0 : Math.Sign(s);
    public static int Sign(double s) => double.IsNaN(s) ? 0 : Math.Sign(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
}
