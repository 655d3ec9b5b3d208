/*
 * Turns this node's Node3D children into a patrol path of world positions, rebuilt in child order
 * on every read.
 */
using System.Collections.Generic;
using Godot;

namespace CortexZero.AI;

public partial class PatrolRoute : Node3D
{
    public IReadOnlyList<Vector3> Points
    {
        get
        {
            var points = new List<Vector3>();
            foreach (var child in GetChildren())
            {
                // Children that are not Node3D are skipped.
                if (child is Node3D node)
                {
                    points.Add(node.GlobalPosition);
                }
            }

            return points;
        }
    }
}
