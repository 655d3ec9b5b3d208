namespace CortexZero.AI;

public enum GuardState
{
    Patrol,
    Suspicious,
    Investigate,
    Combat,
    Search,
    Stunned,
    Converted,
    Neutralized,
    Killed,
    // Names the HUD and the dev checks use for the states above.
    Normal = Patrol,
    Idle = Patrol,
    Unaware = Patrol,
    HoldingPost = Patrol,
    Alerted = Combat,
    Subdued = Neutralized,
    Cuffed = Neutralized,
}
