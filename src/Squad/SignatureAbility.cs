namespace CortexZero.Squad;

/// <summary>An Enforcer's signature ability, in roster order (Vance, Kovacs, Vesper, Cipher).</summary>
public enum SignatureAbility
{
    None,
    ReadTheRoom,
    BreachCharge,
    ThermoCamo,
    NeuralTriage,
}
