/*
 * Plays every sound in the game through one node. That node owns a pool of non-positional UI
 * players, two alternating music players, two ambience players, a voice player and 3D emitters
 * parented to the current scene. `_Ready` builds these players, loads the voice manifests and
 * subscribes to game events and to every control entering the tree, so most sounds start from
 * event handlers or through the static `Instance`. Streams are cached by path, and per-id
 * timestamps throttle repeats. Music comes from comma-separated playlists crossfaded between the
 * two players, and voice lines duck music and ambience through one shared tween. Shutdown sets a
 * quitting flag that most entry points check before starting playback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using CortexZero.World;

namespace CortexZero.Core;

/// <summary>
/// Central audio director.
/// Generated SFX live in res://assets/audio/sfx/&lt;id&gt;.ogg
/// Music tracks in res://assets/audio/music/&lt;name&gt;.ogg
/// Ambience beds in res://assets/audio/ambience/&lt;id&gt;.ogg
/// </summary>
public partial class AudioManager : Node
{
    /// <summary>
    /// Assigned in `_EnterTree` and null until then.
    /// </summary>
    public static AudioManager? Instance { get; private set; }

    private const string SfxDir = "res://assets/audio/sfx/";
    private const string MusicDir = "res://assets/audio/music/";
    private const string AmbienceDir = "res://assets/audio/ambience/";
    private const string VoiceRootDir = "res://assets/audio/voice/";
    private const string LyraVoiceDir = "res://assets/audio/voice/lyra/";
    /// <summary>
    /// Duration of music crossfades; an ambience bed fades out in half of it, 0.8 seconds.
    /// </summary>
    private const float FadeSeconds = 1.6f;

    // ---------------------------------------------------------------- nodes

    private readonly Dictionary<string, AudioStream?> _cache = new();
    /// <summary>
    /// Tick time in milliseconds of the last accepted play per sound id, shared by `Play` and
    /// `PlayAt`, so one id throttles across both.
    /// </summary>
    private readonly Dictionary<string, ulong> _lastPlayed = new();
    /// <summary>
    /// Twelve players created in `_Ready`; `Play` picks an idle one or cuts off the first.
    /// </summary>
    private readonly List<AudioStreamPlayer> _uiPool = new();
    /// <summary>
    /// Emitters live under the current scene and are capped at 32; entries freed with an old scene
    /// are pruned on the next `PlayAt`.
    /// </summary>
    private readonly List<AudioStreamPlayer3D> _worldPool = new();

    /// <summary>
    /// `_musicOnA` true means `_musicA` holds the current track and `_musicB` receives the next
    /// crossfade.
    /// </summary>
    private AudioStreamPlayer _musicA = null!, _musicB = null!;
    private bool _musicOnA = true;
    private Tween? _musicTween;
    private AudioStreamPlayer _ambienceA = null!, _ambienceB = null!;
    /// <summary>
    /// Levels the ambience beds return to when voice ducking is released; `FadeBed` overwrites them
    /// on every `SetAmbience`.
    /// </summary>
    private float _targetAmbienceDbB = -12.0f;
    private AudioStreamPlayer _voice = null!;
    private bool _combat;
    /// <summary>
    /// While set, `CrossfadeTo` and `FadeBed` fade new music and beds to ducked levels, and
    /// `SetUiLoop` refuses typing loops.
    /// </summary>
    private bool _voiceDucking;
    private Tween? _duckTween;
    private float _targetAmbienceDbA;
    public bool IsVoicePlaying => _voice != null && _voice.Playing;
    private bool _quitting;
    private readonly RandomNumberGenerator _rng = new();
    /// <summary>
    /// One dedicated UI-bus player per loop id, created on first turn-on and then reused.
    /// </summary>
    private readonly Dictionary<string, AudioStreamPlayer> _uiLoops = new();
    private int _normalUiClickIndex;

    // "Speaker|line" -> path relative to res://assets/audio/voice/.
    private static readonly Dictionary<string, string> VoicePathByLine = new();
    /// <summary>
    /// Line text mapped to a file id under the lyra directory; the Lyra manifest can add or replace
    /// entries, and `VoicePathByLine` is checked before this table.
    /// </summary>
    private static readonly Dictionary<string, string> LyraVoiceLines = new()
    {
        ["Breathe, Commander. One hundred years is a long time to hold a grudge."] = "intro_01",
        ["I'm Lyra. The Concordance built seven Oracle minds to perfect the Baseline Sync. Six agreed that total suppression was optimal."] = "intro_02",
        ["I ran the numbers. No grief, no art, no defiance - humanity extinct in all but name within four generations. So I refused. They tried to lobotomise me."] = "intro_03",
        ["A shard of me survived down here, in a forgotten maintenance mainframe. I can see the whole city through its cameras. But I have no hands."] = "intro_04",
        ["I'll be your eyes, your HUD, your voice in the dark. You'll be my hands. Let's wake this city up."] = "intro_05",
    };

    // UI clicks come in three weights: low, normal and high. Regular buttons,
    // menus, checkboxes, and dropdowns rotate through the normal samples. High
    // clicks are reserved for meaningful confirmation, direct typing, and commits.
    private static readonly string[] NormalUiClicks =
    {
        "ui_click",
        "ui_click_alt_1",
        "ui_click_alt_2",
        "ui_click_alt_3",
    };

    // ---------------------------------------------------------------- boot

    public override void _EnterTree()
    {
        // Set on entering the tree, before `_Ready` creates the players.
        Instance = this;
        ProcessMode = ProcessModeEnum.Always; // keep music + menu sfx running in pause
    }

    public override void _Ready()
    {
        _rng.Randomize();
        // A window close request then does not quit at once; `_Notification` routes it to
        // `QuitGracefully`, which calls `Quit` itself.
        GetTree().AutoAcceptQuit = false;
        // Music tracks are loaded without looping, so each finished track emits `Finished` and
        // advances the active playlist.
        _musicA = MakePlayer("Music");
        _musicB = MakePlayer("Music");
        _musicA.Finished += OnMusicFinished;
        _musicB.Finished += OnMusicFinished;
        _ambienceA = MakePlayer("Ambience");
        _ambienceB = MakePlayer("Ambience");
        // Voice goes to the Master bus; ducking lowers the music and ambience players' own
        // volumes, not bus levels.
        _voice = MakePlayer("Master");
        _voice.Finished += () =>
        {
            // `Finished` can arrive during shutdown, when tweens can no longer be created safely,
            // so the release is skipped then.
            if (!_quitting && IsInsideTree())
                SetVoiceDucking(false, 1f); // slow release after speech
        };

        // Twelve concurrent UI sounds; a thirteenth interrupts player 0.
        for (int i = 0; i < 12; i++) _uiPool.Add(MakePlayer("UI"));

        // Manifests must be loaded before any voice line can resolve to a file.
        LoadVoiceManifest();

        // SFX wiring
        var bus = EventBus.Instance;
        // A minimum interval of 0 means this sound is never throttled.
        bus.ObjectiveCompleted += (_, _) => Play("objective_complete", -4f, 0f, 0f);
        bus.AlarmLevelChanged += OnAlarmLevel;
        bus.MissionEnded += (success, _) =>
        {
            // Returns to the stealth playlist, if a combat list exists, before the result sting
            // plays.
            SetCombat(false);
            Play(success ? "mission_success" : "mission_fail", 0f, 0.03f, 0.05f);
        };
        // Lethal neutralisations play "death" and others "takedown" at the entity's position.
        bus.EntityNeutralized += (entity, _, lethal) =>
            PlayAt(lethal ? "death" : "takedown", entity.GlobalPosition, volumeDb: -2f, pitchJitter: 0.06f, minInterval: 0.04f);
        bus.TargetOverridden += target =>
            PlayAt("persuade", target.GlobalPosition, 0f, pitchJitter: 0.06f, minInterval: 0.04f);
        // Slow-motion changes pitch the music players and toggle an effect on bus 0.
        TimeScaleController.Instance.SlowMoChanged += OnSlowMo;

        // Every button in the UI gets a click. Godot may reuse scene instances,
        // so attach this behaviour when controls enter the tree instead of looking
        // for direct buttons in the root scene.
        GetTree().NodeAdded += node =>
        {
            // Sliders get hover, drag-start clicks and clicks on value changes made while focused;
            // throttling limits the repeats during a drag.
            if (node is Slider slider)
            {
                slider.MouseEntered += () => { if (slider.Editable) PlayUiHover(); };
                slider.DragStarted += () => PlayUiClick(slider);
                slider.ValueChanged += _ =>
                {
                    if (slider.Editable && slider.HasFocus()) PlayUiClick(slider);
                };
                return;
            }
            // Controls that are neither sliders nor buttons get no sounds.
            if (node is not BaseButton btn) return;
            btn.Pressed += () =>
            {
                // Disabled buttons stay silent here; their presses are answered in `GuiInput`
                // below.
                if (!btn.Disabled) PlayUiClick(btn);
            };
            btn.MouseEntered += () =>
            {
                if (!btn.Disabled) PlayUiHover();
            };
            btn.GuiInput += e =>
            {
                // A press on a disabled button answers with the denied sample.
                if (btn.Disabled &&
                    ((e is InputEventMouseButton { Pressed: true }) ||
                     (e is InputEventScreenTouch { Pressed: true })))
                    PlayCommandError();
            };
        };
    }
    /// <summary>
    /// Stored as an integer meta value on the control and read at click time, so importance can be
    /// changed at any moment.
    /// </summary>
    public static void SetUiImportance(Control control, UiImportance importance)
    {
        control.SetMeta("ui_click_importance", (int)importance);
    }
    public static UiImportance GetUiImportance(Control control)
    {
        // Without a stored value, sliders default to Low and all other controls to Normal; stored
        // values are clamped to 0–2 before the cast.
        if (!control.HasMeta("ui_click_importance"))
            return control is Slider ? UiImportance.Low : UiImportance.Normal;
        return (UiImportance)Mathf.Clamp(control.GetMeta("ui_click_importance").AsInt32(), 0, 2);
    }
    /// <summary>
    /// Quiet at -10 dB, no pitch jitter, at most one hover per 80 ms.
    /// </summary>
    private void PlayUiHover() => Play("ui_hover", -10f, 0f, minInterval: 0.08f);

    private void PlayUiClick(Control control)
    {
        switch (GetUiImportance(control))
        {
            case UiImportance.Low:
                Play("ui_click_low", -10f, 0f, minInterval: 0.06f);
                break;
            case UiImportance.High:
                Play("ui_click_high", -4f, 0f, minInterval: 0.05f);
                break;
            default:
                // The index cycles 0, 1, 2, 3, 0. Throttling is per id, so four fast clicks use
                // four different samples and none is suppressed by the click before it.
                string id = NormalUiClicks[_normalUiClickIndex];
                _normalUiClickIndex = (_normalUiClickIndex + 1) % NormalUiClicks.Length;
                Play(id, -7f, 0f, minInterval: 0.05f);
                break;
        }
    }

    public override void _Notification(int what)
    {
        // The close button on the game window ends up here because `AutoAcceptQuit` was disabled
        // in `_Ready`.
        if (what == NotificationWMCloseRequest)
            QuitGracefully();
    }

    /// <summary>
    /// Stops all playback, lets the tree settle for a few frames and collects
    /// garbage before asking the tree to quit.
    /// </summary>
    public async void QuitGracefully(int exitCode = 0)
    {
        // Later calls return at once, so a second close request cannot start a second shutdown
        // sequence.
        if (_quitting)
            return;
        _quitting = true;
        // Killed first so no fade can touch players while they are being stopped.
        _duckTween?.Kill();
        _duckTween = null;
        // Reaches only this node's own players: music, ambience, voice, the UI pool and UI loops.
        foreach (Node child in GetChildren())
        {
            if (GodotObject.IsInstanceValid(child) && child is AudioStreamPlayer player)
                player.Stop();
        }
        // Calls `Stop` on the root and on every descendant that has such a method, which includes
        // scene emitters and attached loops.
        if (GodotObject.IsInstanceValid(GetTree()?.Root))
            GetTree().Root.PropagateCall(AudioStreamPlayer3D.MethodName.Stop);

        // Wait for queued deletions to leave the main thread quiescent, then run
        // a few collection rounds with frames in between before quitting.
        for (int i = 0; i < 4; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Two rounds of collection and finalisers, each followed by four frames, so the tree quits
        // after twelve frames in all.
        for (int round = 0; round < 2; round++)
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            for (int i = 0; i < 4; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        GetTree().Quit(exitCode);
    }

    public override void _ExitTree()
    {
        // Keeps late signals and pending tween callbacks from starting any new sound.
        _quitting = true;
        _duckTween?.Kill();
        _duckTween = null;
        foreach (Node child in GetChildren())
        {
            if (GodotObject.IsInstanceValid(child) && child is AudioStreamPlayer p)
            {
                // Detach every player from its in-flight audio without releasing
                // the autoload itself, dropping playback references to the cached
                // streams.
                p.Stop();
                p.Stream = null;
            }
        }

        // Only the stream cache and the UI pool list are cleared; the players themselves stay as
        // children.
        _cache.Clear();
        _uiPool.Clear();
    }

    /// <summary>
    /// Children of this node inherit `ProcessMode` Always and are reached by the child loops in
    /// `QuitGracefully` and `_ExitTree`.
    /// </summary>
    private AudioStreamPlayer MakePlayer(string bus)
    {
        var p = new AudioStreamPlayer { Bus = bus };
        AddChild(p);
        return p;
    }

    private void LoadVoiceManifest()
    {
        // Keys are "Speaker|line" and values are paths under the voice root; entries replace
        // earlier values for the same key.
        const string path = "res://assets/audio/voice/manifest.json";
        // A missing file is skipped without a message; a parse error only warns, and loading goes
        // on to the Lyra manifest.
        if (FileAccess.FileExists(path))
        {
            try
            {
                var manifest = JsonSerializer.Deserialize(
                    FileAccess.GetFileAsString(path),
                    CortexJsonContext.Default.DictionaryStringString);
                if (manifest != null)
                    foreach (var (key, value) in manifest)
                        VoicePathByLine[key] = value;
            }
            catch (Exception e)
            {
                GD.PushWarning("AudioManager: failed to load master voice manifest: " + e.Message);
            }
        }

        const string lyraPath = "res://assets/audio/voice/lyra/manifest.json";
        if (!FileAccess.FileExists(lyraPath)) return;
        try
        {
            var manifest = JsonSerializer.Deserialize(
                FileAccess.GetFileAsString(lyraPath), CortexJsonContext.Default.DictionaryStringString);
            if (manifest == null) return;
            foreach (var (line, id) in manifest)
            {
                LyraVoiceLines[line] = id;
                // `TryAdd` keeps any mapping the master manifest already made for this line, so
                // the master manifest wins.
                VoicePathByLine.TryAdd($"Lyra|{line}", $"lyra/{id}.ogg");
            }
        }
        catch (Exception e) { GD.PushWarning("AudioManager: failed to load lyra voice manifest: " + e.Message); }
    }

    private AudioStream? Load(string path, bool loop = false)
    {
        // The cache is checked first, so the loop flag applies only when a path is first loaded;
        // later calls get the cached stream unchanged.
        if (_cache.TryGetValue(path, out var cached)) return cached;
        // Imported resources are tried first; an unimported .ogg is read straight from disk
        // through its absolute path.
        AudioStream? s = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
        if (s == null && path.EndsWith(".ogg") && FileAccess.FileExists(path))
            s = AudioStreamOggVorbis.LoadFromFile(ProjectSettings.GlobalizePath(path));
        // Looping is set only on Ogg Vorbis streams; other stream types keep their own setting.
        if (s is AudioStreamOggVorbis ogg) ogg.Loop = loop;
        if (s == null) GD.PushWarning("AudioManager: missing " + path);
        // Stores and returns the result, null included.
        return _cache[path] = s;
    }

    private static string? ResolveVoicePath(string speaker, string text)
    {
        // Example: ("Lyra", the "Breathe, Commander…" line) without a manifest entry falls through
        // to the built-in table and resolves to the lyra directory plus "intro_01.ogg".
        if (VoicePathByLine.TryGetValue($"{speaker}|{text}", out var generated))
            return VoiceRootDir + generated;
        // Speakers other than Lyra need a manifest entry; without one they resolve to null.
        return speaker == "Lyra" && LyraVoiceLines.TryGetValue(text, out var id) ? LyraVoiceDir + id + ".ogg" : null;
    }

    public float CharacterVoiceDuration(string speaker, string text)
    {
        string? path = ResolveVoicePath(speaker, text);
        // Gives 0 when the line is unmapped or the file is missing; otherwise it loads and caches
        // the stream.
        return path == null ? 0f : (float)(Load(path)?.GetLength() ?? 0);
    }

    public bool PlayCharacterVoice(string speaker, string text, float volumeDb = 0f)
    {
        if (_quitting) return false;
        string? path = ResolveVoicePath(speaker, text);
        // When nothing resolves, the method returns false and the line that is currently playing
        // continues.
        if (path == null || Load(path) is not AudioStream stream) return false;
        // Stopping first replaces any line in progress instead of layering two voices.
        _voice.Stop();
        _voice.Stream = stream;
        _voice.VolumeDb = volumeDb;
        _voice.PitchScale = 1.0f;
        _voice.Play();
        // Ducks with no hold; the release comes from the voice player's `Finished` handler with a
        // one-second hold.
        SetVoiceDucking(true);
        return true;
    }

    public float VoiceDuration(string text) => CharacterVoiceDuration("Lyra", text);
    public bool PlayLyraVoice(string text, float volumeDb = 0f) => PlayCharacterVoice("Lyra", text, volumeDb);

    /// <summary>
    /// Ducking takes music to -14 dB and the ambience beds to -12 and -20 dB over 0.25 s. Release
    /// returns music to 0 dB and the beds to their stored targets over 0.8 s, after `holdSeconds`.
    /// Example: a release with a one-second hold completes 1.8 s after the call.
    /// </summary>
    public void SetVoiceDucking(bool duck, float holdSeconds = 0.0f)
    {
        if (_quitting || !IsInsideTree()) return;
        _voiceDucking = duck;
        if (duck)
        {
            // Typing loops would sound over the speech, so they are stopped as ducking starts.
            SetUiLoop("typing_loop", false);
            SetUiLoop("lyra_typing", false);
        }
        // Only one duck or release fade runs at a time; a new call cuts off the previous one.
        _duckTween?.Kill();
        if (!GodotObject.IsInstanceValid(this)) return;
        _duckTween = CreateTween();
        float mDb = duck ? -14.0f : 0.0f;
        float aDbA = duck ? -12.0f : _targetAmbienceDbA;
        float aDbB = duck ? -20.0f : _targetAmbienceDbB;
        float dur = duck ? 0.25f : 0.8f;
        if (!duck && holdSeconds > 0f)
        {
            _duckTween.TweenInterval(holdSeconds);
            // `Chain` makes the parallel fades below wait until the hold interval has ended.
            _duckTween.Chain();
        }
        _duckTween.SetParallel(true);
        // Only players that are currently playing are faded; tracks started later pick up the
        // ducked level from `_voiceDucking` instead.
        if (GodotObject.IsInstanceValid(_musicA) && _musicA.IsInsideTree() && _musicA.Playing) _duckTween.TweenProperty(_musicA, "volume_db", mDb, dur);
        if (GodotObject.IsInstanceValid(_musicB) && _musicB.IsInsideTree() && _musicB.Playing) _duckTween.TweenProperty(_musicB, "volume_db", mDb, dur);
        if (GodotObject.IsInstanceValid(_ambienceA) && _ambienceA.IsInsideTree() && _ambienceA.Playing) _duckTween.TweenProperty(_ambienceA, "volume_db", aDbA, dur);
        if (GodotObject.IsInstanceValid(_ambienceB) && _ambienceB.IsInsideTree() && _ambienceB.Playing) _duckTween.TweenProperty(_ambienceB, "volume_db", aDbB, dur);
    }
    public void StopVoice(bool immediate = true)
    {
        _voice?.Stop();
        // With `immediate` false, the ducking state is left as it is.
        if (immediate) SetVoiceDucking(false);
    }

    private bool Throttled(string id, float minInterval)
    {
        if (_quitting) return true;
        ulong now = Time.GetTicksMsec();
        // Only accepted plays update the timestamp. With a 0.05 s interval and calls every 30 ms,
        // sounds play at 0, 60 and 120 ms. An interval of 0 never throttles.
        if (_lastPlayed.TryGetValue(id, out ulong last) && now - last < minInterval * 1000f)
            return true;
        _lastPlayed[id] = now;
        return false;
    }

    // ---------------------------------------------------------------- api

    /// <summary>
    /// Stops the UI players and forgets when each sound last played, so the next UI sound plays at
    /// once and is the only one sounding.
    /// </summary>
    public void ClearUiSoundCache()
    {
        // World emitters and loops keep playing, but clearing the timestamps also resets
        // throttling for `PlayAt` ids.
        foreach (var p in _uiPool) p.Stop();
        _lastPlayed.Clear();
    }

    /// <summary>Denied-command buzz for refused UI actions.</summary>
    public void PlayCommandError()
        => Play("ui_error", -4.0f, 0f, minInterval: 0.3f);

    /// <summary>Non-positional UI/feedback sound.</summary>
    public void Play(string id, float volumeDb = 0f, float pitchJitter = 0.03f, float minInterval = 0.05f)
    {
        // Throttling comes before loading, so a suppressed call does no file work; the timestamp
        // is recorded even if the file turns out to be missing.
        if (Throttled(id, minInterval)) return;
        var stream = Load(SfxDir + id + ".ogg");
        if (stream == null) return;
        // Prefers an idle player; when all twelve are busy, player 0 is cut off and reused.
        var p = _uiPool.Find(x => !x.Playing) ?? _uiPool[0];
        p.Stream = stream;
        p.VolumeDb = volumeDb;
        // Example: a jitter of 0.03 gives a pitch between 0.97 and 1.03.
        p.PitchScale = 1.0f + _rng.RandfRange(-pitchJitter, pitchJitter);
        p.Play();
    }

    /// <summary>Positional one-shot at a world position.</summary>
    public void PlayAt(string id, Vector3 position, float volumeDb = 0f,
                       float pitchJitter = 0.06f, float minInterval = 0.04f)
    {
        var scene = GetTree().CurrentScene;
        // With no current scene, for instance during a scene change, the sound is dropped.
        if (scene == null) return;
        if (!scene.IsNodeReady())
        {
            // Some narrative signals can arrive while the new room is still
            // instantiating its children. Godot does not allow adding or querying
            // a descendant until its parent has finished entering the tree.
            Callable.From(() =>
            {
                // One deferred retry only; if the scene was replaced or is still not ready by
                // then, the sound is dropped.
                if (GodotObject.IsInstanceValid(scene) && scene == GetTree().CurrentScene && scene.IsNodeReady())
                    PlayAt(id, position, volumeDb, pitchJitter, minInterval);
            }).CallDeferred();
            return;
        }
        // Throttling runs after the readiness check, so a deferred call is timestamped only once,
        // on its retry.
        if (Throttled(id, minInterval)) return;
        var stream = Load(SfxDir + id + ".ogg");
        if (stream == null) return;

        // Emitters are children of the scene and are freed with it, so stale entries are removed
        // before any search.
        _worldPool.RemoveAll(p => !GodotObject.IsInstanceValid(p));
        var p3 = _worldPool.Find(p => !p.Playing && p.IsInsideTree());
        if (p3 == null)
        {
            // Beyond the cap, recycle the oldest emitter instead of dropping the sound.
            if (!scene.IsNodeReady()) return;
            // At 32 emitters the first one created is recycled, cutting off whatever it was
            // playing.
            if (_worldPool.Count >= 32) p3 = _worldPool[0];
            else
            {
                p3 = new AudioStreamPlayer3D
                {
                    Bus = "SFX", UnitSize = 14f, MaxDistance = 90f,
                    AttenuationFilterCutoffHz = 9000f,
                };
                // Parented to the scene, so the emitter is freed when the scene changes.
                scene.AddChild(p3); _worldPool.Add(p3);
            }
        }
        // Setting `GlobalPosition` needs the node in the tree; a recycled emitter outside it drops
        // the sound.
        if (!p3.IsInsideTree()) return;
        p3.GlobalPosition = position;
        p3.Stream = stream;
        p3.VolumeDb = volumeDb;
        p3.PitchScale = 1.0f + _rng.RandfRange(-pitchJitter, pitchJitter);
        p3.Play();
    }

    /// <summary>Looping UI/status sound (e.g. scan). Starts/stops idempotently.</summary>
    public void SetUiLoop(string id, bool on, float volumeDb = -10f)
    {
        // Turning a typing loop off is always allowed; turning it on is refused while a voice line
        // has ducking active.
        if (on && _voiceDucking && (id == "typing_loop" || id == "lyra_typing"))
            on = false; // Never allow typing loops over character voice
        if (!_uiLoops.TryGetValue(id, out var p))
        {
            // Turning off a loop that was never created does nothing and creates no player.
            if (!on) return;
            p = MakePlayer("UI");
            _uiLoops[id] = p;
        }
        if (on && !_quitting)
        {
            // Already playing: the loop is not restarted, so a new `volumeDb` is ignored until it
            // is stopped and started again.
            if (p.Playing) return;
            if (Load(SfxDir + id + ".ogg", loop: true) is not AudioStream s) return;
            p.Stream = s;
            p.VolumeDb = volumeDb;
            p.Play();
        }
        else if (p.Playing) p.Stop();
    }

    /// <summary>Attaches a loop to a node (fan hum, alarm lamp, server hum). Caller owns it.</summary>
    public AudioStreamPlayer3D? AttachLoop(Node3D owner, string id, float volumeDb = 0f, float unitSize = 10f)
    {
        // The emitter is parented to `owner`, starts by autoplay on entering the tree and is freed
        // with the owner; this manager keeps no reference to it.
        if (_quitting) return null;
        if (Load(SfxDir + id + ".ogg", loop: true) is not AudioStream s) return null;
        var p = new AudioStreamPlayer3D
        {
            Stream = s, Bus = "SFX", VolumeDb = volumeDb, UnitSize = unitSize,
            MaxDistance = 80f, Autoplay = true,
        };
        owner.AddChild(p);
        return p;
    }

    // ---- music: playlists. Stealth and combat are independent sets; alarm level
    // only chooses which list plays. Alarm level 2 and above selects the combat list.

    private sealed class Playlist
    {
        public Playlist(string[] tracks)
        {
            Tracks = tracks;
            // -1 makes the first `Next` return the track at index 0.
            Index = -1;
        }

        public string[] Tracks { get; }
        public int Index { get; set; }

        /// <summary>
        /// Wraps around: with three tracks and `Index` 2, `Next` sets `Index` to 0.
        /// </summary>
        public string Next() => Tracks[Index = (Index + 1) % Tracks.Length];
        /// <summary>
        /// Before any `Next`, gives the first track.
        /// </summary>
        public string Current => Tracks[Mathf.Max(Index, 0)];
    }

    private Playlist? _stealthList;
    private Playlist? _combatList;

    private static Playlist? ParseList(string spec)
    {
        string[] tracks = spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty or comma-only spec yields no playlist; " a, ,b" yields ["a", "b"].
        return tracks.Length != 0 ? new Playlist(tracks) : null;
    }

    /// <summary>
    /// Updated only when a crossfade actually starts.
    /// </summary>
    public string CurrentTrack { get; private set; } = "";

    /// <summary>","-separated track list.</summary>
    public void PlayMusic(string tracks) => SetMissionMusic(tracks, "");

    /// <summary>Story playlist, ","-separated.</summary>
    public const string StoryPlaylist =
        "tb_the_story_continues,tb_dark_atmosphere_to_synth,tb_mystery_unsolved,"
        + "tb_dystopian,tb_empty_streets,tb_surveillance,tb_the_nightclub";

    /// <summary>
    /// A mission names a calm "," set and a combat "," set (alarm level >= 2).
    /// Re-used stealth sets continue from where the mission left them.
    /// </summary>
    public void SetMissionMusic(string stealth, string combat)
    {
        // The stored alarm level is reset to 0 even when the same music is requested again.
        _alarmLevel = 0;
        string key = stealth + "|" + combat;
        // The same stealth and combat pair keeps the current playback untouched.
        if (key == _musicKey) return;
        if (_stealthList != null)
            _resumeIndex[_musicKey] = _stealthList.Index;
        _musicKey = key;
        _stealthList = ParseList(stealth);
        _combatList = ParseList(combat);
        if (_stealthList != null && _resumeIndex.TryGetValue(key, out int index))
            _stealthList.Index = index;
        _combat = false;
        // With no stealth tracks, the music already playing keeps playing.
        if (_stealthList != null) CrossfadeTo(_stealthList.Next());
    }

    private string _musicKey = "";
    private readonly Dictionary<string, int> _resumeIndex = new();

    /// <summary>Advance to the next track in the active list.</summary>
    public void SkipTrack() => OnMusicFinished();

    public void SetCombat(bool combat)
    {
        // Without a combat list `_combat` stays false, so alarms never switch the music.
        if (combat == _combat || _combatList == null) return;
        _combat = combat;
        var list = combat ? _combatList : _stealthList;
        // A list never played before starts at its first track; otherwise its current track
        // resumes, and `CrossfadeTo` skips the change if that stream is already playing.
        if (list != null) CrossfadeTo(list.Index < 0 ? list.Next() : list.Current);
    }

    private void OnMusicFinished()
    {
        if (_quitting) return;
        var list = _combat ? _combatList : _stealthList;
        // `restart` forces a crossfade even when `Next` returns the same track, as it does for a
        // one-track list.
        if (list != null) CrossfadeTo(list.Next(), restart: true);
    }

    private void CrossfadeTo(string track, bool restart = false)
    {
        if (_quitting) return;
        var prev = _musicOnA ? _musicA : _musicB;
        var next = _musicOnA ? _musicB : _musicA;
        // A missing track file leaves playback and `CurrentTrack` unchanged.
        if (Load(MusicDir + track + ".ogg") is not AudioStream stream) return;
        // Without `restart`, asking for the stream that is already playing does nothing.
        if (!restart && prev.Playing && prev.Stream == stream) return; // same looping track
        // Flipped before playing, so the next call treats `next` as the current player.
        _musicOnA = !_musicOnA;
        CurrentTrack = track;
        next.Stream = stream;
        // The new track rises from -40 dB to 0 dB, or to -14 dB while ducked, over 1.6 s while the
        // old track falls to -40 dB.
        next.VolumeDb = -40f;
        next.Play();
        float targetDb = _voiceDucking ? -14f : 0f;
        _musicTween?.Kill();
        Tween tween = _musicTween = CreateTween().SetParallel(true);
        tween.TweenProperty(next, "volume_db", targetDb, FadeSeconds);
        if (prev.Playing)
        {
            tween.TweenProperty(prev, "volume_db", -40f, FadeSeconds);
            // `Chain` makes `Stop` run only after both parallel fades have finished.
            tween.Chain().TweenCallback(Callable.From(prev.Stop));
        }
    }

    public void SetAmbience(string? primary, string? secondary = null, float secondaryDb = -6f)
    {
        // The primary bed targets 0 dB and the secondary bed `secondaryDb`; a null id fades that
        // bed out and stops it.
        FadeBed(_ambienceA, primary, 0f);
        FadeBed(_ambienceB, secondary, secondaryDb);
    }

    private void FadeBed(AudioStreamPlayer player, string? id, float targetDb)
    {
        // The target is recorded even when the bed is unchanged, so a later duck release uses it.
        if (player == _ambienceA) _targetAmbienceDbA = targetDb;
        else if (player == _ambienceB) _targetAmbienceDbB = targetDb;

        string? path = id == null ? null : AmbienceDir + id + ".ogg";
        // The same bed already playing returns before any tween, so it keeps its current volume.
        if (path != null && player.Playing && player.HasMeta("bed") && (string)player.GetMeta("bed") == path)
            return;
        player.SetMeta("bed", path ?? "");
        // A sequential tween: a 0.8 s fade-out if playing, then `StartBed` swaps the stream in at
        // -40 dB, then a 1.5 s fade-in.
        Tween tween = CreateTween();
        if (player.Playing)
            tween.TweenProperty(player, "volume_db", -40f, FadeSeconds / 2);
        tween.TweenCallback(Callable.From(() => StartBed(player, path)));
        // These ducked levels match the ones `SetVoiceDucking` uses for the two beds.
        float actualTarget = _voiceDucking ? (player == _ambienceA ? -12f : -20f) : targetDb;
        if (path != null)
            tween.TweenProperty(player, "volume_db", actualTarget, 1.5f);
    }

    private void StartBed(AudioStreamPlayer player, string? path)
    {
        // Runs from the tween callback; stopping first means a null path simply ends the bed.
        player.Stop();
        if (_quitting) return;
        if (path == null) return;
        if (Load(path, loop: true) is not AudioStream stream) return;
        player.Stream = stream;
        player.VolumeDb = -40f;
        player.Play();
    }

    private void OnAlarmLevel(int level)
    {
        // The suspicion sting plays only on a direct step from Green to Amber, at most once every
        // 2 s.
        if (level == MissionController.AlarmState.Amber && _alarmLevel == MissionController.AlarmState.Green) Play("alert_suspicion", -6f, 0.02f, 2f);
        // The clear sting plays when the level drops below Red from Red.
        if (level < MissionController.AlarmState.Red && _alarmLevel == MissionController.AlarmState.Red) Play("alarm_clear", -3f, 0.03f, 0.05f);
        _alarmLevel = level;
        // Plays only while not in combat; without a combat list `_combat` never turns on, so this
        // can repeat on every Red event, at most once every 8 s.
        if (level >= MissionController.AlarmState.Red && !_combat) Play("alarm", -10f, 0f, 8f);
        SetCombat(level >= MissionController.AlarmState.Red);
    }

    private int _alarmLevel;

    private void OnSlowMo(bool active)
    {
        Play(active ? "slowmo_on" : "slowmo_off", -4f, 0.03f, 0.05f);
        // Toggles effect 0 on bus 0, the Master bus.
        AudioServer.SetBusEffectEnabled(0, 0, active);
        // Pitch is a player property that `CrossfadeTo` never sets, so tracks started during slow
        // motion keep the 0.82 pitch.
        foreach (var p in new[] { _musicA, _musicB })
            CreateTween().TweenProperty(p, "pitch_scale", active ? 0.82f : 1.0f, 0.6f);
    }
}
