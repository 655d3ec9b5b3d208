using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.Stealth;
using CortexZero.World;
using Godot;
using Xunit;

namespace CortexZero.Tests;

public class MissionTests
{
    [Fact]
    public void Job16_MissionStartsWithObjectivesSquadNavigationAndCrowd()
    {
        using var game = GameHost.Boot();
        var mission = Scenes.Play(game, "act1_m04", m =>
        {
            // A crowd of two spawns at three tagged anchors, so exactly two civilians end up in
            // the group.
            m.AddChild(new CrowdSimulationManager { Name = "Crowd", Count = 2, SpawnAnchorGroup = "crowd_anchors", CivilianScene = Scenes.CivilianScene() });
            for (int i = 0; i < 3; i++)
            {
                var anchor = new Marker3D { Name = $"Anchor{i}", Position = new Vector3(20 + 3 * i, 0, 20) };
                anchor.AddToGroup("crowd_anchors", true);
                m.AddChild(anchor);
            }
        });

        Assert.Same(GameManager.Instance.ActiveMission, mission.Mission);
        Assert.Same(mission, game.Tree.CurrentScene);
        Assert.Equal(new[] { "surgeon", "gates", "cameras", "failsafe", "cipher" }, mission.Objectives.Select(o => o.Id));
        Assert.Equal(new[] { "Vance", "Kovacs", "Vesper" }, mission.Squad.Agents.Select(a => a.Callsign));
        Assert.Equal(new[] { mission.Squad.Agents[0] }, mission.Squad.Selected);
        Assert.True(MissionController.IsNavigationReady);
        Assert.Equal(2, game.Tree.GetNodesInGroup("civilians").Count);
        game.Seconds(1);
        // Elapsed time tracks game seconds, within a frame-sized tolerance.
        Assert.InRange(mission.Elapsed, 0.9f, 1.1f);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job17_ObjectivesCompleteSinglePartsZoneChainAndHudCardFollows()
    {
        using var game = GameHost.Boot();
        GameManager.SkipBriefings = true;
        HackableTerminal locker = null, uplinkA = null, uplinkB = null;
        var mission = Scenes.Play(game, "act1_m01", m =>
        {
            // The locker is a single-part objective; the uplink is one objective split over two
            // terminals; the vents are a zone; and power waits one second after both uplink and
            // vents are complete.
            locker = new HackableTerminal { Name = "Locker", ObjectiveId = "locker", HackSeconds = 0.5f, Position = new Vector3(3, 0, 0) };
            uplinkA = new HackableTerminal { Name = "UplinkA", ObjectiveId = "uplink", ObjectiveParts = 2, HackSeconds = 0.5f, Position = new Vector3(-3, 0, 0) };
            uplinkB = new HackableTerminal { Name = "UplinkB", ObjectiveId = "uplink", ObjectiveParts = 2, HackSeconds = 0.5f, Position = new Vector3(-3, 0, 4) };
            var vents = new ObjectiveZone { Name = "Vents", ObjectiveId = "vents", Position = new Vector3(0, 0, -10) };
            vents.AddChild(new CollisionShape3D { Name = "Shape", Shape = new BoxShape3D { Size = new Vector3(4, 4, 4) } });
            m.AddChild(locker); m.AddChild(uplinkA); m.AddChild(uplinkB); m.AddChild(vents);
            m.AddChild(new ObjectiveChain { Name = "PowerChain", ObjectiveId = "power", RequiresObjectives = "uplink,vents", DelaySeconds = 1 });
        }, hud: true);
        GameManager.SkipBriefings = false;
        var vance = mission.Squad.Agents[0];
        var hud = game.Tree.CurrentScene.GetNode("LyraHud");
        Label Row(string text) => hud.GetNode("%ObjectiveList").FindChildren("Text", "Label", true, false).Cast<Label>().Single(l => l.Text.StartsWith(text));
        void Hack(HackableTerminal t)
        {
            vance.IssueInteractOrder(t);
            // Gives each hack up to 600 frames, ten seconds at 60 Hz, for Vance to walk over and
            // finish.
            for (int i = 0; i < 600 && !t.IsUsed; i++) game.Step();
        }

        Hack(locker);
        Hack(uplinkA);
        Assert.True(mission.IsObjectiveComplete("locker"));
        Assert.False(mission.IsObjectiveComplete("uplink"));
        // The HUD row shows the part count one frame after the first uplink terminal.
        game.Step();
        Assert.Equal("Uplink  (1/2)", Row("Uplink").Text);
        Hack(uplinkB);
        // Walking Vance into the vents box completes that zone objective.
        vance.IssueMoveOrder(new Vector3(0, 0, -10));
        for (int i = 0; i < 600 && !mission.IsObjectiveComplete("vents"); i++) game.Step();
        Assert.True(mission.IsObjectiveComplete("uplink"));
        // Power is still pending right after its requirements finish, because of its one-second
        // delay.
        Assert.False(mission.IsObjectiveComplete("power"));
        game.Seconds(1.1);
        Assert.True(mission.IsObjectiveComplete("power"));
        // Once complete, the uplink row drops its part count.
        Assert.Equal("TASKS 4/4", hud.GetNode<Label>("%ObjectiveProgress").Text);
        Assert.Equal("Uplink", Row("Uplink").Text);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job18_ExtractionArmsThenSquadExtractsWithRatedResult()
    {
        using var game = GameHost.Boot();
        var mission = Scenes.Play(game, "act1_m01", extractionAt: new Vector3(12, 0, 0), input: true);
        var zone = mission.Extraction;
        int credits = GameManager.Instance.State.Credits;
        game.Step();
        Assert.False(zone.IsArmed);

        // Completing all four objectives arms the extraction zone, but the mission does not finish
        // yet.
        foreach (var id in new[] { "locker", "vents", "uplink", "power" }) mission.CompleteObjective(id);
        game.Step();
        Assert.True(zone.IsArmed);
        Assert.False(mission.IsFinished);
        // Targeting the zone through the router sends the squad there; five seconds cover the walk
        // and the extraction.
        game.Tree.GetFirstNodeInGroup("input_router").EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, zone);
        game.Seconds(5);

        Assert.True(mission.IsFinished);
        var result = mission.Result;
        Assert.True(result.Success);
        Assert.Equal("The squad extracted.", result.Reason);
        Assert.Equal(MissionRating.Grade.Ghost, MissionRating.Of(result.Alarms, result.Kills));
        // The earned credits are added to the campaign's balance, and the tree is left paused on
        // the debrief.
        Assert.Equal(1000 + 750, result.CreditsEarned);
        Assert.Equal(credits + 1750, GameManager.Instance.State.Credits);
        Assert.True(GameManager.Instance.IsMissionCompleted("act1_m01"));
        Assert.True(game.Tree.Paused);
        Assert.Empty(game.Errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Job18_QuietBonusAtExtractionOnlyWithoutAlarm(bool alarm)
    {
        using var game = GameHost.Boot();
        var mission = Scenes.Play(game, "act3_m11", extractionAt: Vector3.Zero);
        // An alarm raised before the objectives are complete denies the quiet bonus objective at
        // extraction.
        if (alarm) EventBus.RaiseAlarm(Vector3.Zero, null);
        foreach (var id in new[] { "curfew", "repeaters", "amplifier" }) mission.CompleteObjective(id);
        game.Seconds(1);

        Assert.True(mission.Result.Success);
        Assert.Equal(!alarm, mission.IsObjectiveComplete("quiet"));
        Assert.Empty(game.Errors);
    }

    public static TheoryData<string> FailureCauses => new() { "wiped", "director", "civilian", "time" };

    [Theory]
    [MemberData(nameof(FailureCauses))]
    public void Job19_MissionFailsWithReasonAndNoPay(string cause)
    {
        using var game = GameHost.Boot();
        int credits = GameManager.Instance.State.Credits;
        MissionController mission;
        string reason;
        switch (cause)
        {
            case "wiped":
                mission = Scenes.Play(game, "act1_m01");
                // The first agent takes overwhelming damage, and the expected reason is the squad
                // wipe.
                mission.Squad.Agents[0].Health.ApplyDamage(10000f, 1f);
                reason = "The squad was wiped out.";
                break;
            case "director":
                // Completing power lets the archive-wipe director run out its three-second timer
                // and fail the mission.
                mission = Scenes.Play(game, "act4_m15", m => m.AddChild(new ArchiveWipeDirector { Name = "ArchiveWipe", WipeSeconds = 3 }));
                mission.CompleteObjective("power");
                reason = "The cleaners erased the Oracle archives. Stop the wipe uplink before recovering the sisters' records.";
                break;
            case "civilian":
                CivilianCrowdAgent civilian = null;
                mission = Scenes.Play(game, "act6_m22", m =>
                {
                    // This mission is set to fail on any civilian death, with the given reason.
                    m.CivilianDeathFailReason = "A civilian died.";
                    m.AddChild(civilian = Scenes.Civilian());
                    civilian.Position = new Vector3(10, 0, 10);
                });
                civilian.Health.ApplyDamage(10000f, 1f);
                reason = "A civilian died.";
                break;
            default:
                // A bare mission with a five-second limit and one objective fails on time.
                mission = game.Add(Scenes.Mission(new MissionResource { Id = "timed", TimeLimitSeconds = 5f, Objectives = new[] { "x::X" } }));
                reason = "Reinforcements sealed the district.";
                break;
        }
        // Six seconds cover both the three-second wipe and the five-second limit.
        game.Seconds(6);

        Assert.True(mission.IsFinished);
        Assert.False(mission.Result.Success);
        Assert.Equal(reason, mission.Result.Reason);
        Assert.Equal(0, mission.Result.CreditsEarned);
        Assert.Equal(credits, GameManager.Instance.State.Credits);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job20_AlarmCameraDispatchAndReinforcementWaves()
    {
        using var game = GameHost.Boot();
        Scenes.RegisterGuard();
        EncounterZone compound = null;
        var mission = Scenes.Play(game, "act1_m04", m =>
        {
            m.FirstWaveDelay = 20f;
            m.ReinforcementWaves = 1;
            // A camera with no sweep sees Vance once his weapon is drawn, which raises a red alarm
            // within a second. The camera response then uses the North_Gate spawn, and the
            // compound zone has a wave pending.
            var camera = new SecurityCamera { Name = "Camera", Position = new Vector3(0, 3, 6), SweepDegrees = 0f };
            var head = new Node3D { Name = "Head" };
            head.AddChild(new VisionConeSensor { Name = "VisionConeSensor", Kind = SensorKind.BiometricCamera });
            camera.AddChild(head);
            var gate = new Marker3D { Name = "North_Gate", Position = new Vector3(0, 0, 60) };
            gate.AddToGroup("reinforcement_spawn", true);
            compound = new EncounterZone { Name = "Compound", EncounterId = "yard", Size = new Vector3(30, 10, 30), EntryPath = "../North_Gate" };
            m.AddChild(camera); m.AddChild(gate); m.AddChild(compound);
        });
        var vance = mission.Squad.Agents[0];
        vance.SetStance(AgentStance.CombatDrawn);

        game.Seconds(1);
        Assert.Equal(MissionController.AlarmState.Red, mission.AlarmLevel);
        Assert.Equal(1, mission.AlarmsRaised);
        Assert.Equal("North_Gate", mission.CameraResponseEntry?.Name);
        Assert.True(compound.Pending);
        // By 13 seconds one camera squad and one compound wave have been sent; by 21 seconds, past
        // the 20-second first-wave delay, the single reinforcement wave has been sent too.
        game.Seconds(12);
        Assert.Equal(1, mission.CameraSquadsSent);
        Assert.Equal(1, compound.WavesSent);
        game.Seconds(8);
        Assert.Equal(1, mission.WavesSent);
        // The expected guard count is two wave-sized groups plus the compound's reserve.
        Assert.Equal(mission.WaveSize * 2 + compound.ReserveSize, game.Tree.GetNodesInGroup("guards").Count);
        Assert.Empty(game.Errors);
    }
}
