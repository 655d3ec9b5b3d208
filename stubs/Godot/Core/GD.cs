// Stand-in for the Godot engine, written from the game's callers: GD, Engine, Time, RandomNumberGenerator.
using System;

namespace Godot;

public static class GD
{
    private static Random _random = new();

    /// <summary>Stand-in: where printed lines go (the host may capture them).</summary>
    internal static Action<string> Out = Console.WriteLine;
    internal static Action<string> Err = Console.Error.WriteLine;

    public static void Print(string what) => Out(what);
    public static void PrintErr(string what) => Err(what);
    public static void PushError(string message) => Err("ERROR: " + message);
    public static void PushWarning(string message) => Err("WARNING: " + message);

    /// <summary>Stand-in: an exception escaping a callback is printed and the frame goes on, as in Godot.</summary>
    internal static void ReportException(Exception e)
    {
        Engine.Errors.Add(e);
        PushError(e.ToString());
    }

    public static float Randf() => (float)_random.NextDouble();
    public static int RandRange(int from, int to) => _random.Next(Math.Min(from, to), Math.Max(from, to) + 1);
    public static double RandRange(double from, double to) => from + (to - from) * _random.NextDouble();

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static class Engine
{
    public static double TimeScale { get; set; } = 1;
    public static int MaxFps { get; set; }
    public static int PhysicsTicksPerSecond { get; set; } = 60;
    internal static ulong ProcessFrames;
    internal static readonly System.Collections.Generic.List<Exception> Errors = new();

    public static int GetFramesDrawn() => (int)ProcessFrames;
    public static ulong GetProcessFrames() => ProcessFrames;
    public static bool IsEditorHint() => false;

    internal static void Reset()
    {
        TimeScale = 1; MaxFps = 0; PhysicsTicksPerSecond = 60; ProcessFrames = 0; Errors.Clear();
        Time.Usec = 0;
    }
}

public static class Time
{
    /// <summary>Stand-in: the host's game clock (unscaled), advanced by each frame step.</summary>
    internal static ulong Usec;
    public static ulong GetTicksMsec() => Usec / 1000;
    public static ulong GetTicksUsec() => Usec;
}

public class RandomNumberGenerator : RefCounted
{
    private Random _random = new();
    public float Randf() => (float)_random.NextDouble();
    public float RandfRange(float from, float to) => from + (to - from) * (float)_random.NextDouble();
    public int RandiRange(int from, int to) => _random.Next(Math.Min(from, to), Math.Max(from, to) + 1);
    public void Randomize() => _random = new Random();
}
