/*
 * Watches a box-shaped area and, when an alarm is raised inside it, counts down and then spawns a
 * wave of reserve guards at an entry node, who assault the alarm position. Alarms and objective
 * completions come in through the event bus, and _Process advances the countdown, polls terminals
 * and a radio officer, and spawns when the timer expires. Mission objectives can delay a response,
 * enable it or suppress it. Jamming the comms cancels any pending response, and because
 * CommsDisabled is never reset, it blocks every later one.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Vfx;
using Godot;
namespace CortexZero.World;
public partial class EncounterZone : Node3D, ITerminalSignalReceiver
{ [Export] public string EncounterId { get; set; } = ""; [Export] public string DisplayName { get; set; } = "SECURITY COMPOUND";
  [Export] public Vector3 Size { get; set; } = new(24, 5, 24); [Export] public string ResponseLinks { get; set; } = "";
  [Export] public string AwarenessLinks { get; set; } = ""; [Export] public string CommsGroup { get; set; } = "";
  [Export] public string ReleaseAfterObjective { get; set; } = ""; [Export] public string TriggerObjective { get; set; } = "";
  [Export] public int ReserveSize { get; set; } = 3; [Export] public int ReserveWaves { get; set; } = 1;  [Export] public float WarningSeconds { get; set; } = 12f;
  [Export] public NodePath EntryPath { get; set; } = new(); [Export] public string EntryGroup { get; set; } = ""; [Export] public NodePath TriggerTerminalPath { get; set; } = new();
  [Export] public NodePath AdvantageTerminalPath { get; set; } = new();
  [Export] public NodePath RadioOfficerPath { get; set; } = new(); [Export] public string SuppressAfterObjective { get; set; } = "";
  [Export] public string AdvantageObjective { get; set; } = ""; [Export] public string AdvantageLine { get; set; } = "";
    /// <summary>
    /// _alertAge starts at 1000 so the 20 and 35 second recent-alarm windows stay closed until an
    /// in-zone alarm resets it to zero.
    /// </summary>
    float _remaining; float _alertAge = 1000f; Vector3 _incident; bool _advantageApplied; readonly List<GuardBrain> _reserve = [];
    bool Released => string.IsNullOrEmpty(ReleaseAfterObjective) || MissionController.Current?.IsObjectiveComplete(ReleaseAfterObjective) == true;
    bool Suppressed => !string.IsNullOrEmpty(SuppressAfterObjective) && MissionController.Current?.IsObjectiveComplete(SuppressAfterObjective) == true;
  public bool CommsDisabled { get; private set; } public int WavesSent { get; private set; }
  public bool Pending => _remaining > 0f; public float ResponseSeconds => _remaining;
  public Node3D ResponseEntry => GetNodeOrNull<Node3D>(EntryPath);
  /// <summary>
  /// The position is converted to local space, so the node's rotation and scale shape the box,
  /// which is centred on the origin; with Size 24 a point is inside when its local X is between -12
  /// and 12.
  /// </summary>
  public bool Contains(Vector3 position) { var local = ToLocal(position); return Mathf.Abs(local.X) <= Size.X*.5f && Mathf.Abs(local.Y) <= Size.Y*.5f && Mathf.Abs(local.Z) <= Size.Z*.5f; }

    public override void _Ready()
    { if (!string.IsNullOrEmpty(CommsGroup)) AddToGroup(CommsGroup); EventBus.Instance.AlarmRaised += OnAlarm; EventBus.Instance.ObjectiveCompleted += OnObjective; }
    public override void _ExitTree()
    { EventBus.Instance.AlarmRaised -= OnAlarm; EventBus.Instance.ObjectiveCompleted -= OnObjective; }

    void OnAlarm(Vector3 position, Node3D suspect)
    { if (!Contains(position)) return; _alertAge = 0f; _incident = position;
        // When a TriggerObjective is set and not yet done, the alarm only records the incident;
        // completing the objective within 35 seconds then schedules the response through
        // OnObjective.
        if (string.IsNullOrEmpty(TriggerObjective) || MissionController.Current?.IsObjectiveComplete(TriggerObjective) == true) Schedule(); }

    void OnObjective(string id, string description)
    { if (id == TriggerObjective && _alertAge < 35f) Schedule();
        // The release path only applies to zones without a trigger objective, and only within 20
        // seconds of the alarm.
        if (id == ReleaseAfterObjective && _alertAge < 20f && string.IsNullOrEmpty(TriggerObjective)) Schedule();
        if (id != AdvantageObjective || string.IsNullOrEmpty(AdvantageObjective)) return;
        ApplyAdvantage();
    }
    void ApplyAdvantage()
    {
        // _Process calls this on every frame once the advantage terminal is used, so the flag
        // keeps the comms jam and the sensor cut to a single application.
        if (_advantageApplied) return;
        _advantageApplied = true;
        DisableComms();
        foreach (var brain in GetTree().GetNodesInGroup("guards").OfType<GuardBrain>())
            if (brain.EncounterId == EncounterId && !brain.IsWalker) brain.Sensor.Range *= .75f;
        if (!string.IsNullOrEmpty(AdvantageLine)) EventBus.Notify("local_response", DisplayName + ": " + AdvantageLine, EncounterId, "advantage", LyraPriority.Tactical, 20, "");
    }

    void Schedule()
    { if (CommsDisabled || Suppressed || !Released || Pending || WavesSent >= ReserveWaves || ReserveSize <= 0) return;var entry = GetNodeOrNull<Node3D>(EntryPath);if (entry == null) return;
        // For example, WarningSeconds 12 with "dispatch" complete gives a 42 second countdown.
        _remaining = WarningSeconds + (MissionController.Current?.IsObjectiveComplete("dispatch") == true ? 30f : 0f);
        EventBus.Notify("local_response", $"{DisplayName}: response inbound through {entry.Name.ToString().Replace('_', ' ')} in {Mathf.CeilToInt(_remaining)}s. Jam dispatch to cancel.",
                EncounterId, "inbound", LyraPriority.Tactical, 20);
        VfxFactory.NeuralPulse(GetTree().CurrentScene, entry.GlobalPosition + Vector3.Up * .1f, new("#FF9E00"), 3f, 2f);
    }
    public void OnTerminalSignal(HackableTerminal terminal) => DisableComms();
    /// <summary>
    /// A notice is only sent if a countdown was running; jamming an idle zone is silent.
    /// </summary>
    void DisableComms(string? line = null) { bool active = Pending; CommsDisabled = true;_remaining = 0f;if (active) EventBus.Notify("local_response", line ?? DisplayName + ": dispatch jammed. Local response canceled.", EncounterId, "canceled", LyraPriority.Tactical, 20, ""); }

    public override void _Process(double delta)
    {
        // The alert clock and the countdown freeze before navigation is ready and after the
        // mission finishes.
        if (!MissionController.IsNavigationReady || MissionController.Current is not { IsFinished: false }) return;
        float dt = (float)delta; _alertAge += dt;
        if (!CommsDisabled && !RadioOfficerPath.IsEmpty && GetNodeOrNull<GuardBrain>(RadioOfficerPath) is { } officer && (!officer.IsAlive || officer.IsOverridden))
            DisableComms(DisplayName + ": radio officer neutralized. Local response canceled.");
        if (!AdvantageTerminalPath.IsEmpty && GetNodeOrNull<HackableTerminal>(AdvantageTerminalPath)?.IsUsed == true) ApplyAdvantage();
        if (!TriggerTerminalPath.IsEmpty && _alertAge < 35f && GetNodeOrNull<HackableTerminal>(TriggerTerminalPath)?.IsChannelling == true) Schedule();
        if (Suppressed) { _remaining = 0f; return; }
        if (!Pending) return;
        // The clamp leaves exactly .001 when time runs out, so Pending stays true while spawning
        // is attempted; 0.5 left with a 0.6 frame gives .001 and falls through.
        _remaining = Mathf.Max(.001f, _remaining - dt); if (_remaining > .001f) return;
        // Freed, dead or converted guards are pruned so only live reserves count toward the
        // arrival check.
        _reserve.RemoveAll(g => !GodotObject.IsInstanceValid(g) || !g.IsAlive || g.Faction != Faction.Concordance);
        var entry = GetNodeOrNull<Node3D>(EntryPath);
        // A missing entry, or one outside EntryGroup, drops the countdown with no notice.
        if (entry == null || (!string.IsNullOrEmpty(EntryGroup) && !entry.IsInGroup(EntryGroup))) { _remaining = 0f; return; }
        // If arrival is refused, the timer stays at .001, so the spawn is retried on every frame.
        if (entry == null || !EnemyDeployment.CanArrive(MissionController.Current, entry.GlobalPosition, _reserve.Count, ReserveSize)) return;
        var scene = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
        for (int i = 0; i < ReserveSize; i++)
        { var guard = scene.Instantiate<GuardBrain>(); guard.Name = $"Reserve_{EncounterId}_{WavesSent}_{i}"; guard.DisplayName = DisplayName + " response";
            // Guards fan out by 1.4 along X and alternate on Z: three guards land at (-1.4,0,0),
            // (0,0,1) and (1.4,0,0). From mission 7 on, the first guard carries the suppressor.
            guard.Duty = GuardDuty.Assault; guard.WeaponId = i == 0 && MissionController.Current.Mission?.Number >= 7 ? "concordance_suppressor" : "concordance_rifle";EnemyDeployment.Place(MissionController.Current, guard, entry.GlobalPosition + new Vector3((i - 1) * 1.4f, 0, i % 2));
            guard.IssueAssault(_incident); _reserve.Add(guard); }
        WavesSent++;_remaining = 0f;
        EventBus.Notify("local_response", DisplayName + ": response team entering through " + entry.Name.ToString().Replace('_', ' ') + ".", EncounterId, "arrived", LyraPriority.Tactical, 20);
    }
}
