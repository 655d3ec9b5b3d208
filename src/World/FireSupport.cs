/*
 * Calls in a one-shot artillery strike when a terminal linked through a node group signals it.
 * Living walkers within Radius get marker pulses; after DelaySeconds each marked walker still
 * valid gets three explosions where it now stands, killing every living Concordance guard within
 * SplashRadius.
 */
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World
{
    /// <summary>
    /// A player-triggered strike. Hacking a linked terminal calls in a broadside:
    /// walkers within radius are marked for the delay, then each takes 3 artillery
    /// blasts that kill Concordance units caught in the splash.
    /// </summary>
    public partial class FireSupport : Node3D, ITerminalSignalReceiver
    {
        [Export] public string LinkGroup { get; set; } = "broadside";
        [Export] public float Radius { get; set; } = 60f;
        [Export] public float DelaySeconds { get; set; } = 3f;
        [Export] public float SplashRadius { get; set; } = 4.5f;

        [Export(PropertyHint.MultilineText)] public string CallLine { get; set; } =
            "Fire mission received. Broadsides incoming - get clear of the walkers!";

        public bool Fired { get; private set; }

        public override void _Ready()
        {
            // Joining the group is how terminals in the same group reach this receiver; an empty
            // name leaves it unlinked.
            if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        }

        public void OnTerminalSignal(HackableTerminal terminal) => Broadside();

        private async Task Broadside()
        {
            // Fired is set before the await, so a second signal during the delay also returns here
            // and the strike happens once per node.
            if (Fired) return;
            Fired = true;
            if (!string.IsNullOrWhiteSpace(CallLine)) EventBus.Lyra(CallLine);

            var targets = GetTree().GetNodesInGroup("guards").OfType<GuardBrain>()
                .Where(g => g.IsAlive && g.IsWalker
                            && g.GlobalPosition.DistanceTo(GlobalPosition) <= Radius)
                .ToList();
            foreach (var t in targets)
                VfxFactory.NeuralPulse(GetTree().CurrentScene,
                    t.GlobalPosition + Vector3.Up * 0.2f, new Color("#FF9E00"), 5f, DelaySeconds);

            // Passing false means the timer does not run while the scene tree is paused.
            await ToSignal(GetTree().CreateTimer(DelaySeconds, false), SceneTreeTimer.SignalName.Timeout);
            // The node may have left the tree during the delay, and GetTree is then unusable.
            if (!IsInsideTree()) return;

            // Walkers freed during the delay are skipped.
            foreach (var t in targets.Where(GodotObject.IsInstanceValid))
            {
                var pos = t.GlobalPosition;
                for (int i = 0; i < 3; i++)
                    VfxFactory.Explosion(GetTree().CurrentScene,
                        pos + new Vector3((float)GD.RandRange(-2, 2), 0.5f, (float)GD.RandRange(-2, 2)),
                        2.4f);
                AudioManager.Instance?.PlayAt("explosion", pos, 6f);
                // The guard group is copied before damage is applied, and a Concordance walker is
                // caught in its own splash.
                foreach (var any in GetTree().GetNodesInGroup("guards").OfType<GuardBrain>().ToList())
                    if (any.IsAlive && any.Faction == Faction.Concordance
                        && any.GlobalPosition.DistanceTo(pos) <= SplashRadius)
                        any.Health.ApplyDamage(99999f, 1f, source: null);
            }

            // The noise comes from this node's position, not from the targets.
            EventBus.EmitNoise(GlobalPosition, 60f, Faction.Player, isGunfire: true);
        }
    }
}
