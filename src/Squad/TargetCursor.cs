namespace CortexZero.Squad;

/// <summary>Cursor shape; the name picks the image res://assets/ui/cursors/&lt;name&gt;.</summary>
public enum TargetCursor
{
    Pointer,
    Move,
    Takedown,
    Attack,
    Hack,
    Persuade,
    Select,
    Grab,
    Revive,
}
