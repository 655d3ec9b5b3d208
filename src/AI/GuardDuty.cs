namespace CortexZero.AI;

/// <summary>A guard's standing job; exported, so scenes store the number.</summary>
public enum GuardDuty
{
    Patrol,
    Assault,
    Garrison,
    Flanker,
    Hold,
}
