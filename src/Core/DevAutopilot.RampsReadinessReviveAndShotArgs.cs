/*
 * Developer fixtures that drive the game and throw an exception naming the broken expectation,
 * plus command-line helpers for screenshots. RunRamps finds sloped collision boxes, drops a
 * landing point past each end with RampLanding, and times every leg with CheckRampLeg, which fails
 * on a stall or on overtime. RunReadiness and RunRevivePriority add temporary nodes under the
 * mission controller, change stances or push input events, and poll the results with Wait and
 * WaitFor. The screenshot helpers read "--name=value" user arguments through ShotArg. ShotFloat,
 * ShotPoint, FrameShot, ApplyShotHud and SaveShot build on it, and ShotMission maps an m-code in
 * the scenario name to a mission id.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Data;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.Stealth;
using CortexZero.UI;
using CortexZero.World;

namespace CortexZero.Core;

/// <summary>
/// Developer fixture harness: drives a mission by injecting input as a mouse and keyboard
/// would, checks gameplay truths via the group APIs, and reports failures as exceptions.
/// </summary>
public partial class DevAutopilot : Node
{
    /// <summary>Drives an Enforcer and an enemy over every sloped ramp, in both directions,
    /// along the centre lane (and the quarter lanes for the ramps14 scenario).</summary>
    async Task RunRamps()
    {
        EnforcerAgent.GhostMode = true;
        var scene = Tree.CurrentScene;
        // Every guard in the "guards" group stops processing and has its sensor and avoidance
        // turned off, so the only things moving on a ramp are the two actors under test.
        foreach (var w in Tree.GetNodesInGroup("guards").OfType<GuardBrain>()) {
            w.Sensor.SensorEnabled = false;
            w.ProcessMode = ProcessModeEnum.Disabled;
            w.NavAgent.AvoidanceEnabled = false;
        }
        // Only the first squad agent is driven, and the rest are disabled and have avoidance
        // turned off.
        var agent = Squad.Agents.First();
        foreach (var other in Squad.Agents.Where(a => a != agent)) {
            other.ProcessMode = ProcessModeEnum.Disabled;
            other.NavAgent.AvoidanceEnabled = false;
        }
        // The test enemy waits at (140, 0, 140), away from the ramps, with its sensor off so that
        // it never reacts to the Enforcer.
        var enemy = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn").Instantiate<GuardBrain>();
        enemy.Position = new Vector3(140, 0, 140);
        scene.AddChild(enemy);
        enemy.Sensor.SensorEnabled = false;
        enemy.NavAgent.AvoidanceEnabled = false;
        agent.NavAgent.AvoidanceEnabled = false;
        // A ramp is a collidable box thinner than 0.5 whose local up axis has a dot product with
        // world up between 0.7 and 0.999. That is a tilt of roughly 2.6 to 45.6 degrees, so flat
        // floors and steep walls are left out.
        var ramps = scene.Descendants<BlockoutBox>()
            .Where(b => b.HasCollision && b.Size.Y < .5f && b.GlobalBasis.Y.Dot(Vector3.Up) is < .999f and > .7f)
            .ToArray();
        foreach (var ramp in ramps) {
            // The longer horizontal size is the slope direction. For example, a size of (6, 0.3,
            // 2) gives xRun true, a tangent of Right, a length of 6 and a width of 2.
            bool xRun = ramp.Size.X > ramp.Size.Z;
            var tangent = xRun ? Vector3.Right : Vector3.Back;
            float length = xRun ? ramp.Size.X : ramp.Size.Z;
            // This is the centre of the top surface: the origin moved half the thickness along the
            // tilted up axis.
            var center = ramp.GlobalPosition + ramp.GlobalBasis.Y * ramp.Size.Y / 2;
            // half runs in world space from the centre to one end of the slope, so centre ± half
            // are the two ends.
            var half = ramp.GlobalBasis * tangent * length / 2;
            // run is a flat unit vector along the slope, and adding it past each end puts the
            // landing one unit out onto the floor beyond the ramp.
            var run = new Vector3(half.X, 0, half.Z).Normalized();
            var width = xRun ? ramp.Size.Z : ramp.Size.X;
            var wide = ramp.GlobalBasis * (xRun ? Vector3.Back : Vector3.Right);
            // A lane shifts the path sideways by width × lane along the box's other axis. With a
            // width of 2, the ±0.25 lanes sit 0.5 units off the centre line.
            var lanes = Scenario == "ramps14" ? new float[] { -.25f, 0, .25f } : new float[] { 0 };
            foreach (float lane in lanes) {
                var lowEnd = RampLanding(center - half - run + wide * width * lane);
                var highEnd = RampLanding(center + half + run + wide * width * lane);
                // Avoidance is on only for the off-centre lanes; the centre lane runs with it off
                // for both actors.
                agent.NavAgent.AvoidanceEnabled = enemy.NavAgent.AvoidanceEnabled = lane != 0;
                foreach (bool reverse in new[] { false, true }) {
                    var (start, goal) = reverse ? (highEnd, lowEnd) : (lowEnd, highEnd);
                    // Each leg first parks and disables the enemy, then re-enables the Enforcer,
                    // lifts it 0.05 above the start with zero velocity, and lets it settle for 0.2
                    // s before giving the order.
                    enemy.ProcessMode = ProcessModeEnum.Disabled;
                    enemy.GlobalPosition = new Vector3(140, 0, 140);
                    agent.ProcessMode = ProcessModeEnum.Inherit;
                    agent.StopOrders();
                    agent.GlobalPosition = start + Vector3.Up * .05f;
                    agent.Velocity = Vector3.Zero;
                    await Wait(.2);
                    agent.IssueMoveOrder(goal);
                    await CheckRampLeg(agent, goal, ramp.Name, reverse, .7f);
                    agent.StopOrders();
                    agent.ProcessMode = ProcessModeEnum.Disabled;  // leave the lane before the next leg
                    // The Enforcer is parked 5 units from the enemy's parking spot so that it is
                    // off the lane while the enemy runs the same leg.
                    agent.GlobalPosition = new Vector3(145, 0, 140);
                    // A fresh enemy replaces the old one on every leg. It is added at the goal and
                    // then moved to the start, and it gets no move order, so it has to reach the
                    // goal on its own within CheckRampLeg's limits.
                    enemy.QueueFree();
                    enemy = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn").Instantiate<GuardBrain>();
                    enemy.Position = goal;
                    scene.AddChild(enemy);
                    enemy.Sensor.SensorEnabled = false;
                    enemy.NavAgent.AvoidanceEnabled = lane != 0;
                    enemy.GlobalPosition = start + Vector3.Up * .05f;
                    await CheckRampLeg(enemy, goal, ramp.Name, reverse, .7f);
                }
            }
            Log($"ok: {ramp.GetPath()} both ends, both directions, Enforcer and enemy");
        }
        // This frees the enemy from the last leg, or the first spawned one if no ramp matched; in
        // that case the log reports 0 ramps.
        enemy.QueueFree();
        Log($"ok: {ramps.Length} ramps traversed");
    }

    /// <summary>Settles a point onto the floor found between 0.5 above and 0.7 below it.</summary>
    Vector3 RampLanding(Vector3 point)
    {
        // The ray runs from 0.5 above the point to 0.7 below it against mask 1, so a floor more
        // than 0.7 below the point counts as missing.
        var space = ((Node3D)Tree.CurrentScene).GetWorld3D().DirectSpaceState;
        using var hit = PhysicsUtil.Ray(space, point + Vector3.Up * .5f, point + Vector3.Down * .7f, 1);
        if (hit.Count == 0) throw new Exception($"ramp has no landing at {point}");
        return hit["position"].AsVector3();
    }

    /// <summary>Waits a movement leg out, fails on a stall (a bump that stops progress) or overtime.</summary>
    async Task CheckRampLeg(CharacterBody3D actor, Vector3 goal, string ramp, bool reverse, float arrival)
    {
        float elapsed = 0, stalled = 0;
        // The time limit is half the straight-line distance plus 6 seconds. For example, a 10-unit
        // leg allows 11 s.
        var limit = actor.GlobalPosition.DistanceTo(goal) / 2 + 6;
        var previous = actor.GlobalPosition;
        // The loop exits as soon as the actor is within the arrival radius, so an actor that
        // already starts there returns at once.
        while ((actor.GlobalPosition - goal).Length() > arrival) {
            await ToSignal(Tree, SceneTree.SignalName.PhysicsFrame);
            float delta = (float)GetPhysicsProcessDeltaTime();
            elapsed += delta;
            // Only horizontal progress counts, so bobbing up and down on a slope never resets the
            // stall timer.
            var moved = actor.GlobalPosition - previous; moved.Y = 0;
            // Stall time builds up while horizontal speed stays below 0.2 units per second (less
            // than delta × 0.2 per frame), and it drops back to zero on any faster frame.
            stalled = moved.Length() < delta * .2f ? stalled + delta : 0;
            if (stalled > .8f || elapsed > limit)
                throw new Exception($"{ramp} reverse={reverse} {actor.GetType().Name} stuck/jittering at {actor.GlobalPosition}, goal={goal}, elapsed={elapsed:0.0}s");
            previous = actor.GlobalPosition;
        }
    }

    /// <summary>Room stealth and readiness: walls, cloak and concealed approaches hide an Enforcer,
    /// while drawn weapons nearby provoke a room guard into firing.</summary>
    async Task RunReadiness()
    {
        // Reinforcement and reserve waves are set to zero, and the existing guards, spinners and
        // squad agents are disabled. That leaves only the two guards posted below acting, against
        // a Vance who stands still.
        var mc = MissionController.Current; mc.ReinforcementWaves = 0;
        foreach (var zone in mc.Descendants<EncounterZone>()) zone.ReserveWaves = 0;
        foreach (var n in mc.Descendants<Node>().Where(n => n is GuardBrain or SpinnerPatrolAi)) n.ProcessMode = ProcessModeEnum.Disabled;
        foreach (var a in Squad.Agents) { a.StopOrders(); a.ProcessMode = ProcessModeEnum.Disabled; }
        var vance = Agent("Vance");
        var post = new Vector3(200, 0, 200);
        // The wall is centred 3 units +Z of the post and Vance stands 7 units +Z, so the wall lies
        // between Vance and the room guard's back.
        vance.GlobalPosition = post + new Vector3(0, 0, 7);   // behind the wall
        vance.SetStance(AgentStance.LowProfileConcealed);
        EnforcerAgent.GhostMode = false;
        AddBlockoutBox("ReadinessFloor", post + Vector3.Down * .5f, new(60, 1, 60));
        var wall = AddBlockoutBox("ReadinessWall", post + new Vector3(0, 2, 3), new(8, 4, .5f));
        var prefab = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
        // A solid blockout box of that size centred there: the room's floor and wall.
        Node3D AddBlockoutBox(string name, Vector3 centre, Vector3 size)
        {
            var box = new BlockoutBox { Name = name, Size = size, Position = mc.ToLocal(centre) };
            mc.AddChild(box);
            return box;
        }
        // A garrison guard posted there, facing its default -Z, away from Vance.
        GuardBrain PostGarrisonGuard(string name, Vector3 post)
        {
            var posted = prefab.Instantiate<GuardBrain>();
            posted.Name = name;
            posted.Duty = GuardDuty.Garrison;
            posted.Position = mc.ToLocal(post);
            mc.AddChild(posted);
            return posted;
        }
        var guard = PostGarrisonGuard("RoomDefender", post);
        var distant = PostGarrisonGuard("DistantDefender", post + Vector3.Right * 25);
        int shots = 0;
        // Every Fired event counts as a shot whether it hits or not.
        void Count(bool hit) => shots++;
        guard.Weapons.Fired += Count;
        await Wait(1);
        vance.SetStance(AgentStance.CombatDrawn);
        await Wait(1);
        // First stage: drawn weapons behind the wall must neither put the guard into Combat nor
        // draw a shot.
        if (guard.State == GuardState.Combat || shots != 0) throw new Exception("exposed weapons must not reveal an Enforcer through a wall");
        // With GhostMode on, the wall is removed, so only cloak now hides Vance.
        EnforcerAgent.GhostMode = true; wall.QueueFree();
        await Wait(1);
        if (guard.State == GuardState.Combat) throw new Exception("close awareness ignored cloak");
        EnforcerAgent.GhostMode = false;
        vance.SetStance(AgentStance.LowProfileConcealed);
        await Wait(1);
        // With the wall gone and GhostMode off, a concealed stance must leave the guard's
        // suspicion at zero.
        if (guard.State == GuardState.Combat || guard.Sensor.Suspicion > 0) throw new Exception("close awareness must preserve a concealed rear approach");
        // The camera sits at the post at eye height. Its check runs right after the stance change
        // with no wait, and it must not see Vance behind it.
        var camera = new VisionConeSensor { Kind = SensorKind.BiometricCamera, ShowCone = false, Position = post + Vector3.Up * 1.6f };
        mc.AddChild(camera);
        vance.SetStance(AgentStance.CombatDrawn);
        if (camera.CanPerceive(vance, out _)) throw new Exception("a camera gained rear vision");
        await WaitFor(() => shots > 0, 3, "garrison turns and fires at nearby drawn weapons without being attacked");
        // The guard 25 units away must stay out of Combat and within 1 unit of its post while the
        // room guard fires.
        if (distant.State == GuardState.Combat || distant.GlobalPosition.DistanceTo(distant.PostPosition) > 1)
            throw new Exception("room readiness recruited a distant garrison");
        Log("ok: drawn weapons provoke actual fire from a rear-facing room guard; walls, cloak, concealed approaches and distant posts remain respected");
        // a stunned guard must reacquire the still-visible armed threat and resume fire
        guard.ApplyStun(1);
        // After a 1-second stun, at least two more shots must follow within 5 s, which is more
        // than a single shot fired as the stun ends.
        int before = shots;
        await WaitFor(() => shots > before + 1, 5, "stunned defender reacquires the still-visible armed threat and resumes fire");
        Log("ok: a recovered guard confirms the threat again rather than remaining a sitting duck");
    }

    /// <summary>Revival owns its physical target: a waypoint overlaps the downed Enforcer, but
    /// mouse hover, mouse command and touch selection all resolve the downed Enforcer first.</summary>
    async Task RunRevivePriority()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        foreach (var n in mc.Descendants<Node>().Where(n => n is GuardBrain or SpinnerPatrolAi)) n.ProcessMode = ProcessModeEnum.Disabled;
        foreach (var zone in mc.Descendants<EncounterZone>()) zone.ReserveWaves = 0;
        foreach (var a in Squad.Agents) a.StopOrders();
        var vance = Agent("Vance"); var kovacs = Agent("Kovacs");
        // Kovacs is placed on the navmesh about 2.5 units from Vance, and a 60-second bleed-out
        // keeps him downed and revivable for the whole of each revive stage.
        kovacs.GlobalPosition = NavNear(vance.GlobalPosition + Vector3.Right * 2.5f);
        kovacs.Velocity = Vector3.Zero;
        kovacs.Health.BleedOutSeconds = 60;
        // The waypoint's radius of 5 is centred on Kovacs, so it overlaps both the body and the
        // floor around it.
        var waypoint = new MissionMoveTarget { Name = "ReviveOverlapWaypoint", DisplayName = "OVERLAPPING WAYPOINT", Radius = 5, Position = kovacs.GlobalPosition };
        mc.AddChild(waypoint);
        ((TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig")).SnapTo(kovacs.GlobalPosition);
        var router = (UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
        // Vance is selected so that he is the one sent to revive.
        Squad.Select(vance);
        kovacs.Health.ApplyDamage(99999f, 1, false);
        // let the downed pose settle before projecting the body
        await Wait(.3);
        // The pixel scale follows viewport height against 1080, with a floor of 0.5. For example,
        // 720 gives 0.667, while 360 is clamped to 0.5.
        float pixelScale = Mathf.Max(base.GetViewport().GetVisibleRect().Size.Y / 1080f, .5f);
        // The test point is the body's screen position offset to the right by 80% of the router's
        // scaled ReviveSnapPixels.
        var near = Screen(kovacs.GlobalPosition + Vector3.Up * .15f) + Vector2.Right * router.ReviveSnapPixels * pixelScale * .8f;
        var camera = base.GetViewport().GetCamera3D();
        var ro = camera.ProjectRayOrigin(near);
        // A raw physics ray through the test point must hit the waypoint first; otherwise the
        // overlap this fixture relies on would not exist and the priority checks below would prove
        // nothing.
        using var hit = PhysicsUtil.Ray(camera.GetWorld3D().DirectSpaceState, ro,
                                  ro + camera.ProjectRayNormal(near) * 600,
                                  router.SelectableEntityMask, null, true, false);
        if (hit.Count == 0 || hit["collider"].AsGodotObject() != waypoint)
            throw new Exception($"overlap fixture must reproduce a waypoint hit beside the downed body; actual={(hit.Count > 0 ? hit["collider"].AsGodotObject() : null)}");
        // Picking must return Kovacs at four points: the test point, his aim point, 2.5 above him,
        // and a floor point 1.05 to his right.
        if (router.PickEntity(near) != kovacs ||
            router.PickEntity(Screen(kovacs.AimPoint)) != kovacs ||
            router.PickEntity(Screen(kovacs.GlobalPosition + Vector3.Up * 2.5f)) != kovacs ||
            router.PickEntity(Screen(kovacs.GlobalPosition + Vector3.Right * 1.05f + Vector3.Up * .1f)) != kovacs)
            throw new Exception("revive must outrank overlapping waypoints at the body and its nearby floor ring");
        var action = Squad.DescribeTargetAction(kovacs);
        // Revival must report the Revive cursor and text containing "REVIVE", and the cursor
        // texture asset must load.
        if (action?.Cursor != TargetCursor.Revive || !action.Value.Text.Contains("REVIVE") ||
            GD.Load<Texture2D>("res://assets/ui/cursors/revive.svg") is null)
            throw new Exception("revive must have its own imported medical cursor");

        var hover = new InputEventMouseMotion { Position = near, GlobalPosition = near };
        Push(hover);
        // The cursor controller is found by name first, then as any descendant of the root; First
        // throws if there is none.
        var cursor = Tree.Root.FindChild("CursorController", true, false) as CursorController
                     ?? Tree.Root.Descendants<CursorController>().First();
        await WaitFor(() => cursor.CurrentKind == TargetCursor.Revive, 3, "hover previews the revive medical cross");
        if (!cursor.CurrentColor.IsEqualApprox(new Color("#3DDC97"))) throw new Exception("revive cursor must use medical green");
        Click(near, MouseButton.Left);
        await WaitFor(() => vance.InteractTarget == kovacs, 2, "mouse click dispatches a reviver instead of moving to the waypoint");
        await WaitFor(() => kovacs.IsAlive, 15, "mouse priority selection completes the revive");
        // Once Kovacs is revived, the same point must no longer yield both Kovacs and a Revive
        // action.
        if (router.PickEntity(near) == kovacs && Squad.DescribeTargetAction(kovacs) is { Cursor: TargetCursor.Revive })
            throw new Exception("revived Enforcer retained revive priority");
        Log("ok: a waypoint would win the physical hit, but revive wins hover and mouse action with its green medical cross, and completes normally");

        vance.StopOrders();
        kovacs.Health.ApplyDamage(99999f, 1, false);
        // A press followed by a release with the same index and position acts as a tap.
        Push(new InputEventScreenTouch { Index = 0, Pressed = true, Position = near });
        Push(new InputEventScreenTouch { Index = 0, Pressed = false, Position = near });
        await WaitFor(() => vance.InteractTarget == kovacs, 2, "touch tap chooses revival over the waypoint");
        await WaitFor(() => kovacs.IsAlive, 15, "touch priority selection completes the revive");
        vance.StopOrders();
        // waypoint selection remains normal away from a revivable body
        var outside = Screen(waypoint.GlobalPosition + Vector3.Forward * 3.5f);
        if (router.PickEntity(outside) != waypoint) throw new Exception("waypoints must remain selectable outside the revive target");
        // after bleed-out the same body must lose both its task and elevated selection
        kovacs.Health.BleedOutSeconds = .2f;
        kovacs.Health.ApplyDamage(99999f, 1, false);
        await WaitFor(() => kovacs.Health.IsDead, 3, "bleed-out ends revive eligibility");
        if (router.PickEntity(near) == kovacs) throw new Exception("a dead Enforcer retained revive priority");
        Log("ok: touch revival shares the priority, surrounding waypoint clicks still work, and revived/dead Enforcers release the rescue target");
    }

    #region Screenshot harness ---------------------------------------------

    /// <summary>The value of a --name= user argument, else the fallback.</summary>
    static string ShotArg(string name, string fallback = "") =>
        OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--" + name + "="))?[(name.Length + 3)..] ?? fallback;

    /// <summary>A numeric --name= argument, else the fallback.</summary>
    static float ShotFloat(string name, float fallback) =>
        float.TryParse(ShotArg(name), System.Globalization.CultureInfo.InvariantCulture, out float value)
            ? value : fallback;

    /// <summary>Mission id for an m-code (such as m05) in the scenario name, else null.</summary>
    static string ShotMission(string scenario)
    {
        // Only a dash-separated part that is exactly 'm' plus two characters is tried. For
        // example, "shot-m05-hud" yields code 5. First throws if no mission has that Number.
        foreach (var part in scenario.Split('-'))
            if (part.Length == 3 && part[0] == 'm' && int.TryParse(part[1..], out int code))
                return GameManager.Instance.Missions.First(m => m.Number == code).Id;
        return null;
    }

    void SaveShot(string suffix = null)
    {
        // The output folder defaults to the project's generated/shots folder in global form and is
        // created, along with any missing parents.
        string output = ShotArg("shot-out", ProjectSettings.GlobalizePath("res://generated/shots"));
        DirAccess.MakeDirRecursiveAbsolute(output);
        // Without a shot-name argument, the name is the scenario with its "shot-" prefix cut off,
        // which needs Scenario to be at least five characters long. A suffix is then added after a
        // hyphen.
        string name = (ShotArg("shot-name", Scenario["shot-".Length..]) + (suffix is null ? "" : "-" + suffix));
        var image = GetViewport().GetTexture().GetImage();
        string path = output + "/" + name + ".png";
        image.SavePng(path);
        Log($"shot saved {path} {image.GetWidth()}x{image.GetHeight()}");
    }

    /// <summary>
    /// The rig is looked up in the "camera_rig" group on every access.
    /// </summary>
    TacticalCameraRig Rig => (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");

    /// <summary>Snaps the rig to the given point, a --shot-at= point or a --shot-focus= node,
    /// then applies the zoom and orbit overrides.</summary>
    void FrameShot(Vector3? at = null, float zoom = 0, int orbit = 0)
    {
        // The point has three sources in rising precedence: the parameter, a three-part shot-at,
        // and a shot-focus node that is found. With no point, the rig is not moved. A three-part
        // shot-at that is not numeric throws.
        var override_ = ShotArg("shot-at").Split(',');
        if (override_.Length == 3)
            at = new(float.Parse(override_[0], System.Globalization.CultureInfo.InvariantCulture),
                     float.Parse(override_[1], System.Globalization.CultureInfo.InvariantCulture),
                     float.Parse(override_[2], System.Globalization.CultureInfo.InvariantCulture));
        string focus = ShotArg("shot-focus");
        if (focus.Length > 0 && MissionController.Current.FindChild(focus, true, false) is Node3D f)
            at = f.GlobalPosition;
        if (at is { } point) Rig.SnapTo(point);
        // A shot-zoom argument replaces the parameter, and a value of zero skips zooming.
        if ((zoom = ShotFloat("shot-zoom", zoom)) != 0) Rig.Zoom(zoom);
        // Orbit steps are truncated to an integer and applied one unit at a time toward zero. For
        // example, -3 makes three Orbit(-1) calls.
        for (int steps = (int)ShotFloat("shot-orbit", orbit); steps != 0; steps -= Math.Sign(steps))
            Rig.Orbit(Math.Sign(steps));
    }

    void ApplyShotHud()
    {
        // "0" hides every CanvasLayer under the root, "quiet" hides only a TransmissionViewport
        // control, and any other value, including the default "1", changes nothing.
        string hud = ShotArg("shot-hud", "1");
        if (hud == "0")
            foreach (CanvasLayer layer in Tree.Root.FindChildren("*", "CanvasLayer", true, false).Cast<CanvasLayer>())
                layer.Visible = false;
        else if (hud == "quiet")
            if (Tree.Root.FindChild("TransmissionViewport", true, false) is Control tv) tv.Visible = false;
    }

    /// <summary>
    /// A point from an argument: "x,y,z" wins, else a node name resolved anywhere beneath the
    /// mission root.
    /// </summary>
    static Vector3? ShotPoint(string arg)
    {
        string raw = ShotArg(arg);
        if (raw.Length == 0) return null;
        // Only exactly three comma-separated parts count as coordinates. Any other value, such as
        // "1,2", is looked up as a node name and throws if no Node3D has it.
        var v = raw.Split(',');
        if (v.Length == 3) return new Vector3(float.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture),
                                              float.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture),
                                              float.Parse(v[2], System.Globalization.CultureInfo.InvariantCulture));
        var node = MissionController.Current.FindChild(raw, true, false) as Node3D
                   ?? throw new Exception("no node named " + raw);
        return node.GlobalPosition;
    }
    #endregion
}
