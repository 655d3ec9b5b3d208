namespace CortexZero.AI;

/// <summary>Vesper's boss state; 0 is her opening cloaked move.</summary>
public enum VesperState
{
    Relocating,
    Aiming,
    Revealed,
    Recovering,
    Subdued,
    Dead,
}
