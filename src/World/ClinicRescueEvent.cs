/*
 * Runs a three-clause clinic rescue mission and completes each of the "surgeon" and "gates"
 * objectives at most once. The surgeon clause finishes when the surgeon node is overridden or
 * neutralized on the event bus. The gates clause finishes when the breach wall's Destroyed event
 * fires or when the security gate is seen open in the per-frame check. Two flags shared by all
 * handlers make sure each objective completes only once, and any later step also closes earlier
 * ones that are still open. Hacking the cell terminal starts ReleaseCipher, a timed async sequence
 * that adds Cipher to the squad, spawns purge units and then raises the alarm.
 */
using System;
using System.Linq;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

/// <summary>
/// Clinic rescue mission. Three clauses:
/// 1) Deal with the surgeon (override or neutralize him).
/// 2) Get past the gates (open the security gate or breach the wall).
/// 3) Release Cipher from the cell terminal, then survive the purge units and the alarm.
/// </summary>
public partial class ClinicRescueEvent : Node3D
{
    /// <summary>
    /// Event targets are compared to this reference. If SurgeonPath does not resolve, it stays
    /// null, and the surgeon objective can then only complete through a later step.
    /// </summary>
    private GuardBrain? _surgeon;
    private SecurityGate? _gate;
    private DestructibleWall? _breachWall;
    /// <summary>
    /// Each flag is set before its objective is completed, so a second trigger for the same clause
    /// returns early.
    /// </summary>
    private bool _surgeonHandled;
    private bool _gatesHandled;

    [Export] public NodePath SurgeonPath { get; set; } = new();
    [Export] public NodePath GatePath { get; set; } = new();
    [Export] public NodePath BreachWallPath { get; set; } = new();
    [Export] public NodePath CellConsolePath { get; set; } = new();
    [Export] public NodePath CipherPodPath { get; set; } = new();
    [Export] public PackedScene? CipherScene { get; set; }
    [Export] public NodePath PurgeSpawnsPath { get; set; } = new();
    [Export] public PackedScene? PurgeTrooperScene { get; set; }
    [Export] public PackedScene? PurgeInquisitorScene { get; set; }
    [Export] public float ReleaseSeconds { get; set; } = 2.2f;
    [Export] public string[] Lines { get; set; } = Array.Empty<string>();

    public bool HasReleasedCipher { get; private set; }

    public override void _Ready()
    {
        _surgeon = GetNodeOrNull<GuardBrain>(SurgeonPath);
        _gate = GetNodeOrNull<SecurityGate>(GatePath);
        _breachWall = GetNodeOrNull<DestructibleWall>(BreachWallPath);

        var cell = GetNodeOrNull<HackableTerminal>(CellConsolePath);
        if (cell != null)
        {
            // The hack argument is ignored. ReleaseCipher has its own guard against running twice.
            cell.Hacked += _ => ReleaseCipher();
        }

        if (_breachWall != null)
        {
            _breachWall.Destroyed += OnPerimeterBreached;
        }

        // The bus is assumed to exist when the node becomes ready. _ExitTree checks for null
        // because the bus may already be gone during teardown.
        EventBus.Instance!.TargetOverridden += OnTargetOverridden;
        EventBus.Instance.EntityNeutralized += OnEntityNeutralized;
    }

    public override void _ExitTree()
    {
        if (EventBus.Instance != null)
        {
            EventBus.Instance.TargetOverridden -= OnTargetOverridden;
            EventBus.Instance.EntityNeutralized -= OnEntityNeutralized;
        }
    }

    private void OnTargetOverridden(Node3D target)
    {
        if (_surgeonHandled || target != _surgeon) return;
        _surgeonHandled = true;
        MissionController.Current?.CompleteObjective("surgeon");
        // The Lines slots are used by index: 0 surgeon overridden, 1 gate opened, 2 release
        // started, 3 Cipher joined, 4 alarm. Each use checks the array length, so a short array
        // just skips the missing lines.
        if (Lines.Length > 0) EventBus.Lyra(Lines[0]);
    }

    private void OnEntityNeutralized(Node3D entity, int faction, bool lethal)
    {
        if (_surgeonHandled || entity != _surgeon) return;
        _surgeonHandled = true;
        MissionController.Current?.CompleteObjective("surgeon");
        // A lethal or non-lethal takedown uses this fixed line instead of a Lines entry.
        EventBus.Lyra("So much for walking him through the scanner. Hack the gate console or blow the north alley wall.");
    }

    private void OnPerimeterBreached()
    {
        if (_gatesHandled) return;
        _gatesHandled = true;
        // Breaching the wall also closes the surgeon clause if it was skipped.
        if (!_surgeonHandled)
        {
            _surgeonHandled = true;
            MissionController.Current?.CompleteObjective("surgeon");
        }
        MissionController.Current?.CompleteObjective("gates");
        EventBus.Lyra("Subtle as ever, Kovacs. You're inside the Mercy-7 perimeter - find the liquidation ward.");
    }

