namespace CortexZero.Squad;

/// <summary>Why an Enforcer refused its latest order (EnforcerAgent.Feedback).</summary>
public enum OrderFeedback
{
    None,
    NotAllowedInStance,
    CannotInteract,
    CannotMove,
    InvalidTarget,
}
