namespace CortexZero.Squad;

/// <summary>A body an Enforcer can grapple and take down at close range.</summary>
public interface ITakedownable
{
    bool CanBeTakenDown { get; }
    /// <summary>Allows the takedown even when the attacker is not holstered.</summary>
    bool TakedownIgnoresStance { get; }
    void ReceiveTakedown(EnforcerAgent attacker);
}
