using Godot;

namespace CortexZero.AI;

/// <summary>
/// Shared steering helpers for enemy CharacterBodies whose walking goes through
/// MoveAndSlide. Call <see cref="SlideAlongWalls"/> after computing the intended
/// horizontal movement direction and before assigning Velocity, so a body walks
/// around walls instead of pushing into them.
///
/// The rule: after MoveAndSlide has run, if the body is touching a wall and the
/// intended direction was headed into that wall (a negative dot product with the
/// wall normal), the intended direction is slid along the wall plane, with a small
/// push along the wall normal added. If the body is heading almost straight into
/// the wall the deflection is near zero; the body then steps sideways toward
/// whichever side of the wall the goal lies on.
/// </summary>
public static class Steering
{
    /// <summary>Deflect <paramref name="direction"/> along the wall the body is pressing against (call after MoveAndSlide).</summary>
    /// <param name="body">The body that just ran MoveAndSlide.</param>
    /// <param name="direction">Intended horizontal movement direction (Y should be zero).</param>
    /// <param name="goal">Where the body is trying to get to, used to pick a side when heading straight into the wall.</param>
    public static Vector3 SlideAlongWalls(CharacterBody3D body, Vector3 direction, Vector3 goal)
    {
        if (!body.IsOnWall())
            return direction;

        Vector3 wallNormal = body.GetWallNormal();
        wallNormal.Y = 0f;
        // Drops floors and ceilings, whose flattened normals are nearly zero and cannot be
        // normalized.
        if (wallNormal.LengthSquared() < 0.01f)
            return direction;

        // Only deflect when moving into the wall, not when pressed against it sideways.
        if (direction.Dot(wallNormal) >= 0f)
            return direction;

        wallNormal = wallNormal.Normalized();
        Vector3 slide = direction.Slide(wallNormal);
        // Slide removes the normal component, so a unit direction yields length sin(angle to the
        // wall); 0.09 means below 0.3, within about 17 degrees of head-on.
        if (slide.LengthSquared() < 0.09f) // roughly straight into the wall
        {
            // Normal cross Up lies horizontal and along the wall; its sign is arbitrary, so the
            // goal's side decides.
            Vector3 along = wallNormal.Cross(Vector3.Up);
            float side = along.Dot(goal - body.GlobalPosition);
            slide = along * (side >= 0f ? 1f : -1f);
        }

        // Adding 0.15 of the normal keeps the body easing off the wall so IsOnWall clears; e.g.
        // slide (1,0,0), normal (0,0,1) gives about (0.99,0,0.15).
        return (slide.Normalized() + wallNormal * 0.15f).Normalized();
    }
}
