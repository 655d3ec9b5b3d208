/*
 * Scripted solutions for missions M13 through M20. Each runs as an async method against the live
 * mission scene. It finds named nodes and gives the same move, interact and click orders a player
 * would. It then waits on objective and director state, and throws an Exception wherever the
 * observed behaviour differs from the rule the mission should follow. Fights that are not under
 * test are skipped by applying 99999 damage straight to named guards. Steps run strictly in order
 * because later checks rely on objectives and locks opened by earlier ones. Parallel work uses
 * Task.WhenAll over Interact calls. M14 and M20 also start a grenade loop that shares a local flag
 * with the main flow and is awaited once the flag is cleared.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;

namespace CortexZero.Core;

/// <summary>
/// Test-only autopilot: drives the squad through each mission's solution using the real controls.
/// </summary>
public partial class DevAutopilot : Node
{
    private async Task RunM13()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        var vesper = Agent("Vesper");
        var cipher = Agent("Cipher");
        var hold = Find<HoldOutDirector>("HoldOutDirector");

        // The siege has to be running first. The charge terminal still being locked at that moment
        // shows the charges are gated behind the hold rather than open from the start.
        await WaitFor(() => hold.Holding, 10, "the siege begins at once");
        if (!Find<HackableTerminal>("Charge0").IsLocked) throw new Exception("the charges wait until the siege is held");
        await WaitFor(() => Done("hold"), 160, "the tunnels hold until the breach teams pull back");
        // WavesLanded is only logged here, not asserted, so any landing count passes as long as
        // the hold objective completes.
        Log($"ok: held through {hold.WavesLanded} breach-pod landings");

        // All four interactions run at once. The third argument names the objective each batch is
        // expected to finish, so the whole group resolves only when every agent is done.
        await Task.WhenAll(
            Interact(vance, "Charge0", timeout: 120), Interact(vesper, "Charge1", timeout: 120),
            Interact(cipher, "Charge2", "charges", 120), Interact(kovacs, "RecordsArchive", "archive", 120));

        // This is checked before the captain dies. With charges and archive complete, the required
        // objectives must still be open, which proves the shaft gates the mission.
        if (mc.RequiredObjectivesComplete) throw new Exception("the service shaft stays held until its Breach Captain falls");
        var captain = Find<GuardBrain>("BreachCaptain");
        // The captain must be both heavy and wired to the "shaft" objective. Otherwise the forced
        // kill below would not exercise the objective link.
        if (!captain.IsHeavy || captain.ObjectiveOnNeutralized != "shaft")
            throw new Exception("the Breach Captain should be a heavy objective target");
        captain.Health.ApplyDamage(99999f, 1f, false, vesper);
        await WaitFor(() => Done("shaft"), 3, "the Breach Captain falls and the shaft is open");

        // Kovacs takes the core in tow and brings it to the shaft...
        var core = Find<CarryablePod>("LyraCore");
        // Kovacs is ordered to interact with the pod, and the next line waits until he is its
        // Carrier before any delivery order is given.
        kovacs.IssueInteractOrder(core);
        await WaitFor(() => core.Carrier == kovacs, 60, "Kovacs takes Lyra's core in tow");
        // Only Kovacs is selected, so the click on the delivery target goes to the carrier alone.
        Squad.Select(kovacs);
        var shaft = Find<Node3D>("ShaftDock").GetNode<MissionMoveTarget>("DeliveryTarget");
        await ClickMissionTarget(shaft);
        await WaitFor(() => Done("core"), 120, "the core reaches the service shaft");

        // ...and when the other three escape, Kovacs stays behind to hold the bulkhead:
        // an extraction click leaves him there.
        var falls = Find<SanctuaryFallDirector>("SanctuaryFallDirector");
        // Both conditions must hold within 3: the fall director reports Kovacs holding, and the
        // mission controller excludes exactly "Kovacs" from extraction.
        await WaitFor(() => falls.KovacsHolding && mc.ExtractionExcludes == "Kovacs",
            3, "Kovacs stays behind to hold the bulkhead");
        Squad.SelectAll();
        await ClickMissionTarget(mc.Extraction);
        // After a select-all extraction click, Kovacs's navigation target must lie outside the
        // extraction radius. A target inside it would mean the click moved him off the bulkhead.
        if (kovacs.NavAgent.TargetPosition.DistanceTo(mc.Extraction.GlobalPosition) < mc.Extraction.Radius)
            throw new Exception("extraction click must leave Kovacs holding the bulkhead");
        await WaitFor(() => mc.IsFinished, 120, "the squad escapes up the shaft without Kovacs");
        // Testing Success != true also fails when Result is null. In that case Reason concatenates
        // as empty text.
        if (mc.Result?.Success != true) throw new Exception("the escape should succeed: " + mc.Result?.Reason);
    }

    private async Task RunM14()
    {
        CheckIndustrialSpans(2);
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vance = Agent("Vance");
        var cipher = Agent("Cipher");

        // The yard walker's scanner reads Cipher but not Vance.
        var walker = Find<GuardBrain>("YardWalker");
        // The walker must scan Cipher as suspicious and not Vance. All three parts must pass, so a
        // non-walker guard fails here too.
        if (!walker.IsWalker || !walker.Sensor.IsSuspicious(cipher) || walker.Sensor.IsSuspicious(vance))
            throw new Exception("the yard walker's Chime scanner should read Cipher but not Vance");

        vance.IssueMoveOrder(NavNear(new Vector3(6f, 7f, 0f)), false);
        await WaitFor(() => Done("climb"), 90, "Vance climbs the scaffold to the gantry");
        // Kills every guard above Y 5 and east of X 30 before Vance walks the bridge. ToList fixes
        // that set before any damage is applied.
        foreach (var guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                     .Where(g => g.GlobalPosition.X > 30f && g.GlobalPosition.Y > 5f).ToList())
            guard.Health.ApplyDamage(99999f, 1f, false, vance);
        vance.IssueMoveOrder(NavNear(new Vector3(40f, 7f, 0f)), false);
        await WaitFor(() => Done("bridge"), 60, "the bridge is cleared");
        await Interact(cipher, "CainMainframe", timeout: 150);

        // The install starts a boarding assault on the bridge that lasts until the install
        // completes: five troops every twelve seconds.
        var hold = Find<HoldOutDirector>("HoldOutDirector");
        await WaitFor(() => hold.Holding, 3, "the install hold begins");
        // The director settings are compared exactly, including WaveInterval as the float 12, so
        // any change to wave size or timing breaks this check.
        if (!hold.AssaultDefensePosition || hold.WaveSize != 5 || hold.WaveInterval != 12f)
            throw new Exception("M14 should send five boarding troops toward the bridge every twelve seconds");
        // The wait of 18 is longer than the 12-second wave interval, which leaves room for the
        // first landing.
        await WaitFor(() => Tree.GetNodesInGroup("boarding").Count > 0, 18, "the first warned five-man boarding team lands");
        // Names starting with "Gunship1_" pick out the first wave only. It must number exactly
        // five, each within 3 of the bridge point, rather than spread around its landing pad.
        var boarders = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
            .Where(g => g.Name.ToString().StartsWith("Gunship1_", StringComparison.Ordinal)).ToArray();
        if (boarders.Length != 5 || boarders.Any(guard => guard.GlobalPosition.DistanceTo(NavOut(new Vector3(38.5f, 3f, 0f))) > 3f))
            throw new Exception("all five boarding troops should advance on the bridge, not their landing pad");
        // Only one boarder has to move 3 or more away from its PostPosition. That is enough to
        // show the wave advances instead of holding where it landed.
        await WaitFor(() => boarders.Any(guard => guard.GlobalPosition.DistanceTo(guard.PostPosition) >= 3f),
            25, "boarding troops breach the west bridge entrance");

        // Shared by the main flow and the local loop below. Clearing it after the install lets the
        // loop's next check end it, and the loop is then awaited before counting troops.
        bool defendingBridge = true;
        async Task BridgeDefenseGrenades()
        {
            while (defendingBridge)
            {
                // Each 0.1-second poll throws a grenade at (42, 3, 0) if any live boarder is
                // within 7.42 of that point. If VesperEquipment is null, nothing is thrown.
                var nearby = Tree.GetNodesInGroup("boarding").OfType<GuardBrain>()
                    .Any(guard => guard.IsAlive && guard.GlobalPosition.DistanceTo(new Vector3(42f, 3f, 0f)) <= 7.42f);
                if (nearby) mc.VesperEquipment?.ThrowGrenade(new Vector3(42f, 3f, 0f));
                await WaitSeconds(0.1);
            }
        }
        // Started without awaiting, so the grenade loop runs alongside the install wait instead of
        // blocking it.
        var bridgeDefense = BridgeDefenseGrenades();
        await WaitFor(() => Done("install"), 120, "Lyra takes The Cain's systems");
        defendingBridge = false;
        await bridgeDefense;

        // Six waves land thirty troops in all, five of them heavies.
        var allBoarders = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
            .Where(g => g.Name.ToString().StartsWith("Gunship", StringComparison.Ordinal)).ToArray();
        // Six waves of five give thirty troops named with the "Gunship" prefix, a wider filter
        // than the first-wave one above. Exactly five of them must be heavies.
        if (hold.WavesLanded != 6 || allBoarders.Length != 30 || allBoarders.Count(g => g.IsHeavy) != 5)
            throw new Exception($"expected six boarding waves, thirty troops and five heavies; got {hold.WavesLanded}/{allBoarders.Length}/{allBoarders.Count(g => g.IsHeavy)}");
        Log("ok: six waves land thirty bridge attackers, including five heavies, during the seventy-five-second defense");
        await Extract(180);
        // Checked after extraction: the "cast" objective must already be complete once the squad
        // has left.
        if (!Done("cast")) throw new Exception("boarding the bridge should cast off");
    }

    private async Task RunM15()
    {
        EnforcerAgent.GhostMode = true;
        var vance = Agent("Vance");
        var vesper = Agent("Vesper");
        var cipher = Agent("Cipher");

        // The post starts dark; the generator brings the lights back...
        var lights = Find<SectorLights>("PostLights");
        // Confirms the post starts dark, then requires the generator interaction to turn the same
        // SectorLights on.
        if (lights.IsLit) throw new Exception("the listening post should start dark");
        await Interact(vance, "PostGenerator", "power", 150);
        if (!lights.IsLit) throw new Exception("the generator should bring the post's lights back");

        // ...but the archives stay locked until the cleaners' wipe uplink is down.
        if (!Find<HackableTerminal>("Archive1").IsLocked) throw new Exception("the archives wait until the cleaners' wipe uplink is down");
        await Interact(vesper, "WipeUplink", "wipe", 200);
        // Two batches of three parallel archive restores. Only the last call of the second batch
        // names the "archives" objective, so the six run as two rounds.
        await Task.WhenAll(Interact(vance, "Archive1"), Interact(cipher, "Archive2"), Interact(vesper, "Archive3"));
        await Task.WhenAll(Interact(vance, "Archive4"), Interact(cipher, "Archive5"), Interact(vesper, "Archive6", "archives"));
        Log("ok: all six Oracle archives restored");

        var rods = Find<CarryablePod>("RodCase");
        // The same carry pattern as M13. Vesper must become the Carrier before she alone is
        // selected and sent to the pad's delivery target.
        vesper.IssueInteractOrder(rods);
        await WaitFor(() => rods.Carrier == vesper, 60, "Vesper takes the rod case");
        Squad.Select(vesper);
        var pad = Find<Node3D>("PadDock").GetNode<MissionMoveTarget>("DeliveryTarget");
        await ClickMissionTarget(pad);
        await WaitFor(() => Done("rods"), 150, "the rods reach the landing pad");
        await Extract(180);
    }

    private async Task RunM16()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vesper = Agent("Vesper");
        var vance = Agent("Vance");

        // The cadets hold their posts: noise, alarms and distant fighting must not draw them
        // into combat.
        var varga = Find<VesperBossAi>("Varga");
        // Cadets are found by DisplayName among the mission controller's descendants. Exactly six
        // are required.
        var cadets = PhysicsUtil.Descendants<GuardBrain>(mc).Where(g => g.DisplayName == "Harmonizer Cadet").ToArray();
        if (cadets.Length != 6) throw new Exception("M16 must have six keep-alive cadets");
        int cadetShots = 0;
        // The handler is stored in a variable so the same delegate instance can be unsubscribed in
        // the finally block.
        WeaponController.FiredEventHandler onShot = _ => cadetShots++;
        foreach (var c in cadets) c.Weapons.Fired += onShot;
        try
        {
            var instructor = Find<GuardBrain>("DrillInstructor");
            // Several provocations pile up at once: a 1-point hit on the instructor from Vance, a
            // loud player noise there, an alarm at every cadet, and a forced investigation toward
            // Vance.
            instructor.Health.ApplyDamage(1f, 1f, false, vance);
            EventBus.EmitNoise(instructor.GlobalPosition, 100f, Faction.Player, true);
            foreach (var guard in cadets)
            {
                EventBus.RaiseAlarm(guard.GlobalPosition, vance);
                guard.Investigate(vance.GlobalPosition, true);
            }
            await Wait(3);
            // After 3 seconds, any shot fired counts as a failure. So does any cadet that has left
            // holding, turned hostile, left Idle, lost its sensor, or drifted more than 1.2 from
            // its post.
            if (cadetShots > 0 || cadets.Any(g => !g.IsHoldingPost || g.IsHostileToPlayer ||
                g.State != GuardState.Idle || !g.Sensor.SensorEnabled || g.GlobalPosition.DistanceTo(g.PostPosition) > 1.2f))
                throw new Exception("keep-alive cadets must hold their posts without joining combat");
            // A 0.3 stun must not break holding for good: the cadet has to return to holding and
            // Idle within 5.
            cadets[0].ApplyStun(0.3f);
            await WaitFor(() => cadets[0].IsHoldingPost && cadets[0].State == GuardState.Idle, 5, "cadet resumes holding after stun");
            if (!cadets[0].Sensor.SensorEnabled || !cadets[0].CanBeTakenDown)
                throw new Exception("holding cadets must stay available for nonlethal takedowns");
            await CheckCadetPostDefense(cadets[0], vance);
            cadets[0].ReceiveTakedown(vesper);
            await CheckCadetCaptureClick(cadets[1]);
            // The first two cadets, one taken down by Vesper and one handled by the capture-click
            // check, must both end Subdued and not dead.
            if (cadets.Take(2).Any(g => g.State != GuardState.Subdued || g.Health.IsDead))
                throw new Exception("holding cadets must still be subduable alive by takedown and nonlethal fire");
            Log("ok: cadets ignore distant fighting, defend their posts against visible threats, and remain capturable alive");
        }
        finally
        {
            // Runs even when a check above throws, so the shot counter never stays attached to the
            // cadets' weapons.
            foreach (var c in cadets) c.Weapons.Fired -= onShot;
        }

        // Varga need not be captured alive: the HUD shows a boss bar either way, and killing
        // her must not fail the level.
        var bossBar = (BossBar)Tree.CurrentScene.FindChild("BossBar", true, false);
        // The bar must be bound to Varga with the expected name. CaptureAlive must be false, so
        // killing her counts as well as capturing her.
        if (!ReferenceEquals(bossBar.Boss, varga) || varga.CaptureAlive || varga.BossName != "PREFECT VARGA")
            throw new Exception("Varga should carry a beat-her-either-way boss bar");

        vesper.IssueMoveOrder(NavNear(Vector3.Zero), false);
        await WaitFor(() => Done("infiltrate"), 90, "Vesper leads through the training halls");

        await Interact(vance, "CageWinch");
        // Freeing Kovacs requires both the objective and a live squad agent with callsign
        // "Kovacs".
        await WaitFor(() => Done("kovacs") && Squad.Agents.Any(a => a.Callsign == "Kovacs" && a.IsAlive),
            10, "the winch frees Kovacs back into the squad");
        varga.Health.ApplyDamage(99999f, 1f, false, vesper);
        await WaitFor(() => Done("varga"), 3, "Varga goes down");
        // Killing Varga completes her objective. Here the mission must still be running rather
        // than ending in failure.
        if (mc.IsFinished) throw new Exception("killing Varga shouldn't fail the mission");

        if (!Find<HackableTerminal>("PrefectTokens").IsLocked)
            throw new Exception("the tokens wait until Vesper's leash codes are burned");
        // Burning the leash codes unlocks the tokens. Taking them must finish the mission within 5
        // with a successful Result.
        await Interact(vesper, "LeashRegistry", "leash", 200);
        await Interact(vesper, "PrefectTokens");
        await WaitFor(() => mc.IsFinished, 5, "taking the tokens ends the mission");
        if (mc.Result?.Success != true) throw new Exception("the tokens should win the mission: " + mc.Result?.Reason);
    }

    private async Task RunM17()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vance = Agent("Vance");
        var cipher = Agent("Cipher");

        // Varga's tokens open the gate: no breaching, just walking in.
        vance.IssueMoveOrder(NavNear(new Vector3(-24f, 0f, 20f)), false);
        await WaitFor(() => Done("enter"), 60, "Varga's tokens get the squad through the gate");
        vance.IssueMoveOrder(NavNear(new Vector3(-12f, 0f, -1f)), false);
        await WaitFor(() => Done("vats"), 90, "Vance reaches the vat gallery unseen");

        // Raising the alarm floods the gallery with suppression gas, which hurts anyone
        // inside and drains away once the alarm clears.
        var gas = Find<SuppressionGas>("GasGallery");
        // Health plus shield is recorded before the alarm, so damage taken by either pool shows up
        // in the comparison one second later.
        float hp = vance.Health.Health + vance.Health.Shield;
        // The alarm is raised with a null source, so the gas floods from the alarm alone.
        EventBus.RaiseAlarm(vance.GlobalPosition, null);
        await WaitFor(() => gas.Flooded, 10, "the alarm floods the gallery with suppression gas");
        await Wait(1.0);
        if (vance.Health.Health + vance.Health.Shield >= hp)
            throw new Exception("suppression gas should hurt an Enforcer inside it");
        // Pull Vance back out and let the alarm clear.
        vance.IssueMoveOrder(NavNear(new Vector3(-36f, 0f, 20f)), false);
        // Up to 120 is allowed because the gas drains only after the alarm clears, with Vance
        // already moving out toward (-36, 0, 20).
        await WaitFor(() => !gas.Flooded, 120, "the gas drains once the alarm clears");
        Log("ok: suppression gas floods on alarm, hurts, and drains");

        // Cipher works the failsafe disarmer; a smashed vat then counts toward the four.
        await Interact(cipher, "FailsafeDisarmer", "key");
        // The vat is destroyed directly. After 0.3 the "destroy" objective must read "1/4". First
        // throws if no objective has that id.
        var vat = Find<DestructibleWall>("GrowthVat0");
        vat.Destroy(vat.GlobalPosition);
        await Wait(0.3);
        if (mc.Objectives.First(o => o.Id == "destroy").Progress != "1/4")
            throw new Exception("a smashed vat should count 1/4");
        await Interact(cipher, "SeedCrystal", "seed", 200);
        await Extract(200);
    }

    private async Task RunM18()
    {
        EnforcerAgent.GhostMode = true;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        var vesper = Agent("Vesper");
        var cipher = Agent("Cipher");

        // Lights out: four substation panels, one per sector.
        var northGuard = Find<GuardBrain>("SubstationNorthGuard");
        // The sight ranges are recorded before the panels are overloaded, so the blackout checks
        // can require a strictly lower Range afterwards.
        float sight = northGuard.Sensor.Range;
        var warden = Find<GuardBrain>("SiegeWarden");
        var wardenBar = (BossBar)Tree.CurrentScene.FindChild("BossBar", true, false);
        // The warden must be a walking boss with MaxHealth exactly 2400. The boss bar must already
        // be bound to it but not visible.
        if (!warden.IsBoss || !warden.IsWalker || warden.Health.MaxHealth != 2400f ||
            !ReferenceEquals(wardenBar.Boss, warden) || wardenBar.Visible)
            throw new Exception("the Siege Warden should walk the core ring at its authored 2400 HP, its boss bar hidden until it engages");
        float wardenSight = warden.Sensor.Range;
        // Four panels are overloaded in parallel, one per agent. Only the south panel call names
        // the "substations" objective.
        await Task.WhenAll(
            Interact(vance, "SubstationNorthPanel"), Interact(vesper, "SubstationWestPanel"),
            Interact(cipher, "SubstationEastPanel"), Interact(kovacs, "SubstationSouthPanel", "substations"));
        if (Find<SectorLights>("NorthSector").IsLit || northGuard.Sensor.Range >= sight)
            throw new Exception("an overloaded substation should black out its sector");
        Log($"ok: four sectors blacked out (guard sight {sight:0} -> {northGuard.Sensor.Range:0}m)");
        // The core ring goes dark with the last panel, and the Siege Warden's sight drops.
        await WaitFor(() => !Find<SectorLights>("CoreRing").IsLit && warden.Sensor.Range < wardenSight,
            3, "the core ring goes dark and the Siege Warden half-blind");

        // Bracing the floodgates is a Kovacs-only interaction.
        var gates = Find<HackableTerminal>("Floodgates");
        // CanInteract must refuse Vance and accept Kovacs. Checking both directions also catches a
        // console that refuses everyone.
        if (gates.CanInteract(vance) || !gates.CanInteract(kovacs))
            throw new Exception("only Kovacs can brace the floodgates");
        // And the surge waits until the barrier district is cleared out.
        if (!Find<HackableTerminal>("SurgeJunction").IsLocked)
            throw new Exception("the surge waits until the barrier district is evacuated");

        // The target prompt names Kovacs, and a squad click on the console assigns it to
        // Kovacs alone.
        Squad.Select(vance);
        // With only Vance selected, the target description must exist and its Hint must mention
        // Kovacs. A null Hint fails the != true test.
        var action = Squad.DescribeTargetAction(gates);
        if (action == null || action.Value.Hint?.Contains("Kovacs") != true)
            throw new Exception("the floodgate target must explain that Kovacs is required");
        Squad.SelectAll();
        // After a select-all click, Kovacs alone may hold the console as his InteractTarget. None
        // of the other three may have it.
        await ClickMissionTarget(gates);
        if (!ReferenceEquals(kovacs.InteractTarget, gates) ||
            new[] { vance, vesper, cipher }.Any(a => ReferenceEquals(a.InteractTarget, gates)))
            throw new Exception("a squad click must assign the floodgate console to Kovacs");
        await WaitFor(() => Done("evacuate"), 200, "squad click assigns Kovacs to brace the floodgates");
        // The surge is attempted only after "evacuate" completes, since the junction was checked
        // above to be locked until then.
        await Interact(vance, "SurgeJunction", "surge");
        await Extract(200);
    }

    private async Task RunM19()
    {
        CheckIndustrialSpans(4);
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        var vesper = Agent("Vesper");
        var cipher = Agent("Cipher");

        // The span is exposed: stand out on the bridge during a gust and you're slowed...
        var gusts = Find<WindGusts>("WindGusts");
        var span = NavNear(new Vector3(-32f, 0f, -5f));
        kovacs.IssueMoveOrder(span, false);
        // Kovacs must be both on a bridge according to WindGusts and within 1.2 of the chosen span
        // point before the gust wait starts.
        await WaitFor(() => gusts.OnBridge(kovacs.GlobalPosition) && kovacs.GlobalPosition.DistanceTo(span) < 1.2f,
            40, "Kovacs waits out on a skybridge");
        await WaitFor(() => gusts.Current == WindGusts.Phase.Gust, 30, "a gust sweeps the skybridges");
        // A short pause after the gust phase begins, before EnvironmentSpeedMultiplier is read, so
        // the slow has a moment to apply.
        await Wait(0.3);
        if (kovacs.EnvironmentSpeedMultiplier >= 1f) throw new Exception("a gust should slow an Enforcer caught on a skybridge");
        await WaitFor(() => gusts.Current == WindGusts.Phase.Calm, 10, "the gust passes");
        // Once the phase returns to Calm, the multiplier must be back at 1 or above.
        if (kovacs.EnvironmentSpeedMultiplier < 1f) throw new Exception("the gust's slow should lift once it passes");

        // ...and raising the alarm takes 45 seconds off the lockdown clock.
        float timeBefore = mc.TimeRemaining.Value;
        EventBus.RaiseAlarm(vance.GlobalPosition);
        // The clock must drop by at least 44. That leaves one second of slack below the 45 the
        // message names; for example, 300 falling to 255 passes.
        if (timeBefore - mc.TimeRemaining.Value < 44f)
            throw new Exception("an alarm should take 45 seconds off the lockdown clock");
        Log($"ok: the alarm sped up the lockdown ({timeBefore:0}s -> {mc.TimeRemaining:0}s)");

        vance.IssueMoveOrder(NavNear(new Vector3(10f, 0f, 0f)), false);
        await WaitFor(() => Done("bridges"), 120, "the squad crosses the skybridges to the dish");

        // The interlock needs the Security Chief's keycard: dish control stays locked
        // until the chief falls.
        if (!Find<HackableTerminal>("MasterCipher").IsLocked)
            throw new Exception("dish control should wait for the Security Chief's keycard");
        // Killing the chief directly skips the fight. The following wait only tests that his fall
        // completes the "chief" objective.
        Find<GuardBrain>("SecurityChief").Health.ApplyDamage(99999f, 1f, false, vesper);
        await WaitFor(() => Done("chief"), 3, "the Security Chief falls with his keycard");

        await Interact(cipher, "MasterCipher", "cipher");
        var t1 = Find<HackableTerminal>("Transceiver1");
        vance.IssueInteractOrder(t1);
        // Vance alone must reach channelling. After 3 more seconds, Progress must still be zero
        // and "align" not done.
        await WaitFor(() => t1.IsChannelling, 120, "Vance works the relay transceiver alone");
        await Wait(3);
        if (t1.Progress > 0f || Done("align")) throw new Exception("a lone transceiver shouldn't realign without the other two");
        Log("ok: one transceiver alone makes no progress");
        // Vance is given a new Transceiver1 order alongside the other two, so all three channel
        // together. Vesper's call names "align".
        await Task.WhenAll(
            Interact(vance, "Transceiver1"), Interact(cipher, "Transceiver2"),
            Interact(vesper, "Transceiver3", "align", 200));
        Log("ok: all three transceivers realigned together");
        await Extract(240);
    }

    private async Task RunM20()
    {
        EnforcerAgent.GhostMode = true;
        var mc = MissionController.Current;
        var vance = Agent("Vance");
        var kovacs = Agent("Kovacs");
        var vesper = Agent("Vesper");

        // The boarding action has started before the squad even leaves... and when a
        // boarder gets into the core chamber the core's boarding clock starts.
        var hold = Find<HoldOutDirector>("HoldOutDirector");
        var core = Find<CoreDefenseZone>("CoreDefense");
        await WaitFor(() => hold.Holding, 10, "the boarding action begins at once");
        var intruder = Find<GuardBrain>("Boarder3");
        // Boarder3 is moved directly to (1, 0, 2) to start the core's breach clock. It is killed
        // straight afterwards so it does not stay in the chamber.
        intruder.GlobalPosition = new Vector3(1f, 0f, 2f);
        await WaitFor(() => core.Defending, 10, "a boarder in the core chamber starts the breach clock");
        intruder.Health.ApplyDamage(99999f, 1f, false, vance);

        bool defending = true;
        async Task CoreDefenseGrenades()
        {
            while (defending)
            {
                // The same polling loop as M14, except it tests core.Contains and throws at the
                // core zone's own position.
                var nearby = Tree.GetNodesInGroup("boarding").OfType<GuardBrain>()
                    .Any(g => g.IsAlive && core.Contains(g.GlobalPosition));
                if (nearby) mc.VesperEquipment?.ThrowGrenade(core.GlobalPosition);
                await WaitSeconds(0.1);
            }
        }
        var coreDefense = CoreDefenseGrenades();

        // First the three clamps, then the helm and the engine room.
        int landings = Tree.GetNodesInGroup("boarding").Count;
        await Task.WhenAll(
            Interact(vance, "Clamp1Release"), Interact(vesper, "Clamp2Release"), Interact(kovacs, "Clamp3Release", "clamps"));
        await Wait(0.5);
        if (Tree.GetNodesInGroup("boarding").Count != 0 || landings != 3)
            throw new Exception("cutting a clamp should drop its gunship's boarding point");
        Log("ok: three clamps cut - three gunships down");

        // The four named bridge guards are killed before the helm interaction so Vesper can work
        // the helm.
        foreach (var n in new[] { "BoardingCaptain", "BridgeBoarder1", "BridgeBoarder2", "BridgeInquisitor" })
            Find<GuardBrain>(n).Health.ApplyDamage(99999f, 1f, false, vesper);
        await Interact(vesper, "Helm", "helm");
        await WaitFor(() => Done("engine"), 200, "the engine room holds");

        // Hold the core chamber until The Cain climbs away.
        await WaitFor(() => Done("core"), 30, "the core chamber is cleared and The Cain climbs away");
        defending = false;
        await coreDefense;
        // Success alone is not enough: "core" and "air" must both be complete. The log line after
        // this can read Result.Reason because Result is known to be non-null here.
        if (mc.Result?.Success != true || !Done("core") || !Done("air"))
            throw new Exception("keeping The Cain aloft should win: " + mc.Result?.Reason);
        Log("ok: " + mc.Result.Reason);
    }
}
