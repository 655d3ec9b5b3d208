using System;
using System.Linq;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Squad;
using Godot;
using Godot.Collections;
using Array=Godot.Collections.Array;

namespace CortexZero.World;

/// <summary>
/// Objective trigger Area3D. Watches for enforcers (squad only) inside its monitored
/// volume; when the configured requirements are met the mission controller completes
/// the objective. CollisionLayer = 0 (nothing should collide with a trigger volume),
/// CollisionMask = enforcer layer (2).
/// </summary>
[ScriptPath("res://src/World/ObjectiveZone.cs")]
public partial class ObjectiveZone : Area3D
{
    /// <summary>Objective id, e.g. "buy_time" — matches a MissionObjective.Id.</summary>
    [Export] public string ObjectiveId { get; set; } = "";

    /// <summary>
    /// Comma-separated prerequisite objective ids: the zone completes nothing until
    /// every prerequisite is complete.
    /// </summary>
    [Export] public string RequiresObjectives { get; set; } = "";

    /// <summary>When true the whole living squad must be inside at once.</summary>
    [Export] public bool WholeSquad { get; set; }

    /// <summary>
    /// When true the zone refuses to complete while the alarm is at its highest level.
    /// </summary>
    [Export] public bool RequireNoAlarm { get; set; }

    /// <summary>
    /// When true the zone also refuses while any living Concordance guard stands inside
    /// its monitored volume.
    /// </summary>
    [Export] public bool RequireClearOfEnemies { get; set; }

    /// <summary>First-entry Lyra line beat.</summary>
    [Export(PropertyHint.MultilineText)] public string LyraLine { get; set; } = "";

    private float _poll;

    private bool ContainsPoint(Vector3 p)
    {
        foreach (var child in GetChildren(false).OfType<CollisionShape3D>())
        {
            var box = child.Shape as BoxShape3D;
            // Only box shapes are tested; any other shape child never reports a point as inside.
            if (box == null) continue;
            // Converting into the shape's local space makes the test follow the shape's rotation
            // and offset.
            var local = child.GlobalTransform.AffineInverse() * p;
            var half = box.Size / 2f;
            // Only the vertical half-extent is widened, by 2 units, so a guard whose origin sits
            // slightly above the box, e.g. a box of height 4 passing Y up to 4 in local space,
            // still counts as inside.
            if (Mathf.Abs(local.X) <= half.X && Mathf.Abs(local.Y) <= half.Y + 2f && Mathf.Abs(local.Z) <= half.Z)
                return true;
        }
        return false;
    }

    public override void _Ready()
    {
        CollisionLayer = 0; // triggers collide with nothing
        // Layer 2 is the enforcer layer, so only enforcers appear in the overlap list.
        CollisionMask = 2;
        Monitoring = true;
        // The marker stays active until the objective completes; the hint reports
        // what still has to happen before the zone can complete it.
        MissionMoveTarget.ForArea(this,
            MissionMoveTarget.FriendlyName(Name.ToString()),
            () => MissionController.Current?.IsObjectiveComplete(ObjectiveId) != true,
            DestinationHint);
    }

    private string DestinationHint()
    {
        var m = MissionController.Current;
        // Prerequisites are parsed the same way as in _PhysicsProcess, so the hint lists exactly
        // the ids that block completion.
        var gate = RequiresObjectives.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(id => m?.IsObjectiveComplete(id) != true).ToArray();
        if (gate.Length > 0)
            return "complete first: " + string.Join(", ",
                gate.Select(id => m?.Objectives.FirstOrDefault(o => o.Id == id)?.Text ?? id));
        if (RequireClearOfEnemies) return "clear the hostile guards, then enter the marked area";
        if (RequireNoAlarm) return "enter without an active alarm";
        return WholeSquad ? "assemble the whole squad inside the marked area" : "enter the marked area";
    }

    public override void _PhysicsProcess(double delta)
    {
        // Checks run at most every 0.25 s rather than every physics frame; the first frame runs
        // immediately because _poll starts at zero.
        if ((_poll -= (float)delta) > 0f) return;
        _poll = 0.25f;
        var mc = MissionController.Current;
        // An empty ObjectiveId disables the zone entirely, and a completed or finished mission
        // ends polling work here.
        if (mc == null || mc.IsFinished || string.IsNullOrEmpty(ObjectiveId) || mc.IsObjectiveComplete(ObjectiveId)) return;
        if (RequireNoAlarm && mc.AlarmLevel == MissionController.AlarmState.Red) return;
        if (!string.IsNullOrWhiteSpace(RequiresObjectives) &&
            RequiresObjectives.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(id => !mc.IsObjectiveComplete(id))) return; // chain gate: prerequisite still open

        // "Reach the marked area" means a living enforcer — not a downed one and
        // not a hostile flopping through the trigger volume.
        var alive = GetOverlappingBodies().OfType<EnforcerAgent>().Where(a => a.IsAlive).ToList();
        if (alive.Count == 0) return;
        // Re-checked each poll, so a guard that walks *into* the cleared zone between
        // polls still blocks it.
        if (RequireClearOfEnemies && GetTree().GetNodesInGroup("guards")
                .OfType<GuardBrain>().Any(g => g.IsAlive && g.Faction == Faction.Concordance && ContainsPoint(g.GlobalPosition)))
            return;

        // Any living squad member missing from the overlap blocks completion; with no squad
        // assigned this check is skipped and one agent suffices.
        if (WholeSquad && mc.Squad != null && mc.Squad.LivingAgents.Any(a => !alive.Contains(a))) return;

        // The line is spoken just before completion, and completion stops later polls, so it plays
        // at most once.
        if (!string.IsNullOrWhiteSpace(LyraLine)) EventBus.Lyra(LyraLine);
        mc.CompleteObjective(ObjectiveId);
    }
}
