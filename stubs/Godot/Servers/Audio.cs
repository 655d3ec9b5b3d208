// Stand-in for the Godot engine, written from the game's callers: audio plays nothing. Buses keep their settings;
// a player that is not looping finishes the frame after it starts, since no stream has a length here.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Godot;

public static class AudioServer
{
    private sealed class Bus
    {
        public string Name;
        public float VolumeDb;
        public bool Mute;
        public readonly Dictionary<int, bool> Effects = new();
    }

    private static List<Bus> _buses;

    // Master, then the buses res://default_bus_layout.tres names, read on first use.
    private static List<Bus> Buses
    {
        get
        {
            if (_buses != null) return _buses;
            _buses = new() { new Bus { Name = "Master" } };
            foreach (Match m in Regex.Matches(FileAccess.GetFileAsString("res://default_bus_layout.tres"), @"bus/(\d+)/name = &?""([^""]*)"""))
                _buses.Add(new Bus { Name = m.Groups[2].Value });
            return _buses;
        }
    }

    internal static void Reset() => _buses = null;

    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName);
    public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    public static bool IsBusMute(int busIdx) => Buses[busIdx].Mute;
    public static void SetBusEffectEnabled(int busIdx, int effectIdx, bool enabled) => Buses[busIdx].Effects[effectIdx] = enabled;
}

public partial class AudioStream : Resource
{
    /// <summary>
    /// Always 0 here; Godot gives the stream's length in seconds.
    /// </summary>
    public double GetLength() => 0;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }

    // The file is not decoded: an existing file gives an empty stream.
    public static AudioStreamOggVorbis LoadFromFile(string path) => System.IO.File.Exists(path) ? new AudioStreamOggVorbis() : null;

    internal static bool Loops(AudioStream stream) => stream is AudioStreamOggVorbis { Loop: true };
}

public partial class AudioStreamPlayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public event System.Action Finished;

    private bool _justStarted;

    public bool Autoplay { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float PitchScale { get; set; } = 1f;
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }

    /// <summary>
    /// fromPosition is ignored here, while Godot starts playback at that offset in seconds.
    /// </summary>
    public void Play(float fromPosition = 0) { Playing = true; _justStarted = true; }
    public void Stop() => Playing = false;

    internal override void EngineNotification(int what)
    {
        base.EngineNotification(what);
        if (what == NotificationEnterTree && Autoplay) Play();
    }

    internal override void EngineProcess(double delta)
    {
        if (!Playing || AudioStreamOggVorbis.Loops(Stream)) return;
        if (_justStarted) { _justStarted = false; return; }
        Playing = false;
        EmitSignal(SignalName.Finished);
    }

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.Finished) return base.RaiseGodotSignal(signal, args);
        Finished?.Invoke();
        return true;
    }
}

public partial class AudioStreamPlayer3D : Node3D
{
    public new class MethodName : Node3D.MethodName
    {
        public static readonly StringName Stop = "stop";
    }

    private bool _justStarted;

    public float AttenuationFilterCutoffHz { get; set; } = 5000f;
    public bool Autoplay { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float MaxDistance { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; }
    public float UnitSize { get; set; } = 10f;
    public float VolumeDb { get; set; }

    public void Play(float fromPosition = 0) { Playing = true; _justStarted = true; }
    public void Stop() => Playing = false;

    internal override void EngineNotification(int what)
    {
        base.EngineNotification(what);
        if (what == NotificationEnterTree && Autoplay) Play();
    }

    /// <summary>
    /// Unlike AudioStreamPlayer here, no finished signal is raised when play ends, while Godot's
    /// AudioStreamPlayer3D emits one.
    /// </summary>
    internal override void EngineProcess(double delta)
    {
        if (!Playing || AudioStreamOggVorbis.Loops(Stream)) return;
        if (_justStarted) { _justStarted = false; return; }
        Playing = false;
    }
}
