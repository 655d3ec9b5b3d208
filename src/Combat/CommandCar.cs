using Godot;

namespace CortexZero.Combat;

/// <summary>
/// A destructible wall that only becomes targetable once revealed. It does
/// not require heavy ordnance.
/// </summary>
[Tool]
public partial class CommandCar : DestructibleWall, ITargetable
{
    public bool IsRevealed { get; private set; }
    /// <summary>
    /// Targeting follows the reveal, so an unrevealed car cannot be aimed at.
    /// </summary>
    public override bool IsTargetingEnabled => IsRevealed;

    public override void _Ready()
    {
        RequiresHeavyOrdnance = false;
        MaxHealth = 300f;
        Armor = 0.25f;
        DisplayName = "COMMAND CAR";
        // The stats are set before base._Ready so the base sees these values during its own setup.
        base._Ready();
    }

    public void Reveal()
    {
        // A destroyed car stays untargetable even if revealed later.
        if (IsRevealed || IsDestroyed)
            return;

        IsRevealed = true;
        EnableTargeting();
    }
}
