using CortexZero.Core;
using Godot;

namespace CortexZero.Combat;

/// <summary>The owner of a WeaponController: whose stats and position a shot uses.</summary>
public interface ICombatant
{
    Faction Faction { get; }
    Node3D Body { get; }
    bool IsMoving { get; }
    float AccuracyMultiplier { get; }
    float CritChance { get; }
}
