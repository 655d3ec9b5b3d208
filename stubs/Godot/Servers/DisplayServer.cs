// Stand-in for the Godot engine, written from the game's callers: a headless display that keeps the window and
// vsync modes it is given, and a rendering server that keeps global shader parameters.
using System.Collections.Generic;

namespace Godot;

public static class DisplayServer
{
    public enum VSyncMode : long { Disabled = 0, Enabled = 1 }
    public enum WindowMode : long { Windowed = 0, Fullscreen = 3, ExclusiveFullscreen = 4 }

    private static WindowMode _windowMode;
    private static VSyncMode _vsyncMode = VSyncMode.Enabled;

    public static string GetName() => "headless";
    public static Vector2I ScreenGetSize(int screen = -1) => new();
    public static Rect2I GetDisplaySafeArea() => new();
    public static WindowMode WindowGetMode(int windowId = 0) => _windowMode;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _windowMode = mode;
    public static VSyncMode WindowGetVsyncMode(int windowId = 0) => _vsyncMode;
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsyncMode = vsyncMode;

    internal static void Reset() { _windowMode = WindowMode.Windowed; _vsyncMode = VSyncMode.Enabled; }
}

public static class RenderingServer
{
    internal static readonly Dictionary<string, Variant> GlobalShaderParameters = new();

    public static void GlobalShaderParameterSet(StringName name, Variant value) => GlobalShaderParameters[name] = value;
    internal static void Reset() => GlobalShaderParameters.Clear();
}
