namespace CortexZero.Squad;

/// <summary>The order an agent is carrying out; agents start Idle.</summary>
public enum AgentOrder
{
    Idle,
    Move,
    Attack,
    Interact,
}
