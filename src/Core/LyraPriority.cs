namespace CortexZero.Core;

/// <summary>
/// Notification priority, compared by order: the toaster evicts lower entries and releases a
/// deferred instruction over entries of Warning or lower, so Tactical &lt; Warning &lt; Instruction &lt; Critical.
/// </summary>
public enum LyraPriority
{
    Off,
    Tactical,
    Warning,
    Instruction,
    Critical,
    // Routine confirmations are muted, as Off is.
    Routine = Off,
}