    public override void _Process(double delta)
    {
        // The gate is checked every frame instead of through an event. The property pattern is
        // false when _gate is null, so a missing gate leaves only the wall route.
        if (!_gatesHandled && _gate is { IsOpen: true })
        {
            _gatesHandled = true;
            if (!_surgeonHandled)
            {
                _surgeonHandled = true;
                MissionController.Current?.CompleteObjective("surgeon");
            }
            MissionController.Current?.CompleteObjective("gates");
            if (Lines.Length > 1) EventBus.Lyra(Lines[1]);
        }
    }

    private async void ReleaseCipher()
    {
        // The flag is set before the first await, so a repeat hack during the timed sequence
        // returns here.
        if (HasReleasedCipher) return;
        HasReleasedCipher = true;

        if (!_surgeonHandled)
        {
            _surgeonHandled = true;
            MissionController.Current?.CompleteObjective("surgeon");
        }
        if (!_gatesHandled)
        {
            _gatesHandled = true;
            MissionController.Current?.CompleteObjective("gates");
        }

        // If the pod is missing, this node's position is used instead, and the pod is only hidden
        // when it is a separate node.
        var pod = GetNodeOrNull<Node3D>(CipherPodPath) ?? this;
        if (Lines.Length > 2) EventBus.Lyra(Lines[2]);
        AudioManager.Instance?.PlayAt("terminal_boot", pod.GlobalPosition, 0.0f, 0.06f, 0.04f);

        // Three pulses grow in size from 2 to 3 to 4, each followed by a wait of ReleaseSeconds /
        // 3. With the default of 2.2, each wait is about 0.73 s.
        for (var i = 0; i < 3; i++)
        {
            VfxFactory.NeuralPulse(GetTree().CurrentScene, pod.GlobalPosition + Vector3.Up * 0.6f,
                new Color("#00F0FF"), 2.0f + i, 0.7f);
            await ToSignal(GetTree().CreateTimer(ReleaseSeconds / 3f), SceneTreeTimer.SignalName.Timeout);
            // The node may leave the tree while waiting, so the sequence stops before it calls
            // GetTree again.
            if (!IsInsideTree()) return;
        }

        VfxFactory.NeuralPulse(GetTree().CurrentScene, pod.GlobalPosition + Vector3.Up * 0.6f,
            new Color("#00F0FF"), 4.2f, 0.9f);
        AudioManager.Instance?.PlayAt("glitch_heavy", pod.GlobalPosition, 0.0f, 0.06f, 0.04f);
        if (pod != this) pod.Visible = false;

        var squad = MissionController.Current?.Squad;
        // Cipher is added only if the scene produces an EnforcerAgent and a squad exists. Cipher
        // is placed 1.8 units left of the pod and 1.2 units along +Z.
        if (CipherScene?.Instantiate() is EnforcerAgent cipher && squad != null)
        {
            squad.AddAgent(cipher, pod.GlobalPosition + new Vector3(-1.8f, 0.0f, 1.2f));
            squad.SelectAll();
            if (GetTree().GetFirstNodeInGroup("persuadertron") is PersuadertronSystem ptron)
            {
                // Bandwidth is raised to at least 4 and never lowered.
                ptron.BaseMaxBandwidth = Mathf.Max(ptron.BaseMaxBandwidth, 4);
            }
            if (Lines.Length > 3) EventBus.Lyra(Lines[3], "CIPHER");
        }

        // Clause 3 - the liquidation ward wakes. Purge units first, then the alarm.
        var spawns = GetNodeOrNull<Node3D>(PurgeSpawnsPath);
        if (spawns != null)
        {
            var enemyRoot = GetTree().CurrentScene.FindChild("EnemyRoot", true, false) ?? GetTree().CurrentScene;
            var n = 0;
            foreach (var marker in spawns.GetChildren(false).OfType<Marker3D>())
            {
                n++;
                // n counts every marker, including ones whose instantiation fails. With both
                // scenes set and three markers, the result is inquisitor, heavy trooper, trooper;
                // with no inquisitor scene, marker 1 gets a trooper.
                var scene = n == 1 && PurgeInquisitorScene != null ? PurgeInquisitorScene : PurgeTrooperScene;
                if (scene?.Instantiate() is not GuardBrain purge) continue;
                purge.Name = $"PurgeUnit{n}";
                purge.DisplayName = n == 1 && PurgeInquisitorScene != null ? "Purge Inquisitor" : "Clinic Purge Trooper";
                purge.IsHeavy = n == 2;
                purge.AlarmResponseRadius = 120.0f;
                // The unit is parented first so that setting GlobalPosition applies within the
                // scene tree.
                enemyRoot.AddChild(purge);
                purge.GlobalPosition = marker.GlobalPosition;
                purge.Investigate(pod.GlobalPosition, true);
            }
        }
        // The half-second gap lets the purge units head toward the pod before the alarm is raised
        // at the same spot.
        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        if (!IsInsideTree()) return;
        EventBus.RaiseAlarm(pod.GlobalPosition);
        if (Lines.Length > 4) EventBus.Lyra(Lines[4]);
    }
}
