/*
 * Makes a character that an agent calms by holding an interaction; once calmed, it trails that
 * agent along a navigation path until it comes within range of a drain, then sinks out of sight
 * and reports to the mission. _Ready builds the collision, model, navigation agent and label in
 * code, and caches the drain position once. ProgressInteraction adds time into Progress and calls
 * Follow when it reaches 1. _PhysicsProcess then steers toward a slot set in the escort's local
 * frame, calls Cower if the escort is lost, and calls ReachSafety on arrival. Movement itself
 * happens in the avoidance callback, OnVelocityComputed.
 */
using System;
using Godot;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;

namespace CortexZero.World;

/// <summary>A resident calmed by an agent: once calmed it follows that agent through the streets
/// to a neural drain, where it counts toward the mission objective.</summary>
public partial class Resident : CharacterBody3D, IInteractable
{
    public const string GroupName = "residents";

    [Export] public string DisplayName { get; set; } = "RESIDENT";
    /// <summary>The neural drain this resident runs to when calmed.</summary>
    [Export] public NodePath DrainPath { get; set; } = new();
    [Export] public string ObjectiveId { get; set; } = "residents";
    [Export] public int ObjectiveParts { get; set; } = 6;
    /// <summary>The mission objective this resident's calming completes.</summary>
    [Export] public string CalmObjectiveId { get; set; } = "";
    /// <summary>Lyra's line when this resident is calmed.</summary>
    [Export(PropertyHint.MultilineText)] public string CalmLine { get; set; } = "";

    public ResidentState State { get; private set; }
    public EnforcerAgent Escort { get; private set; }
    public float Progress { get; private set; }

    [Export] public float FollowSpeed { get; set; } = 3.4f;
    [Export] public float DrainRadius { get; set; } = 4.5f;

    private NavigationAgent3D _nav;
    private Label3D _label;
    private Vector3 _slot;
    private Vector3? _drain;

    public override void _Ready()
    {
        AddToGroup(GroupName);
        AddToGroup("interactables");
        // Sits only on the fifth physics layer and collides only with the first.
        CollisionLayer = 1u << 4;
        CollisionMask = 1u;
        AddChild(new CollisionShape3D { Shape = new CapsuleShape3D { Radius = 0.35f, Height = 1.8f }, Position = Vector3.Up * 0.9f });
        var model = new Node3D { Name = "Model" };
        model.AddChild(new Node3D { Name = "Umbrella", Visible = false });
        AddChild(model);
        CharacterVisualRig.Attach(this, model, new Color("#FF9E00"));
        _nav = new NavigationAgent3D { PathDesiredDistance = 1f, TargetDesiredDistance = 0.8f, AvoidanceEnabled = true, Radius = 0.4f };
        AddChild(_nav);
        _nav.VelocityComputed += OnVelocityComputed;
        _label = new Label3D { Text = "⚠ " + DisplayName, FontSize = 34, PixelSize = 0.01f, OutlineSize = 8, Modulate = new Color("#FF9E00"), Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, Shaded = false, Position = new Vector3(0, 2.4f, 0) };
        AddChild(_label);
        var drain = GetNodeOrNull<Node3D>(DrainPath);
        // The drain is read once here; if DrainPath does not resolve, _drain stays null and the
        // safety check in _PhysicsProcess never fires.
        if (drain != null) _drain = drain.GlobalPosition;
        // Chosen once per resident: x in -1.4..1.4, z in 1.6..3.2, rotated by the escort's basis
        // every frame.
        _slot = new Vector3((float)GD.RandRange(-1.4, 1.4), 0f, (float)GD.RandRange(1.6, 3.2));
    }

    private void OnVelocityComputed(Vector3 v)
    {
        // Keeps the vertical speed set by gravity in _PhysicsProcess, so avoidance only changes
        // horizontal motion.
        v.Y = Velocity.Y;
        Velocity = v;
        MoveAndSlide();
    }

