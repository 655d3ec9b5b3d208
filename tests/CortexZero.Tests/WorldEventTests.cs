/*
 * Adds world-event nodes through Scenes.Play's authoring callback and checks what hacking
 * terminals and mission directors do to a running mission. A terminal whose Action is Signal
 * reaches the receivers that share its link group, and each test reads every receiver's effect
 * after a single hack. Put names and places a node before adding it. Until runs an optional start
 * action, then steps at most 900 frames until a condition holds. Hack combines an interact order
 * with that wait. The director theory runs one case per id in a fresh boot, and every case ends by
 * checking that no error was recorded.
 */
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.World;
using Godot;
using Godot.StandIn;
using Xunit;

namespace CortexZero.Tests;

public class WorldEventTests
{
    /// <summary>
    /// Hack fails through Until's final assertion if the terminal is not used within 900 frames.
    /// </summary>
    private static void Hack(GameHost game, EnforcerAgent agent, HackableTerminal terminal) =>
        Until(game, () => terminal.IsUsed, () => agent.IssueInteractOrder(terminal));

    /// <summary>
    /// The start action runs once. If done is already true, no frame is stepped. The final assert
    /// re-reads done, so a timeout becomes a failure.
    /// </summary>
    private static void Until(GameHost game, Func<bool> done, Action start = null)
    {
        start?.Invoke();
        for (int i = 0; i < 900 && !done(); i++) game.Step();
        Assert.True(done());
    }

    /// <summary>
    /// Name and position are set before AddChild, so any code that runs as the node enters the tree
    /// already sees both.
    /// </summary>
    private static T Put<T>(Node parent, T node, string name, Vector3 at) where T : Node3D
    {
        node.Name = name;
        node.Position = at;
        parent.AddChild(node);
        return node;
    }

    [Fact]
    public void Job25_HackTerminalCompletesObjectiveAndSignalsLinkedReceivers()
    {
        using var game = GameHost.Boot();
        HackableTerminal terminal = null;
        SectorLights lights = null;
        GuardBrain guard = null;
        // The callback builds the nodes and assigns them to the outer locals, which the assertions
        // read later.
        var mission = Scenes.Play(game, "act1_m01", m =>
        {
            terminal = new HackableTerminal { Name = "Locker", ObjectiveId = "locker", Action = TerminalAction.Signal, LinkGroup = "bay", HackSeconds = 1f, Position = new Vector3(6, 0, 0) };
            lights = new SectorLights { Name = "BayLights", LinkGroup = "bay", Position = new Vector3(0, 0, 10) };
            lights.AddChild(new OmniLight3D { Name = "Lamp" });
            guard = Scenes.Guard();
            guard.Position = new Vector3(3, 0, 14);
            m.AddChild(terminal); m.AddChild(lights); m.AddChild(guard);
        }, input: true);
        // Sight range is captured before the hack as the baseline for the dimming checks.
        float sight = guard.Sensor.Range;

        // Emitting EntityTargeted on the input router makes the lead agent's interact target the
        // terminal.
        game.Tree.GetFirstNodeInGroup("input_router").EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, terminal);
        Assert.Same(terminal, mission.Squad.Agents[0].InteractTarget);
        // Four seconds covers walking to the terminal 6 units away plus its 1-second hack.
        game.Seconds(4);

        Assert.True(terminal.IsUsed);
        Assert.True(mission.IsObjectiveComplete("locker"));
        Assert.False(lights.IsLit);
        Assert.False(lights.GetNode<OmniLight3D>("Lamp").Visible);
        // Darkness scales the guard's sight range by the lights' multiplier.
        Assert.Equal(sight * lights.DarkVisionMultiplier, guard.Sensor.Range, 3);

