/*
 * Keeps a towable pod hidden and non-colliding until its unlock objective is done, then reveals it
 * once in _Process. Holding the interaction fills Progress over PickupSeconds, and on completion
 * the agent becomes Carrier with a slower walk. While it is carried, each frame eases the pod
 * toward a point behind the Carrier and checks the Carrier's distance to the delivery node. On
 * arrival Release runs, the pod snaps to the marker, the objective completes, Delivered fires and
 * the Carrier is moved aside. Release restores the Carrier's speed and sets the pod down with
 * collision back on.
 */
using System;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

// A portable stasis pod an operative tows to a marked drop zone. Hold the
// interaction to latch on; the carrier walks at CarrySpeedMultiplier and the
// pod trails behind it. Bringing it within DeliverRadius of the delivery marker
// completes the mission objective. If the carrier dies the pod is put down.
public partial class CarryablePod : StaticBody3D, IInteractable
{
    [Signal]
    public delegate void DeliveredEventHandler();

    [Export] public string DisplayName { get; set; } = "STASIS POD";
    // The pod hides until this mission objective is complete ("" = available immediately).
    [Export] public string UnlockObjective { get; set; } = "";
    // Completed when the pod lands on the delivery marker.
    [Export] public string DeliverObjective { get; set; } = "";
    [Export] public NodePath DeliveryPath { get; set; } = new();
    [Export] public float DeliverRadius { get; set; } = 3.5f;
    [Export] public float PickupSeconds { get; set; } = 1.5f;
    [Export] public float CarrySpeedMultiplier { get; set; } = 0.6f;
    [Export(PropertyHint.MultilineText)] public string LyraLineOnUnlock { get; set; } = "";
    [Export(PropertyHint.MultilineText)] public string LyraLineOnPickup { get; set; } = "";

    public EnforcerAgent Carrier { get; private set; }
    public bool IsDelivered { get; private set; }
    /// <summary>
    /// With no current MissionController, a non-empty UnlockObjective counts as locked.
    /// </summary>
    public bool IsUnlocked => string.IsNullOrEmpty(UnlockObjective) || (MissionController.Current?.IsObjectiveComplete(UnlockObjective) ?? false);
    public float Progress { get; private set; }
    public string Prompt => "TOW · " + DisplayName;
    public Vector3 InteractionPoint => GlobalPosition + GlobalBasis.Z * 1.6f;
    public float InteractionRange => 1.8f;

    private Node3D _delivery;
    private CollisionShape3D _shape;
    private bool _announced;
    private float _bob;

    public override void _Ready()
    {
        AddToGroup("interactables");
        CollisionLayer = 17; // layers 1 and 5
        _delivery = GetNodeOrNull<Node3D>(DeliveryPath);
        if (_delivery != null)
        {
            // The Available and Hint lambdas are read later, so the marker follows the pod's live
            // state. For example, DeliverRadius 3.5 gives an ArrivalSize of 4.9 by 4.9.
            _delivery.AddChild(new MissionMoveTarget
            {
                Name = "DeliveryTarget",
                DisplayName = "DELIVER · " + DisplayName,
                ArrivalSize = Vector2.One * (DeliverRadius * 1.4f),
                Available = () => IsUnlocked && !IsDelivered,
                Hint = () => Carrier != null ? "bring " + Carrier.Callsign + " here with the " + DisplayName : "tow the " + DisplayName + " here to deliver it",
            });
        }
        _shape = GetNodeOrNull<CollisionShape3D>("CollisionShape3D");
        // Hidden and non-colliding go together here, and the reveal in _Process undoes both.
        Visible = IsUnlocked;
        if (_shape != null) _shape.Disabled = !Visible;
    }

