namespace CortexZero.World;

/// <summary>A flood resident's state; 0 is Cowering, the state a resident starts in.</summary>
public enum ResidentState
{
    Cowering,
    Following,
    Safe,
    // Names the task hints and the radar use for the states above.
    Panicking = Cowering,
    Escorting = Following,
}