        // Relit, the guard sees as far as before; dark again, sight is cut once, not twice.
        lights.OnTerminalSignal(terminal);
        Assert.Equal(sight, guard.Sensor.Range, 3);
        // Each call toggles the lights, so the second call darkens them again.
        lights.OnTerminalSignal(terminal);
        Assert.Equal(sight * lights.DarkVisionMultiplier, guard.Sensor.Range, 3);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job33_TerminalDrivenWorldEvents()
    {
        using var game = GameHost.Boot();
        HackableTerminal breaker = null;
        CageRelease cage = null;
        CryoBarrier barrier = null;
        FireSupport broadside = null;
        SuppressionGas gas = null;
        DestructibleWall wall = null;
        SecurityGate gate = null;
        SteamVent vent = null;
        GuardBrain iced = null, walker = null, escort = null, steamed = null;
        Marker3D spawn = null, padA = null;
        var mission = Scenes.Play(game, "act4_m16", m =>
        {
            // Every receiver below is in the "breaker" group (the gas through VentilationGroup),
            // so this one 0.5-second hack triggers all of them.
            breaker = Put(m, new HackableTerminal { ObjectiveId = "infiltrate", Action = TerminalAction.Signal, LinkGroup = "breaker", HackSeconds = 0.5f }, "Breaker", new Vector3(4, 0, 0));
            cage = Put(m, new CageRelease { LinkGroup = "breaker", AgentScene = GD.Load<PackedScene>(string.Format(Scenes.AgentScenePath, "Kovacs")) }, "KovacsCage", new Vector3(-6, 0, 0));
            barrier = Put(m, new CryoBarrier { LinkGroup = "breaker" }, "CryoBarrier", new Vector3(0, 0, 30));
            iced = Put(m, Scenes.Guard("Iced"), "Iced", new Vector3(2, 0, 30));
            spawn = Put(m, new Marker3D(), "EastGate", new Vector3(0, 0, 38));
            spawn.AddToGroup("reinforcement_spawn", true);
            broadside = Put(m, new FireSupport { LinkGroup = "breaker" }, "Broadside", new Vector3(0, 0, -30));
            walker = Put(m, Scenes.Guard("Walker"), "Walker", new Vector3(20, 0, -40));
            walker.IsWalker = true;
            escort = Put(m, Scenes.Guard("Escort"), "Escort", new Vector3(22, 0, -40));
            gas = Put(m, new SuppressionGas { VentilationGroup = "breaker" }, "LabGas", new Vector3(0, 0, 0));
            // The preparation seals only the landing named by LandingPath (PadA). PadB stays in
            // the landing group.
            var prep = new TacticalPreparation { Name = "SealPadA", LinkGroup = "breaker", LandingGroup = "landing", LandingPath = "../PadA" };
            m.AddChild(prep);
            padA = Put(m, new Marker3D(), "PadA", new Vector3(-40, 0, 0));
            padA.AddToGroup("landing", true);
            Put(m, new Marker3D(), "PadB", new Vector3(-40, 0, 20)).AddToGroup("landing", true);
            wall = Put(m, new DestructibleWall { LinkGroup = "breaker" }, "HullPanel", new Vector3(10, 0, 10));
            gate = Put(m, new SecurityGate { LinkGroup = "breaker" }, "Bulkhead", new Vector3(-10, 0, 10));
            vent = Put(m, new SteamVent { LinkGroup = "breaker" }, "Vent", new Vector3(30, 0, 30));
            steamed = Put(m, Scenes.Guard("Steamed"), "Steamed", new Vector3(32, 0, 30));
        });
        bool wallDestroyed = false;
        wall.Destroyed += () => wallDestroyed = true;

        Hack(game, mission.Squad.Agents[0], breaker);
        // One more frame runs after the hack before the receiver states are read.
        game.Step();

        Assert.True(mission.IsObjectiveComplete("kovacs"));
        // The cage adds Kovacs as the third agent, in the drawn stance.
        Assert.Equal(new[] { "Vance", "Vesper", "Kovacs" }, mission.Squad.Agents.Select(a => a.Callsign));
        Assert.Equal(AgentStance.CombatDrawn, mission.Squad.Agents[2].CurrentStance);
        Assert.True(barrier.IsRaised);
        // The raised barrier stuns the guard standing 2 units from it, and the spawn marker leaves
        // the reinforcement group.
        Assert.Equal(GuardState.Stunned, iced.State);
        Assert.False(spawn.IsInGroup("reinforcement_spawn"));
        Assert.True(gas.Ventilated);
        Assert.False(padA.IsInGroup("landing"));
        // The sealed pad leaves the landing group and gets an "ENTRY SEALED" label.
        Assert.Equal("ENTRY SEALED", padA.GetChildren().OfType<Label3D>().Single().Text);
        Assert.True(wallDestroyed);
        // Right after the signal the walker is still alive. The broadside kills it and its escort
        // only after a delay, checked 3.2 seconds later.
        Assert.True(GodotObject.IsInstanceValid(walker) && walker.IsAlive);
        Assert.Equal(GuardState.Stunned, steamed.State);
        // Steam from the vent at X 30 blocks a sight line drawn across it, from X 25 to X 35 at
        // 1.2 height.
        Assert.True(SteamVent.BlocksSight(new Vector3(25, 1.2f, 30), new Vector3(35, 1.2f, 30)));
        game.Seconds(3.2);
        Assert.True(broadside.Fired);
        Assert.False(walker.IsAlive);
        Assert.False(escort.IsAlive);
        Assert.True(gate.IsOpen);
        Assert.Empty(game.Errors);
    }

