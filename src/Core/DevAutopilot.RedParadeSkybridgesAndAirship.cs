/*
 * Scripted playthrough checks for three missions, each driven by the same calls a player would
 * make (squad orders, input-router signals and target clicks). Every step waits with a timeout for
 * an expected game state, throws an exception with a description when that state is not reached,
 * and logs an "ok:" line when a stage passes. RunM12 plays Red Parade from the Memory Flash to the
 * medevac, and routes through CheckM12HoldingPolice for the m12hold variant and always ends in
 * FinishM12Medevac. RunM19Edges and RunM19Sync test skybridge movement, void recovery and
 * transceiver alignment with all guards switched off. RunM20Visibility checks the airship hull and
 * the building cutaways.
 */
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.Combat;
using CortexZero.Camera;
using CortexZero.Squad;
using CortexZero.World;
using CortexZero.UI;
using CortexZero.Input;
using CortexZero.AI;
using CortexZero.Stealth;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    /// <summary>Red Parade: loose the Memory Flash, win over the riot-police cordon, burn the real
    /// command car to drop Kael's shield, then wound Kael and tow him to the medevac. The variant
    /// picks the finishing fire (m12lethal lethal, m12subdue Stun-Tethers, m12mixed both); m12hold
    /// puts the cordon through every stimulus first, and m12late persuades it only after the car
    /// burns.</summary>
    private async Task RunM12()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        var cipher = Agent("Cipher");
        var parade = Find<RedParadeDirector>("RedParadeDirector");
        // The three officers are looked up as RiotPolice0 to RiotPolice2, and this order matters
        // later, because CheckM12HoldingPolice pairs police[i] with posts[i] and gives officers 0
        // and 1 different tests.
        var police = Enumerable.Range(0, 3).Select(i => Find<GuardBrain>("RiotPolice" + i)).ToArray();
        var kael = Find<GuardBrain>("Kael");

        // Any console linked to the parade sets off the Memory Flash, which must wake the crowd.
        var trigger = mc.Descendants<HackableTerminal>().First(t => t.LinkGroup == parade.LinkGroup);
        await Interact(kovacs, trigger.Name.ToString(), "flash", 120);

        // The m12hold branch returns straight after the holding check, because that check also
        // persuades all three officers and verifies the police objective itself.
        async Task PersuadeCordon()
        {
            if (Scenario == "m12hold")
            {
                await CheckM12HoldingPolice(police, vance);
                return;
            }
            // Officers are persuaded one at a time, and each gets its own 90 timeout before the
            // next order goes out. A single officer that stays unconverted fails the whole run.
            foreach (var officer in police)
            {
                cipher.IssueAttackOrder(officer);
                await WaitFor(() => officer.IsOverridden, 90, $"Cipher persuades {officer.Name}");
            }
            // The objective gets only a short window once the last officer has turned.
            await WaitFor(() => Done("police"), 3, "the persuaded cordon completes the police objective");
        }
        async Task BurnConvoy()
        {
            // Read the Room tells the real command car from the decoys; only then can it be shot.
            if (!vance.ActivateAbility()) throw new Exception("Vance's Read the Room should fire");
            // RealCarPath is read only after ConvoyRevealed turns true.
            await WaitFor(() => parade.ConvoyRevealed, 5, "Read the Room marks the real command car");
            var car = parade.GetNode<CommandCar>(parade.RealCarPath);
            await Engage(new[] { vance, kovacs }, car, () => Done("convoy"), 120, "the command car burns and Kael's shield drops", true);
        }
        // In m12late the car burns before the cordon is persuaded, so Kael's shield has dropped
        // while the police are still unconverted.
        if (Scenario == "m12late")
        {
            await BurnConvoy();
            await PersuadeCordon();
        }
        else
        {
            await PersuadeCordon();
            await BurnConvoy();
        }

        // Every scenario not named here, including m12lethal, m12hold and m12late, uses Vance and
        // Kovacs.
        var shooters = Scenario switch
        {
            "m12subdue" => new[] { cipher },
            "m12mixed" => new[] { vance, cipher },
            _ => new[] { vance, kovacs },
        };
        foreach (var shooter in shooters)
        {
            // Cipher fires Stun-Tethers, the others their lethal weapon.
            bool stun = shooter == cipher;
            // The tether is granted only when the loadout lacks one, so the following FindIndex
            // finds the weapon either way and no second copy is added.
            if (stun && !shooter.Loadout.Any(w => w.Id == "stun_tether"))
                shooter.GrantWeapon(GameManager.Instance.GetWeapon("stun_tether"));
            // A lethal shooter equips the first loadout entry that is neither non-lethal nor the
            // Persuadertron.
            shooter.EquipWeapon(shooter.Loadout.FindIndex(w => stun ? w.Id == "stun_tether" : !w.IsNonLethal && !w.IsPersuadertron));
            shooter.SetStance(AgentStance.CombatDrawn);
        }
        // The wait ends as soon as IsAlive reads false. FinishM12Medevac then requires
        // Health.IsDead to stay false with Kael subdued, so a kill at this point still fails the
        // run.
        await Engage(shooters, kael, () => !kael.IsAlive, 180, "Kael takes his finishing wound", true);
        await FinishM12Medevac(kael);
    }

    /// <summary>
    /// Checks that the unpersuaded cordon keeps its posts through every stimulus and never fires.
    /// It then checks that a displaced officer returns, that a stunned officer resumes holding, and
    /// that persuasion still works normally. The Fired handler is attached to all three officers'
    /// weapons and is removed in the finally block, even when a check throws.
    /// </summary>
    private async Task CheckM12HoldingPolice(GuardBrain[] police, EnforcerAgent vance)
    {
        var mc = MissionController.Current;
        var posts = police.Select(g => g.PostPosition).ToArray();
        int fired = 0;
        WeaponController.FiredEventHandler counter = delegate { fired++; };
        foreach (var g in police) g.Weapons.Fired += counter;
        try
        {
            // Subduing every guard that is already overridden anywhere in the mission and zeroing
            // reinforcements leaves no other shooter around the cordon during the stimuli.
            foreach (var g in PhysicsUtil.Descendants<GuardBrain>(mc).Where(g => g.IsOverridden)) g.Health.Subdue();
            mc.ReinforcementWaves = 0;
            // The stimuli are a raised alarm and a loud player noise at officer 0's post, followed
            // for each officer by a forced investigation of Vance's position, a spotted signal for
            // Vance and one point of damage from Vance.
            EventBus.RaiseAlarm(posts[0], vance);
            EventBus.EmitNoise(posts[0], 100f, Faction.Player, true);
            foreach (var g in police)
            {
                g.Investigate(vance.GlobalPosition, true);
                g.Sensor.EmitSignal(VisionConeSensor.SignalName.TargetSpotted, vance);
                g.Health.ApplyDamage(1f, 1f, false, vance);
            }
            await Wait(3.0);
            for (int i = 0; i < police.Length; i++)
            {
                var g = police[i];
                // Holding means all five conditions together: the holding flag set, not hostile,
                // in the HoldingPost state, sensor off, and within 1.2 of its original post.
                if (g.IsHoldingPost && !g.IsHostileToPlayer && g.State == GuardState.HoldingPost && !g.Sensor.SensorEnabled &&
                    g.GlobalPosition.DistanceTo(posts[i]) <= 1.2f) continue;
                throw new Exception($"{g.Name}: cordon must hold; state={g.State}, holding={g.IsHoldingPost}, sensor={g.Sensor.SensorEnabled}, post distance={g.GlobalPosition.DistanceTo(posts[i]):0.00}");
            }
            if (fired != 0) throw new Exception("holding police must never fire on the squad");

            // Officer 0 is moved 2 units along negative X and must walk back to within 0.9 of its
            // post, a tighter margin than the 1.2 allowed above.
            police[0].GlobalPosition = posts[0] + new Vector3(-2f, 0f, 0f);
            await WaitFor(() => police[0].State == GuardState.HoldingPost && police[0].GlobalPosition.DistanceTo(posts[0]) <= 0.9f, 12,
                "displaced officer returns to the cordon slot");
            // A 0.3 stun must not leave the sensor on after recovery. The check after the wait
            // repeats this in case the sensor turns on at the very moment the wait ends.
            police[1].ApplyStun(0.3f);
            await WaitFor(() => police[1].IsHoldingPost && police[1].State == GuardState.HoldingPost && !police[1].Sensor.SensorEnabled, 5,
                "stunned officer resumes holding without searching");
            if (police[1].Sensor.SensorEnabled) throw new Exception("stun recovery must not reactivate the cordon sensor");

            // Health is recorded before the first conversion. Once officer 0 turns, the fired
            // counter still listens to its weapon, so any shot it takes at officers 1 or 2 shows
            // up as a nonzero count or a health change.
            var health = police.Select(g => g.Health.Health).ToArray();
            var cipher = Agent("Cipher");
            cipher.IssueAttackOrder(police[0]);
            await WaitFor(() => police[0].IsOverridden && !police[0].IsHoldingPost, 90,
                "first cordon officer is persuaded normally");
            await Wait(3.0);
            if (fired != 0 || police[1].Health.Health != health[1] || police[2].Health.Health != health[2])
                throw new Exception("converted officers must not auto-attack unpersuaded cordon officers");
            foreach (var g in police.Skip(1))
            {
                cipher.IssueAttackOrder(g);
                await WaitFor(() => g.IsOverridden, 90, $"Cipher persuades {g.Name} in the cordon");
            }
            // Persuaded officers must also leave the holding state, which is checked as
            // IsHoldingPost being false for all three.
            if (!mc.IsObjectiveComplete("police") || police.Any(g => g.IsHoldingPost))
                throw new Exception("all three persuaded officers must complete the objective and join the squad");
            Log("ok: police hold the command-car cordon through stimuli, return to posts, recover from stun, and remain safe from converted allies' auto-fire");
        }
        finally
        {
            foreach (var g in police) g.Weapons.Fired -= counter;
        }
    }


    /// <summary>
    /// Checks that Kael stays alive after the finishing wound and can be towed on a stretcher. The
    /// tow is interrupted and reconnected with ordinary clicks before he boards the medevac, and
    /// only then may the mission end. The carrier's speed multiplier must return to 1 after the
    /// interruption and again after the evacuation.
    /// </summary>
    private async Task FinishM12Medevac(GuardBrain kael)
    {
        var mission = MissionController.Current;
        // At entry the kael objective must be done, while the mission and the medevac objective
        // are both still open.
        if (kael.State != GuardState.Subdued || kael.Health.IsDead || !kael.Health.IsSubdued || !Done("kael") || mission.IsFinished || Done("medevac"))
            throw new Exception("Kael's finishing wound must incapacitate him alive, without ending M12");
        var medevac = kael.Medevac ?? throw new Exception("Kael needs medevac support");
        if (medevac.Stretcher is null || !medevac.IsReadyForEvac)
            throw new Exception("Kael must visibly lie on a medical stretcher");
        // Two probes must fall outside the landing zone: one point 3.5 above the pad, and one 0.2
        // beyond its radius to the right. With a radius of 3, for example, the second probe sits
        // 3.2 from the centre.
        if (medevac.ContainsPayload(medevac.Destination.GlobalPosition + Vector3.Up * 3.5f) ||
            medevac.ContainsPayload(medevac.Destination.GlobalPosition + Vector3.Right * (medevac.Radius + 0.2f)))
            throw new Exception("the stretcher must enter the landing circle on the pad's floor");

        // After two seconds the mission must still be running, which shows that wounding Kael
        // alone does not complete it.
        await Wait(2.0);
        if (mission.IsFinished) throw new Exception("M12 cannot auto-complete while Kael is still at the reviewing stand");
        var tacticalPings = Find<TacticalPingOverlay>("TacticalPingOverlay");
        tacticalPings.RefreshPersonTasks();
        if (!tacticalPings.PersonTasks.Any(h => h.Person == kael && h.Kind == PersonTaskKind.Tow && h.KeepAlive))
            throw new Exception("wounded Kael needs a TOW / KEEP ALIVE marker");
        var tacticalRadar = Find<TacticalRadar>("TacticalRadar");
        tacticalRadar.RefreshContacts();
        if (!tacticalRadar.Contacts.Any(c => ReferenceEquals(c.Source, medevac.Destination) && c.Active))
            throw new Exception("the medical landing zone must become the active radar target");

        var kovacs = Agent("Kovacs");
        // Screenshots are taken only with a real display, at a content scale of 1920 by 1080, with
        // the camera centred on Kael.
        if (DisplayServer.GetName() != "headless")
        {
            Tree.Root.ContentScaleSize = new Vector2I(1920, 1080);
            Tree.GetFirstNodeInGroup("camera_rig").As<TacticalCameraRig>().SnapTo(kael.GlobalPosition);
            await Wait(0.3);
            GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m12-wounded-kael.png");
        }

        Squad.Select(kovacs);
        // The tow action is checked only after RecentlyNeutralized clears, which has up to 8 to
        // happen. The exact label text "TOW · INQUISITOR KAEL" is compared.
        await WaitFor(() => !kael.RecentlyNeutralized, 8, "Kael's finishing-shot click guard expires");
        if (Squad.DescribeTargetAction(kael)?.Text != "TOW · INQUISITOR KAEL")
            throw new Exception("wounded Kael must expose a tow action under fire");
        await ClickMissionTarget(kael);
        try
        {
            await WaitFor(() => medevac.Stretcher.Carrier == kovacs, 180, "Kovacs takes Kael's stretcher in tow");
        }
        catch (TimeoutException exception)
        {
            throw new Exception($"{exception.Message}; stretcher={medevac.Stretcher.GlobalPosition}, carrier={kovacs.GlobalPosition}, path={kovacs.NavAgent.GetFinalPosition()}", exception);
        }

        // Clearing Carrier by hand stands in for an interrupted tow. Two-tenths of a second later
        // the medevac must still accept Kovacs, must not be evacuated, and his speed multiplier
        // must be back within 0.01 of 1.
        medevac.Stretcher.Carrier = null;
        await Wait(0.2);
        if (mission.IsFinished || medevac.IsEvacuated || !medevac.CanInteract(kovacs) || Math.Abs(kovacs.CarrySpeedMultiplier - 1f) > 0.01f)
            throw new Exception("an interrupted tow must remain recoverable and restore the carrier's speed");
        await ClickMissionTarget(kael);
        await WaitFor(() => medevac.Stretcher.Carrier == kovacs, 20, "Kovacs reconnects Kael's stretcher after interruption");
        await ClickMissionTarget(medevac.Destination);
        await WaitFor(() => medevac.IsEvacuated, 180, "Kael's stretcher physically boards Concordance medevac");
        // Boarding is confirmed through the payload test at the stretcher's position and the label
        // text on the stretcher, while the mission must still be open.
        if (mission.IsFinished || kael.Health.IsDead || !medevac.ContainsPayload(medevac.Stretcher.GlobalPosition) ||
            !PhysicsUtil.Descendants<Label3D>(medevac.Stretcher).Any(l => l.Text.Contains("ALIVE · EVACUATED")))
            throw new Exception("Kael must visibly board alive before the mission-end panel");
        if (DisplayServer.GetName() != "headless")
        {
            Tree.GetFirstNodeInGroup("camera_rig").As<TacticalCameraRig>().SnapTo(medevac.Destination.GlobalPosition);
            // The two process frames give the snapped camera time to render before the frame is
            // captured.
            await ToSignal(Tree, SceneTree.SignalName.ProcessFrame);
            await ToSignal(Tree, SceneTree.SignalName.ProcessFrame);
            GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m12-medevac.png");
        }
        // The mission must finish within 8 of the evacuation, and the medevac objective must be
        // complete once it does.
        await WaitFor(() => mission.IsFinished, 8, "visible medevac confirmation ends the operation");
        if (!Done("medevac") || Math.Abs(kovacs.CarrySpeedMultiplier - 1f) > 0.01f)
            throw new Exception("medevac must complete its objective and restore the carrier's speed");
        Log("ok: Kael survives the finishing shot, stays on a stretcher, is towed by normal clicks, and visibly boards Concordance medevac before victory");
    }


    /// <summary>
    /// Checks that the squad cannot fall off a rooftop edge or a skybridge, and that Enforcers who
    /// do drop into the void are recovered with their health unchanged. All guards are disabled so
    /// that only squad movement is tested.
    /// </summary>
    private async Task RunM19Edges()
    {
        EnforcerAgent.GhostMode = true;
        foreach (var guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>())
        {
            guard.Sensor.SensorEnabled = false;
            guard.ProcessMode = ProcessModeEnum.Disabled;
            guard.NavAgent.AvoidanceEnabled = false;
        }
        for (int i = 0; i < Squad.Agents.Count; i++)
        {
            var agent = Squad.Agents[i];
            agent.StopOrders();
            // Agents are packed 0.3 apart along X, so agent 2, for example, lands at -38.65. This
            // overlap triggers the avoidance pushes that the next 180 physics frames watch for any
            // fall below Y of -1.
            agent.GlobalPosition = new Vector3(-38.05f - i * 0.3f, 0.05f, 0f);
            agent.Velocity = Vector3.Zero;
        }
        for (int i = 0; i < 180; i++)
        {
            await ToSignal(Tree, SceneTree.SignalName.PhysicsFrame);
            foreach (var agent in Squad.LivingAgents)
                if (agent.GlobalPosition.Y < -1f) throw new Exception($"RVO pushed {agent.Callsign} off the roof into the void at {agent.GlobalPosition}");
        }
        Log("ok: overlapping squad at rooftop edge stays on the roof");

        Squad.SelectAll();
        var router = Tree.GetFirstNodeInGroup("input_router").As<UnifiedInputRouter>();
        Vector3[] legs = [
            new(-32f, 0f, -5f), new(-20f, 0f, -5f),   // west bridge
            new(0f, 0f, 2f), new(9f, 0f, 2f),         // core bridge
            new(35f, 0f, 8f), new(44f, 0f, 8f),       // northeast bridge
            new(0f, 0f, 2f), new(-32f, 0f, 6f), new(-44f, 0f, 0f) // south and back
        ];
        // Each goal is issued to the whole selected squad as a ground move. A leg ends only when
        // every living agent has left bridge traversal and stands within 4 of the goal. The
        // 90-second cap adds up real physics deltas rather than counting frames.
        foreach (var goal in legs)
        {
            router.EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, goal, false);
            float elapsed = 0f;
            do
            {
                await ToSignal(Tree, SceneTree.SignalName.PhysicsFrame);
                elapsed += (float)GetPhysicsProcessDeltaTime();
                foreach (var agent in Squad.LivingAgents)
                    if (agent.GlobalPosition.Y < -1f) throw new Exception($"{agent.Callsign} fell during squad crossing to {goal}: {agent.GlobalPosition}");
                if (elapsed > 90f) throw new Exception($"squad failed to cross toward {goal}");
            }
            while (Squad.LivingAgents.Any(a => a.BridgeTraversalPhase != BridgeTraversalPhase.None || a.GlobalPosition.DistanceTo(goal) > 4f));
            await Wait(0.5);
        }
        Log("ok: full squad crosses all four skybridges and returns without falling");

        for (int i = 0; i < Squad.Agents.Count; i++)
        {
            var agent = Squad.Agents[i];
            agent.StopOrders();
            agent.GlobalPosition = new Vector3(-46f + i * 1.2f, 0.05f, 0f);
            agent.Velocity = Vector3.Zero;
        }
        await Wait(0.4);
        float[] health = Squad.Agents.Select(a => a.Health.HealthFraction).ToArray();
        // Agent i is dropped to (-32 + i, -12, 0) after its health fraction has been recorded.
        // Recovery is then accepted only if the health fractions match exactly, with no tolerance.
        for (int i = 0; i < Squad.Agents.Count; i++) Squad.Agents[i].GlobalPosition = new Vector3(-32 + i, -12f, 0f);
        await WaitFor(() => Squad.LivingAgents.All(a => a.BridgeTraversalPhase == BridgeTraversalPhase.None && a.OutdoorKinematicSupported),
            3, "all lost Enforcers recover from the void");
        for (int i = 0; i < Squad.Agents.Count; i++)
            if (!Squad.Agents[i].IsAlive || Squad.Agents[i].Health.HealthFraction != health[i])
                throw new Exception("void recovery changed an Enforcer's health");
        router.EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(-46f, 0f, 5f), false);
        // The recovered squad must get within 8 of the order point, using each agent's last known
        // voxel position.
        await WaitFor(() => Squad.LivingAgents.All(a => a.LastKnownVoxelPosition.DistanceTo(new Godot.Vector3I(-46, 0, 5)) <= 8),
            20, "recovered squad accepts movement orders");
    }

    /// <summary>
    /// Checks that successive squad clicks on the three transceivers keep the earlier operators in
    /// place, and that staffing all three completes the align objective and unlocks extraction. The
    /// bridges, chief and cipher objectives are completed first, so align is the only one left.
    /// </summary>
    private async Task RunM19Sync()
    {
        EnforcerAgent.GhostMode = true;
        foreach (var guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>())
        {
            guard.Sensor.SensorEnabled = false;
            guard.ProcessMode = ProcessModeEnum.Disabled;
            guard.NavAgent.AvoidanceEnabled = false;
        }
        var mc = MissionController.Current;
        mc.CompleteObjective("bridges");
        mc.CompleteObjective("chief");
        mc.CompleteObjective("cipher");
        var terminals = new[]
        {
            Find<HackableTerminal>("Transceiver1"),
            Find<HackableTerminal>("Transceiver2"),
            Find<HackableTerminal>("Transceiver3")
        };
        for (int i = 0; i < Squad.Agents.Count; i++)
        {
            var agent = Squad.Agents[i];
            agent.StopOrders();
            // Agents 0 to 2 stand on the interaction points of Transceivers 1 to 3. Agent 3 shares
            // the third point shifted 2 along X, and any later agents share that point unshifted.
            agent.GlobalPosition = terminals[Math.Min(i, 2)].InteractionPoint + new Vector3(i == 3 ? 2f : 0f, 0.05f, 0f);
            agent.Velocity = Vector3.Zero;
        }
        await Wait(0.3);
        Squad.SelectAll();
        var router = Tree.GetFirstNodeInGroup("input_router").As<UnifiedInputRouter>();
        router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, terminals[0]);
        await WaitFor(() => terminals[0].IsChannelling, 10, "first squad click staffs the relay console");
        // After the first click, terminal 0 must read SYNC 1/3 and HOLDING, terminal 1 must read
        // NEEDS OPERATOR, and the target hint must mention "all at once".
        if (!terminals[0].SyncStatus.Contains("SYNC 1/3") || !terminals[0].SyncStatus.Contains("HOLDING") ||
            !terminals[1].SyncStatus.Contains("NEEDS OPERATOR") ||
            Squad.DescribeTargetAction(terminals[1])?.Hint?.Contains("all at once") != true)
            throw new Exception("sync feedback must explain active operators and simultaneous assignment");
        // With the squad still selected, the second unused target must not switch intent.
        router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, terminals[0]);
        // Terminal 0 is clicked a second time just before terminal 1, and both must still be
        // channelling 0.8 later.
        router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, terminals[1]);
        await Wait(0.8);
        if (!terminals[0].IsChannelling || !terminals[1].IsChannelling)
            throw new Exception("clicking the second transceiver with the squad selected abandoned the first operator");
        Log("ok: successive squad clicks keep previous transceiver operators assigned");

        router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, terminals[2]);
        await WaitFor(() => Done("align"), 20, "three squad clicks complete simultaneous alignment");
        // Completion also requires that each terminal is marked used and that exactly three parts
        // of align are counted.
        if (terminals.Any(t => !t.IsUsed) || mc.ObjectivePartsDone("align") != 3)
            throw new Exception("alignment completed without every transceiver being used");
        if (!mc.RequiredObjectivesComplete) throw new Exception("alignment did not unlock extraction");
        Log("ok: all transceivers complete and extraction unlocks through ordinary squad target clicks");
    }

    /// <summary>
    /// Checks that the airship hull stays below the deck. For three buildings it also checks that
    /// the cutaway view is open with only Vance selected, that every surface uses the cutoff shader
    /// with the building's cutoff height, and that a ground raycast reaches the deck.
    /// </summary>
    private async Task RunM20Visibility()
    {
        // Single throws unless exactly one capsule of radius 8 is among the direct mesh children
        // of Decor.
        var hull = MissionController.Current.GetNode<Node3D>("Decor").GetChildren().OfType<MeshInstance3D>().Single(m => m.Mesh is CapsuleMesh { Radius: 8f });
        var aabb = hull.GetAabb();
        // GetAabb is in local space, so each of the eight corners is moved into world space before
        // its height is compared with -0.25.
        for (int corner = 0; corner < 8; corner++)
            if ((hull.GlobalTransform * aabb.GetEndpoint(corner)).Y > -0.25f) throw new Exception("the visual hull extends above the underside of the deck");
        Log("ok: airship hull stays entirely beneath the playable deck");

        var router = Tree.GetFirstNodeInGroup("input_router").As<UnifiedInputRouter>();
        Squad.Select(Agent("Vance"));
        foreach (var name in new[] { "EngineRoom", "CoreChamber", "Bridge" })
        {
            var building = Find<CutawayBuilding>(name);
            // The wall height must be above 0 and at most 1.2, and storey 1 must be hidden.
            if (building.TacticalWallHeight <= 0f || building.TacticalWallHeight > 1.2f || !building.IsStoreyHidden(1))
                throw new Exception(name + " must show its interior independently of primary selection");
            foreach (var mesh in PhysicsUtil.Descendants<MeshInstance3D>(building))
                for (int surface = 0; mesh.Mesh is not null && surface < mesh.Mesh.GetSurfaceCount(); surface++)
                    if (mesh.GetActiveMaterial(surface) is not ShaderMaterial material ||
                        material.GetShaderParameter("tactical_cutoff_y").AsSingle() != building.TacticalCutoffY)
                        throw new Exception($"{name}: {mesh.GetPath()} bypasses the tactical cutaway");
            var point = building.GlobalPosition + new Vector3(2f, 0f, 0f);
            // The ray starts 20 above a point 2 east of the building's origin and ends 1 below it,
            // and it must land within 0.1 of height 0.
            var hit = router.RaycastVisibleGround(point + Vector3.Up * 20f, point + Vector3.Down);
            if (hit is null || Mathf.Abs(hit.Value.Y) > 0.1f)
                throw new Exception($"{name}: ground click hits hidden roof/wall instead of deck: {hit}");
            Log("ok: " + name + " low walls, imported details, roof and floor clicks share the open tactical view");
        }
        // Nothing else in the method awaits, so this line keeps the async Task signature.
        await Task.CompletedTask;
    }
}
