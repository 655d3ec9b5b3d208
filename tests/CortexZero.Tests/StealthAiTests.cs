/*
 * Starts missions with the squad and checks how stealth sensors and enemy AI react to it: guard
 * vision with restricted zones, security cameras calling reinforcements, a hacked camera grid, the
 * guard state cycle, civilian panic, a spinner, and a boss that is subdued and towed out. Start,
 * Router, Click, Press, OnScreen, AddGuard and AddCivilian come from SquadTests through the static
 * import. Input is driven either by emitting router signals or by key presses. The tests then step
 * frames in bounded loops until the expected state appears, so a behaviour that never happens
 * fails an assertion instead of hanging.
 */
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.Stealth;
using CortexZero.World;
using Godot;
using Xunit;
using static CortexZero.Tests.SquadTests;

namespace CortexZero.Tests;

/// <summary>Stealth sensors and the AI, in a running mission with the squad they react to.</summary>
public class StealthAiTests
{
    [Fact]
    public void Job31_VisionConesCamerasAndRestrictedZones()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vance = mission.Squad.Agents[0];
        var guard = AddGuard(game, mission, "Watcher", new Vector3(-0.7f, 0, -8), facing: Vector3.Back);
        game.Seconds(1);
        // Zero suspicion and a patrol state are the baseline, taken before the restricted zone
        // exists.
        Assert.Equal(0f, guard.Sensor.Suspicion);
        Assert.Equal(GuardState.Patrol, guard.State);

