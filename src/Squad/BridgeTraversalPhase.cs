namespace CortexZero.Squad;

/// <summary>Where an Enforcer is between floors: None when settled on supported ground.</summary>
public enum BridgeTraversalPhase
{
    None,
    // Off the floor: stepping across a gap, falling, or dropped into the void until recovered.
    Airborne,
}
