/*
 * Runs two headless checks on the current mission. RunTaskSpace first quiets the scene. It then
 * opens any closed gates and waits for the navigation rebake. Next it probes consoles, stationary
 * task bodies and destination markers with shape and ray queries against layer-1 solids,
 * collecting every failure through Record into a JSON report, which it writes before throwing if
 * anything was recorded. RunWorldAssets checks that imported art on stalls, terminals, buildings,
 * gates, weapons, the Spinner and civilians sits beside the gameplay colliders and cutaway shader
 * parameters, throwing on the first mismatch and logging each group that passes. RunTaskSpace's
 * local functions share its physics space, operator capsule and issue list.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.Vfx;
using CortexZero.World;

namespace CortexZero.Core;

/// <summary>
/// Headless self-verification of mission geometry and imported assets.
/// </summary>
public partial class DevAutopilot : Node
{
    async Task RunTaskSpace()
    {
        var mc = MissionController.Current;
        EnforcerAgent.GhostMode = true;
        // Nodes whose name contains "Blender" have processing disabled, so their scripts stop
        // running while the probes sample the scene.
        foreach (var n in mc.Descendants<Node>().Where(n => n.Name.ToString().Contains("Blender", System.StringComparison.Ordinal)))
            n.ProcessMode = Godot.Node.ProcessModeEnum.Disabled;
        foreach (var a in Squad.Agents)
            a.StopOrders();
        foreach (var z in mc.Descendants<EncounterZone>())
            z.ReserveWaves = 0;
        // ToArray takes the list before any gate opens, because Open changes IsOpen and the lazy
        // Where would otherwise be re-evaluated mid-loop.
        var closedGates = mc.Descendants<SecurityGate>().Where(g => !g.IsOpen).ToArray();
        if (closedGates.Length > 0)
        {
            foreach (var gate in closedGates)
                gate.Open();
            // Only the first NavigationRegion3D's BakeFinished is awaited, so the map reflects the
            // opened gates before the closest-point and path queries below; with no closed gates
            // there is no wait, and with no region First throws.
            await ToSignal(mc.Descendants<NavigationRegion3D>().First(), NavigationRegion3D.SignalName.BakeFinished);
        }
        // Give the opened gates time to retract before sampling physical clearances.
        await Wait(1.0);
        var space = mc.GetWorld3D().DirectSpaceState;
        var issues = new List<object>();
        int checkedTasks = 0;
        // The capsule is centred 0.9 above the feet in OperatorIssues, so its bottom sits 0.9 -
        // 1.7/2 = 0.05 above the floor and resting on the floor is not counted as an overlap;
        // using disposes it when the method ends.
        using var operatorShape = new CapsuleShape3D { Radius = 0.28f, Height = 1.7f };

        // Security consoles: the body and the operator position must be clear of
        // solid geometry, and a connected navigation path must reach the operator.
        foreach (var terminal in mc.Descendants<HackableTerminal>()) {
            ++checkedTasks;
            var exclude = Exclusions(terminal);
            var bodyIssues = BlockingRawIssues(terminal, Vector3.Zero, exclude);
            string[] operatorIssues = OperatorIssues(terminal.InteractionPoint, exclude);
            // A chest-height ray from the console to its operator point on mask 1, ignoring the
            // console's own bodies; any hit means something solid stands between them.
            using var crossing = PhysicsUtil.Ray(space,
                terminal.GlobalPosition + Vector3.Up * 0.9f,
                terminal.InteractionPoint + Vector3.Up * 0.9f,
                1u, exclude, false, true);
            if (crossing.Count > 0) {
                // The first collider's path is added, or a fixed description when the collider is
                // not a Node.
                operatorIssues = operatorIssues.Append(
                    crossing["collider"].AsGodotObject() is Node n ? n.GetPath().ToString() : "blocked console-to-operator space").ToArray();
            }
            var decorationIssues = InstancedDecorationRawIssues(terminal, Vector3.Zero);

            if (bodyIssues.Length != 0 || operatorIssues.Length != 0 || decorationIssues.Length != 0) {
                // The kind follows a priority of body, then room boundary, then operator; the
                // blockers from all three probes are merged and de-duplicated.
                Record(
                    terminal,
                    bodyIssues.Length != 0 ? "terminal-body" : decorationIssues.Length != 0 ? "terminal-room-boundary" : "terminal-operator",
                    terminal.GlobalPosition,
                    bodyIssues.Concat(operatorIssues).Concat(decorationIssues).Distinct().ToArray(),
                    InstancedDecorationExclusions(terminal, exclude));
            }
            // The nearest point on the navigation map to the operator position, used both for the
            // approach test and as the path target.
            var closest = NavigationServer3D.MapGetClosestPoint(mc.GetWorld3D().NavigationMap, terminal.InteractionPoint);
            var blocked = PhysicsUtil.Ray(space, closest + Vector3.Up, terminal.InteractionPoint + Vector3.Up, 1u, exclude, false, true);
            // The finally block disposes the second ray result even when First throws because no
            // agent is alive.
            try {
                var path = NavigationServer3D.MapGetPath(mc.GetWorld3D().NavigationMap, Squad.LivingAgents.First().GlobalPosition, closest, true);
                // Navigable needs all of these: vertical gap under 1.6, horizontal gap within
                // InteractionRange, no solid between the two points one unit up, and a non-empty
                // path from the first living agent ending within 1.0 of the closest point. For
                // example, a point 0.5 lower and 1.2 away sideways passes with a range of 1.5.
                bool navigable = Mathf.Abs(closest.Y - terminal.InteractionPoint.Y) < 1.6f;
                var horizontal = closest - terminal.InteractionPoint; horizontal.Y = 0;
                navigable &= horizontal.Length() <= terminal.InteractionRange && blocked.Count <= 0
                    && path.Length > 0 && path[^1].DistanceTo(closest) <= 1.0f;
                if (!navigable)
                    Record(terminal, "terminal-navigation", terminal.GlobalPosition, new[] { "no connected, unobstructed operator approach" },
                        InstancedDecorationExclusions(terminal, exclude));
            }
            finally { blocked.Dispose(); }
        }

        // Task bodies and their operator positions.
        var people = new HashSet<Node3D>(
            (mc.Mission?.PersonTasks ?? System.Array.Empty<string>()).Select(PersonTaskOrder.Parse).Select(PersonPositionSource)
                .Where(n => n is not null));
        foreach (var taskBody in mc.Descendants<Node3D>().Where(StationarySceneTaskBody)) {
            checkedTasks++;
            var exclude = Exclusions(taskBody);
            // Guards are tested at their post rather than where they stand: each own shape is
            // moved by the offset. For example, a guard at (3,0,2) with post (5,0,2) gets an
            // offset of (2,0,0).
            var offset = taskBody is GuardBrain g ? g.PostPosition - g.GlobalPosition : Vector3.Zero;
            var bodyIssues = BlockingRawIssues(taskBody, offset, exclude);
            if (bodyIssues.Length != 0)
                Record(taskBody, "task-body", taskBody.GlobalPosition + offset, bodyIssues, null);
            // Guards get no operator check; only other interactables do.
            if (taskBody is IInteractable interact and not GuardBrain) {
                var operatorIssues = OperatorIssues(interact.InteractionPoint, exclude);
                if (operatorIssues.Length != 0)
                    Record(taskBody, "task-operator", interact.InteractionPoint, operatorIssues, null);
            }
        }
        // Destination markers: the marker itself and samples around it must leave
        // room for an operator.
        foreach (var marker in mc.Descendants<Node3D>().Where(n => n.GetType().GetField(
            "Mission", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.FieldType == typeof(Vector3))) {
            checkedTasks++;
            var exclude = Exclusions(marker);
            // The samples are the centre plus four points 0.48 away at 0, 90, 180 and 270 degrees.
            // For example, a marker at the origin gives about (0.48,0,0), (0,0,0.48), (-0.48,0,0)
            // and (0,0,-0.48). Each failing sample is recorded separately.
            var samples = new[] { marker.GlobalPosition }
                .Concat(Enumerable.Range(0, 4).Select(i =>
                {
                    float a = Mathf.Tau * i / 4f;
                    return marker.GlobalPosition + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.48f;
                }))
                .Distinct();
            foreach (var s in samples) {
                var destinationIssues = OperatorIssues(s, exclude);
                if (destinationIssues.Length != 0)
                    Record(marker, "destination", s, destinationIssues, null);
            }
        }
        // The report is written even when empty, so each run overwrites the last one; the mission
        // number is padded to two digits, so 5 becomes "05".
        System.IO.File.WriteAllText(
            $"/tmp/cortex-taskspace-{mc.Mission.Number:00}.json",
            System.Text.Json.JsonSerializer.Serialize(issues, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // The throw comes after the write, so the file is there to read when the check fails.
        if (issues.Count > 0)
            throw new System.Exception($"{mc.Mission.Code}: {issues.Count} task geometry overlaps; see /tmp/cortex-taskspace-{mc.Mission.Number:00}.json");
        Log($"ok: {mc.Mission.Code}: {checkedTasks} task bodies, operator positions and destination slots clear solid geometry");

        // ---- the probes; they share this run's space, operator capsule and report ----

        // One blocked task in the report: its node, what was checked, where, what is in the way
        // and which of its own instanced art was ignored.
        void Record(Node3D node, string kind, Vector3 at, string[] blockers, string[] ignoredArt) =>
            issues.Add(new { node = node.GetPath().ToString(), kind, at = new[] { at.X, at.Y, at.Z }, blockers,
                ignoredArt = ignoredArt ?? System.Array.Empty<string>() });

        // Resolves the order's path relative to the controller; this yields null when there is no
        // such node, and those entries are filtered out of people.
        Node3D PersonPositionSource(PersonTaskOrder order) => mc.GetNodeOrNull<Node3D>(order.Path);

        // Bodies that stay where the scene put them: the task people, pods, captives and posted
        // guards. Agents, civilians and patrols move, so they are left out.
        bool StationarySceneTaskBody(Node3D n) => n is not (EnforcerAgent or CivilianCrowdAgent) &&
            (people.Contains(n) || n is CarryablePod or CaptiveVip ||
             n is GuardBrain g && (g.IsHoldingPost || g.Duty is GuardDuty.Garrison or GuardDuty.Hold));

        // The node's own bodies, left out of every query about it.
        Godot.Collections.Array<Rid> Exclusions(Node3D n) =>
            new(n.Descendants<CollisionObject3D>().Prepend(n as CollisionObject3D).Where(c => c != null).Select(c => c.GetRid()));

        // Only enabled shapes with a resource whose parent is a PhysicsBody3D count, so shapes
        // under an Area3D are skipped.
        IEnumerable<CollisionShape3D> OwnShapes(Node3D n) =>
            n.Descendants<CollisionShape3D>().Where(c => !c.Disabled && c.Shape != null && c.GetParent() is PhysicsBody3D);

        // Paths of the layer-1 solids a shape placed there overlaps.
        string[] Hits(Resource shape, Transform3D at, Godot.Collections.Array<Rid> exclude)
        {
            // Mask 1 limits hits to layer-1 solids, and the exclusions keep the node from
            // colliding with itself.
            using var query = new PhysicsShapeQueryParameters3D { Shape = shape, Transform = at, CollisionMask = 1u, Exclude = exclude };
            // Colliders that are not Nodes are dropped, and Distinct folds several shapes of one
            // body into a single path.
            return space.IntersectShape(query).Select(hit => hit["collider"].AsGodotObject() is Node n ? n.GetPath().ToString() : null)
                .Where(path => path != null).Distinct().ToArray();
        }

        // Solids overlapping the node's own collision shapes, moved by offset.
        string[] BlockingRawIssues(Node3D body, Vector3 offset, Godot.Collections.Array<Rid> exclude) =>
            OwnShapes(body).SelectMany(c => Hits(c.Shape, new Transform3D(c.GlobalBasis, c.GlobalPosition + offset), exclude)).Distinct().ToArray();

        // Solids an operator standing at feet would stand in; the capsule is lifted clear of the floor.
        string[] OperatorIssues(Vector3 feet, Godot.Collections.Array<Rid> exclude) =>
            Hits(operatorShape, new Transform3D(Basis.Identity, feet + Vector3.Up * 0.9f), exclude);

        // Instanced art ("Blender…" pieces such as room walls) that has no collision of its own,
        // so the physics probes cannot see it.
        IEnumerable<Node3D> Decorations() => mc.Descendants<Node3D>()
            .Where(d => d.Name.ToString().StartsWith("Blender", System.StringComparison.Ordinal) && !d.Descendants<CollisionObject3D>().Any());

        // Other nodes' instanced art whose mesh bounds hold one of the node's shape centres.
        string[] InstancedDecorationRawIssues(Node3D n, Vector3 offset)
        {
            // Each own shape centre, moved by the offset, is a probe point; a node with no shapes
            // probes its own position instead.
            var probes = OwnShapes(n).Select(c => c.GlobalPosition + offset).DefaultIfEmpty(n.GlobalPosition + offset).ToArray();
            // Art under the node itself is skipped; for each remaining piece, the piece and every
            // visual descendant are tested against all probe points.
            return Decorations().Where(d => !n.IsAncestorOf(d) &&
                    d.Descendants<VisualInstance3D>().Prepend(d as VisualInstance3D).Any(v => v != null && probes.Any(p => Inside(v, p))))
                .Select(d => d.GetPath().ToString()).ToArray();
        }

        // The node's own instanced art (under it or under one of its excluded bodies), which the
        // checks ignore; the report names it.
        string[] InstancedDecorationExclusions(Node3D n, Godot.Collections.Array<Rid> exclude) =>
            Decorations().Where(d => n.IsAncestorOf(d) ||
                    exclude.Any(rid => d.GetParent() is CollisionObject3D body && body.GetRid() == rid))
                .Select(d => d.GetPath().ToString()).ToArray();

        // Moves the point into the instance's local space with the affine inverse, shifts it by
        // the AABB origin and tests each axis against the size, boundaries included. For example,
        // with box position (-1,0,-1) and size (2,2,2), local (0.5,1,0) becomes (1.5,1,1), which
        // is inside.
        static bool Inside(VisualInstance3D v, Vector3 p)
        {
            var box = v.GetAabb();
            var local = v.GlobalTransform.AffineInverse() * p - box.Position;
            return local.X >= 0 && local.Y >= 0 && local.Z >= 0 && local.X <= box.Size.X && local.Y <= box.Size.Y && local.Z <= box.Size.Z;
        }
    }

    async Task RunWorldAssets()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        // A first-wave delay of 9999 seconds keeps waves from starting during the checks.
        mc.FirstWaveDelay = 9999f; // no encounters during the visual checks

        await CheckInfrastructureAssets();
        // Stall0 must have a BlenderStall child and a hidden Body/Mesh, and must keep a box
        // collider of exactly 2.6 × 1 × 1.4 (approximately equal).
        var stall = Find<Node3D>("Stall0");

        // The imported asset must change only how the physics child is seen.
        if (!stall.HasNode("BlenderStall") || stall.GetNode<MeshInstance3D>("Body/Mesh").Visible
                || stall.GetNode<CollisionShape3D>("Body/Shape").Shape is not BoxShape3D box
                || !box.Size.IsEqualApprox(new Vector3(2.6f, 1f, 1.4f)))
            throw new System.Exception("stall artwork must replace the box visual while retaining its collider");

        // At least one node whose name starts with BlenderVendingMachine must exist.
        if (mc.Descendants<Node3D>().Count(n => n.Name.ToString().StartsWith("BlenderVendingMachine")) < 1)
            throw new System.Exception("street furnishing set is missing from M05");

        var terminal = mc.Descendants<HackableTerminal>().First();
        // Only the first terminal is checked; it needs Blender_terminal and a CollisionShape3D
        // with a shape resource.
        if (!terminal.HasNode("Blender_terminal") || terminal.GetNode<CollisionShape3D>("CollisionShape3D").Shape is null)
            throw new System.Exception("terminal must retain its interaction collider and imported housing");
        Log("ok: imported street props and terminals retain gameplay collision");

        // Exact modular kit, façade asset and animated gate.
        var building = mc.Descendants<CutawayBuilding>().First(b => b.Floors > 1 && b.Footprint.X >= 10f);
        // The building checked is the first with more than one floor and a footprint X of at least
        // 10.
        var windowModule = building.FindChild("Blender_window_module", true, false) as Node3D;
        var rooftopAccent = building.FindChild("Blender_rooftop_plant", true, false) as Node3D;
        if (windowModule is null || rooftopAccent is null) throw new System.Exception("façade and roof modules are missing");
        // Kit pieces are Blender_ nodes carrying cutaway_floor metadata; the loop then requires a
        // corner pier, plinth panel and parapet among them.
        var cutawayGeometry = building.Descendants<Node3D>().Where(n => n.HasMeta("cutaway_floor") && n.Name.ToString().StartsWith("Blender_")).ToArray();
        foreach (var asset in new[] { "corner_pier", "plinth_panel", "parapet" })
            if (!cutawayGeometry.Any(n => n.Name.ToString().StartsWith("Blender_" + asset)))
                throw new System.Exception("building kit is missing " + asset);
        // No kit piece may hold any collision object, and every surface needs a ShaderMaterial
        // whose floor_height equals the piece's cutaway_floor (0 when absent) and whose
        // building_bounds exactly equals WorldBoundsXZ.
        foreach (var n in cutawayGeometry) {
            if (n.Descendants<CollisionObject3D>().Any()) throw new System.Exception("architectural ornament must not alter navigation collision");
            foreach (var mesh in n.Descendants<MeshInstance3D>())
                if (mesh.Mesh is not null)
                    for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); ++i)
                        if (mesh.GetActiveMaterial(i) is not ShaderMaterial m || m.GetShaderParameter("floor_height").AsSingle() != (float)n.GetMeta("cutaway_floor", 0).AsInt32() || m.GetShaderParameter("building_bounds").AsVector4() != building.WorldBoundsXZ)
                            throw new System.Exception("building kit must follow its owning floor and cutaway bounds");
        }
        Log("ok: modular building kit follows floor cutaways without adding collision");
        // Façade surfaces must use a shader whose path ends in building_cutaway.gdshader with
        // matching bounds; floor_height is not checked here.
        foreach (var facadeAsset in new[] { windowModule, rooftopAccent }) {
            foreach (var mesh in facadeAsset.Descendants<MeshInstance3D>())
                if (mesh.Mesh is not null)
                    for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); ++s)
                        if (mesh.GetActiveMaterial(s) is not ShaderMaterial m || m.Shader.ResourcePath.EndsWith("building_cutaway.gdshader") != true || m.GetShaderParameter("building_bounds").AsVector4() != building.WorldBoundsXZ)
                            throw new System.Exception("imported façade surfaces must share the owning building's cutaway bounds");
        }
        // The first closed gate is taken; First throws if every gate is already open.
        var gate = mc.Descendants<SecurityGate>().First(g => !g.IsOpen);
        var leaf = gate.GetNode<Node3D>("Blender_security_gate");
        gate.Open();
        // Waits up to 8 seconds for the leaf to drop within 0.1 of a full lowering. For example, a
        // Size.Y of 3 needs Y below -2.9.
        await WaitFor(() => leaf.Position.Y < -gate.Size.Y + 0.1f, 8.0, "imported gate lowers fully when opened");
        // Once the leaf is down, the gate's Shape must be disabled.
        if (!gate.GetNode<CollisionShape3D>("Shape").Disabled)
            throw new System.Exception("open gate still blocks navigation");
        Log("ok: façade cutaways and animated gate clearance are preserved");

        // Every weapon variant must actually instantiate and add the imported subassembly.
        foreach (var key in new[] { "pkd_blaster", "service_pistol", "rotary_minigun", "gauss_cannon", "rail_rifle", "stun_tether", "persuadertron_array" })
        {
            // Each weapon key is built with the same tint.
            var built = WeaponVisualBuilder.Build(key, new Godot.Color("#FF9E00"));
            // Each built weapon is added under the controller, tested, then queued for freeing at
            // the end of its iteration.
            mc.AddChild(built.Root);
            // The imported subassembly must exist, and the weapon must hold at least two mesh
            // instances in total.
            bool imported = built.Root.HasNode("Blender_" + key)
                && built.Root.Descendants<MeshInstance3D>().Count() >= 2;
            if (!imported) throw new System.Exception($"{key}: imported weapon is incomplete");
            // Minigun rotor is its own articulated barrel-head; it must remain a
            // dedicated node so firing visually spins the cluster.
            if (key == "rotary_minigun")
            {
                // The minigun also needs a SpinningBarrelGroup and the underslung heavy pose.
                if (built.SpinningBarrelGroup is null || !built.IsUnderslungHeavy)
                    throw new System.Exception("minigun needs its independent barrel rotor and heavy pose");
            }
            built.Root.QueueFree();
        }

        // Enemy: imported silhouette, original physics children intact.
        var spinner = Tree.GetNodesInGroup("spinners").OfType<SpinnerPatrolAi>().First();
        // The first Spinner in the group must keep its Searchlight and Hitbox beside the imported
        // model.
        if (!spinner.HasNode("Model/BlenderSpinner") || !spinner.HasNode("Searchlight") || !spinner.HasNode("Hitbox"))
            throw new System.Exception("Spinner must retain searchlight and target hitbox");

        // Waits up to 12 seconds for any civilian to join the group.
        await WaitFor(() => Tree.GetNodesInGroup("civilians").Count > 0, 12, "crowd spawns with the new visuals");
        // Each civilian needs a BlenderCharacter with a Canopy node somewhere beneath it.
        foreach (var c in Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>())
            if (!c.HasNode("Model/BlenderCharacter") || c.GetNode("Model/BlenderCharacter").FindChild("Canopy", true, false) is null)
                throw new System.Exception("civilian lacks its imported articulated body or umbrella");
        Log("ok: all seven weapon types, Spinner attachments and civilian variants load in the mission");
    }
}
