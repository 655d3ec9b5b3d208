using Godot;

namespace CortexZero.Combat;

/// <summary>
/// A named objective with a health pool, a capture pool, and gating/threat signals the HUD draws
/// as a boss bar. The Concordance roster takes it — Lockstep, the divisions, the Suppressors, the
/// Enforcers — and the Chancellor above them all; none of them are the player to kill, they're the
/// names on the work order.
/// </summary>
public interface IBossTarget
{
    /// <summary>
    /// Name, role and colour label the boss bar drawn for this objective.
    /// </summary>
    string BossName { get; }
    string BossRole { get; }
    Color BossColor { get; }
    /// <summary>One bounded line for what this thing is doing right now — mode or patrol state.</summary>
    string BossStatus { get; }
    /// <summary>False for a boss posed for a capture briefing — the Subdue bar empties either way, so the plate says so.</summary>
    bool CaptureAlive { get; }
    /// <summary>Health remaining as a 0..1 fraction of its maximum.</summary>
    float HealthFraction { get; }
    /// <summary>Capture progress as a 0..1 fraction — only counts while KO'd.</summary>
    float SubdueFraction { get; }
    /// <summary>True once the boss is down and mid-capture, so the plate can say STUNNED.</summary>
    bool IsExposed { get; }
    /// <summary>True when the outcome is settled (killed, or captured).</summary>
    bool IsDefeated { get; }
    /// <summary>Whether the HUD draws a boss bar for this target.</summary>
    bool ShowBossBar => true;
}
