using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Squad;

namespace CortexZero.World;

/// <summary>
/// Drives the sanctuary's fall. The water rises with the mission's elapsed
/// time until the time limit is reached. Once the core objective is
/// complete, the squad member named by <see cref="StaysBehind"/> is excluded
/// from extraction and sent to hold the bulkhead.
/// </summary>
public partial class SanctuaryFallDirector : Node3D
{
    [Export] public NodePath WaterPath { get; set; } = new();
    [Export] public float WaterStartY { get; set; } = -0.8f;
    [Export] public float WaterEndY { get; set; } = 1.4f;
    [Export] public string CoreObjectiveId { get; set; } = "core";
    [Export] public string StaysBehind { get; set; } = "Kovacs";
    [Export] public NodePath BulkheadPath { get; set; } = new();

    public bool KovacsHolding { get; private set; }

    public override void _Process(double delta)
    {
        var mc = MissionController.Current;
        // Once the mission is finished, the water freezes and the stay-behind no longer triggers.
        if (mc is null || mc.IsFinished) return;

        var water = GetNodeOrNull<Node3D>(WaterPath);
        // Without a water node or a positive time limit the water does not move; the positive
        // check also avoids dividing by zero.
        if (water is not null && mc.Mission is { TimeLimitSeconds: > 0 } m)
        {
            // Example: 30 s elapsed of 120 gives f = 0.25, so Y = -0.8 + 0.25 * 2.2 = -0.25. The
            // clamp holds the water at WaterEndY after the limit.
            float f = Mathf.Clamp(mc.Elapsed / m.TimeLimitSeconds, 0f, 1f);
            water.Position = water.Position with { Y = Mathf.Lerp(WaterStartY, WaterEndY, f) };
        }

        // KovacsHolding latches, so StayBehind runs once even though the objective stays complete
        // every frame after.
        if (!KovacsHolding && mc.IsObjectiveComplete(CoreObjectiveId))
            StayBehind(mc);
    }

    private void StayBehind(MissionController mc)
    {
        KovacsHolding = true;
        // The exclusion is set even when that agent is dead or missing, so extraction still leaves
        // the callsign out.
        mc.ExtractionExcludes = StaysBehind;
        var kovacs = mc.Squad?.Agents.FirstOrDefault(a => a.Callsign == StaysBehind && a.IsAlive);
        if (kovacs is not null)
        {
            var anchor = GetNodeOrNull<Node3D>(BulkheadPath);
            if (anchor is not null)
            {
                kovacs.IssueMoveOrder(anchor.GlobalPosition);
                kovacs.SetStance(AgentStance.CombatDrawn);
            }
        }
        EventBus.Lyra("Somebody's got to work the manual bulkhead from this side, Commander. "
            + "Get her to the sky. That's an order - from your sergeant.", "KOVACS");
        EventBus.Lyra("Commander... he's sealing himself in. The shaft is clear - go. "
            + "Don't make his choice worth nothing.");
    }
}
