using Godot;
using CortexZero.Core;

namespace CortexZero.Combat;

/// <summary>Anything a shot can land on: operatives, units, walls. Hit resolution is sealed here.</summary>
public interface ITargetable
{
    /// <summary>
    /// Faction decides hostility through Hostility.AreHostile.
    /// </summary>
    Faction Faction { get; }
    bool IsAlive { get; }
    /// <summary>World point damage is applied at and the muzzle aims for.</summary>
    Vector3 AimPoint { get; }
    /// <summary>Mirage: a cloaked operative is harder to hit at distance.</summary>
    bool IsCloaked => false;
    HealthAndArmor Health { get; }
    Node3D Body { get; }
}

public static class Hostility
{
    /// <summary>Player vs Concordance are always hostile. Civilians are hostile to nobody.</summary>
    public static bool AreHostile(Faction a, Faction b) =>
        (a == Faction.Player && b == Faction.Concordance) ||
        (a == Faction.Concordance && b == Faction.Player);

    /// <summary>Resolve a combatant from a raycast collider (colliders are usually children of it).</summary>
    public static ITargetable FromCollider(GodotObject collider)
    {
        var node = collider as Node;
        // Climbs at most four levels from the collider; a deeper combatant root is not found and
        // yields null.
        for (int i = 0; node != null && i < 4; i++, node = node.GetParent())
            if (node is ITargetable t) return t;
        return null;
    }
}
