/*
 * Runs the core-chamber hold objective. On each physics tick it checks for live Concordance guards
 * inside the zone's box shapes, moves a breach timer up or down, and either completes the
 * objective or fails the mission. Guards are polled four times a second. The timer, progress text
 * and warnings update every tick from the last poll's result.
 */
using Godot;
using System.Linq;
using CortexZero.AI;
using CortexZero.Core;

namespace CortexZero.World;

/// <summary>Hold zone at Lyra's core. Once the chamber is clear and the required objectives are complete,
/// this objective completes. Boarders inside build up a breach timer and, if they stay, fail the run.</summary>
public partial class CoreDefenseZone : Area3D
{
    [Export] public string ObjectiveId { get; set; } = "core";
    /// <summary>
    /// Entries are split on commas, trimmed, and empty ones are dropped, so an empty string
    /// requires nothing.
    /// </summary>
    [Export] public string RequiresObjectives { get; set; } = "";   // comma-separated
    [Export] public float BreachSeconds { get; set; } = 14f;
    [Export(PropertyHint.MultilineText)] public string FailReason { get; set; }
        = "Boarders reached Lyra's core. The Severance Payload is in ARCHON's hands.";
    [Export(PropertyHint.MultilineText)] public string DoneLine { get; set; } = "";

    /// <summary>
    /// Seconds of accumulated breach, compared against BreachSeconds.
    /// </summary>
    public float Breach { get; private set; }
    public bool Contested { get; private set; }
    /// <summary>Boarders are in the chamber or the breach clock has not drained yet.</summary>
    public bool Defending => Contested || Breach > 0f;
    private float _poll;
    private float _warnCooldown;

    public override void _Ready()
    {
        // With no layers and monitoring off, the area reports no overlaps; occupancy comes only
        // from Contains.
        CollisionLayer = 0; CollisionMask = 0; Monitoring = false;
        MissionMoveTarget.ForArea(this, "LYRA'S CORE CHAMBER",
            () => MissionController.Current?.IsObjectiveComplete(ObjectiveId) != true,
            () => "defend the chamber · eliminate boarders and complete the remaining ship objectives");
    }

    public bool Contains(Vector3 p)
    {
        // Only direct CollisionShape3D children with a BoxShape3D are tested, and any other shape
        // is ignored.
        foreach (CollisionShape3D cs in GetChildren(false).OfType<CollisionShape3D>())
            if (cs.Shape is BoxShape3D b)
            {
                Vector3 local = cs.GlobalTransform.AffineInverse() * p;
                Vector3 h = b.Size / 2f;
                // Vertical reach gets 2 extra units beyond half height: a box 4 tall accepts a
                // local Y within ±4.
                if (Mathf.Abs(local.X) <= h.X && Mathf.Abs(local.Y) <= h.Y + 2 && Mathf.Abs(local.Z) <= h.Z) return true;
            }
        return false;
    }

    public override void _PhysicsProcess(double delta)
    {
        MissionController m = MissionController.Current;
        if (m == null || m.IsFinished || m.IsObjectiveComplete(ObjectiveId)) return;
        float dt = (float)delta;
        _warnCooldown -= dt;
        // _poll starts at zero, so the first tick scans at once and later scans follow every 0.25
        // s.
        if ((_poll -= dt) <= 0)
        {
            _poll = 0.25f;
            bool was = Contested;
            Contested = GetTree().GetNodesInGroup("guards").OfType<GuardBrain>()
                .Any(g => g.IsAlive && g.Faction == Faction.Concordance && Contains(g.GlobalPosition));
            // Zeroing the cooldown makes the warning below fire on the same tick contact begins.
            if (Contested && !was) _warnCooldown = 0f;   // first contact: speak now
            // With no required ids, All over an empty sequence is true, so a clear chamber
            // completes the objective immediately.
            if (!Contested && RequiresObjectives.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).All(m.IsObjectiveComplete))
            {
                if (!string.IsNullOrWhiteSpace(DoneLine)) EventBus.Lyra(DoneLine);
                m.CompleteObjective(ObjectiveId);
                return;
            }
        }
        // Draining runs at half speed: 4 s of breach needs 8 s of clear chamber to reach zero.
        Breach = Contested ? Breach + dt : Mathf.Max(0, Breach - dt * 0.5f);
        MissionObjective o = m.Objectives.FirstOrDefault(o => o.Id == ObjectiveId);
        if (o != null)
        {
            // With BreachSeconds 14 and Breach 3.2, this shows "BREACH 11s"; under 0.5 s nothing
            // is shown.
            string p = Breach > 0.5f ? $"BREACH {Mathf.CeilToInt(BreachSeconds - Breach)}s" : "";
            // The signal is emitted only when the text changes, not every tick.
            if (o.Progress != p) { o.Progress = p; EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged); }
        }
        // After one warning, the next waits at least 24 s while contact lasts.
        if (Contested && _warnCooldown <= 0) { _warnCooldown = 24f; EventBus.Notify("core_contested", "Boarders in my core chamber! Clear it before they breach the core.", "", "", LyraPriority.Critical, 20f); }
        if (Breach >= BreachSeconds) m.EndMission(false, FailReason);
    }
}
