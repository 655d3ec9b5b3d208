/*
 * Wraps Godot ray queries and scene-tree searches: Ray builds and disposes one intersection query,
 * Clear turns it into a yes/no line check, and Descendants walks the tree depth first.
 */
using Godot;
using System.Collections.Generic;

namespace CortexZero.Core
{
    public static class PhysicsUtil
    {
        public static Godot.Collections.Dictionary Ray(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask = 1u,
            Godot.Collections.Array<Rid>? exclude = null, bool collideWithAreas = false, bool hitFromInside = false)
        {
            using var query = PhysicsRayQueryParameters3D.Create(from, to, mask, exclude);
            query.CollideWithAreas = collideWithAreas;
            query.HitFromInside = hitFromInside;
            return space.IntersectRay(query);
        }

        public static bool Clear(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask = 1u)
        {
            using var hit = Ray(space, from, to, mask);
            // An empty result dictionary means the ray hit nothing on the mask, so the segment
            // counts as clear.
            return hit.Count == 0;
        }

        public static IEnumerable<T> Descendants<T>(this Node root) where T : class
        {
            foreach (Node child in root.GetChildren())
            {
                if (child is T match) yield return match;
                // Each child is yielded before its own subtree, giving pre-order results; the root
                // itself is never included.
                foreach (T deeper in Descendants<T>(child)) yield return deeper;
            }
        }

        /// <summary>The node as T, or null when it is another type.</summary>
        public static T As<T>(this Node node) where T : class => node as T;
    }
}
