/*
 * Six civilian states; Idle is zero, so it is the default value.
 */
namespace CortexZero.AI;

public enum CivilianState
{
    Idle,
    Wander,
    Panic,
    Held,
    Converted,
    Down,
}