        var zone = new RestrictedZone { Name = "Vault" };
        // The 6×3×6 box sits at the zone's origin, so it reaches 3 units in X and Z from that
        // point.
        zone.AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = new BoxShape3D { Size = new Vector3(6, 3, 6) } });
        game.Add(zone, mission);
        // The static query sees the position as restricted at once, but the agent's own flag only
        // updates after a frame.
        Assert.True(RestrictedZone.IsRestricted(game.Tree, vance.GlobalPosition));
        game.Step();
        Assert.True(vance.IsInRestrictedZone);
        // The loop allows up to 120 frames for the guard to escalate to combat, which raises one
        // red alarm.
        for (int i = 0; i < 120 && guard.State != GuardState.Combat; i++) game.Step();
        Assert.Equal(GuardState.Combat, guard.State);
        Assert.Equal(MissionController.AlarmState.Red, mission.AlarmLevel);
        Assert.Equal(1, mission.AlarmsRaised);
        // The point (-6, 0, 6) lies beyond the 3-unit half-width of the box, so after the move the
        // agent is no longer inside it.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(-6, 0, 6), false);
        game.Seconds(1.5);
        Assert.False(vance.IsInRestrictedZone);

        var gate = game.Add(new Marker3D { Name = "North_Gate", Position = new Vector3(40, 0, -40) }, mission);
        // The gate is tagged as a reinforcement spawn before the camera exists. The camera's
        // response is then expected to choose this marker.
        gate.AddToGroup("reinforcement_spawn");
        var camera = new SecurityCamera { Name = "Camera", Position = new Vector3(0, 3, 9) };
        var head = new Node3D { Name = "Head" };
        head.AddChild(new VisionConeSensor { Name = "VisionConeSensor" });
        camera.AddChild(head);
        game.Add(camera, mission);
        // The loop allows up to 600 frames for the camera to spot the squad and set a response
        // entry.
        for (int i = 0; i < 600 && mission.CameraResponseEntry == null; i++) game.Step();
        Assert.Same(gate, mission.CameraResponseEntry);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job31_HackedCameraGridGoesBlind()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        // The camera and the console share the "grid" link group, which lets the console's signal
        // disable the camera.
        var camera = new SecurityCamera { Name = "Camera", Position = new Vector3(0, 3, 9), LinkGroup = "grid" };
        var head = new Node3D { Name = "Head" };
        head.AddChild(new VisionConeSensor { Name = "VisionConeSensor" });
        camera.AddChild(head);
        game.Add(camera, mission);
        var console = game.Add(new HackableTerminal { Name = "GridConsole", Position = new Vector3(-4, 0, -5), Action = TerminalAction.Signal, LinkGroup = "grid" }, mission);
        game.Step();

        // The console is hacked by clicking its Label3D at the screen point where that label is
        // drawn.
        Click(OnScreen(game, console.GetChildren().OfType<Label3D>().Single().GlobalPosition));
        game.Seconds(6);
        Assert.True(console.IsUsed);
        Assert.True(camera.IsDisabled);
        // With the only camera disabled, drawing weapons for 3 seconds raises no alarm.
        Press(Key.R);
        game.Seconds(3);
        Assert.Equal(0, mission.AlarmsRaised);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job32_GuardsPatrolInvestigateFightAndSearch()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vance = mission.Squad.Agents[0];
        var route = game.Add(new PatrolRoute { Name = "Route" }, mission);
        route.AddChild(new Node3D { Name = "A", Position = new Vector3(12, 0, -30) });
        route.AddChild(new Node3D { Name = "B", Position = new Vector3(-12, 0, -30) });
        var guard = Scenes.Guard("Captain");
        guard.RoutePath = "../Route";
        guard.IsBoss = true;
        // The boss flag and 3000 health keep this guard alive through the fight, so the test can
        // watch it return to patrol.
        guard.BossHealth = 3000f;
        guard.Position = new Vector3(12, 0, -30);
        game.Add(guard, mission);
        var states = new List<GuardState>();
        guard.StateChanged += s => states.Add((GuardState)s);

        game.Seconds(6);
        // The route runs from X 12 to X -12, so X below 11 shows the guard has left point A.
        Assert.True(guard.GlobalPosition.X < 11f);
        var noise = guard.GlobalPosition + new Vector3(2, 0, 5);
        // Noise switches the guard to Investigate in the same call, with no frame stepped.
        EventBus.EmitNoise(noise, 10f, Faction.Player);
        Assert.Equal(GuardState.Investigate, guard.State);
        game.Seconds(8);
        Assert.Equal(GuardState.Patrol, guard.State);

        Router(game).EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(-8, 0, -27), false);
        game.Seconds(6.5);
        Press(Key.R);
        // Each phase waits at most 900 or 1200 frames: first for combat, then for the agent to go
        // down, then for the return to patrol.
        for (int i = 0; i < 900 && guard.State != GuardState.Combat; i++) game.Step();
        for (int i = 0; i < 900 && vance.IsAlive; i++) game.Step();
        Assert.True(vance.IsDowned);
        for (int i = 0; i < 1200 && guard.State != GuardState.Patrol; i++) game.Step();
        Assert.Equal(new[] { GuardState.Investigate, GuardState.Patrol }, states.Take(2));
        // Take(2) checks the first reaction. SkipWhile checks that combat is followed by exactly
        // search and then patrol.
        Assert.Equal(new[] { GuardState.Combat, GuardState.Search, GuardState.Patrol }, states.SkipWhile(s => s != GuardState.Combat));
        Assert.True(guard.IsAlive);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job32_CiviliansPanicFromDrawnWeaponsAndGunfire()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vance = mission.Squad.Agents[0];
        var near = AddCivilian(game, mission, new Vector3(3, 0, 3));
        var far = AddCivilian(game, mission, new Vector3(-20, 0, 10));
        game.Seconds(1);
        Assert.NotEqual(CivilianState.Panic, near.State);

        Press(Key.R);
        // Drawing a weapon panics the civilian 3 units away within 0.6 seconds. The one at (-20,
        // 0, 10) stays calm.
        game.Seconds(0.6);
        Assert.Equal(CivilianState.Panic, near.State);
        game.Seconds(2);
        Assert.True(near.GlobalPosition.DistanceTo(vance.GlobalPosition) > 10f);
        Assert.NotEqual(CivilianState.Panic, far.State);

        // The far civilian is sqrt(8² + 6²) = 10 units from this gunfire, well inside its 35-unit
        // radius, so it panics at once. It calms down within 10 seconds.
        EventBus.EmitNoise(new Vector3(-12, 0, 4), 35f, Faction.Player, isGunfire: true);
        Assert.Equal(CivilianState.Panic, far.State);
        game.Seconds(10);
        Assert.NotEqual(CivilianState.Panic, far.State);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job32_SpinnerLocksOnHuntsAndIsShotDown()
    {
        using var game = GameHost.Boot();
        var mission = Start(game, "act1_m02");
        var vance = mission.Squad.Agents[0];
        // The spinner starts 7 units from the agent and is tied to the "breach" objective, which
        // is completed when the spinner is destroyed.
        var spinner = new SpinnerPatrolAi { Name = "Spinner", Position = vance.GlobalPosition + new Vector3(0, 0, 7), ObjectiveId = "breach" };
        spinner.AddChild(new HealthAndArmor { Name = "HealthAndArmor" });
        spinner.AddChild(new SpotLight3D { Name = "Searchlight" });
        spinner.AddChild(new Node3D { Name = "Model" });
        game.Add(spinner, mission);
        game.Seconds(2);
        Assert.Equal(SpinnerState.Patrol, spinner.State);

        Press(Key.R);
        // Drawing a weapon near the spinner moves it from Patrol to Hunt within 600 frames and
        // raises at least one alarm.
        for (int i = 0; i < 600 && spinner.State == SpinnerState.Patrol; i++) game.Step();
        Assert.Equal(SpinnerState.Hunt, spinner.State);
        Assert.True(mission.AlarmsRaised >= 1);

        Press(Key.X);
        // After X is pressed, the agent is holding a weapon that destroys walls, which is the
        // weapon used to bring the spinner down.
        Assert.True(vance.EquippedWeapon.DestroysWalls);
        for (int i = 0; i < 900 && spinner.State != SpinnerState.Destroyed; i++) game.Step();
        Assert.Equal(SpinnerState.Destroyed, spinner.State);
        Assert.True(mission.IsObjectiveComplete("breach"));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job32_VesperBossSubduedAndTowedToTheDropship()
    {
        using var game = GameHost.Boot();
        var mission = Scenes.Play(game, "act1_m03", extractionAt: new Vector3(-12, 0, 8), input: true);
        var vance = mission.Squad.Agents[0];
        var vesper = new VesperBossAi { Name = "Vesper", Position = new Vector3(0, 0, -8) };
        vesper.AddChild(new HealthAndArmor { Name = "HealthAndArmor" });
        vesper.AddChild(new NavigationAgent3D { Name = "NavigationAgent3D" });
        game.Add(vesper, mission);
        game.Step(5);
        Assert.False(vesper.IsCloaked);

        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, vesper);
        // Targeting the boss equips the stun tether straight away, before any frame runs.
        Assert.Equal("stun_tether", vance.EquippedWeapon.Id);
        for (int i = 0; i < 900 && vesper.State != VesperState.Subdued; i++) game.Step();
        Assert.Equal(VesperState.Subdued, vesper.State);
        Assert.True(mission.IsObjectiveComplete("subdue"));
        Assert.NotNull(vesper.Stretcher);

        // Targeting the subdued boss again sends the agent to pick up the stretcher. Targeting the
        // extraction then tows it out.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, vesper);
        game.Seconds(4);
        Assert.Same(vance, vesper.Stretcher.Carrier);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, mission.Extraction);
        game.Seconds(10);
        Assert.True(vesper.IsEvacuated);
        Assert.True(mission.IsObjectiveComplete("evac"));
        // Once the boss is evacuated, the carry slowdown is gone and the mission keeps running.
        Assert.Equal(1f, vance.CarrySpeedMultiplier);
        Assert.False(mission.IsFinished);
        Assert.Empty(game.Errors);
    }
}
