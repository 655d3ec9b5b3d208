namespace CortexZero.Data;

/// <summary>
/// Cyberware slot; the Surgery Bay lists them in this order, and the name gives the header and
/// icon (cyber_&lt;name&gt;.png). Named after what the grafts change: Optics (accuracy, crit),
/// Legs (move speed, blink), Dermal (damage resistance, heavy-weapon bracing, cloak), Neural
/// (hack speed, IPA recovery, scanner masking).
/// </summary>
public enum CyberwareSlot
{
    Optics,
    Legs,
    Dermal,
    Neural,
}