    public bool CanInteract(EnforcerAgent agent)
        => IsUnlocked && Carrier == null && !IsDelivered;

    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        // True is returned both when the interaction isn't allowed and when pickup completes.
        // False is returned only while the bar is still filling.
        if (!CanInteract(agent)) return true;
        // The 0.05 floor keeps a zero or negative PickupSeconds from dividing by zero. At 1.5 s
        // and delta 0.016, each frame adds about 0.0107, so pickup takes about 94 frames.
        Progress += delta / Mathf.Max(PickupSeconds, 0.05f);
        if (Progress < 1f) return false;
        Progress = 0f;
        Carrier = agent;
        agent.CarrySpeedMultiplier = CarrySpeedMultiplier;
        if (_shape != null) _shape.Disabled = true;
        AudioManager.Instance?.PlayAt("gadget", GlobalPosition, -2f, 0.06f);
        if (!string.IsNullOrWhiteSpace(LyraLineOnPickup)) EventBus.Lyra(LyraLineOnPickup);
        return true;
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // This runs once, because Visible stays true afterwards. _announced keeps the unlock line
        // from being spoken again.
        if (!Visible && IsUnlocked)
        {
            Visible = true;
            if (_shape != null) _shape.Disabled = false;
            VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.5f, new Color("#00F0FF"));
            if (!_announced && !string.IsNullOrWhiteSpace(LyraLineOnUnlock)) EventBus.Lyra(LyraLineOnUnlock);
            _announced = true;
        }
        if (Carrier == null || IsDelivered) return;
        // A freed or dead Carrier drops the pod where it is.
        if (!GodotObject.IsInstanceValid(Carrier) || !Carrier.IsAlive) { Release(); return; }
        // Trail behind the carrier.
        _bob += dt;
        // This point is 1.8 units along the Carrier's +Z axis, which is behind it under Godot's -Z
        // forward convention.
        var trail = Carrier.GlobalPosition + Carrier.GlobalBasis.Z * 1.8f;
        trail.Y = Carrier.GlobalPosition.Y + 0.35f + Mathf.Sin(_bob * 2.2f) * 0.08f;
        // The blend factor 1 - e^(-6·dt) keeps the easing independent of frame rate. At 60 fps it
        // moves about 9.5% of the remaining distance each frame.
        GlobalPosition = GlobalPosition.Lerp(trail, 1f - Mathf.Exp(-6f * dt));
        Rotation = new Vector3(0f, Mathf.LerpAngle(Rotation.Y, Carrier.Rotation.Y, 1f - Mathf.Exp(-4f * dt)), 0f);
        // The tether effect spawns on roughly 30% of frames.
        if (GD.Randf() < 0.3f) VfxFactory.Link(GetTree().CurrentScene, Carrier.GlobalPosition + Vector3.Up * 1.1f, GlobalPosition + Vector3.Up * 0.5f, new Color("#00F0FF"));

        // Delivery is judged by where the Carrier stands, not by where the pod is.
        if (_delivery != null && Carrier.GlobalPosition.DistanceTo(_delivery.GlobalPosition) <= DeliverRadius)
        {
            // Release clears Carrier, so the reference is saved first for the move order.
            var carrier = Carrier;
            Release();
            // After this, the early return above stops all carrying logic. The delivery marker's
            // Available also turns false.
            IsDelivered = true;
            GlobalPosition = _delivery.GlobalPosition;
            Rotation = _delivery.Rotation;
            if (!string.IsNullOrEmpty(DeliverObjective)) MissionController.Current?.CompleteObjective(DeliverObjective);
            AudioManager.Instance?.PlayAt("hack_done", GlobalPosition);
            EmitSignal(SignalName.Delivered);
            // move the carrier off the drop zone
            carrier.IssueMoveOrder(_delivery.GlobalPosition + _delivery.GlobalBasis.X * 2.5f, false);
        }
    }

    private void Release()
    {
        // The speed is restored only if the Carrier node still exists.
        if (Carrier != null && GodotObject.IsInstanceValid(Carrier)) Carrier.CarrySpeedMultiplier = 1f;
        Carrier = null;
        // Rest it on the ground where it was put down.
        GlobalPosition = new Vector3(GlobalPosition.X, 0f, GlobalPosition.Z);
        if (_shape != null) _shape.Disabled = false;
    }
}
