/*
 * Drives the parade level's scripted sequence. A linked terminal's signal starts a Memory Flash
 * that grows outward from the terminal each frame, panicking and counting civilians as the front
 * reaches them until the flash objective completes. In the same frame loop, a living Read the Room
 * agent triggers a one-time relabel of the tagged cars that marks the real command car. Once the
 * "convoy" objective completes, every GuardBrain in "bosses" gets shield-down status text, once.
 * Each stage latches a flag so it never repeats.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;

namespace CortexZero.World;

/// The Red Parade level brain: Blackout -> Memory Flash wave -> Command-Car
/// convoy reveal. Implements ITerminalSignalReceiver (group "parade_flash")
/// so a linked terminal's signal detonates the mass trigger once, fanning
/// out a Memory Flash wave that awakens the crowd.
public partial class RedParadeDirector : Node3D, ITerminalSignalReceiver {
    /// <summary>
    /// Joined in _Ready so terminals signalling this group reach OnTerminalSignal; an empty value
    /// joins no group.
    /// </summary>
    [Export] public string LinkGroup { get; set; } = "parade_flash";
    [Export] public string FlashObjectiveId { get; set; } = "flash";
    [Export] public int FlashTarget { get; set; } = 30;
    [Export] public float WaveSpeed { get; set; } = 9f;
    [Export] public NodePath RealCarPath { get; set; } = new();
    [Export] public Godot.Collections.Array<NodePath> DecoyCarPaths { get; set; } = new();
    [Export] public float RevealRadius { get; set; } = 14f;

    public int Awakened => _woken.Count;
    public bool FlashStarted { get; private set; }
    public bool ConvoyRevealed { get; private set; }

    private Vector3 _origin;
    private float _front;
    /// <summary>
    /// Dedupes civilians so each counts once toward FlashTarget, even though the group is rescanned
    /// every frame.
    /// </summary>
    private readonly HashSet<Node3D> _woken = new();
    /// <summary>
    /// The real car is added first, then decoys in export order; paths that resolve to no node are
    /// dropped.
    /// </summary>
    private readonly List<(Node3D Car, Label3D Tag, bool Real)> _cars = new();

    public override void _Ready() {
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        var real = GetNodeOrNull<Node3D>(RealCarPath);
        if (real != null) _cars.Add((real, Tag(real), true));
        foreach (var p in DecoyCarPaths) {
            var d = GetNodeOrNull<Node3D>(p);
            if (d != null) _cars.Add((d, Tag(d), false));
        }
    }

    /// <summary>
    /// Builds the floating "?" tag 2.8 units above the car; it is parented to the car, so it moves
    /// with it.
    /// </summary>
    private static Label3D Tag(Node3D car) {
        var l = new Label3D { Text = "COMMAND CAR ?", FontSize = 40, PixelSize = 0.01f, OutlineSize = 10,
            Modulate = new Color("#E8F1F5"), Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, Shaded = false };
        l.Position = new Vector3(0, 2.8f, 0);
        car.AddChild(l);
        return l;
    }

    /// A signal from a linked terminal fires the mass trigger.
    public void OnTerminalSignal(HackableTerminal terminal) {
        // One-shot: later signals from any linked terminal are ignored.
        if (FlashStarted) return;
        FlashStarted = true;
        _origin = terminal.GlobalPosition;
        _front = 0f;
        VfxFactory.NeuralPulse(GetTree().CurrentScene, _origin + Vector3.Up * 0.5f,
            new Color("#00F0FF"), 12f, 1.6f);
        EventBus.Lyra("The Memory Flash is loose - it's jumping person to person down the avenue. " +
            "Thirty years of pruned grief, all at once.");
    }

    public override void _Process(double delta) {
        var mc = MissionController.Current;
        // Everything halts without an active mission or once it has finished.
        if (mc == null || mc.IsFinished) return;
        float dt = (float)delta;
        if (FlashStarted) SpreadWave(mc, dt);
        if (!ConvoyRevealed) CheckReveal(mc);
        // The _shieldDown latch makes this announcement and status change happen only once.
        if (!_shieldDown && mc.IsObjectiveComplete("convoy")) {
            _shieldDown = true;
            foreach (var b in GetTree().GetNodesInGroup("bosses").OfType<GuardBrain>())
                b.BossStatusText = "SHIELD DOWN · bring him down, then medevac";
            EventBus.Lyra("His command car's gone up - and the parade shield with it. Kael is exposed!");
        }
    }
    private bool _shieldDown;

    /// Radial wave from the detonation: each civilian the front passes
    /// panics and is counted as awakened.
    private void SpreadWave(MissionController mc, float dt) {
        // The front is a radius that grows linearly, e.g. WaveSpeed 9 reaches civilians within 18
        // units after 2 seconds.
        _front += WaveSpeed * dt;
        foreach (var n in GetTree().GetNodesInGroup("civilians")) {
            if (n is not CivilianCrowdAgent c || _woken.Contains(c)) continue;
            if (c.State == CivilianState.Down) continue;   // downed civilians are skipped
            if (c.GlobalPosition.DistanceTo(_origin) > _front) continue;
            _woken.Add(c);
            c.Panic(_origin);
            // Counts are checked after adding, so the 3rd, 6th, 9th… civilian woken gets a pulse.
            if (_woken.Count % 3 == 0) // throttled: one pulse per three civilians
                VfxFactory.NeuralPulse(GetTree().CurrentScene, c.GlobalPosition + Vector3.Up * 1.2f,
                    new Color("#00F0FF"), 1.6f, 0.5f);
        }
        if (!mc.IsObjectiveComplete(FlashObjectiveId)) {
            var obj = mc.Objectives.FirstOrDefault(o => o.Id == FlashObjectiveId);
            // The progress text is clamped, so 34 woken shows "30/30"; the signal fires only when
            // the text actually changes.
            if (obj != null && obj.Progress != $"{Mathf.Min(_woken.Count, FlashTarget)}/{FlashTarget}") {
                obj.Progress = $"{Mathf.Min(_woken.Count, FlashTarget)}/{FlashTarget}";
                EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged);
            }
            // Once completed, the guard above stops further progress updates and repeats of this
            // message.
            if (_woken.Count >= FlashTarget) {
                mc.CompleteObjective(FlashObjectiveId);
                EventBus.Lyra("The parade's broken - the crowd is awake. The riot police are holding " +
                    "the command-car cordon. Cipher: persuade all three. Keep them alive and keep " +
                    "explosives clear.");
            }
        }
    }

    /// Vance's Read the Room - freshly used, or with Vance near a car -
    /// reveals the decoys and marks the real command car.
    private void CheckReveal(MissionController mc) {
        // Takes the first living squad agent whose signature is Read the Room.
        var vance = mc.Squad?.LivingAgents.FirstOrDefault(a => a.Signature == SignatureAbility.ReadTheRoom);
        if (vance == null) return;                                               // no living Read the Room agent = no reveal
        // Reveals only if that agent's cooldown is above 17 or any still-valid car lies within
        // RevealRadius of it.
        if (!(vance.AbilityCooldown > 17f) && !_cars.Any(c => GodotObject.IsInstanceValid(c.Car) &&
                c.Car.GlobalPosition.DistanceTo(vance.GlobalPosition) < RevealRadius)) return;
        // Latched before the loop, so the reveal runs once even if some cars or tags have since
        // been freed.
        ConvoyRevealed = true;
        foreach (var (car, tag, real) in _cars) {
            // A freed tag skips the whole entry, so its car's Reveal is not called either.
            if (!GodotObject.IsInstanceValid(tag)) continue;
            tag.Text = real ? "COMMAND CAR · ATTACK" : "DECOY · EMPTY";
            tag.Modulate = real ? new Color("#FF1E42") : new Color("#8FA3B8");
            // Only the real car, and only if it is a CommandCar, gets Reveal; decoys are just
            // relabelled.
            if (real && car is CommandCar cc) cc.Reveal();
        }
        EventBus.Lyra("Vance's Hunter-Eye sees through them: two empty decoys, one live Spire " +
            "uplink. Shoot the marked command car to drop Kael's shield.");
    }
}
