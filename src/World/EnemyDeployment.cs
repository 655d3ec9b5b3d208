using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Core;

namespace CortexZero.World;

/// <summary>
/// Gates and positions enemy reinforcements; every check and snap runs against the live scene tree
/// of the given MissionController.
/// </summary>
public static class EnemyDeployment
{
    /// <summary>Gate a reinforcement arrival. Checks all three conditions:
    /// total capacity, the DESIGNED ~18-active assault wave, and DROP SPACE.</summary>
    public static bool CanArrive(MissionController mc, Vector3 entry, int active, int size, int cap = int.MaxValue)
    {
        // Total cap first: a group of size 3 with 10 active under cap 12 is refused before any
        // scene scan.
        if (active + size > cap) return false;
        // Counts only living Concordance guards on Assault duty anywhere in the "guards" group, so
        // a wave of 16 assaulting refuses a group of 3.
        int nearAssault = mc.GetTree().GetNodesInGroup("guards")
            .OfType<GuardBrain>()
            .Count(g => g.IsAlive && g.Faction == Faction.Concordance && g.Duty == GuardDuty.Assault);
        if (nearAssault + size > 18) return false;
        var squad = mc.Squad;
        // Within 9 m any living agent blocks the entry; between 9 and 18 m it blocks only when a
        // ray from its aim point to 1.2 m above the entry is clear on mask 1. With no squad, only
        // the two counts apply.
        bool spaceBusy = squad is not null && squad.LivingAgents.Any(a =>
            a.GlobalPosition.DistanceTo(entry) < 9f
            || a.GlobalPosition.DistanceTo(entry) < 18f
               && PhysicsUtil.Clear(mc.GetWorld3D().DirectSpaceState,
                    a.AimPoint, entry + Vector3.Up * 1.2f, 1u));
        return !spaceBusy;
    }

    /// <summary>Add a reinforcement under EnemyRoot. When navigation is ready, the
    /// position is snapped to the NavigationServer-closest point on the same level,
    /// so the agent starts on the nav mesh. (An agent born off the mesh wedges:
    /// avoidance can never relocate it and every patrol/pursue query fails.)</summary>
    public static void Place(MissionController mc, GuardBrain guard, Vector3 position)
    {
        // Falls back to the controller itself when no EnemyRoot exists anywhere below it.
        var enemyRoot = mc.FindChild("EnemyRoot", true, false) ?? mc;
        var map = mc.GetWorld3D().NavigationMap;
        if (MissionController.IsNavigationReady)
        {
            var nav = NavigationServer3D.MapGetClosestPoint(map, position);
            // Snap only onto the SAME level, and lift clear of the floor by a
            // LINEAR 5 cm — never a fraction of distance.
            if (Mathf.Abs(nav.Y - position.Y) < 2.0f && nav.DistanceTo(position) < 5.0f)
                position = nav + Vector3.Up * 0.05f;
        }
        // Position is set in the parent's local space before AddChild, so a moved EnemyRoot still
        // yields the intended world point.
        guard.Position = enemyRoot is Node3D local ? local.ToLocal(position) : position;
        enemyRoot.AddChild(guard);
    }
}
