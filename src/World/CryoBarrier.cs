/*
 * Raises a permanent ice barrier once a terminal signal arrives. OnTerminalSignal builds a solid
 * box body, scales its mesh up from a flat start, and stuns nearby live Concordance guards. It
 * also takes reinforcement spawn markers within SealRadius out of their group and requests a
 * navigation rebake.
 */
using Godot;
using System.Linq;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Vfx;

namespace CortexZero.World;

/// <summary>Cryo barrier. Pair via LinkGroup with a HackableTerminal in signal mode; the signal
/// erects a physical, permanent barrier (with a slam-down animation), stuns guards caught on it and
/// removes reinforcement spawns within SealRadius.</summary>
public partial class CryoBarrier : Node3D, ITerminalSignalReceiver
{
    [Export] public string LinkGroup { get; set; } = "";
    [Export] public Vector3 Size { get; set; } = new(10, 3f, 1.2f);
    /// <summary>
    /// Distance from this node to spawn markers that get removed from reinforcement spawning.
    /// </summary>
    [Export] public float SealRadius { get; set; } = 14f;
    [Export] public float StunSeconds { get; set; } = 8f;

    public bool IsRaised { get; private set; }

    public override void _Ready()
    {
        // An empty LinkGroup leaves the barrier in no group.
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
    }

    public void OnTerminalSignal(HackableTerminal terminal)
    {
        // Later signals do nothing, so only one body is ever built.
        if (IsRaised) return;
        IsRaised = true;
        StaticBody3D body = new() { CollisionLayer = 1u };
        // Lifting by half height puts the box's bottom at the node origin: height 3 spans 0 to 3.
        body.Position = new Vector3(0, Size.Y / 2f, 0);
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = Size } });
        StandardMaterial3D mat = new()
        {
            AlbedoColor = new Color(0.72f, 0.9f, 1f, 0.7f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, Emission = new Color("#7FD8FF"), EmissionEnergyMultiplier = 0.8f,
            Roughness = 0.1f, Metallic = 0.2f
        };
        // Only the mesh is flattened to 5% height. The collision box is full size from the start.
        MeshInstance3D mesh = new() { Mesh = new BoxMesh { Size = Size }, MaterialOverride = mat, Scale = new Vector3(1, 0.05f, 1) };
        body.AddChild(mesh);
        AddChild(body);
        // Slam-down rather than a pop.
        mesh.CreateTween().TweenProperty(mesh, "scale", Vector3.One, 0.5).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.3f, new Color("#7FD8FF"), Size.X * 0.6f, 0.8f);
        AudioManager.Instance?.PlayAt("steam_hiss", GlobalPosition, 2f, 0.06f, 0.04f);   // hydraulic slam
        foreach (GuardBrain g in GetTree().GetNodesInGroup("guards").OfType<GuardBrain>())
            if (g.IsAlive && g.Faction == Faction.Concordance && g.GlobalPosition.DistanceTo(GlobalPosition) <= Size.X * 0.6f) g.ApplyStun(StunSeconds);
        // ToList snapshots the group, so members can be removed while looping.
        foreach (Marker3D spawn in GetTree().GetNodesInGroup("reinforcement_spawn").OfType<Marker3D>().ToList())
            if (spawn.GlobalPosition.DistanceTo(GlobalPosition) <= SealRadius) spawn.RemoveFromGroup("reinforcement_spawn");
        MissionController.RequestNavigationRebake();
    }
}
