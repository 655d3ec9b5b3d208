/*
 * Four spinner states; Patrol is zero, so it is the default value.
 */
namespace CortexZero.AI;

public enum SpinnerState
{
    Patrol,
    Hunt,
    Crashing,
    Destroyed,
}
