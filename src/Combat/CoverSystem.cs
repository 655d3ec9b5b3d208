using Godot;

namespace CortexZero.Combat;

/// <summary>
/// Pure cover queries. FindNearestFree picks a free standing spot for a
/// seeker and GetHitChanceReduction gives the reduction of incoming fire for
/// a defender in cover, only when the attacker is in front of the cover.
/// </summary>
public static class CoverSystem
{
    public const float HalfCoverReduction = 0.5f;
    public const float FullCoverReduction = 0.75f;
    public const float OccupyRadius = 0.9f;
    public const float PeekSeconds = 0.8f;
    public const float RaisedAimHeight = 1.3f;

    /// <summary>
    /// Closest intact cover point within reach: free of live occupants other
    /// than the requester, near the requester's own level and — when a threat
    /// position is given — penalized if it does not face the threat. Returns
    /// null when none is found.
    /// </summary>
    public static CoverPoint FindNearestFree(
        SceneTree tree, Vector3 position, float maxDistance,
        Node3D requester, Vector3? threatPosition = null)
    {
        CoverPoint best = null;
        float bestScore = float.MaxValue;
        foreach (Node node in tree.GetNodesInGroup("cover_points"))
        {
            if (node is not CoverPoint cover
                || !cover.IsIntact
                || Mathf.Abs(cover.GlobalPosition.Y - position.Y) > 1.6f)
                continue;
            // An occupant that has been freed no longer blocks the spot, and the requester may
            // reclaim its own spot.
            if (cover.Occupant != null && cover.Occupant != requester
                && GodotObject.IsInstanceValid(cover.Occupant))
                continue;

            float distance = cover.GlobalPosition.DistanceTo(position);
            if (distance > maxDistance)
                continue;

            float score = distance;
            if (threatPosition is Vector3 threat)
            {
                Vector3 toThreat = threat - cover.GlobalPosition;
                toThreat.Y = 0f;
                // When the threat stands on the cover itself there is no direction to test, so no
                // penalty applies.
                if (toThreat.LengthSquared() > 0.01f
                    && cover.ProtectDirection.Dot(toThreat.Normalized()) < 0.2f)
                    score += 50f;
            }

            if (score < bestScore)
            {
                bestScore = score;
                best = cover;
            }
        }

        return best;
    }

    /// <summary>
    /// Incoming fire onto a defender: nothing when uncovered or the attacker
    /// is behind the cover. Full cover reduces more than half cover, scaled by
    /// how squarely the cover faces the attacker.
    /// </summary>
    public static float GetHitChanceReduction(
        CoverPoint cover, Vector3 defenderPos, Vector3 attackerPos)
    {
        if (cover == null || !cover.IsIntact
            || cover.GlobalPosition.DistanceTo(defenderPos) > (OccupyRadius + 0.45f))
            return 0f;

        Vector3 toAttacker = attackerPos - defenderPos;
        toAttacker.Y = 0f;
        // An attacker directly above or below the defender gets no reduction.
        if (toAttacker.LengthSquared() < 0.01f)
            return 0f;

        float facing = cover.ProtectDirection.Dot(toAttacker.Normalized());
        if (facing < 0.15f)
            return 0f;

        return (cover.IsFullCover ? FullCoverReduction : HalfCoverReduction)
            * Mathf.Clamp(facing * 1.4f, 0f, 1f);
    }
}
