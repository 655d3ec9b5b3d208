namespace CortexZero.Data;

/// <summary>Slot class of a weapon; stored in weapon .tres files. The default must not be heavy.</summary>
public enum WeaponCategory
{
    Standard,
    HeavyOrdnance,
}
