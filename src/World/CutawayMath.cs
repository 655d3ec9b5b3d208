using Godot;

namespace CortexZero.World;

/// <summary>
/// Geometry for cutting away scenery that stands between the camera and the primary agent.
/// </summary>
public static class CutawayMath
{
    /// <summary>Radius around the camera-to-agent line inside which scenery counts as in the way.</summary>
    public const float CutoutRadius = 4.5f;
    /// <summary>
    /// Scenery whose position is lower than this above the agent's feet is never cut away, so
    /// floors and low cover stay visible.
    /// </summary>
    public const float HeadClearance = 1.4f;

    /// <summary>
    /// True if <paramref name="worldPos"/> lies above the agent's head clearance and near the line from
    /// <paramref name="cameraPos"/> to a point one unit above the agent, short of the agent itself.
    /// </summary>
    public static bool IsCutAway(Vector3 worldPos, Vector3 cameraPos, float radius = CutoutRadius)
    {
        var agentPos = PrimaryAgentPosition + Vector3.Up;
        if (worldPos.Y < PrimaryAgentPosition.Y + HeadClearance) return false;
        var axis = agentPos - cameraPos;
        // t is the projection onto the camera-to-agent segment, clamped so points beyond either
        // end measure to that end.
        float t = Mathf.Clamp((worldPos - cameraPos).Dot(axis) / axis.LengthSquared(), 0f, 1f);
        if (t >= 0.995f) return false; // object is the same point the agent occupies; nothing to cut
        var closest = cameraPos + axis * t;
        // Only three quarters of the radius is used: 4.5 gives a cut-out of 3.375 m.
        return worldPos.DistanceTo(closest) < radius * 0.75f;
    }

    /// <summary>Current position of the primary agent; far below the world until one is set.</summary>
    public static Vector3 PrimaryAgentPosition { get; set; } = new(0, -1000, 0);
}
