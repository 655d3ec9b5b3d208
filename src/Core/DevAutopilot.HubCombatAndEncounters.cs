using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using CortexZero.AI; using CortexZero.Combat; using CortexZero.Squad; using CortexZero.Stealth; using CortexZero.World;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    /// <summary>
    /// Drives the hub purely through button Pressed signals and checks panel state after each, so a
    /// failing check points at the station that broke. Ends with M01 loaded and navigation ready,
    /// which the later stages read.
    /// </summary>
    private async Task RunHub()
    {
        var gm = GameManager.Instance;
        gm.NewCampaign();
        // Runs before GoToHub, against the freshly created campaign state.
        CheckSurgeryProgression();
        gm.GoToHub();
        await WaitFor(() => gm.State.CurrentScreen == CampaignScreen.Hub, 20, "Sanctuary hub loads");
        // The screen flag can flip before the scene tree settles; the short pause lets station
        // nodes and the viewport camera exist before they are looked up.
        await Wait(0.3f);
        var hub = Tree.CurrentScene;
        foreach (var name in new[] { "IntelMatrix", "SurgeryBay", "Armory" })
        {
            var station = hub.GetNode<StaticBody3D>("NavigationRegion3D/InteractiveProps/" + name);
            // A station passes only with its own non-null CollisionShape3D and with no collision
            // object anywhere under StationArt, so art cannot add colliders that take over the
            // interaction.
            if (!station.HasNode("StationArt") || station.GetNode<CollisionShape3D>("CollisionShape3D").Shape is null ||
                station.GetNode("StationArt").Descendants<CollisionObject3D>().Any())
                throw new Exception($"{name}: authored station must retain its original interaction collider");
        }
        // Exactly seven racks whose names start with ArchiveRack; an extra rack fails as surely as
        // a missing one.
        if (hub.GetNode("Decor").GetChildren().Count(n => n.Name.ToString().StartsWith("ArchiveRack")) != 7)
            throw new Exception("Sanctuary archive server bank is incomplete");
        Log("ok: authored Sanctuary stations and archive racks load with original interactions");
        var lyra = hub.GetNode<Node3D>("NavigationRegion3D/InteractiveProps/IntelMatrix/LyraHologram").GetNode<Node3D>("Face");
        var lyraMesh = lyra.GetNode<MeshInstance3D>("LyraPortraitRelief/PortraitFace");
        // The depth floor of 0.3 on the mesh bounds Z separates a relief from a flat card. The
        // portrait parameter must hold a Texture2D, and nothing under the face may carry a
        // collider.
        if (lyraMesh.Mesh is null || lyraMesh.GetAabb().Size.Z < 0.3f || lyraMesh.MaterialOverride is not ShaderMaterial faceMaterial ||
            !faceMaterial.Shader.ResourcePath.EndsWith("lyra_hologram.gdshader") ||
            faceMaterial.GetShaderParameter("portrait").AsGodotObject() is not Texture2D || lyra.Descendants<CollisionObject3D>().Any())
            throw new Exception("Lyra needs a portrait-textured face mesh with real depth and no interaction collider");
        var sanctuaryCamera = hub.GetViewport().GetCamera3D();
        // The face looks down its local -Z; a dot product of at least 0.95 keeps the camera within
        // roughly 18 degrees of that axis.
        if (sanctuaryCamera is null || (-lyra.GlobalBasis.Z).Dot((sanctuaryCamera.GlobalPosition - lyra.GlobalPosition).Normalized()) < 0.95f)
            throw new Exception("Lyra's face relief must remain readable from the sanctuary camera");
        Log("ok: Lyra uses a portrait-mapped Blender face relief with hologram shader and camera-facing depth");
        var cityHologram = hub.GetNode<Node3D>("NavigationRegion3D/InteractiveProps/IntelMatrix/CityHolo");
        // liberated must read exactly 0 on a new campaign, so a fresh projection shows no district
        // as freed.
        if (cityHologram.FindChild("CityStructures", true, false) is not MeshInstance3D citySilhouette || citySilhouette.Mesh is null
            || citySilhouette.MaterialOverride is not ShaderMaterial cityMaterial || !cityMaterial.Shader.ResourcePath.EndsWith("city_hologram.gdshader")
            || cityMaterial.GetShaderParameter("liberated").AsSingle() != 0 || !cityHologram.HasNode("OpticalMapSurface")
            || cityHologram.Descendants<CollisionObject3D>().Any())
            throw new Exception("city projection must load its skyline and map without blocking station input");
        // Reads vertex colours from surface 0 only. The three tests need some G below 0.1, some G
        // above 0.9 and some R strictly between 0.1 and 0.9; losing any of those bands fails the
        // check.
        var cityColors = citySilhouette.Mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Color].AsColorArray();
        if (!cityColors.Any(c => c.G < 0.1f) || !cityColors.Any(c => c.G > 0.9f) || !cityColors.Any(c => c.R > 0.1f && c.R < 0.9f))
            throw new Exception("city export lost the district and Citadel vertex masks");
        Log("ok: 3D city retains campaign district masks, Citadel landmark and collision-free station interaction");
        var content = hub.GetNode<VBoxContainer>("%PanelContent");
        BaseButton HubButton(string path) => hub.GetNode<BaseButton>(path);
        // Matches by text prefix and skips disabled buttons, so the first enabled button that fits
        // wins; a disabled "GRAFT ¢6000" is never picked.
        Button? PanelButton(string text) => content.Descendants<Button>().FirstOrDefault(b => b.Text.StartsWith(text) && !b.Disabled);
        // Intel Matrix
        HubButton("%IntelButton").EmitSignal(BaseButton.SignalName.Pressed);
        // Panels rebuild after the press; 0.1 s lets the new rows appear before content is
        // counted.
        await Wait(0.1f);
        if (content.GetChildCount() < 10) throw new Exception("Intel Matrix is empty");
        Log($"ok: Intel Matrix lists the campaign ({content.GetChildCount()} rows)");
        HubButton("%SurgeryButton").EmitSignal(BaseButton.SignalName.Pressed);
        await Wait(0.1f);
        // Checked before buying, while the lock text and the disabled advanced graft are still on
        // screen.
        if (!content.Descendants<Label>().Any(l => l.Text.Contains("Complete M20 to unlock.")) ||
            content.Descendants<Button>().Any(b => b.Text == "GRAFT ¢6000" && !b.Disabled))
            throw new Exception("Surgery Bay must display campaign locks and disable unavailable advanced grafts");
        // Surgery Bay — buy the first affordable cyberware
        var creditsBefore = gm.State.Credits;
        (PanelButton("GRAFT") ?? throw new Exception("no GRAFT button in Surgery Bay")).EmitSignal(BaseButton.SignalName.Pressed);
        // Both must hold: credits fell and Vance has exactly one graft, which assumes the new
        // campaign starts him with none.
        if (gm.State.Credits >= creditsBefore || gm.GetInstalledCyberware("Vance").Count != 1)
            throw new Exception("cyberware graft failed");
        Log($"ok: Surgery Bay grafted {gm.GetInstalledCyberware("Vance")[0].DisplayName} (¢{creditsBefore} → ¢{gm.State.Credits})");
        // Armory — equip the buyable weapon
        HubButton("%ArmoryButton").EmitSignal(BaseButton.SignalName.Pressed);
        await Wait(0.1f);
        // Count is taken before the press so the check can demand exactly one added entry.
        var equipped = gm.GetLoadout("Vance").Count;
        (PanelButton("EQUIP") ?? throw new Exception("no EQUIP button in Armory")).EmitSignal(BaseButton.SignalName.Pressed);
        if (gm.GetLoadout("Vance").Count != equipped + 1) throw new Exception("armory equip failed");
        Log("ok: Armory loadout now " + string.Join(", ", gm.GetLoadout("Vance")));
        // Run Management — launch M01 straight
        HubButton("%LaunchButton").EmitSignal(BaseButton.SignalName.Pressed);
        await Wait(0.1f);
        (PanelButton("DEPLOY · M01") ?? throw new Exception("no DEPLOY · M01 button")).EmitSignal(BaseButton.SignalName.Pressed);
        // Waits for navigation too; the combat stage queries navigation paths straight away.
        await WaitFor(() => MissionController.Current is not null && MissionController.IsNavigationReady, 20, "Mission Launch deploys M01");
        var vance = MissionController.Current!.Squad.Agents[0];
        // Agents[0] is taken to be Vance, the agent grafted in the hub; a multiplier of exactly 1
        // means the graft never reached the mission.
        if (vance.AccuracyMultiplier <= 1) throw new Exception("grafted cyberware not applied in mission");
        Log($"ok: cyberware applied in mission (accuracy x{vance.AccuracyMultiplier:0.00})");
    }

    /// <summary>
    /// Returns float.MaxValue when no path exists or when the path stops more than 1.5 m short of
    /// the target, so "no route" always compares as longer than any real route. Example: points at
    /// (0,0,0), (3,0,4), (3,0,10) give 5 + 6 = 11.
    /// </summary>
    private static float PathLength(Rid map, Vector3 from, Vector3 to)
    {
        // The final arguments request an optimized path restricted to navigation layer 1.
        var path = NavigationServer3D.MapGetPath(map, from, to, true, 1u);
        float total = 0;
        for (int i = 1; i < path.Length; i++) total += path[i - 1].DistanceTo(path[i]);
        return path.Length > 0 && path[^1].DistanceTo(to) < 1.5f ? total : float.MaxValue;
    }

    private static string Fmt(float metres) => metres == float.MaxValue ? "none" : metres.ToString("0.0");

    /// <summary>
    /// Order matters: the stealth track is checked before any shot, and the alarm stages run only
    /// after the Gauss kill sets them off.
    /// </summary>
    private async Task RunCombat()
    {
        var audio = AudioManager.Instance;
        if (audio.CurrentTrack != "tb_empty_streets")
            throw new Exception("expected stealth playlist to open on tb_empty_streets, got " + audio.CurrentTrack);
        Log("ok: stealth playlist opens on tb_empty_streets");
        var cipher = Agent("Cipher");
        var harmonizer = Find<GuardBrain>("AvenueHarmonizer2");
        // Ghost mode stays on while Cipher closes in, so only the ability can put the Harmonizer
        // into its stunned state.
        EnforcerAgent.GhostMode = true;
        cipher.IssueAttackOrder(harmonizer, false);
        await WaitFor(() => harmonizer.State == GuardState.Stunned && harmonizer.Health.IsArmorStripped, 40, "Memory Flash stuns the Harmonizer and strips armour");
        if (harmonizer.IsOverridden) throw new Exception("Harmonizer must not be controllable");
        // If the squad stayed in view, the guard would simply see it again once the stun ends, and
        // the forgetting check below would prove nothing.
        cipher.IssueMoveOrder(new Vector3(-40, 0, 3), false); // walk the squad out of line of sight
        await WaitFor(() => harmonizer.State != GuardState.Stunned, 20, "Memory Flash wears off");
        if (harmonizer.Sensor.IsAlerted) throw new Exception("Memory-flashed Harmonizer should forget the squad");
        EnforcerAgent.GhostMode = false;
        var vance = Agent("Vance");
        var target = Find<GuardBrain>("AvenueHarmonizer1");
        vance.EquipWeapon(vance.Loadout.FindIndex(w => w.Id == "gauss_cannon"));
        vance.IssueAttackOrder(target, true);
        await WaitFor(() => !target.IsAlive, 40, "Gauss Cannon kills Harmonizer");
        await WaitFor(() => MissionController.Current!.AlarmLevel == MissionController.AlarmState.Red, 10, "gunfire raises the alarm");
        // Waits for the crossfade to land on "through" before skipping, so the skip advances the
        // combat playlist rather than the stealth one.
        await WaitFor(() => audio.CurrentTrack == "through", 5f, $"alarm crossfades to the combat playlist");
        audio.SkipTrack();
        if (audio.CurrentTrack != "tb_the_protagonist")
            throw new Exception("playlist did not advance: " + audio.CurrentTrack);
        Log("ok: combat playlist advances to tb_the_protagonist");
        var panicking = Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>().Count(c => c.State == CivilianState.Panic);
        Log($"civilians panicking: {panicking}");
        var spinner = Find<SpinnerPatrolAi>("PoliceSpinner");
        await WaitFor(() => spinner.State == SpinnerState.Hunt, 10, "Spinner hunts the alarm");
        var breachWall = Find<DestructibleWall>("CompoundBreachWall");
        var nav = vance.GetWorld3D().NavigationMap;
        // Same two endpoints before and after, so the two lengths can be compared directly.
        var before = PathLength(nav, new Vector3(28, 0, 7), new Vector3(28, 0, 13));
        breachWall.Destroy(breachWall.GlobalPosition);
        // Gives the navigation map time to rebake once the wall is gone.
        await Wait(2f);
        var after = PathLength(nav, new Vector3(28, 0, 7), new Vector3(28, 0, 13));
        Log("path through breach: before=" + Fmt(before) + " after=" + Fmt(after));
        // Needs both a short route, under 10 m, and a strict improvement; if no path exists both
        // values are MaxValue and the check fails.
        if (after > 10f || after >= before) throw new Exception("breached wall did not open a shorter path");
        foreach (var member in Squad.Agents)
            Log($"{member.Callsign}: hp={member.Health.Health:0} alive={member.IsAlive} stance={member.CurrentStance}");
    }

    // ---- Encounter (hold/reinforcements/camera) scenarios ----

    /// <summary>The mission already loaded stands in for M01 Meatpacking (hold "west", no
    /// authored waves, two authored camera posts for the dispatch tests).</summary>
    private async Task RunEncounters()
    {
        // Keeps the squad from being noticed, so guard state changes come only from the staged
        // noise and alarm events.
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current!;
        // Waves are zeroed at mission level and per zone, so later checks of WavesSent and
        // CameraSquadsSent see no background spawns.
        mc.ReinforcementWaves = 0;
        foreach (var member in Squad.Agents)
        {
            member.StopOrders();
            member.SetStance(AgentStance.LowProfileConcealed);
        }
        // Everything already in the level stands down — a sleeping soldier's hearing would
        // otherwise ignore every staged event while the inactive rig idles.
        var preexisting = Tree.GetNodesInGroup("guards").OfType<GuardBrain>().ToArray();
        foreach (var zone in mc.Descendants<EncounterZone>()) zone.ReserveWaves = 0;
        // Disabling stops the pre-existing guards from processing; they stay in the group, so the
        // clear-out below still kills them.
        foreach (var guard in preexisting) guard.ProcessMode = ProcessModeEnum.Disabled;
        foreach (var spinner in Tree.GetNodesInGroup("spinners").OfType<SpinnerPatrolAi>())
            spinner.ProcessMode = ProcessModeEnum.Disabled;
        var prefab = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
        GuardBrain Staged(string name, Vector3 pos)
        {
            var staged = prefab.Instantiate<GuardBrain>();
            staged.Name = name;
            staged.Position = pos;
            mc.AddChild(staged);
            return staged;
        }
        var incident = new Vector3(-30, 0, -25); // Meatpacking, sector West
        var local = Staged("SectorLocal", incident + Vector3.Left);
        var east = Staged("SectorEast", new Vector3(26, 0, -22));
        var south = Staged("SectorSouth", new Vector3(28, 0, 24));
        var diagonal = Staged("SectorDiagonal", new Vector3(80, 0, -5));
        var others = new[] { east, south, diagonal };

        // Gunfire is local: it reaches the incident's own sector only,
        EventBus.EmitNoise(incident, 1000, Faction.Concordance, true);
        // Checked without awaiting: noise and alarm handling must change guard state within the
        // same call.
        if (local.State != GuardState.Normal) throw new Exception("enemy gunfire relayed the encounter");
        EventBus.EmitNoise(incident, 1000, Faction.Player, true);
        if (local.State != GuardState.Investigate || others.Any(g => g.State != GuardState.Normal))
            throw new Exception("player gunfire must recruit only its compound");
        // an alarm the grid forwards is what reaches the garrison.
        EventBus.RaiseAlarm(incident, Agent("Vance"));
        if (others.Any(g => g.State != GuardState.Normal)) throw new Exception("alarm crossed authored compound boundaries");
        if (!east.Sensor.IsAlerted) throw new Exception("linked hub security must receive a radio warning while holding its duties");
        // sector membership is the authored home watershed — not where a body happens to be
        // when the shot lands (a fight around a search strays further than any patrol).
        east.GlobalPosition = incident;
        EventBus.RaiseAlarm(incident, Agent("Vance"));
        if (east.State != GuardState.Normal) throw new Exception("moving a guard changed its home sector");
        // One point of damage from a player agent is enough to move a far guard into Combat.
        diagonal.Health.ApplyDamage(1f, 0f, false, Agent("Vance")); // attacked guards always defend themselves
        if (diagonal.State != GuardState.Combat) throw new Exception("attacked guards must defend across sector boundaries");
        Log("ok: local gunfire and alarms preserve three other compounds; enemy fire cannot relay; attacked guards defend");
        // A garrison is on station: environmental noise never pulls it off-post, and an
        // alarm leaves it at attention rather than sprinting downtown.
        var outpost = Staged("GarrisonPost", incident + new Vector3(0, 0, 2));
        outpost.Duty = GuardDuty.Garrison;
        EventBus.EmitNoise(incident, 100, Faction.Concordance, false);
        if (outpost.Sensor.IsAlerted) throw new Exception("a garrison treated its own steam as an intrusion");
        EventBus.RaiseAlarm(incident, Agent("Vance"));
        if (outpost.State != GuardState.Normal || !outpost.Sensor.IsAlerted)
            throw new Exception("garrison must prepare locally without abandoning its objective");
        // --- Late-stage reserves: they arrive only when the city is actually aboil, and an
        //     early assault does not get pocketed by a reserve the void already fired.
        var late = mc.Descendants<EncounterZone>().First(z => z.EncounterId == "transit");
        // Sequence: an alarm before the gating objective must not spend the reserve; then the
        // trigger moves to core_hub with a 5 s warning, and that alarm must leave the reserve
        // pending.
        late.ReserveWaves = 1;
        EventBus.RaiseAlarm(late.GlobalPosition, Agent("Vance"));
        mc.CompleteObjective("uplink");
        if (late.Pending || late.WavesSent != 0) throw new Exception("early fighting spent a gated late-stage reserve");
        late.ReserveWaves = 0;
        mc.CompleteObjective("core_precinct");
        late.ReserveWaves = 1;
        late.TriggerObjective = "core_hub";
        late.WarningSeconds = 5;
        EventBus.RaiseAlarm(late.GlobalPosition, Agent("Vance"));
        mc.CompleteObjective("core_hub");
        if (!late.Pending || late.WavesSent != 0) throw new Exception("late reserve must warn before arriving");
        // Jamming or decoying the cab line cancels the pending arrival — interruptible, per design.
        Find<HackableTerminal>("Dispatch_transit").ProgressInteraction(Agent("Vance"), 6f);
        // Waits past the 5 s warning so a reserve that was not cancelled would already show in
        // WavesSent.
        await Wait(6);
        if (late.Pending || late.WavesSent != 0) throw new Exception("jammed dispatch deployed its pending reserve");
        Log("ok: garrisons hold, late reserves survive early fighting, and dispatch jamming cancels a warned response");
        var vance = Agent("Vance");
        var vanceAt = vance.GlobalPosition;
        // Health and armour are saved here and put back after the firing-line check.
        var vanceHealth = vance.Health.MaxHealth;
        var vanceArmor = vance.Health.Armor;
        vance.Health.Configure(10000, 0.5f); // a guard spends these shots on the player, not on a corpse
        vance.StopOrders();
        vance.GlobalPosition = new Vector3(-77, 0, 0); // west bunker, clear of guard sightlines
        // With Vance disabled he does not move or react, so every shot counted comes from a
        // sentry.
        vance.ProcessMode = ProcessModeEnum.Disabled;
        // Live hunters, positioned in the open, alerted straight at Vance, with their firing window
        // boosted wide enough that the token cycle — not line-of-fire luck — paces them.
        EnforcerAgent.GhostMode = false;
        var shooters = Enumerable.Range(0, 4).Select(i => Staged("Sentry" + i, new Vector3(-72 + i * 1.5f, 0, 10))).ToArray();
        int shots = 0; // counted at the model: audio is budgeted per tick and drops playback past the cap
        foreach (var sentry in shooters)
        {
            sentry.ProcessMode = ProcessModeEnum.Inherit;
            sentry.NavAgent.AvoidanceEnabled = false; // a continuous pusher in the queue is maddening to watch
            sentry.Sensor.SensorEnabled = false; // eyes off: nothing wakes it into Combat on its own
            // Taking damage from Vance sets each sentry's target at him while its own sensor stays
            // off.
            sentry.Health.ApplyDamage(1f, 0f, false, vance); // Combat is the only state that fires
            sentry.Weapons.Fired += _ => ++shots;
        }
        await Wait(2f);
        // Needs at least one shot, and no sentry more than 0.8 m from its post after 2 s of
        // contention.
        if (shots == 0 || shooters.Any(g => g.GlobalPosition.DistanceTo(g.PostPosition) > 0.8f))
            throw new Exception($"waiting for a fire token displaced the firing line: shots={shots}; " +
                string.Join("; ", shooters.Select(g => $"{g.Name} {g.State} at {g.GlobalPosition} post {g.PostPosition}")));
        EnforcerAgent.GhostMode = true;
        vance.ProcessMode = ProcessModeEnum.Inherit;
        vance.GlobalPosition = vanceAt;
        vance.Health.Configure(vanceHealth, vanceArmor);
        Log("ok: firing-slot contention holds the line instead of creating a dogpile");
        // ---- A siege must make the urban cover map answer.
        var cover = GD.Load<PackedScene>("res://scenes/environment/DestructibleCoverBarrier.tscn").Instantiate<Node3D>();
        cover.Position = new Vector3(-85, 0, 10);
        mc.AddChild(cover);
        var marker = cover.GetNode<CoverPoint>("Cover0");
        // The attacker stands 10 m along the protect direction, the side the barricade covers.
        var attacker = marker.GlobalPosition + marker.ProtectDirection * 10;
        if (CoverSystem.GetHitChanceReduction(marker, marker.GlobalPosition, attacker) <= 0)
            throw new Exception("intact barricade should protect its cover marker");
        cover.GetNode<DestructibleWall>("Body").Destroy(cover.GlobalPosition);
        if (marker.IsIntact || CoverSystem.GetHitChanceReduction(marker, marker.GlobalPosition, attacker) != 0)
            throw new Exception("destroyed barricade retained phantom cover protection");
        Log("ok: siege destruction removes the barricade's directional cover benefit");
        // the local fight is over without spending either reserve: the map is clear.
        foreach (var guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>().ToArray())
            guard.Health.ApplyDamage(999999f, 1f, false, null);
        var cameras = mc.Descendants<SecurityCamera>().ToArray();
        if (cameras.Length < 2) throw new Exception("camera dispatch test needs two cameras");
        var camera = cameras[0];
        mc.CameraDispatchDelay = 0.5f;
        mc.CameraDispatchCooldown = 3f;
        GuardBrain[] CameraSquad() => Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Where(g => g.IsAlive).ToArray();
        // A sighting of Vance by that camera's lens, as its vision cone would report it.
        void ReportSighting(SecurityCamera lens) =>
            lens.GetNode<VisionConeSensor>("Head/VisionConeSensor").EmitSignal(VisionConeSensor.SignalName.TargetSpotted, Agent("Vance"));
        // A ticket is only consumed once the squad has actually been staged: the full squad
        // walks in from the far gate after the delay.
        ReportSighting(camera);
        ReportSighting(cameras[1]); // a second lens's sighting is just a bearing for the same ticket
        ReportSighting(camera);     // seen again inside the cooldown: remembered, not re-entered
        if (mc.CameraSquadsSent != 0) throw new Exception("camera squad must arrive after a warning delay");
        // Three sightings within the cooldown must add up to one squad, arriving only after the
        // 0.5 s delay.
        await WaitFor(() => mc.CameraSquadsSent == 1, 5, "camera response with every enemy dead and no lockdown waves");
        var incoming = CameraSquad();
        if (incoming.Length != mc.WaveSize || incoming.Any(g => g.State != GuardState.Investigate))
            throw new Exception("camera must send a full squad investigating the recorded sighting");
        // the squad comes in clean through the farthest front gate — real sealed doors, so it
        // walks the authored approach instead of arriving inside the grid.
        var gate = Tree.GetNodesInGroup("reinforcement_spawn").OfType<Marker3D>()
            .OrderByDescending(m => m.GlobalPosition.DistanceSquaredTo(Squad.LivingAgents.First().GlobalPosition)).First();
        if (incoming.Any(guard => guard.GlobalPosition.DistanceTo(gate.GlobalPosition) > 2.5f))
            throw new Exception("camera squad must enter through the farthest gate");
        // Disabled, the squad stays alive and counts against the active cap while the next
        // sightings are tested.
        foreach (var guard in incoming) guard.ProcessMode = ProcessModeEnum.Disabled;
        ReportSighting(cameras[1]); await Wait(0.6f);
        if (mc.CameraSquadsSent != 1 || mc.WavesSent != 0) throw new Exception("camera burst bypassed shared cooldown or consumed lockdown budget");
        Log("ok: camera sends a delayed squad through a gate after a map clear, with shared cooldown and separate budget");
        // 3.1 s is just past the 3 s cooldown, so the next sighting is allowed to dispatch.
        await Wait(3.1f);
        ReportSighting(cameras[1]); // a later sighting is fresh evidence: a later squad
        await WaitFor(() => mc.CameraSquadsSent == 2, 5, "later camera detection dispatches another squad");
        foreach (var guard in CameraSquad()) guard.ProcessMode = ProcessModeEnum.Disabled;
        await Wait(3.1f);
        CameraSquad()[0].Health.ApplyDamage(999999f, 1f, false, null); // aware and investigating, not combat-primed
        ReportSighting(cameras[1]);
        await Wait(0.7f);
        // Two squads are alive, so a third sighting must send nothing.
        if (mc.CameraSquadsSent != 2) throw new Exception("camera dispatch exceeded two active squads");
        foreach (var guard in CameraSquad()) guard.Health.ApplyDamage(999999f, 1f, false, null);
        camera.Disable();
        ReportSighting(camera);
        await Wait(0.7f);
        if (mc.CameraSquadsSent != 2) throw new Exception("hacked camera dispatched reinforcements");
        ReportSighting(cameras[1]);
        await WaitFor(() => mc.CameraSquadsSent == 3, 5, "camera dispatch resumes after previous squads die");
        Log("ok: repeat detections stay consequential; active squad cap and hacked cameras respected");
        foreach (var guard in CameraSquad()) guard.Health.ApplyDamage(999999f, 1f, false, null);
        await Wait(3.1f);
        // Open, unhacked cameras still detect — but a sealed gate leaves nowhere to stage from,
        // so a squad that cannot enter the grid is never fabricated.
        foreach (var node in Tree.GetNodesInGroup("reinforcement_spawn")) node.RemoveFromGroup("reinforcement_spawn");
        // With every node taken out of reinforcement_spawn, no gate is left to stage from, so the
        // request has to return false.
        if (mc.RequestCameraDispatch(incident)) throw new Exception("sealed gates must block camera dispatch");
        Log("ok: sealed reinforcement gates block arrivals");
    }
}