    public string Prompt => "CALM · " + DisplayName;
    public Vector3 InteractionPoint => GlobalPosition;
    public float InteractionRange => 1.8f;
    public bool CanInteract(EnforcerAgent agent) => State == ResidentState.Cowering && agent.IsAlive;

    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        // Returning true ends the interaction when calming is no longer possible, for example when
        // the resident is already following.
        if (!CanInteract(agent)) return true;
        // The divisor is the hold time in seconds: 1 with a Persuadertron or as Cipher, otherwise
        // 2.5. With delta 0.5, that adds 0.5 or 0.2 per call.
        Progress += delta / (agent.EquippedWeapon?.IsPersuadertron == true || agent.Callsign == "Cipher" ? 1f : 2.5f);
        if (Progress < 1f) return false;
        Progress = 0f;
        Follow(agent);
        return true;
    }

    public void Follow(EnforcerAgent agent)
    {
        State = ResidentState.Following;
        Escort = agent;
        _label.Visible = false;
        VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.2f, new Color("#3DDC97"), 1.2f, 0.4f);
        if (!string.IsNullOrEmpty(CalmObjectiveId)) MissionController.Current?.CompleteObjective(CalmObjectiveId);
        if (!string.IsNullOrWhiteSpace(CalmLine)) EventBus.Lyra(CalmLine);
    }

    private void Cower()
    {
        State = ResidentState.Cowering;
        Escort = null;
        _label.Visible = true;
        // Clears the avoidance request so the callback stops pushing the body.
        _nav.Velocity = Vector3.Zero;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (State == ResidentState.Safe || !MissionController.IsNavigationReady) return;
        // On the floor a small -0.5 keeps contact; in the air gravity is 18 per second, so a 1/60
        // s frame subtracts 0.3.
        float vy = IsOnFloor() ? -0.5f : Velocity.Y - 18f * (float)delta;
        Vector3 v = Velocity; v.Y = vy; Velocity = v;
        if (State == ResidentState.Following)
        {
            // A freed or dead escort drops the resident back to Cowering, so it must be calmed
            // again.
            if (Escort == null || !GodotObject.IsInstanceValid(Escort) || !Escort.IsAlive) { Cower(); return; }
            // Checked before slot steering, so entering DrainRadius ends following wherever the
            // slot is.
            if (_drain.HasValue && GlobalPosition.DistanceTo(_drain.Value) <= DrainRadius) { ReachSafety(_drain.Value); return; }
            var slotPos = Escort.GlobalPosition + Escort.GlobalBasis * _slot;
            // Only retargets once the slot has moved more than 0.6, so small escort motion keeps
            // the current path.
            if (_nav.TargetPosition.DistanceTo(slotPos) > 0.6f) _nav.TargetPosition = slotPos;
            // Stops within 1 unit of the slot rather than crowding the escort.
            if (GlobalPosition.DistanceTo(slotPos) < 1f || _nav.IsNavigationFinished())
            {
                _nav.Velocity = Vector3.Zero;
                return;
            }
            var dir = _nav.GetNextPathPosition() - GlobalPosition;
            dir.Y = 0;
            // Skips near-zero directions before Normalized.
            if (dir.LengthSquared() < 1e-4f) return;
            dir = dir.Normalized();
            // Far behind (over 6), speed rises by half: 3.4 becomes 5.1, under the 5.5 cap; a
            // FollowSpeed of 4 would give 6, clamped to 5.5.
            float speed = Mathf.Min(FollowSpeed * (GlobalPosition.DistanceTo(slotPos) > 6f ? 1.5f : 1f), 5.5f);
            _nav.Velocity = dir * speed;
            // The exponential factor makes turning frame-rate independent; the negated direction
            // matches a model facing -Z.
            Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, Mathf.Atan2(-dir.X, -dir.Z),
                1f - Mathf.Exp(-8f * (float)delta)), 0);
        }
    }

    private void ReachSafety(Vector3 drain)
    {
        State = ResidentState.Safe;
        _nav.Velocity = Vector3.Zero;
        VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.2f, new Color("#00F0FF"), 1.4f, 0.5f);
        var tween = CreateTween();
        // Sinks the body 0.6 below the drain over 1.2 s, then hides it and clears its collision
        // layer.
        tween.TweenProperty(this, "global_position", drain + Vector3.Down * 0.6f, 1.2f);
        tween.TweenCallback(Callable.From(() => { Visible = false; CollisionLayer = 0; }));
        if (MissionController.Current is { } mission && !string.IsNullOrEmpty(ObjectiveId))
        {
            // Passes the node Name as the part key and ObjectiveParts as the total needed.
            if (ObjectiveParts > 1) mission.CompleteObjectivePart(ObjectiveId, (string)Name, ObjectiveParts);
            else mission.CompleteObjective(ObjectiveId);
        }
    }
}
