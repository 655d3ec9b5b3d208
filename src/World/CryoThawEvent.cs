/*
 * Waits for a linked pod's Delivered event, then runs a one-time thaw sequence. Pulses and sound
 * play over ThawSeconds. The pod is then hidden, an agent from AgentScene joins the current
 * mission squad, and pursuit guards spawn at each Marker3D child of PursuitSpawns. Half a second
 * later an alarm is raised at the pod. Up to three Lyra lines come from Lines, each skipped when
 * the array is too short. After each await the sequence stops if this node has left the tree.
 */
using System.Linq;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

public partial class CryoThawEvent : Node3D
{
    [Export] public NodePath PodPath { get; set; } = new();
    [Export] public PackedScene? AgentScene { get; set; }
    [Export] public PackedScene? PursuitScene { get; set; }
    [Export] public NodePath PursuitSpawns { get; set; } = new();
    [Export] public float ThawSeconds { get; set; } = 3.0f;
    [Export] public string[] Lines { get; set; } = System.Array.Empty<string>();
    public bool HasThawed { get; private set; }

    public override void _Ready()
    {
        var pod = GetNodeOrNull<CarryablePod>(PodPath);
        if (pod != null)
        {
            pod.Delivered += () => Thaw(pod);
        }
    }

    private async void Thaw(CarryablePod pod)
    {
        if (HasThawed)
        {
            return;
        }

        // Set before the first await so a repeated Delivered during the sequence returns at the
        // guard above.
        HasThawed = true;
        if (Lines.Length > 0)
        {
            EventBus.Lyra(Lines[0]);
        }
        AudioManager.Instance?.PlayAt("terminal_boot", pod.GlobalPosition, 0f, 0.06f, 0.04f);
        for (var i = 0; i < 3; i++)
        {
            VfxFactory.NeuralPulse(GetTree().CurrentScene, pod.GlobalPosition + Vector3.Up * 0.6f, new Color("#00F0FF"), 2 + i, 0.7f);
            // Each of the three waits is a third of ThawSeconds, so the default 3.0 gives
            // one-second steps while pulse strength rises 2, 3, 4.
            await ToSignal(GetTree().CreateTimer(ThawSeconds / 3f, true), SceneTreeTimer.SignalName.Timeout);
            if (!IsInsideTree())
            {
                return;
            }
        }

        VfxFactory.NeuralPulse(GetTree().CurrentScene, pod.GlobalPosition + Vector3.Up * 0.6f, new Color("#FF6A3D"), 4, 0.9f);
        AudioManager.Instance?.PlayAt("glitch_heavy", pod.GlobalPosition, 0f, 0.06f, 0.04f);
        pod.Visible = false;
        pod.CollisionLayer = 0;

        var squad = MissionController.Current?.Squad;
        // The instance is used only if it is an EnforcerAgent and a squad exists.
        if (AgentScene?.Instantiate() is EnforcerAgent agent && squad != null)
        {
            squad.AddAgent(agent, pod.GlobalPosition + pod.GlobalBasis.X * 1.5f);
            squad.SelectAll();
            if (Lines.Length > 1)
            {
                EventBus.Lyra(Lines[1], agent.Callsign.ToUpperInvariant());
            }
        }

        var spawns = GetNodeOrNull<Node3D>(PursuitSpawns);
        if (PursuitScene != null && spawns != null)
        {
            var enemyRoot = GetTree().CurrentScene.FindChild("EnemyRoot", true, false) ?? GetTree().CurrentScene;
            var index = 0;
            foreach (var spawn in spawns.GetChildren(false).OfType<Marker3D>())
            {
                if (PursuitScene.Instantiate() is GuardBrain brain)
                {
                    // index grows only on successful GuardBrain instances, giving PursuitTrooper1,
                    // 2, … without gaps.
                    brain.Name = $"PursuitTrooper{++index}";
                    brain.DisplayName = "Pursuit Trooper";
                    brain.AlarmResponseRadius = 120.0f;
                    enemyRoot.AddChild(brain);
                    // Set after AddChild, since a global position needs the node inside the tree.
                    brain.GlobalPosition = spawn.GlobalPosition;
                }
            }
        }

        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        if (!IsInsideTree())
        {
            return;
        }

        EventBus.RaiseAlarm(pod.GlobalPosition);
        if (Lines.Length > 2)
        {
            EventBus.Lyra(Lines[2]);
        }
    }
}
