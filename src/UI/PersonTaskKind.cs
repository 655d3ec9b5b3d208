namespace CortexZero.UI;

/// <summary>Task shown on a person's plate; authored PersonTasks name it as text.</summary>
public enum PersonTaskKind
{
    Revive,
    Subdue,
    Tow,
    Isolate,
    Escort,
    Calm,
    Identify,
    Follow,
    Swap,
    Persuade,
    Protect,
    Rescue,
    Arm,
}
