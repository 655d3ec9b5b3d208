using System.Linq;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.Vfx;
using CortexZero.World;
using Godot;
using FileAccess = Godot.FileAccess;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    /// <summary>The scenario named by --autotest=; GameManager sets it before adding the node.</summary>
    public string Scenario { get; set; }

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        // Tour scenarios run at normal speed; everything else runs three times faster.
        TimeScaleController.DevTimeMultiplier = Scenario.StartsWith("tour") ? 1f : 3f;
        // Briefings are shown only for scenarios starting with "tourbrief" and for "briefing"
        // itself.
        GameManager.SkipBriefings = !Scenario.StartsWith("tourbrief") && Scenario != "briefing";
        var missionId = Scenario switch
        {
            "m01" => "act1_m01",
            "m06" or "radar" or "guidance" or "m06decoy" or "m06noodles" or "m06recover" or "m06layout"
                or "m06escape" or "m06population" or "m06handover" or "m06lost" or "m06suspicion" or "tour06" => "act2_m06",
            "m02" or "tour02" => "act1_m02",
            "m04" => "act1_m04",
            "tour05" => "act2_m05",
            "tourwing01" => "act1_m01",
            "tourdepot02" => "act1_m02",
            "toureast03" => "act1_m03",
            "m03" or "towdebug" or "tourvesper" or "m03lethal" or "tour03" or "loud03" => "act1_m03",
            "tourbrief01" => "act1_m01",
            "m07" => "act2_m07",
            "m08" => "act2_m08",
            "m09" => "act3_m09",
            "m10" => "act3_m10",
            "m11" => "act3_m11",
            "warden01" or "fight01" or "heavy01" or "steam01" or "blaze01" or "loud01" => "act1_m01",
            "m22kill" => "act6_m22",
            _ => "act2_m05",
        };
        // This rename happens after the mission switch, so the scenario still loads act1_m01 but
        // from here on counts as the plain briefing tour.
        if (Scenario == "tourbrief01")
            Scenario = "tourbrief";
        if (Scenario == "m20visibility")
            missionId = "act5_m20";
        if (Scenario == "m10walls")
            missionId = "act3_m10";
        if (Scenario == "m19sync")
            missionId = "act5_m19";
        if (Scenario == "m19edges")
            missionId = "act5_m19";
        if (Scenario is "m12lethal" or "m12mixed" or "m12late" or "m12subdue" or "m12hold")
            missionId = "act3_m12";

        string MissionId(int number) => GameManager.Instance.Missions.First(m => m.Number == number).Id;

        // Three-character names such as "m14" map by mission number once the number is 12 or more;
        // lower numbers use the switch above.
        if (Scenario.Length == 3 && Scenario[0] == 'm' && int.TryParse(Scenario[1..], out var missionNumber) && missionNumber >= 12)
            missionId = MissionId(missionNumber);
        foreach (var prefix in new[] { "targets", "taskspace", "ramps", "tactics", "persons" })
        {
            // Prefix plus a number, for example "ramps15", loads mission number 15; First throws
            // if no mission has that number.
            if (Scenario.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(Scenario[prefix.Length..], out var number))
                missionId = MissionId(number);
        }
        if (Scenario.StartsWith("tourmap") && int.TryParse(Scenario[7..], out var tourMission))
            missionId = MissionId(tourMission);
        // Screenshot scenarios keep the mission chosen so far when ShotMission returns null.
        if (Scenario.StartsWith("shot-"))
            missionId = ShotMission(Scenario) ?? missionId;
        // Deferred so the mission begins after this node has finished entering the tree.
        CallDeferred(MethodName.Begin, missionId);
    }

    /// <summary>Drives the walk rig by hand at several speeds, model scales and frame
    /// rates and checks that supporting boots stay on the floor without sliding or
    /// tilting, that the gait lifts its feet, and that a blocked character stops
    /// stepping.</summary>
    void CheckGroundedGait(CharacterBody3D body)
    {
        var rig = body.GetNode<CharacterVisualRig>("Model/CharacterVisualRig");
        var blenderModel = body.GetNode<Node3D>("Model/BlenderCharacter");
        var boots = new[] { (Node3D)blenderModel.FindChild("AnkleL", true, false), (Node3D)blenderModel.FindChild("AnkleR", true, false) };
        // The rig and the AI are switched off while we drive the stride by hand: the AI
        // would shove the body, and the rig would resample the driven speed every frame.
        var home = (body.GlobalPosition, body.Rotation, body.Scale, body.Velocity);
        rig.SetProcess(false);
        body.SetPhysicsProcess(false);
        try
        {
            // (speed, model scale, delta, heading, snap). Snapping from standstill
            // straight into a full stride step is the recorded slide failure.
            var cases = new (float speed, float modelScale, float delta, float heading, bool snap)[]
            {
                (0.6f, 0.8f, 1f / 60, 0, false),                  // slow walk, small model
                (3.4f, 1f, 1f / 60, Mathf.Pi / 2, false),         // run, turned heading
                (5.5f, 1.25f, 1f / 120, 0, false),                // fast, large model
                (5.5f, 1f, 1f / 240, Mathf.Pi, false),            // ...and back down
                (3.4f, 1f, 1f / 120, 0, true),                    // snap from rest
            };
            foreach (var (speed, modelScale, delta, heading, snap) in cases)
            {
                body.Position = new Vector3(160, 0, 160);
                body.Scale = Vector3.One * modelScale;
                body.Rotation = Vector3.Zero;
                // A first tick with the body already at the test spot, so the recorded plant
                // positions and support flags come from the reset pose rather than the previous
                // case.
                rig._Process(delta);                        // let it find its level first
                var planted = boots.Select(a => a.GlobalPosition).ToArray();
                var supportedBefore = new[] { rig.IsFootSupporting(0), rig.IsFootSupporting(1) };
                var supportedFrames = 0;
                var highestLift = 0f;
                for (var f = 0; f < 480; f++)
                {
                    // The body yaws slowly as it walks, 0.15 rad per simulated second, so a foot
                    // that follows the body's turn instead of staying planted also shows up as a
                    // slide.
                    body.Rotation = new Vector3(0, f * delta * 0.15f, 0);
                    // In snap mode the stride alternates between double speed on even frames and a
                    // full stop on odd ones, so the average pace matches the other cases but each
                    // moving frame jumps straight from rest.
                    var stepDistance = snap ? (f % 2 == 0 ? speed * delta * 2f : 0f) : speed * delta;
                    body.GlobalPosition += Vector3.Forward.Rotated(Vector3.Up, heading + body.Rotation.Y) * stepDistance;
                    body.Velocity = Vector3.Zero;
                    rig._Process(delta);
                    for (var i = 0; i < 2; i++)
                    {
                        var pos = boots[i].GlobalPosition;
                        // The floor line sits 0.0805 units above the body origin, scaled with the
                        // model: at scale 1.25 a supporting boot must be within 0.002 of origin Y
                        // plus 0.1006.
                        var floorY = body.GlobalPosition.Y + 0.0805f * modelScale;
                        highestLift = Mathf.Max(highestLift, pos.Y - floorY);
                        // The first 60 frames are excluded from every check so the rig can settle
                        // into a stride before its feet are judged.
                        if (f > 60 && rig.IsFootSupporting(i) && Mathf.Abs(pos.Y - floorY) > 0.002f)
                            throw new Exception($"{body.Name}: supporting boot is not on the ground");
                        // Slide is measured frame to frame, and only while the foot was supporting
                        // on both the previous frame and this one, so the touchdown frame is never
                        // counted as slipping.
                        if (f > 60 && supportedBefore[i] && rig.IsFootSupporting(i) && pos.DistanceTo(planted[i]) > 0.002f)
                            throw new Exception($"{body.Name}: planted boot slides at {speed}m/s (frame {f}, {pos.DistanceTo(planted[i]):0.0000}m, height {pos.Y - floorY:0.0000}m)");
                        if (f > 60 && supportedBefore[i] && rig.IsFootSupporting(i)) supportedFrames++;
                        var orientation = boots[i].GlobalBasis.Orthonormalized();
                        if (orientation.Y.Dot(Vector3.Up) < 0.995f)
                            throw new Exception($"{body.Name}: boots tilt through the floor");
                        planted[i] = pos;
                        supportedBefore[i] = rig.IsFootSupporting(i);
                    }
                }
                // Across the 420 judged frames the feet need at least 100 foot-frames of continued
                // support, and some boot must rise at least 0.05 times the model scale above the
                // floor line.
                if (supportedFrames < 100 || highestLift < 0.05f * modelScale)
                    throw new Exception($"{body.Name}: gait needs sustained support and lifted returns ({supportedFrames} supports, {highestLift} lift)");
                // Walking into a wall just locks the feet under the body: a velocity
                // without any movement must not keep the feet stepping.
                body.Velocity = Vector3.Forward * speed;
                for (var f = 0; f < 120; f++) rig._Process(delta);
                // The first 120 ticks let the feet come to rest; only the second 120 are required
                // to hold still within 0.002.
                var restingAt = boots.Select(a => a.GlobalPosition).ToArray();
                for (var f = 0; f < 120; f++) rig._Process(delta);
                if (boots.Where((_, i) => boots[i].GlobalPosition.DistanceTo(restingAt[i]) > 0.002f).Any())
                    throw new Exception($"{body.Name}: blocked character keeps stepping");
            }
        }
        finally
        {
            // Restored in finally so a failed check still hands the body back where it was, with
            // its rig and physics running again.
            body.GlobalPosition = home.Item1;
            body.Rotation = home.Item2;
            body.Scale = home.Item3;
            body.Velocity = home.Item4;
            // One tick with the rig at the restored pose, before normal processing resumes.
            rig._Process(1.0 / 60);
            rig.SetProcess(true);
            body.SetPhysicsProcess(true);
        }
    }

    // Vance and a guard crouch behind matching barriers: each may only be hit while
    // firing, and both must get the same cover penalty.
    async Task RunCoverDuel()
    {
        // Agents in ghost mode and a very long first-wave delay keep the rest of the mission from
        // intruding on the duel.
        EnforcerAgent.GhostMode = true;
        MissionController.Current.FirstWaveDelay = 9999f;
        var scene = Tree.CurrentScene!;
        var origin = new Vector3(600, 0, 600);
        var cover = GD.Load<PackedScene>("res://scenes/environment/CoverBarrier.tscn");
        var guardSide = cover.Instantiate<Node3D>();    // the side the guard ducks behind
        var vanceSide = cover.Instantiate<Node3D>();
        scene.AddChild(guardSide);
        scene.AddChild(vanceSide);
        guardSide.GlobalPosition = origin;
        // The two barriers stand 12 units apart on Z; each unit takes a cover point facing the
        // other barrier.
        vanceSide.GlobalPosition = origin + new Vector3(0, 0, 12);
        await Wait(0.2);
        var guardCover = TakeFirstCoverPoint(guardSide, vanceSide.GlobalPosition);
        var vanceCover = TakeFirstCoverPoint(vanceSide, guardSide.GlobalPosition);
        var vance = Agent("Vance");
        // Walkers are excluded, so this needs a living stationary guard in the loaded mission.
        var guard = Tree.GetNodesInGroup("guards").OfType<GuardBrain>().First(g => g.IsAlive && !g.IsWalker);
        foreach (var unit in new Node3D[] { vance, guard })
            unit.ProcessMode = ProcessModeEnum.Disabled;
        guard.GlobalPosition = guardCover.GlobalPosition;
        vance.GlobalPosition = vanceCover.GlobalPosition;
        guard.LookAt(vance.GlobalPosition with { Y = guard.GlobalPosition.Y }, Vector3.Up);
        vance.LookAt(guard.GlobalPosition with { Y = vance.GlobalPosition.Y }, Vector3.Up);
        await Wait(0.2);
        // Seat each of them behind the low wall the way the movement machine would have.
        foreach (var (unit, point) in new[] { ((Node3D)vance, vanceCover), ((Node3D)guard, guardCover) })
        {
            point.Occupant = unit;
            // CurrentCover is set by reflection, the way the movement machine would have set it.
            unit.GetType().GetProperty("CurrentCover").SetValue(unit, point);
        }
        // Keep the weapons live while their owners are disabled.
        guard.Weapons.ProcessMode = vance.Weapons.ProcessMode = ProcessModeEnum.Always;
        guard.Velocity = vance.Velocity = Vector3.Zero;
        if (vance.EquippedWeapon == null || guard.Weapons.Weapon == null)
            throw new Exception("duel needs both sides armed");
        if (Hittable(vance.Weapons, guard) || Hittable(guard.Weapons, vance))
            throw new Exception("both crouched behind low cover: neither side should have a shot (" + Elevations(vance, guard) + ")");
        if (!vance.Weapons.CanPinBehindCover(guard))
            throw new Exception("Vance should be able to hold aim on the guard's barrier");
        Log("ok: crouched behind low cover, neither side can be hit - and Vance can hold aim on the guard's barrier");
        // The guard breaks cover to fire, and Vance - however he crouches - is suddenly
        // looking across the top of the barrier. Same the other way round.
        guard.Weapons.ConsumeShot(1f);
        if (!Hittable(vance.Weapons, guard) || Hittable(guard.Weapons, vance))
            throw new Exception("a guard firing from cover must rise into Vance's line of fire (" + Elevations(vance, guard) + ")");
        // 1.1 seconds covers the rise easing back down.
        await Wait(1.1f);                               // the rise easing out
        if (Hittable(vance.Weapons, guard))
            throw new Exception("the guard should duck back once he stops firing");
        Log("ok: a guard firing from cover is exposed while he shoots, then safe again");
        vance.Weapons.ConsumeShot(1f);
        if (!Hittable(guard.Weapons, vance) || Hittable(vance.Weapons, guard))
            throw new Exception("Vance firing from cover must rise exactly like a guard does (" + Elevations(vance, guard) + ")");
        await Wait(1.1f);
        if (Hittable(guard.Weapons, vance))
            throw new Exception("Vance should duck back once he stops firing");
        var vanceReduction = CoverSystem.GetHitChanceReduction(vanceCover, vance.GlobalPosition, guard.GlobalPosition);
        var guardReduction = CoverSystem.GetHitChanceReduction(guardCover, guard.GlobalPosition, vance.GlobalPosition);
        // The reduction must be positive and equal on both sides, within float tolerance.
        if (vanceReduction <= 0 || !Mathf.IsEqualApprox(vanceReduction, guardReduction))
            throw new Exception($"cover penalties differ: vance {vanceReduction}, guard {guardReduction}");
        Log($"ok: Vance gets the same cover as the guard - exposed only while firing, {vanceReduction:P0} harder to hit");
    }

    // The barrier's first cover slot whose protected side faces the threat.
    static CoverPoint TakeFirstCoverPoint(Node3D barrier, Vector3 threat) =>
        barrier.Descendants<CoverPoint>().First(c => c.ProtectDirection.Dot(threat - c.GlobalPosition) > 0f);

    // A unit in low cover aims low (0.8 m) until its weapon is raised to fire, so a clear line to
    // its aim point is a shot.
    static bool Hittable(WeaponController shooter, ITargetable target) => shooter.HasLineOfSight(target);

    static string Elevations(EnforcerAgent vance, GuardBrain guard) =>
        $"Vance muzzle {vance.Weapons.MuzzlePosition.Y:0.00} aim {vance.AimPoint.Y:0.00}, " +
        $"guard muzzle {guard.Weapons.MuzzlePosition.Y:0.00} aim {guard.AimPoint.Y:0.00}";
}
