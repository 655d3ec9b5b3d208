using System.Linq;
using Godot;
using CortexZero.Stealth;

namespace CortexZero.AI;

/// <summary>Spawns ambient civilians onto public navigation so the city feels populated.</summary>
public partial class CrowdSimulationManager : Node3D
{
    /// <summary>Maximum number of civilians to spawn.</summary>
    [Export] public int Count { get; set; } = 24;

    /// <summary>Keep ambient people away from the squad's immediate footprint so no
    /// civilian spawns inside a friendly capsule.</summary>
    [Export] public float MinDistanceFromSquad { get; set; } = 6f;

    /// <summary>Random roaming radius around each civilian's spawn point, world metres.</summary>
    [Export] public float WanderRadius { get; set; } = 22f;

    /// <summary>Reject nav points this far above the road plane — ground-floor streets only.</summary>
    [Export] public float MaxGroundHeight { get; set; } = 0.6f;

    /// <summary>Optional group of authored anchor markers. `district` is read as node metadata on
    /// each marker; an empty group fails loudly instead of falling back to random nav points.</summary>
    [Export] public string SpawnAnchorGroup { get; set; } = "";
    private readonly System.Collections.Generic.List<Marker3D> _anchors = new();

    /// <summary>Scene instanced for each civilian; assigned by the owning level.</summary>
    [Export] public PackedScene CivilianScene { get; set; } = null!;

    private bool _spawned;
    private readonly RandomNumberGenerator _rng = new();

    public void Spawn()
    {
        if (CivilianScene == null || _spawned) return;
        _spawned = true;
        _rng.Randomize();

        // A non-empty group switches to anchor mode; the random nav path below never runs, even
        // when no anchors are found.
        if (!string.IsNullOrEmpty(SpawnAnchorGroup))
        {
            _anchors.AddRange(GetTree().GetNodesInGroup(SpawnAnchorGroup).OfType<Marker3D>());
            // Only Marker3D nodes count, so a group holding other node types also lands here and
            // spawns nobody.
            if (_anchors.Count == 0)
            {
                GD.PushError("No authored crowd anchors for " + SpawnAnchorGroup);
                return;
            }
            // At most Count civilians, one per anchor, in group order; with fewer anchors than
            // Count, fewer spawn.
            foreach (var anchor in _anchors.Take(Count))
            {
                var civ = CivilianScene.Instantiate<CivilianCrowdAgent>();
                civ.Crowd = this;
                // Markers without "district" metadata get -1, so they share a district with each
                // other.
                civ.CrowdDistrict = anchor.GetMeta("district", -1).AsInt32();
                // Anchors are in world space; this node may be offset, so the position is
                // converted to local.
                civ.Position = ToLocal(anchor.GlobalPosition);
                civ.Rotation = new Vector3(0, _rng.RandfRange(0, Mathf.Tau), 0);
                AddChild(civ);
            }
            return;
        }

        var squadPositions = GetTree().GetNodesInGroup("enforcers")
                                      .OfType<Node3D>().Select(n => n.GlobalPosition).ToList();

        int spawned = 0;
        // Attempts are capped at Count * 12 so rejected points cannot loop forever; e.g. Count 24
        // gives 288 tries, and fewer than 24 may spawn.
        for (int i = 0; i < Count * 12 && spawned < Count; i++)
        {
            var p = RandomNavPoint();
            if (!IsPublic(p)) continue;                          // not public street level → reject
            if (squadPositions.Any(s => s.DistanceTo(p) < MinDistanceFromSquad)) continue;

            var civ = CivilianScene.Instantiate<CivilianCrowdAgent>();
            civ.Crowd = this;                                    // assigned before AddChild
            // The 0.1 m lift keeps the agent from starting below the nav surface.
            civ.Position = ToLocal(p + Vector3.Up * 0.1f);
            civ.Rotation = new Vector3(0, _rng.RandfRange(0, Mathf.Tau), 0);
            AddChild(civ);
            spawned++;
        }
    }

    private Vector3 RandomNavPoint() =>
        NavigationServer3D.MapGetRandomPoint(GetWorld3D().NavigationMap, 1, true);

    /// <summary>True if p is at street level and outside any restricted zone.</summary>
    private bool IsPublic(Vector3 p)
    {
        // Also reject points inside a restricted zone so a crowd agent never wanders into it.
        return p.Y <= MaxGroundHeight
            && !RestrictedZone.IsRestricted(GetTree(), p);
    }

    /// <summary>Roaming destination around an agent's spawn point.</summary>
    public Vector3 PickWanderPoint(Vector3 near, CivilianCrowdAgent? pedestrian = null)
    {
        var map = GetWorld3D().NavigationMap;
        // _anchors is filled only by an anchor-mode Spawn, so random-point roaming applies
        // otherwise.
        if (_anchors.Count > 0)
        {
            // With no pedestrian, only anchors whose district is -1 can match.
            var district = _anchors.Where(m => m.GetMeta("district", -1).AsInt32() == pedestrian?.CrowdDistrict
                && m.GlobalPosition.DistanceTo(near) > 3f).ToList();
            var reachable = district.Where(m => m.GlobalPosition.DistanceTo(near) <= WanderRadius).ToList();
            // Anchors within WanderRadius are preferred; if none, any same-district anchor is
            // tried, in random order.
            foreach (var anchor in (reachable.Count > 0 ? reachable : district).OrderBy(_ => _rng.Randf()))
            {
                var routeTest = NavigationServer3D.MapGetPath(map, near, anchor.GlobalPosition, true, 1);
                // An anchor counts only if the path ends within 1.5 m of it, which rejects partial
                // routes to unreachable spots.
                if (routeTest.Length > 1 && routeTest[^1].DistanceTo(anchor.GlobalPosition) < 1.5f)
                    return anchor.GlobalPosition;
            }
            // No reachable anchor: the agent stays where it is.
            return near;
        }
        for (int i = 0; i < 10; i++)
        {
            // A normalised random direction scaled to 5..WanderRadius, e.g. 5 to 22 m by default.
            var offset = new Vector3(_rng.RandfRange(-1, 1), 0,
                                     _rng.RandfRange(-1, 1)).Normalized()
                         * _rng.RandfRange(5f, WanderRadius);
            var p = NavigationServer3D.MapGetClosestPoint(map, near + offset);
            if (IsPublic(p) && p.DistanceTo(near) > 3f) return p;
        }
        return near;                                    // fallback: stay put
    }

    /// <summary>Clamps a goal back onto ground-level public crowd nav.</summary>
    public Vector3 ClampToPublicNav(Vector3 goal, Vector3? from = null)
    {
        var map = GetWorld3D().NavigationMap;
        if (_anchors.Count > 0 && from.HasValue)
        {
            // Nearest anchor to the goal first, returning the closest one reachable from the
            // start.
            foreach (var anchor in _anchors.OrderBy(m => m.GlobalPosition.DistanceSquaredTo(goal)))
            {
                var path = NavigationServer3D.MapGetPath(map, from.Value, anchor.GlobalPosition, true, 1);
                if (path.Length > 1 && path[^1].DistanceTo(anchor.GlobalPosition) < 1.5f) return anchor.GlobalPosition;
            }
            return from.Value;
        }
        var q = NavigationServer3D.MapGetClosestPoint(map, goal);
        // Off-limits points fall back to a wander target near the goal, which may be the goal
        // itself.
        return IsPublic(q) ? q : PickWanderPoint(goal);
    }
}