    /// <summary>
    /// These thirteen ids match the thirteen cases of the switch one for one.
    /// </summary>
    public static TheoryData<string> Directors => new()
    {
        "archive_wipe", "directive_omega", "hold_out", "protocol_zero", "red_parade", "sanctuary_fall",
        "core_defense", "cryo_thaw", "residents", "wind_gusts", "clinic_rescue", "captive_vip", "paper_ghosts",
    };

    [Theory]
    [MemberData(nameof(Directors))]
    public void Job34_MissionDirectors(string director)
    {
        using var game = GameHost.Boot();
        // The guard scene is registered so that directors which spawn guards can create them.
        Scenes.RegisterGuard();
        // This local Play binds the host, so each case passes only a mission id, its authoring
        // callback and an optional extraction point.
        MissionController Play(string id, Action<MissionController> author, Vector3? extractionAt = null) => Scenes.Play(game, id, author, extractionAt);
        switch (director)
        {
            case "archive_wipe":
            {
                ArchiveWipeDirector wipe = null;
                var mission = Play("act4_m15", m => m.AddChild(wipe = new ArchiveWipeDirector { Name = "ArchiveWipe" }));
                // Completing "power" starts the purge. The wipe objective's progress text then
                // shows the remaining time.
                mission.CompleteObjective("power");
                game.Seconds(1.5);
                Assert.True(wipe.Running);
                Assert.Equal("PURGE 239s", mission.Objectives.Single(o => o.Id == "wipe").Progress);
                // Completing "wipe" stops the purge within a second.
                mission.CompleteObjective("wipe");
                game.Seconds(1);
                Assert.False(wipe.Running);
                break;
            }
            case "directive_omega":
            {
                DirectiveOmegaDirector omega = null;
                HackableTerminal beacon = null;
                var mission = Play("act6_m22", m =>
                {
                    // With 1 row and 2 columns the director holds 2 civilians. On the first frame
                    // it also puts the alarm at red.
                    omega = Put(m, new DirectiveOmegaDirector { Rows = 1, Columns = 2, CivilianScene = Scenes.CivilianScene() }, "Omega", Vector3.Zero);
                    Put(m, new Marker3D(), "Block", new Vector3(0, 0, 20)).AddToGroup("omega_block", true);
                    Put(m, new Marker3D(), "Refuge", new Vector3(0, 0, 60)).AddToGroup("omega_refuge", true);
                    beacon = Put(m, new HackableTerminal { ObjectiveId = "beacons", Action = TerminalAction.Signal, LinkGroup = "omega_beacon", HackSeconds = 0.5f }, "Beacon", new Vector3(3, 0, 14));
                });
                game.Step();
                Assert.Equal(2, omega.Held);
                Assert.Equal(MissionController.AlarmState.Red, mission.AlarmLevel);
                // Hacking the beacon, which is linked through "omega_beacon", releases every held
                // civilian.
                Hack(game, mission.Squad.Agents[0], beacon);
                Assert.Equal(0, omega.Held);
                break;
            }
            case "hold_out":
            {
                HoldOutDirector hold = null;
                var mission = Play("act3_m10", m =>
                {
                    // The director holds for 16 seconds, spawns 2 allies at the ally bed and lands
                    // waves of 2 with a 2-second warning.
                    m.AddChild(hold = new HoldOutDirector { Name = "HoldOut", HoldSeconds = 16, AllyCount = 2, WaveSize = 2, ArrivalWarningSeconds = 2 });
                    Put(m, new Marker3D(), "AllyBed", new Vector3(4, 0, 4)).AddToGroup("ally_spawn", true);
                    Put(m, new Marker3D(), "Pad_North", new Vector3(0, 0, 60)).AddToGroup("gunship_landing", true);
                });
                mission.CompleteObjective("arm");
                game.Step();
                Assert.True(hold.Holding);
                // The two non-Concordance guards are the allies spawned when "arm" is completed.
                Assert.Equal(2, game.Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Count(g => g.Faction != Faction.Concordance));
                game.Seconds(8.2);
                Assert.Equal(1, hold.WavesLanded);
                Assert.Equal(2, hold.TroopersDeployed);
                Assert.False(mission.IsObjectiveComplete("hold"));
                // The first wave has landed by 8.2 seconds. The hold completes by 16.2 seconds,
                // just past HoldSeconds.
                game.Seconds(8);
                Assert.True(mission.IsObjectiveComplete("hold"));
                break;
            }
            case "protocol_zero":
            {
                // The siege mech path is mapped to a guard, so the apex spawn has a scene to
                // create.
                Host.RegisterScene("res://scenes/entities/enemies/AresSiegeMech.tscn", () => Scenes.Guard("Mech"));
                ProtocolZeroDirector zero = null;
                HoldOutDirector hold = null;
                DirectionalLight3D moon = null;
                var mission = Play("act6_m24", m =>
                {
                    moon = Put(m, new DirectionalLight3D(), "Moonlight", Vector3.Zero);
                    Put(m, new Marker3D(), "Jack", new Vector3(4, 0, 0));
                    Put(m, new Marker3D(), "ApexSpawn", new Vector3(0, 0, 60));
                    m.AddChild(hold = new HoldOutDirector { Name = "HoldOut", ArmObjectiveId = "jack", HoldSeconds = 3, AllyCount = 0 });
                    zero = Put(m, new ProtocolZeroDirector { JackPath = "../Jack", HoldPath = "../HoldOut", ApexSpawnPath = "../ApexSpawn" }, "ProtocolZero", Vector3.Zero);
                });
                mission.CompleteObjective("jack");
                game.Seconds(1.5);
                Assert.True(zero.Anchored);
                // Completing the jack objective anchors the lead agent at the Jack marker, (4, 0,
                // 0).
                Assert.Equal(new Vector3(4, 0, 0), mission.Squad.Agents[0].AnchorPoint);
                // A clean hold shifts the light from the half-way tint (R 0.5) towards Lyra's cyan.
                Assert.InRange(moon.LightColor.R, 0f, 0.45f);
                game.Seconds(3.5);
                // With HoldSeconds 3, the hold is complete 5 seconds after the jack, and the apex
                // guard has spawned.
                Assert.True(mission.IsObjectiveComplete("hold"));
                Assert.Equal("ARCHON Apex Guard", zero.Apex?.DisplayName);
                // Killing the anchored agent ends the mission with the jack failure reason.
                mission.Squad.Agents[0].Health.ApplyDamage(10000f, 1f);
                game.Seconds(30);
                Assert.Equal("Vance fell at the jack. The link broke - and ARCHON burned Lyra out of the Spire.", mission.Result?.Reason);
                break;
            }
            case "red_parade":
            {
                RedParadeDirector parade = null;
                HackableTerminal flash = null;
                Node3D car = null, decoy = null;
                var mission = Play("act3_m12", m =>
                {
                    car = Put(m, new Node3D(), "CarA", new Vector3(30, 0, 0));
                    decoy = Put(m, new Node3D(), "CarB", new Vector3(30, 0, 8));
                    parade = Put(m, new RedParadeDirector { FlashTarget = 3, RealCarPath = "../CarA", DecoyCarPaths = new() { "../CarB" } }, "Parade", Vector3.Zero);
                    flash = Put(m, new HackableTerminal { Action = TerminalAction.Signal, LinkGroup = "parade_flash", HackSeconds = 0.5f }, "Flash", new Vector3(0, 0, 4));
                    // Three civilians meet FlashTarget 3, so one flash hack awakens them all and
                    // completes "flash".
                    for (int i = 0; i < 3; i++) Put(m, Scenes.Civilian(), $"Civilian{i}", new Vector3(-6 - 4 * i, 0, 6));
                });
                var vance = mission.Squad.Agents[0];
                Hack(game, vance, flash);
                game.Seconds(2);
                Assert.Equal(3, parade.Awakened);
                Assert.True(mission.IsObjectiveComplete("flash"));
                Assert.False(parade.ConvoyRevealed);
                // The convoy is only revealed once the agent moves towards the cars at X 30.
                Until(game, () => parade.ConvoyRevealed, () => vance.IssueMoveOrder(new Vector3(20, 0, 0)));
                // The labels tell the real car from the decoy.
                Assert.Equal("COMMAND CAR · ATTACK", car.GetChildren().OfType<Label3D>().Single().Text);
                Assert.Equal("DECOY · EMPTY", decoy.GetChildren().OfType<Label3D>().Single().Text);
                break;
            }
            case "sanctuary_fall":
            {
                Node3D water = null;
                var mission = Play("act4_m13", m =>
                {
                    water = Put(m, new Node3D(), "Water", new Vector3(0, -0.8f, 0));
                    Put(m, new Marker3D(), "Bulkhead", new Vector3(0, 0, -12));
                    m.AddChild(new SanctuaryFallDirector { Name = "Fall", WaterPath = "../Water", BulkheadPath = "../Bulkhead" });
                });
                game.Seconds(9);
                // Water rises linearly by 2.2 units over 900 seconds of mission time. For example,
                // at 9 seconds elapsed Y is -0.8 + 2.2 × 9 / 900 = -0.778.
                Assert.Equal(-0.8f + 2.2f * mission.Elapsed / 900f, water.Position.Y, 3);
                // Completing "core" makes Kovacs stay behind. He is excluded from extraction,
                // draws his weapon and moves to within 1.5 units of the bulkhead.
                mission.CompleteObjective("core");
                game.Seconds(4);
                var kovacs = mission.Squad.Agents.Single(a => a.Callsign == "Kovacs");
                Assert.Equal("Kovacs", mission.ExtractionExcludes);
                Assert.Equal(AgentStance.CombatDrawn, kovacs.CurrentStance);
                Assert.True(kovacs.GlobalPosition.DistanceTo(new Vector3(0, 0, -12)) < 1.5f);
                break;
            }
            case "core_defense":
            {
                CoreDefenseZone core = null;
                var mission = Play("act5_m20", m =>
                {
                    // The guard placed inside the 8×4×8 volume contests the core. "engine" is
                    // never completed, so the 2-second breach runs out.
                    core = Put(m, new CoreDefenseZone { BreachSeconds = 2, RequiresObjectives = "engine" }, "CoreChamber", new Vector3(0, 0, 30));
                    core.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(8, 4, 8) } });
                    Put(m, Scenes.Guard("Boarder"), "Boarder", new Vector3(0, 0, 30));
                });
                game.Seconds(1);
                Assert.True(core.Contested);
                Assert.StartsWith("BREACH", mission.Objectives.Single(o => o.Id == "core").Progress);
                game.Seconds(1.5);
                // At 2.5 seconds the breach has outlasted its 2 seconds, and the mission fails
                // with the zone's own reason.
                Assert.False(mission.Result.Success);
                Assert.Equal(core.FailReason, mission.Result.Reason);
                break;
            }
            case "cryo_thaw":
            {
                CarryablePod pod = null;
                CryoThawEvent thaw = null;
                var mission = Play("act1_m02", m =>
                {
                    pod = Put(m, new CarryablePod { DeliveryPath = "../Lab", DeliverObjective = "pod" }, "Pod", new Vector3(4, 0, 0));
                    Put(m, new Marker3D(), "Lab", new Vector3(0, 0, -14));
                    thaw = Put(m, new CryoThawEvent { PodPath = "../Pod", AgentScene = GD.Load<PackedScene>(string.Format(Scenes.AgentScenePath, "Kovacs")) }, "Thaw", Vector3.Zero);
                });
                var vance = mission.Squad.Agents[0];
                // The pod is first picked up, then carried to the Lab marker, which completes
                // "pod".
                Until(game, () => pod.Carrier == vance, () => vance.IssueInteractOrder(pod));
                Until(game, () => pod.IsDelivered, () => vance.IssueMoveOrder(new Vector3(0, 0, -14)));
                Assert.True(mission.IsObjectiveComplete("pod"));
                // About 3.7 seconds after delivery the pod thaws. Kovacs joins, every living agent
                // is selected and the alarm goes red.
                game.Seconds(3.7);
                Assert.True(thaw.HasThawed);
                Assert.Equal(new[] { "Vance", "Kovacs" }, mission.Squad.Agents.Select(a => a.Callsign));
                Assert.Equal(mission.Squad.LivingAgents, mission.Squad.Selected);
                Assert.Equal(MissionController.AlarmState.Red, mission.AlarmLevel);
                break;
            }
            case "residents":
            {
                Resident resident = null;
                var mission = Play("act3_m09", m =>
                {
                    Put(m, new Marker3D(), "Drain", new Vector3(0, 0, -16));
                    // ObjectiveParts 1 lets this single resident complete the "residents"
                    // objective.
                    resident = Put(m, new Resident { DrainPath = "../Drain", ObjectiveParts = 1 }, "Resident", new Vector3(4, 0, 0));
                });
                var vance = mission.Squad.Agents[0];
                // Interacting with the resident makes it follow the agent as its escort. Leading
                // it past the drain at Z -16 makes it safe.
                Until(game, () => resident.State == ResidentState.Following, () => vance.IssueInteractOrder(resident));
                Assert.Same(vance, resident.Escort);
                Until(game, () => resident.State == ResidentState.Safe, () => vance.IssueMoveOrder(new Vector3(0, 0, -18)));
                Assert.True(mission.IsObjectiveComplete("residents"));
                break;
            }
            case "clinic_rescue":
            {
                GuardBrain surgeon = null;
                DestructibleWall wall = null;
                HackableTerminal cell = null;
                ClinicRescueEvent clinic = null;
                var mission = Play("act1_m04", m =>
                {
                    surgeon = Put(m, Scenes.Guard("Surgeon"), "Surgeon", new Vector3(0, 0, 40));
                    wall = Put(m, new DestructibleWall(), "NorthAlleyWall", new Vector3(10, 0, 10));
                    cell = Put(m, new HackableTerminal { HackSeconds = 0.5f }, "CellConsole", new Vector3(5, 0, 0));
                    var spawns = Put(m, new Node3D(), "PurgeSpawns", new Vector3(0, 0, 50));
                    spawns.AddChild(new Marker3D { Name = "A" });
                    spawns.AddChild(new Marker3D { Name = "B", Position = new Vector3(2, 0, 0) });
                    clinic = Put(m, new ClinicRescueEvent
                    {
                        SurgeonPath = "../Surgeon", BreachWallPath = "../NorthAlleyWall", CellConsolePath = "../CellConsole", PurgeSpawnsPath = "../PurgeSpawns",
                        CipherScene = GD.Load<PackedScene>(string.Format(Scenes.AgentScenePath, "Cipher")), PurgeTrooperScene = GD.Load<PackedScene>(Scenes.GuardScenePath),
                    }, "Clinic", new Vector3(5, 0, 0));
                });
                // Killing the surgeon completes "surgeon", and destroying the named wall completes
                // "gates". Both happen without stepping a frame.
                surgeon.Health.ApplyDamage(10000f, 1f);
                Assert.True(mission.IsObjectiveComplete("surgeon"));
                wall.Destroy(wall.GlobalPosition);
                Assert.True(mission.IsObjectiveComplete("gates"));
                Hack(game, mission.Squad.Agents[0], cell);
                game.Seconds(3);
                Assert.True(clinic.HasReleasedCipher);
                Assert.Equal("Cipher", mission.Squad.Agents.Last().Callsign);
                // One purge unit spawns at each of the two markers under PurgeSpawns. The clinic
                // also releases Cipher as the last squad agent and puts the alarm at red.
                Assert.Equal(2, game.Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Count(g => g.Name.ToString().StartsWith("PurgeUnit")));
                Assert.Equal(MissionController.AlarmState.Red, mission.AlarmLevel);
                break;
            }
            case "captive_vip":
            {
                CaptiveVip thorne = null;
                HackableTerminal lure = null;
                var mission = Play("act2_m08", m =>
                {
                    thorne = Put(m, new CaptiveVip { LurePoint = "../Balcony", Bodyguards = new() { "../Bodyguard" } }, "Thorne", new Vector3(0, 0, 30));
                    Put(m, Scenes.Guard("Bodyguard"), "Bodyguard", new Vector3(3, 0, 30));
                    Put(m, new Marker3D(), "Balcony", new Vector3(-30, 0, 0));
                    lure = Put(m, new HackableTerminal { Action = TerminalAction.Signal, LinkGroup = "vip_lure", HackSeconds = 0.5f }, "GalaPA", new Vector3(5, 0, 0));
                }, new Vector3(-30, 0, -10));
                var vesper = mission.Squad.Agents.Single(a => a.Callsign == "Vesper");
                game.Seconds(1);
                Assert.False(thorne.IsIsolated);
                // Hacking the "vip_lure" terminal draws the target towards the balcony until it is
                // isolated.
                Hack(game, mission.Squad.Agents[0], lure);
                Until(game, () => thorne.IsIsolated);
                Assert.True(mission.IsObjectiveComplete("isolate"));
                vesper.IssueMoveOrder(new Vector3(-22, 0, -4));
                game.Seconds(25);
                // The target is subdued by attacking, picked up onto a stretcher by interacting,
                // then carried to the extraction point.
                Until(game, () => thorne.Health.IsSubdued, () => vesper.IssueAttackOrder(thorne));
                Until(game, () => thorne.Stretcher?.Carrier == vesper, () => vesper.IssueInteractOrder(thorne));
                Until(game, () => thorne.IsEvacuated, () => vesper.IssueMoveOrder(new Vector3(-30, 0, -10)));
                Assert.True(mission.IsObjectiveComplete("aboard"));
                break;
            }
            case "paper_ghosts":
            {
                // Three scene paths are mapped, so the director can create the market set, its
                // terminal and its enemies.
                Host.RegisterScene("res://scenes/missions/sets/KowloonMarket.tscn", () => new Node3D());
                Host.RegisterScene("res://scenes/environment/HackableTerminal.tscn", () => new HackableTerminal());
                Host.RegisterScene("res://scenes/entities/enemies/HarmonizerAgent.tscn", () => Scenes.Guard("Harmonizer"));
                PaperGhostsDirector ghosts = null;
                var mission = Play("act2_m06", m =>
                {
                    // The Market and EnemyRoot nodes are added where the director builds its
                    // content. The jammer terminal is later found under Market.
                    m.GetNode("NavigationRegion3D").AddChild(new Node3D { Name = "Market" });
                    m.AddChild(new Node3D { Name = "EnemyRoot" });
                    m.AddChild(ghosts = new PaperGhostsDirector { Name = "PaperGhosts" });
                });
                var vance = mission.Squad.Agents[0];
                // Every agent starts in the concealed stance.
                Assert.All(mission.Squad.Agents, a => Assert.Equal(AgentStance.LowProfileConcealed, a.CurrentStance));
                Until(game, () => ghosts.Identified, () => vance.IssueInteractOrder(ghosts.Courier));
                Assert.True(mission.IsObjectiveComplete("find"));
                // Drawing a weapon after the courier is identified sets him fleeing.
                vance.SetStance(AgentStance.CombatDrawn);
                Until(game, () => ghosts.Fleeing);
                Hack(game, mission.Squad.Agents[2], mission.GetNode<HackableTerminal>("NavigationRegion3D/Market/SpinnerJammer"));
                game.Step();
                // Hacking the jammer stops the courier and completes "tail".
                Assert.Equal(0f, ghosts.Courier.Speed);
                Assert.True(mission.IsObjectiveComplete("tail"));
                game.Seconds(23);
                // The mission is still running at 23 seconds and ends with the escape result
                // within 27 more.
                Assert.False(mission.IsFinished);
                game.Seconds(27);
                Assert.Equal("The courier escaped with the Ares clearance. Jam his Spinner before he reaches the north pad.", mission.Result.Reason);
                break;
            }
            case "wind_gusts":
            {
                WindGusts wind = null;
                var mission = Play("act4_m14", m =>
                {
                    // One cycle runs 0.5 seconds calm, 0.5 seconds warning, then 2 seconds of
                    // gust, over a 10×1×4 box at the origin.
                    wind = Put(m, new WindGusts { CalmSeconds = 0.5f, WarningSeconds = 0.5f, GustSeconds = 2f }, "Skybridges", Vector3.Zero);
                    wind.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(10, 1, 4) } });
                });
                var vance = mission.Squad.Agents[0];
                // At 1.2 seconds the gust, which started at 1.0, holds the agent to 0.3 speed and
                // has already dealt damage.
                game.Seconds(1.2);
                Assert.Equal(WindGusts.Phase.Gust, wind.Current);
                Assert.Equal(0.3f, vance.EnvironmentSpeedMultiplier);
                Assert.True(vance.Health.Health < vance.Health.MaxHealth);
                // At 3.2 seconds the gust ended at 3.0, so the phase is calm again and speed is
                // back to 1.
                game.Seconds(2);
                Assert.Equal(WindGusts.Phase.Calm, wind.Current);
                Assert.Equal(1f, vance.EnvironmentSpeedMultiplier);
                break;
            }
        }
        // Every case ends here, with no error recorded for any director.
        Assert.Empty(game.Errors);
    }
}
