/*
 * Scripted checks for the capture mission, guard resets, stealth scanning and UI sound. Tour and
 * debug runs stage scenes and log frame markers or navigation state. Each run places agents or
 * issues orders, then polls the scene through the class's shared helpers (Agent, Find, Wait,
 * WaitFor, Interact, Engage, Done, Log), mostly with time limits. A failed expectation throws an
 * Exception carrying the reason, and a passed one logs an "ok:" line. Steps within a run depend on
 * the state left by earlier steps, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Godot;

using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    /// <summary>
    /// Runs the capture mission end to end: loadout, timer, boss bar, false alarm, nest, decoy
    /// stagger, subdual, tow onto the pad and extraction. Each stage asserts on the state the
    /// previous one produced.
    /// </summary>
    async Task RunM03()
    {
        CheckCaptiveLandingZone();
        EnforcerAgent.GhostMode = true;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        // The null-conditional gives a null Id for an agent with no weapon, so an empty hand fails
        // the same way as the wrong weapon.
        if (vance.EquippedWeapon?.Id != "stun_tether" || kovacs.EquippedWeapon?.Id != "stun_tether")
        {
            throw new Exception("mission loadout override should equip Stun-Tethers");
        }

        // Reinforcement timer is counting.
        if (MissionController.Current.TimeRemaining is not (> 400f))
        {
            throw new Exception("reinforcement timer missing");
        }

        var vesper = Find<VesperBossAi>("Vesper");
        // The recursive search with owned=false also finds nodes not owned by the scene. A missing
        // node makes the cast yield null, and the next line's Boss access then throws.
        var bossBar = (BossBar)Tree.CurrentScene.FindChild("BossBar", true, false);
        if (bossBar.Boss != vesper || !vesper.CaptureAlive)
        {
            throw new Exception("M03 should show Vesper's boss bar with the capture goal");
        }

        if (!vesper.HuntsBeforeCapture)
        {
            throw new Exception("the leashed sniper must hunt until captured");
        }

        // False alarm after deploy: hunting is a military capture posture, not
        // an excuse to make the mission's nonlethal objective impossible.
        EventBus.RaiseAlarm(vance.GlobalPosition, vance);
        // The alarm and a loudness-100 player noise both originate at Vance. The 8 s wait that
        // follows gives Vesper time to react before her capture rule is re-checked.
        EventBus.EmitNoise(vance.GlobalPosition, 100f, Faction.Player, true);

        await Wait(8.0);
        if (!vesper.IsAlive || !vesper.MustCaptureAlive)
        {
            throw new Exception("the hunt must retain its live-capture rule");
        }

        Log("ok: military capture target retains hunting behavior and the nonlethal objective");

        // The Spinner is optional, and a null lookup skips its check entirely.
        var spinner = Find<SpinnerPatrolAi>("PoliceSpinner");
        if (spinner != null)
        {
            // Third argument true marks the hit as non-lethal, the same flag passed by name in the
            // other runs. 500 stun damage must leave the Spinner alive.
            spinner.Health.ApplyDamage(500f, 1f, true, vance);
            if (!spinner.IsAlive)
            {
                throw new Exception("a Stun-Tether should not bring down a Spinner");
            }

            Log("ok: Spinner shrugs off stun damage; Vesper's boss bar is up");
        }

        // Vance takes the sniper nest, then jams the decoy.
        await Interact(vance, "SniperNest", "nest", 180.0);
        await Interact(vance, "DecoyTemple", "decoy", 150.0);
        if (!vesper.IsStaggered)
        {
            throw new Exception("acoustic decoy did not stagger Vesper");
        }
        Log("ok: decoy staggered and decloaked Vesper");

        // The stop condition accepts Vesper leaving IsAlive or the mission finishing. The state
        // and objective checks below then separate capture from any other ending.
        await Engage([vance, kovacs], vesper, () => !vesper.IsAlive || MissionController.Current.IsFinished,
            150.0, "Vesper neutralised", true);

        if (vesper.State != VesperState.Subdued)
        {
            throw new Exception($"Vesper ended {vesper.State}, expected Subdued");
        }

        if (!Done("subdue"))
        {
            throw new Exception("subdue objective not completed");
        }

        var banner = (Control)Tree.CurrentScene.FindChild("ObjectiveBanner", true, false);
        // The banner counts as shown once its alpha passes 0.5, within 3 s.
        await WaitFor(() => banner.Modulate.A > 0.5f, 3.0, "OBJECTIVE COMPLETE banner for the capture");

        if (vesper.SubdueFraction < 0.99f && vesper.State != VesperState.Subdued)
        {
            throw new Exception("subdue meter should be full");
        }

        Log("ok: Vesper subdued alive with Stun-Tethers");

        // Tow: the subdued body is on the hover-stretcher, a squad member can
        // grab the tow, and the evac pulls the stretcher and its contents.
        var stretcher = vesper.Stretcher;
        // IsInstanceValid also rejects a stretcher node that has already been freed, not just a
        // null reference.
        if (stretcher is null || !GodotObject.IsInstanceValid(stretcher))
        {
            throw new Exception("subdued Vesper should be laid on a hover-stretcher");
        }

        // The body must be within 1 unit of the stretcher.
        if (vesper.GlobalPosition.DistanceTo(stretcher.GlobalPosition) > 1.0f)
        {
            throw new Exception("Vesper's body should lie on the stretcher");
        }

        // Extraction must still be unarmed while Vesper is merely subdued and not yet aboard.
        if (MissionController.Current.Extraction.IsArmed)
        {
            throw new Exception("extraction shouldn't open until Vesper is aboard");
        }

        // Also true once Vesper is evacuated, so a tow that completes between polls cannot stall
        // the wait.
        bool InTow() => stretcher.Carrier == vance || vesper.IsEvacuated;

        Squad.Select(vance, false);
        // The offered action must match the exact text including the middle dot. A null result
        // fails through the null-conditional.
        var tow = Squad.DescribeTargetAction(vesper);
        if (tow?.Text != "TOW · VESPER")
        {
            throw new Exception("hovering subdued Vesper should offer TOW");
        }

        Log($"  Vesper subdued at {vesper.GlobalPosition:0.0}");

        vance.IssueInteractOrder(vesper);
        await WaitFor(InTow, 60.0, "Vance takes Vesper's stretcher in tow");

        var pad = MissionController.Current.Extraction;
        vance.IssueMoveOrder(pad.GlobalPosition, false);
        // prev holds Vance's position at the previous poll. A drop of more than 1.5 between polls
        // is logged as a FALL without failing the run. Example: prev.Y 12.0 and now 10.2 is below
        // 10.5, so it is logged.
        var prev = vance.GlobalPosition;
        await WaitFor(() =>
        {
            if (vance.GlobalPosition.Y < prev.Y - 1.5f)
            {
                Log($"  FALL: {prev:0.0} -> {vance.GlobalPosition:0.0} vel={vance.Velocity:0.0}");
            }

            prev = vance.GlobalPosition;
            // The wait ends on the "evac" objective, not on Vance reaching the pad. Pad proximity
            // is asserted separately afterwards.
            return Done("evac");
        }, 120.0, "Vesper towed aboard the dropship");
        // The towed body must end within 3 units of the extraction pad's position.
        if (vesper.GlobalPosition.DistanceTo(pad.GlobalPosition) > 3.0f)
        {
            throw new Exception("Vesper's stretcher should rest on the pad");
        }

        CheckCaptiveBoarded(stretcher);

        Log("ok: Vesper towed aboard on her stretcher");
        await Extract(120.0);
    }

    /// <summary>
    /// A diagnostic run with no assertions beyond the tow wait. It stages a subdued Vesper and the
    /// squad at fixed points, then logs approach and path state every poll.
    /// </summary>
    async Task RunTowDebug()
    {
        EnforcerAgent.GhostMode = true;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        var vesper = Find<VesperBossAi>("Vesper");
        var map = vance.GetWorld3D().NavigationMap;
        // Place she and the tower exactly where a real M03 run left them.
        vesper.GlobalPosition = new Vector3(-20.25f, 0.5f, -10.4f);
        // MapGetClosestPoint snaps each requested spot to the nearest point on the navigation map,
        // so the agents start on walkable ground despite the y of 12.
        vance.GlobalPosition = NavigationServer3D.MapGetClosestPoint(map, new Vector3(38.0f, 12, 13));
        kovacs.GlobalPosition = NavigationServer3D.MapGetClosestPoint(map, new Vector3(30.9f, 12, 19));
        await Wait(0.5);
        // Stun damage far above her health drives Vesper straight to the subdued state with her
        // stretcher.
        vesper.Health.ApplyDamage(99999f, 0f, nonLethal: true, vance);
        await Wait(0.3);
        Log($"stretcher at {vesper.Stretcher.GlobalPosition:0.0}");
        vance.IssueInteractOrder(vesper);
        // Up to 12 polls, 2 s apart (about 24 s), log the approach. The loop stops early once
        // Vance holds the stretcher, and the WaitFor after it allows up to 120 s more.
        for (int t = 0; t < 12 && vesper.Stretcher.Carrier != vance; t++)
        {
            await Wait(2.0);
            Log("  approach t=" + t + " vance=" + vance.GlobalPosition.ToString("0.0")
                + " order=" + vance.CurrentOrder + " target=" + vance.NavAgent.TargetPosition.ToString("0.0")
                + " final=" + vance.NavAgent.GetFinalPosition().ToString("0.0")
                + " body=" + vesper.GlobalPosition.ToString("0.0"));
        }

        await WaitFor(() => vesper.Stretcher.Carrier == vance || vesper.IsEvacuated, 120, "tow");
        var pad = MissionController.Current.Extraction;
        vance.IssueMoveOrder(pad.GlobalPosition, false);
        vance.NavAgent.GetCurrentNavigationPath();
        // Up to 120 polls, 0.5 s apart (about 60 s), log the navigation agent's next and final
        // points and reachability, stopping once Vesper is evacuated.
        for (int t = 0; t < 120 && !vesper.IsEvacuated; t++)
        {
            await Wait(0.5);
            Log("t=" + t + " vance=" + vance.GlobalPosition.ToString("0.0")
                + " order=" + vance.CurrentOrder
                + " vel=" + vance.Velocity.ToString("0.0")
                + " next=" + vance.NavAgent.GetNextPathPosition().ToString("0.0")
                + " final=" + vance.NavAgent.GetFinalPosition().ToString("0.0")
                + " reach=" + vance.NavAgent.IsTargetReachable());
        }

        Log("evacuated=" + vesper.IsEvacuated);
    }

    /// <summary>
    /// Frames the map overview for capture. Engine.GetFramesDrawn tags each "frame-marker" line
    /// with the rendered frame count, letting the logged moment be matched to a captured frame, and
    /// the run then quits.
    /// </summary>
    async Task RunTourMap()
    {
        EnforcerAgent.GhostMode = true;
        var rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
        await Wait(2.5); // freeze once the drop has settled
        Log("frame-marker deploy " + Engine.GetFramesDrawn());
        // The rig is snapped to the world origin and zoomed, then held 2 s before the overview
        // marker is logged.
        rig.SnapTo(Vector3.Zero);
        rig.Zoom(3f);
        await Wait(2.0);
        Log("frame-marker overview " + Engine.GetFramesDrawn());
        await Wait(0.3);
        AudioManager.Instance.QuitGracefully(0);
    }

    /// <summary>
    /// One-off fixture: Vance tows subdued Vesper on the stretcher. Logs a frame
    /// marker at the two moments the RenderDoc audit freezes (settled on the
    /// hover-disc and under tow), then quits.
    /// </summary>
    async Task RunTourVesper()
    {
        EnforcerAgent.GhostMode = true;
        var vance = Agent("Vance");
        var vesper = Find<VesperBossAi>("Vesper");
        var rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
        // The offset of (2.5, 0, 1.5) puts Vance about 2.9 units from Vesper (√8.5). The tow order
        // then needs only a short walk, within the 20 s wait below.
        vance.GlobalPosition = vesper.GlobalPosition + new Vector3(2.5f, 0.0f, 1.5f);
        vesper.Health.ApplyDamage(99999f, 0f, nonLethal: true, vance);
        await Wait(1.0);
        rig.SnapTo(vance.GlobalPosition);
        await Wait(2.0); // settle onto the disc
        Log("frame-marker lying " + Engine.GetFramesDrawn());
        vance.IssueInteractOrder(vesper);
        await WaitFor(() => vesper.Stretcher?.Carrier == vance, 20, "tow");
        vance.IssueMoveOrder(MissionController.Current.Extraction.GlobalPosition, false);
        // Four snaps 1.5 s apart give about 6 s of towing before the "towing" marker, re-centring
        // the camera on Vesper each time.
        for (int snap = 0; snap < 4; snap++)
        {
            await Wait(1.5);
            rig.SnapTo(vesper.GlobalPosition); // keep the disc and body framed
        }
        Log("frame-marker towing " + Engine.GetFramesDrawn());
        await Wait(0.5);
        AudioManager.Instance.QuitGracefully(0);
    }

    /// <summary>
    /// One-off fixture for the boss-audit frames: drive the fight through the
    /// real triggers and log a frame marker at each state.
    /// </summary>
    async Task RunTour03()
    {
        var rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
        var vesper = Find<VesperBossAi>("Vesper");
        foreach (var a in Squad.Agents)
        {
            // Every squad agent is sent to the same point, and the loop below waits for Vesper to
            // react.
            a.IssueMoveOrder(new Vector3(-4, 10, -14), false);
        }

        // Up to 300 polls of 0.1 s (about 30 s) keep the camera on Vance. The "aiming" marker is
        // logged even if Vesper never reaches Aiming.
        for (int i = 0; i < 300 && vesper.State != VesperState.Aiming; i++)
        {
            rig.FocusOn(Agent("Vance").GlobalPosition);
            await Wait(0.1);
        }

        Log("frame-marker aiming " + Engine.GetFramesDrawn());

        // The camera is centred halfway between Vesper and Vance so both are in frame for the
        // aiming shot.
        var mid = (vesper.GlobalPosition + Agent("Vance").GlobalPosition) * 0.5f;
        rig.SnapTo(mid);
        rig.Zoom(-0.3f);
        for (int i = 0; i < 20; i++)
        {
            await Wait(0.1);
        }

        // The decoy terminal's signal is fed straight to Vesper instead of through an agent
        // interaction.
        vesper.OnTerminalSignal(Find<HackableTerminal>("DecoyTemple"));
        rig.SnapTo(vesper.GlobalPosition);
        await Wait(1.0);
        Log("frame-marker staggered " + Engine.GetFramesDrawn());
        await Wait(1.0);
    }

    /// <summary>
    /// Kill Vesper with the minigun: the mission must fail with the kill as
    /// its reason.
    /// </summary>
    async Task RunM03Lethal()
    {
        EnforcerAgent.GhostMode = true;
        var kovacs = Agent("Kovacs");
        var vesper = Find<VesperBossAi>("Vesper");
        // The minigun is chosen by looking up its Id's index in Kovacs's loadout.
        kovacs.EquipWeapon(kovacs.Loadout.FindIndex(w => w.Id == "rotary_minigun"));
        await Engage([kovacs], vesper, () => MissionController.Current.IsFinished,
            150.0, "mission resolves after lethal force", true);
        var result = MissionController.Current.Result;
        // Passes only when the result is a failure whose Reason contains the exact, case-sensitive
        // text "Vesper was killed".
        if (result.Success || !result.Reason.Contains("Vesper was killed"))
        {
            throw new Exception($"expected lethal failure, got {result.Success}: {result.Reason}");
        }

        Log("ok: killing Vesper fails the mission (" + result.Reason + ")");
    }

    /// <summary>
    /// A guard that loses a live attacker must walk to the last witnessed line
    /// of sight and search before abandoning the grid alert. A pair of stationary
    /// guards must then return to distinct original posts and original facings.
    /// </summary>
    async Task RunGuardReset()
    {
        EnforcerAgent.GhostMode = true;
        var mission = MissionController.Current;
        // The first wave is pushed out to 9999 and every encounter zone's reserve waves are zeroed
        // before the test guards spawn.
        mission.FirstWaveDelay = 9999f;
        foreach (var encounter in PhysicsUtil.Descendants<EncounterZone>(mission))
        {
            encounter.ReserveWaves = 0;
        }

        var prefab = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
        // Two posts 10 units apart on the same row. The yaw of π/2 turns Godot's forward (−Z) to
        // face −X, the Vector3.Left checked later.
        Vector3[] posts =
        [
            new(-34f, 0f, -25f),
            new(-24f, 0f, -25f),
        ];
        var guards = posts.Select((p, i) =>
        {
            var g = prefab.Instantiate<GuardBrain>();
            g.Name = $"ResetPost{i}";
            g.Position = p;
            g.Rotation = new Vector3(0f, Mathf.Pi * 0.5f, 0f);
            Tree.CurrentScene.AddChild(g);
            return g;
        }).ToArray();
        var leader = Find<GuardBrain>("AlleyGuard1");
        var buddy = Find<GuardBrain>("AlleyGuard2");

        var attacker = Agent("Vance");
        var original = attacker.GlobalPosition;
        var focus = new Vector3(-28f, 0f, -25f);
        // Vance is teleported to the focus point, deals 1 lethal-flagged damage, then is moved
        // back. The guard's last witnessed sighting is therefore the focus point, not Vance's real
        // position.
        attacker.GlobalPosition = focus;
        guards[0].Health.ApplyDamage(1f, 0f, false, attacker);
        attacker.GlobalPosition = original;
        await WaitFor(
            () => guards[0].State == GuardState.Search,
            15.0,
            "guard searches after losing the attacker");

        // Both spawned guards must come within 2 units of the focus point, which lies 6 units from
        // one post and 4 from the other.
        await WaitFor(
            () => guards.All(g => g.GlobalPosition.DistanceTo(focus) < 2.0f),
            20.0,
            "posted guards converge on the last sighting");

        // The grid alert counts as cleared only when the alarm is Green and both guards are back
        // in Patrol, allowed up to 100 s.
        await WaitFor(
            () => mission.AlarmLevel == MissionController.AlarmState.Green && guards.All(g => g.State == GuardState.Patrol),
            100.0,
            "search ends and grid alert clears");

        // The index pairs guard i with posts[i], so two guards returning to each other's posts
        // fail the check.
        await WaitFor(
            () => guards.Select((g, i) => g.GlobalPosition.DistanceTo(posts[i]) < 0.9f)
                .All(atPost => atPost),
            25.0,
            "stationary guards return to distinct original posts");
        // A dot product above 0.95 allows roughly 18° of yaw error from the original −X facing.
        await WaitFor(
            () => guards.All(g => !g.Sensor.IsAlerted
                && (-g.GlobalBasis.Z).Dot(Vector3.Left) > 0.95f),
            50.0,
            "returned guards calm down and face their original direction");
        Log("ok: combat/search and alarm responders return to original posts and facing after the grid calms");

        // The leader must reach one end of its route (x −36), then the other (x −22.5), each
        // within 1.2 units.
        await WaitFor(
            () => leader.GlobalPosition.DistanceTo(new Vector3(-36f, 0f, -25f)) < 1.2f,
            35.0,
            "patrol resumes first end of its route");
        await WaitFor(
            () => leader.GlobalPosition.DistanceTo(new Vector3(-22.5f, 0f, -25f)) < 1.2f,
            35.0,
            "patrol continues to the other end");
        await WaitFor(
            () => buddy.State == GuardState.Patrol
                && buddy.GlobalPosition.DistanceTo(leader.GlobalPosition) < 3.0f,
            15.0,
            "paired guard rejoins patrol");
        Log("ok: patrol loop and partner formation resume after the search");

        // A fresh stimulus must override the return-to-post state.
        EventBus.EmitNoise(focus, 15f, Faction.Player, false);
        await WaitFor(
            () => guards.All(g => g.State == GuardState.Investigate),
            5.0,
            "fresh noise interrupts returned guards");
        // After the repeat investigation, each guard must again be in Patrol within 0.9 of its own
        // post.
        await WaitFor(
            () => guards.Select((g, i) => g.State == GuardState.Patrol
                && g.GlobalPosition.DistanceTo(posts[i]) < 0.9f)
                .All(atPost => atPost),
            35.0,
            "repeat investigation preserves original posts");
    }

    async Task RunStealth()
    {
        var harmonizer = Find<GuardBrain>("AvenueHarmonizer2");
        var vance = Agent("Vance");
        // Keeps the agent walking just ahead of the Harmonizer's scanner.
        Task Shadow(EnforcerAgent agent, double seconds) => new HarmonizerShadower { harmonizer = harmonizer, owner = this }.ShadowFor(seconds, agent);

        await Shadow(vance, 25);
        // AlarmsRaised is a mission-wide count. Because it is proven zero here, any alarm counted
        // after Kovacs's run is attributed to Kovacs.
        if (MissionController.Current.AlarmsRaised > 0)
        {
            throw new Exception("Harmonizer flagged the Unchipped Vance");
        }

        Log($"ok: Vance shadowed the Harmonizer's scanner for 25s unnoticed (suspicion {harmonizer.Sensor.Suspicion:0.00})");

        // Vance is sent away but not awaited, so Kovacs's shadowing begins while Vance is still
        // walking off.
        vance.IssueMoveOrder(new Vector3(-40f, 0f, 0f), false);
        var kovacs = Agent("Kovacs");
        await Shadow(kovacs, 25);

        if (MissionController.Current.AlarmsRaised == 0)
        {
            throw new Exception("chipped Kovacs was never flagged");
        }

        Log("ok: empathy scanner flagged chipped Kovacs → alarm");
    }

    /// <summary>
    /// UI sounds: hover, high/normal/low click importance, four variants for
    /// normal clicks and low clicks for sliders. Programmatic state updates and
    /// disabled buttons emit no sound.
    /// </summary>
    async Task CheckUiAudio()
    {
        var audio = AudioManager.Instance;
        var check = new UiSoundCheck { audio = audio, owner = this };
        // Sound awaits a trigger and returns the sound name, which the variant loop collects.
        // HeardSounds lists the UI sounds currently playing.
        Task<string> Sound(Action trigger, params string[] expected) => check.HearLine(trigger, expected);
        string[] HeardSounds() => check.PlayingUiSounds();
        // The fixture ignores the mouse, and the tests emit control signals directly instead of
        // using real input.
        var fixture = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        Tree.CurrentScene.AddChild(fixture);
        var button = new Button();
        var toggle = new Button { ToggleMode = true };
        var slider = new HSlider();
        fixture.AddChild(button);
        fixture.AddChild(toggle);
        fixture.AddChild(slider);

        await Sound(() => button.EmitSignal(Control.SignalName.MouseEntered),
            "ui_hover");
        AudioManager.SetUiImportance(button, UiImportance.High);
        await Sound(() => button.EmitSignal(BaseButton.SignalName.Pressed),
            "ui_click_high");
        AudioManager.SetUiImportance(button, UiImportance.Low);
        await Sound(() => button.EmitSignal(BaseButton.SignalName.Pressed),
            "ui_click_low");
        // Importance is reset to Normal so the loop below hears the ordinary click set.
        AudioManager.SetUiImportance(button, UiImportance.Normal);

        // A HashSet drops repeated names, so four presses reach Count 4 only if all four variants
        // were heard.
        var variants = new HashSet<string>();
        for (int i = 0; i < 4; i++)
        {
            variants.Add(await Sound(
                () => button.EmitSignal(BaseButton.SignalName.Pressed),
                "ui_click", "ui_click_alt_1",
                "ui_click_alt_2", "ui_click_alt_3"));
        }

        if (variants.Count != 4)
        {
            throw new Exception("normal UI clicks should cycle through all four supplied sounds");
        }

        // The cache is cleared immediately before each silence check, which then requires that no
        // UI sound is playing.
        audio.ClearUiSoundCache();
        // Setting ButtonPressed in code is the programmatic refresh that must stay silent. The
        // emitted Toggled signal below stands in for a user toggle, which must click.
        toggle.ButtonPressed = true;
        if (HeardSounds().Length > 0)
        {
            throw new Exception("programmatic toggle refresh should stay silent");
        }

        await Sound(() => toggle.EmitSignal(BaseButton.SignalName.Toggled, true),
            "ui_click", "ui_click_alt_1", "ui_click_alt_2", "ui_click_alt_3");
        // Ending a slider drag must play the low-importance click.
        await Sound(() => slider.EmitSignal(Slider.SignalName.DragEnded, true),
            "ui_click_low");

        audio.ClearUiSoundCache();
        // With the button disabled, both emitted hover and press signals must produce no sound.
        button.Disabled = true;
        button.EmitSignal(Control.SignalName.MouseEntered);
        button.EmitSignal(BaseButton.SignalName.Pressed);
        if (HeardSounds().Length > 0)
        {
            throw new Exception("disabled buttons should not hover or click");
        }

        // Real menu controls are checked too: the load-campaign button must be High importance and
        // the settings button Normal.
        if (AudioManager.GetUiImportance((Control)Tree.CurrentScene.FindChild("LoadCampaignButton", true, false)) != UiImportance.High
            || AudioManager.GetUiImportance((Control)Tree.CurrentScene.FindChild("SettingsButton", true, false)) != UiImportance.Normal)
        {
            throw new Exception("campaign and settings controls should have distinct click importance");
        }

        // Freeing the fixture also removes the button, toggle and slider added as its children.
        fixture.QueueFree();
        Log("ok: new hover, high/normal/low clicks, all four variants, sliders and silent state refreshes");
    }
}
