/*
 * Runs scripted end-to-end checks for several missions, plus small helpers that push synthetic
 * input and steer agents. Each Run method sets EnforcerAgent.GhostMode and then walks its mission
 * step by step. It issues move, interact or attack orders, awaits conditions, and throws an
 * Exception as soon as scene state differs from what that step expects, so the first broken
 * expectation ends the run. Several steps start interactions on different agents together and
 * await them as a group with Task.WhenAll. Engage loops until a supplied condition holds,
 * switching each agent between attack orders and navigation moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;
using Godot;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    /// <summary>
    /// Walks M21 in order: the drop, the four battery panels, fire control, then the walk to the
    /// plaza. The FireControl lock and the closed CausewayGate are checked between steps, so
    /// anything that unlocks out of order throws.
    /// </summary>
    private async Task RunM21()
    {
        EnforcerAgent.GhostMode = true;
        MissionController mc = MissionController.Current;
        EnforcerAgent vance = Agent("Vance");
        EnforcerAgent kovacs = Agent("Kovacs");
        EnforcerAgent vesper = Agent("Vesper");
        EnforcerAgent cipher = Agent("Cipher");

        vance.IssueMoveOrder(NavNear(new Vector3(-36f, 0f, 0f)), false);
        await WaitFor(() => Done("drop"), 40, "the squad drops onto the lower causeway");
        // This check runs before any battery is touched, so an unlocked FireControl here means it
        // did not wait for the batteries.
        if (!Find<HackableTerminal>("FireControl").IsLocked)
            throw new Exception("fire control should wait for all four batteries");

        GuardBrain warden = Find<GuardBrain>("SiegeWarden");
        // The warden must be flagged as both a boss and a walker, yet start with its boss bar
        // hidden; any one of the three failing throws.
        if (!warden.IsBoss || !warden.IsWalker || warden.ShowBossBar)
            throw new Exception("the gate's Siege Warden should keep its boss bar hidden until it engages");

        // All four panels start together and are awaited as one group. Only the last call passes a
        // label and a larger number.
        await Task.WhenAll(
            Interact(vance, "BatteryNWPanel", null, 150),
            Interact(vesper, "BatterySWPanel", null, 150),
            Interact(cipher, "BatteryNEPanel", null, 150),
            Interact(kovacs, "BatterySEPanel", "batteries", 200)
        );

        SecurityGate gate = Find<SecurityGate>("CausewayGate");
        if (gate.IsOpen)
            throw new Exception("the causeway gate should hold until the walkers fall");

        // Only Cipher works the fire control. The warden's IsAlive is then read directly, on top
        // of the support step being done.
        await Interact(cipher, "FireControl", null, 150);
        await WaitFor(() => Done("support"), 30, "The Cain's broadsides flatten the Siege Warden and the walker");
        if (warden.IsAlive)
            throw new Exception("the broadside should destroy the Siege Warden");

        await WaitFor(() => gate.IsOpen, 5, "the causeway gate opens");
        await Wait(1.5);
        vance.IssueMoveOrder(NavNear(new Vector3(53.5f, 0f, 0f)), false);
        await WaitFor(() => mc.IsFinished, 120, "Vance reaches the plaza approach");
        // mc.Result may be null, and ?.Success != true treats a missing result as a failure too.
        if (mc.Result?.Success != true) throw new Exception("opening the causeway should win: " + mc.Result?.Reason);
    }

    /// <summary>
    /// Expects a held crowd of 48 and a Red alarm from the start. It then seals three
    /// cryo-barriers, lights four beacons, kills the conductor and sends Vance over the threshold.
    /// </summary>
    private async Task RunM22()
    {
        EnforcerAgent.GhostMode = true;
        MissionController mc = MissionController.Current;
        EnforcerAgent vance = Agent("Vance");
        EnforcerAgent kovacs = Agent("Kovacs");
        EnforcerAgent vesper = Agent("Vesper");
        EnforcerAgent cipher = Agent("Cipher");
        DirectiveOmegaDirector omega = Find<DirectiveOmegaDirector>("DirectiveOmegaDirector");

        // Total and Held must both equal 48, so a crowd of the right size that is not fully held
        // keeps the wait going.
        await WaitFor(() => omega.Total == 48 && omega.Held == 48, 10, "48 citizens stand in lockstep before the doors");
        if (mc.AlarmLevel != MissionController.AlarmState.Red)
            throw new Exception("Directive Omega should put the plaza on alarm from the start");

        await Task.WhenAll(
            Interact(vance, "CryoNorth", null, 150),
            Interact(vesper, "CryoSouth", null, 150),
            Interact(kovacs, "CryoMinistry", "perimeter", 200)
        );
        // Checks the whole tree: any node still in the reinforcement_spawn group after the
        // barriers causes a throw.
        if (Tree.GetNodesInGroup("reinforcement_spawn").Count != 0)
            throw new Exception("the cryo-barriers should seal every reinforcement avenue");
        Log("ok: three avenues sealed - no more Harmonizer squads");

        await Task.WhenAll(
            Interact(vance, "Beacon0", null, 150),
            Interact(vesper, "Beacon2", null, 150),
            Interact(kovacs, "Beacon1", null, 150),
            Interact(cipher, "Beacon3", "beacons", 200)
        );
        // Held reaching 0 is not enough on its own; Awakened must also equal Total, so every
        // citizen the director counts is awake.
        await WaitFor(() => omega.Held == 0 && omega.Awakened == omega.Total, 5, "the beacons wake every citizen in the plaza");
        await WaitFor(() => Find<SecurityGate>("SpireDoors").IsOpen, 5, "the Spire doors open");

        // The conductor is downed by a direct 99999 hit credited to Vesper rather than through
        // combat orders.
        Find<GuardBrain>("OmegaConductor").Health.ApplyDamage(99999f, 1f, false, vesper);
        await WaitFor(() => Done("conductor"), 3, "the Omega Conductor goes down");
        await Wait(1.5);

        vance.IssueMoveOrder(NavNear(new Vector3(50f, 0f, 0f)), false);
        await WaitFor(() => mc.IsFinished, 90, "Vance crosses the Spire threshold");
        // Both conditions must hold: a success without Done("none") still throws.
        if (mc.Result?.Success != true || !Done("none"))
            throw new Exception("a bloodless plaza should win with no casualties: " + mc.Result?.Reason);
    }

    /// <summary>
    /// Tests the failure path for M22. It kills one held civilian and expects the mission to end as
    /// a failure whose Reason equals mc.CivilianDeathFailReason.
    /// </summary>
    private async Task RunM22Kill()
    {
        EnforcerAgent.GhostMode = true;
        MissionController mc = MissionController.Current;
        DirectiveOmegaDirector omega = Find<DirectiveOmegaDirector>("DirectiveOmegaDirector");

        await WaitFor(() => omega.Held > 0, 10, "the lockstep crowd forms");
        // First throws InvalidOperationException if no CivilianCrowdAgent in the civilians group
        // is in the Held state.
        Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>()
            .First(c => c.State == CivilianState.Held)
            .Health.ApplyDamage(99999f, 1f, false, Agent("Kovacs"));

        await WaitFor(() => mc.IsFinished, 3, "a dead citizen ends the mission");
        // With no result, ?? true makes this throw, and || stops before mc.Result.Reason is read.
        // With a result, it must be a failure whose Reason matches exactly.
        if ((mc.Result?.Success ?? true) || mc.Result.Reason != mc.CivilianDeathFailReason)
            throw new Exception("a civilian death should fail M22: " + mc.Result?.Reason);
        Log("ok: " + mc.Result.Reason);
    }

    /// <summary>
    /// Checks that the vault stays sealed, then proves the elevator waits for the full squad by
    /// sending Vance alone first. After the doors open, it frees six sub-processors in two batches,
    /// kills Kael and walks Vance to the core.
    /// </summary>
    private async Task RunM23()
    {
        EnforcerAgent.GhostMode = true;
        MissionController mc = MissionController.Current;
        EnforcerAgent vance = Agent("Vance");
        EnforcerAgent kovacs = Agent("Kovacs");
        EnforcerAgent vesper = Agent("Vesper");
        EnforcerAgent cipher = Agent("Cipher");

        SecurityGate doors = Find<SecurityGate>("VaultDoors");
        if (doors.IsOpen || !Find<HackableTerminal>("SubProcessor1").IsLocked)
            throw new Exception("the vault floor should stay shut until the squad rides up");

        // Vance goes to the elevator alone. If Done("elevator") is already true after the pause,
        // the elevator left without the others and the check throws.
        vance.IssueMoveOrder(NavNear(new Vector3(-1.5f, 0f, 25f)), false);
        await Wait(2);
        if (Done("elevator"))
            throw new Exception("the elevator shouldn't leave without the whole squad");

        // The four target points form a 2-by-2 grid, x = ±1.5 and z = 25 or 27.5, one point per
        // agent.
        kovacs.IssueMoveOrder(NavNear(new Vector3(1.5f, 0f, 25f)), false);
        vesper.IssueMoveOrder(NavNear(new Vector3(-1.5f, 0f, 27.5f)), false);
        cipher.IssueMoveOrder(NavNear(new Vector3(1.5f, 0f, 27.5f)), false);
        await WaitFor(() => Done("elevator"), 60, "the whole squad rides the elevator core");
        await WaitFor(() => doors.IsOpen, 3, "the vault-floor doors open");
        await Wait(1.5);

        // Waits for CoolingVent0 to burst with no input from the script, before any sub-processor
        // is touched.
        await WaitFor(() => Find<SteamVent>("CoolingVent0").Bursting, 30, "a cooling vent cycles on its own");
        // Vance and Kovacs appear in both batches, so the second batch starts only after every
        // task in the first has finished.
        await Task.WhenAll(
            Interact(vance, "SubProcessor1", null, 150),
            Interact(kovacs, "SubProcessor2", null, 150),
            Interact(vesper, "SubProcessor3", null, 150)
        );
        await Task.WhenAll(
            Interact(cipher, "SubProcessor4", null, 150),
            Interact(vance, "SubProcessor5", null, 150),
            Interact(kovacs, "SubProcessor6", "sisters", 200)
        );
        await WaitFor(() => Find<SecurityGate>("LastVaultGate").IsOpen, 3, "freeing the sixth sister opens the last vault");
        await Wait(1.5);

        Find<GuardBrain>("Kael").Health.ApplyDamage(99999f, 1f, false, vesper);
        await WaitFor(() => Done("kael"), 3, "Kael falls");

        vance.IssueMoveOrder(NavNear(new Vector3(0f, 0f, -30f)), false);
        await WaitFor(() => mc.IsFinished, 90, "the Singularity Core opens");
        if (mc.Result?.Success != true) throw new Exception("opening the core should win: " + mc.Result?.Reason);
    }

    /// <summary>
    /// Checks the core decor and the six columns, then clears the guards, unlocks and delivers the
    /// cradle, and proves Vance is pinned to the jack. A background loop then kills Concordance
    /// troops while the hold, the Apex Guard fight and the final lock play out.
    /// </summary>
    private async Task RunM24()
    {
        CheckIndustrialSpans(4);
        EnforcerAgent.GhostMode = true;
        MissionController mc = MissionController.Current;

        Node3D core = mc.GetNode<Node3D>("Decor/SingularityCore");
        // The core must have the named child, contain no CollisionObject3D anywhere beneath it,
        // and sit at (0, 0, -1.5) within IsEqualApprox tolerance; any one failing throws.
        if (!core.HasNode("BlenderSingularityCore") || PhysicsUtil.Descendants<CollisionObject3D>(core).Any() || !core.Position.IsEqualApprox(new Vector3(0f, 0f, -1.5f)))
            throw new Exception("ARCHON landmark must retain the original jack placement and clear navigation");
        // Counts only direct Node3D children of Decor whose name starts with FounderColumn and
        // that carry the named child. Exactly six are required, so a seventh also throws.
        if (mc.GetNode("Decor").GetChildren().OfType<Node3D>().Count(n => n.Name.ToString().StartsWith("FounderColumn") && n.HasNode("BlenderFounderColumn")) != 6)
            throw new Exception("ARCHON needs all six suspended Founder life-support columns");
        Log("ok: authored ARCHON core and six Founder columns load beside the playable bridge");

        EnforcerAgent vance = Agent("Vance");
        EnforcerAgent kovacs = Agent("Kovacs");
        ProtocolZeroDirector zero = Find<ProtocolZeroDirector>("ProtocolZeroDirector");
        HoldOutDirector hold = Find<HoldOutDirector>("HoldOutDirector");
        // Every guard present at this point takes 99999 damage credited to Vance, before the
        // pylons are worked.
        foreach (GuardBrain guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>().ToList())
            guard.Health.ApplyDamage(99999f, 1f, false, vance);

        CarryablePod cradle = Find<CarryablePod>("LyraCradle");
        // The cradle must start locked and become unlocked only after both pylon interactions
        // finish.
        if (cradle.IsUnlocked)
            throw new Exception("the cradle should wait for the Founders' firewall pylons");
        await Task.WhenAll(
            Interact(Agent("Vesper"), "FirewallPylonWest", null, 150),
            Interact(kovacs, "FirewallPylonEast", "firewall", 150)
        );
        if (!cradle.IsUnlocked)
            throw new Exception("both pylons down should unlock the jack");

        // Kovacs must already be the Carrier before he is selected and the delivery target is
        // clicked, so the click addresses the towing agent.
        kovacs.IssueInteractOrder(cradle);
        await WaitFor(() => cradle.Carrier == kovacs, 60, "Kovacs takes Lyra's cradle in tow");
        Squad.Select(kovacs, false);
        await ClickMissionTarget(Find<Node3D>("JackDock").GetNode<MissionMoveTarget>("DeliveryTarget"));
        await WaitFor(() => Done("jack"), 120, "Lyra's cradle is jacked into ARCHON");
        await WaitFor(() => vance.AnchorPoint.HasValue, 60, "Vance takes the jack and Lyra goes in");

        // A move order is issued after Vance anchors. Half a pause later, he must neither hold a
        // Move order nor have lost AnchorPoint.
        vance.IssueMoveOrder(NavNear(new Vector3(0f, 0f, 20f)), false);
        await Wait(0.5);
        if (vance.CurrentOrder == AgentOrder.Move || !vance.AnchorPoint.HasValue)
            throw new Exception("Vance shouldn't be able to leave the jack");
        Log("ok: Vance refuses to let go of the jack");

        await WaitFor(() => Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Any(g => g.IsAlive && g.Faction == Faction.Concordance), 30, "ARCHON's troops land on the breach decks");
        // The first live Concordance guard is placed at (3, 0, 4), which puts a trooper on the
        // bridge without waiting for it to walk there.
        Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
            .First(g => g.IsAlive && g.Faction == Faction.Concordance)
            .GlobalPosition = new Vector3(3f, 0f, 4f);
        await WaitFor(() => zero.Contested, 5, "a trooper on the bridge slows Lyra");
        await Wait(1.5);
        // Only the red channel of ShiftLight4 is checked; a value below 0.5 throws.
        if (Find<OmniLight3D>("ShiftLight4").LightColor.R < 0.5f)
            throw new Exception("the chamber's light should swing crimson while ARCHON gains ground");
        Log("ok: the light turns crimson while the core is contested");

        // The local Defend loop shares the defending flag. Each pass kills every live Concordance
        // guard except zero.Apex, leaving the Apex for the explicit checks below. It is started
        // here and awaited only after the flag is cleared.
        bool defending = true;
        async Task Defend()
        {
            while (defending)
            {
                foreach (GuardBrain g in Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                             .Where(g => g.IsAlive && g.Faction == Faction.Concordance && g != zero.Apex).ToList())
                    g.Health.ApplyDamage(99999f, 1f, false, kovacs);
                // defending is read only at the top of the loop, so one more sweep can run after
                // it is cleared.
                await Wait(0.5);
            }
        }
        Task defence = Defend();

        await WaitFor(() => Done("hold"), 300, "the squad holds the bridge for three minutes");
        await WaitFor(() => zero.Apex != null, 5, "ARCHON sends its Apex Guard");
        // The scene's BossBar, found recursively by name, must reference the same instance as
        // zero.Apex.
        if (((BossBar)Tree.CurrentScene.FindChild("BossBar", true, false)).Boss != zero.Apex)
            throw new Exception("the Apex Guard should carry the boss bar");
        // MaxHealth and Armor are compared with exact float equality against 3000 and 0.88.
        if (!zero.Apex.IsWalker || zero.Apex.Health.MaxHealth != 3000f || zero.Apex.Health.Armor != 0.88f || zero.Apex.GetNodeOrNull("Model/BlenderCharacter") == null)
            throw new Exception("the Apex Guard should be an Ares Siege Warden at its authored 3000 HP");

        // Deals 1600 of the 3000 maximum first. The wait then requires the armor to be stripped
        // and AimedShotSeconds to be at least 2.
        zero.Apex.Health.ApplyDamage(1600f, 1f, false, kovacs);
        await WaitFor(() => zero.Apex.Health.IsArmorStripped && zero.Apex.AimedShotSeconds >= 2f, 5, "damaged Apex exposes its core and switches to marked siege shots");
        // Repeats the wait's condition and throws with its own message if it still does not hold.
        if (!zero.Apex.Health.IsArmorStripped || zero.Apex.AimedShotSeconds < 2f)
            throw new Exception("siege mode must expose the core and telegraph cover-breaking shots");

        zero.Apex.Health.ApplyDamage(99999f, 1f, false, kovacs);
        await WaitFor(() => Done("guard"), 3, "the Apex Guard falls");
        // The final lock is worked only after the Apex falls. Clearing defending then lets Defend
        // exit, and awaiting it rethrows any exception the loop raised.
        await Interact(vance, "FinalLock", "wave", 60);
        defending = false;
        await defence;

        await WaitFor(() => mc.IsFinished, 5, "the final lock ends the campaign");
        if (mc.Result?.Success != true) throw new Exception("the Severance Wave should win: " + mc.Result?.Reason);
        Log("ok: " + mc.Result.Reason);
    }

    /// <summary>
    /// Runs M02 solo. Vance opens the siding, steals the manifest, breaches the car and tows the
    /// pod to the cradle; then the squad must gain Kovacs, with his minigun and a second portrait
    /// card, before extraction.
    /// </summary>
    private async Task RunM02()
    {
        EnforcerAgent.GhostMode = true;
        EnforcerAgent vance = Agent("Vance");
        if (Squad.Agents.Count != 1)
            throw new Exception("M02 should start with Vance alone");

        CarryablePod pod = Find<CarryablePod>("KovacsPod");
        // CanInteract must be false before the breach and become true after it.
        if (pod.CanInteract(vance))
            throw new Exception("pod should be sealed until the car is breached");

        SecurityGate gate = Find<SecurityGate>("SidingGate");
        await Interact(vance, "SwitchConsole", "switches", 120);
        await WaitFor(() => gate.IsOpen, 5, "switches open the siding gate");
        await Wait(1.5);
        if (!Find<HackableTerminal>("BreachPoint").IsLocked)
            throw new Exception("the prison car seal should stay locked until the manifest is stolen");

        await Interact(vance, "ManifestTerminal", "manifest", 150);
        await Interact(vance, "BreachPoint", "breach", 150);
        await WaitFor(() => pod.CanInteract(vance), 5, "breach unseals the pod");

        // Walking speed is sampled before the tow. Towing must cut CurrentMoveSpeed to at most 70%
        // of it; for example, 5.0 must drop to 3.5 or lower.
        float walk = vance.CurrentMoveSpeed;
        vance.IssueInteractOrder(pod);
        await WaitFor(() => pod.Carrier == vance, 60, "Vance hover-tethers the pod");
        if (vance.CurrentMoveSpeed > walk * 0.7f)
            throw new Exception("towing the pod should slow Vance");
        Log($"ok: towing slows Vance ({walk:0.0} → {vance.CurrentMoveSpeed:0.0} m/s)");

        Marker3D cradle = Find<Marker3D>("PodCradle");
        Squad.Select(vance, false);
        await ClickMissionTarget(cradle.GetNode<MissionMoveTarget>("DeliveryTarget"));
        await WaitFor(() => Done("pod"), 150, "pod delivered to the loading bay");
        await WaitFor(() => Squad.Agents.Any(a => a.Callsign == "Kovacs" && a.IsAlive), 15, "the thaw adds Kovacs to the squad");

        EnforcerAgent kovacs = Agent("Kovacs");
        if (kovacs.EquippedWeapon?.Id != "rotary_minigun")
            throw new Exception("Kovacs should wake with the minigun, got " + kovacs.EquippedWeapon?.Id);
        // Counts the children of the PortraitRow found anywhere in the scene; exactly two are
        // expected, one per agent.
        if (Tree.CurrentScene.FindChild("PortraitRow", true, false).GetChildCount() != 2)
            throw new Exception("Kovacs should get a squad card");

        // Pursuit troopers are recognised only by the PursuitTrooper name prefix.
        await WaitFor(() => Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Any(g => g.Name.ToString().StartsWith("PursuitTrooper")), 5, "a pursuit squad arrives");
        await Extract(150);
    }

    private async Task RunM04()
    {
        EnforcerAgent.GhostMode = true;
        if (Squad.Agents.Count != 3)
            throw new Exception($"M04 should start with 3 Enforcers (Vance, Kovacs, Vesper), got {Squad.Agents.Count}");

        EnforcerAgent vance = Agent("Vance");
        EnforcerAgent kovacs = Agent("Kovacs");
        EnforcerAgent vesper = Agent("Vesper");
        if (vesper.EquippedWeapon?.Id != "persuadertron_array")
            throw new Exception("Vesper should start with prototype Persuadertron equipped, got " + vesper.EquippedWeapon?.Id);

        PersuadertronSystem pSys = (PersuadertronSystem)Tree.GetFirstNodeInGroup("persuadertron");
        // Bandwidth must start at exactly 2, and after Cipher joins it must reach at least 4.
        if (pSys.BaseMaxBandwidth != 2)
            throw new Exception($"Prototype Persuadertron should start with BaseMaxBandwidth = 2, got {pSys.BaseMaxBandwidth}");

        GuardBrain surgeon = Find<GuardBrain>("ChiefSurgeon");
        vesper.IssueAttackOrder(surgeon, false);
        // The attack order from Vesper is expected to end with the surgeon IsOverridden, not
        // killed.
        await WaitFor(() => surgeon.IsOverridden && Done("surgeon"), 60, "Vesper overrides Chief Surgeon Vermeulen");

        SecurityGate gate = Find<SecurityGate>("ClinicGate");
        // Vesper is sent to a point 2.5 units on the negative-x side of the gate.
        vesper.IssueMoveOrder(gate.GlobalPosition + new Vector3(-2.5f, 0f, 0f), false);
        await WaitFor(() => gate.IsOpen && Done("gates"), 60, "Chief Surgeon opens the Mercy-7 biometric gate");
        await Wait(1.5);

        // The camera and failsafe tasks run on different agents at once. Afterwards Vance's height
        // must be at least 3, which places him on the upper floor.
        Task cameras = Interact(kovacs, "GridJunction", "cameras", 90);
        Task failsafe = Interact(vance, "FailsafeTerminal", "failsafe", 120);
        await Task.WhenAll(cameras, failsafe);
        if (vance.GlobalPosition.Y < 3f)
            throw new Exception("Failsafe terminal should be on the 2nd floor surgery lab");

        await Interact(vesper, "LiquidationConsole", "cipher", 90);
        await WaitFor(() => Squad.Agents.Any(a => a.Callsign == "Cipher" && a.IsAlive), 15, "Cipher joins the squad");
        if (Squad.Agents.Count != 4)
            throw new Exception("Full 4-Enforcer squad should now be active");
        if (pSys.BaseMaxBandwidth < 4)
            throw new Exception("Cipher should stabilize Persuadertron bandwidth to 4");
        if (Tree.CurrentScene.FindChild("PortraitRow", true, false).GetChildCount() != 4)
            throw new Exception("HUD should display 4 Enforcer portrait cards");

        await WaitFor(() => Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Any(g => g.Name.ToString().StartsWith("PurgeUnit")), 5, "Harmonizer purge squad arrives");

        // Wall-clock ticks are turned into seconds and multiplied by Engine.TimeScale to get game
        // time. At TimeScale 4, 10 real seconds count as 40, just under the 45 limit.
        double extractT0 = Time.GetTicksMsec() / 1000d;
        await Extract(90);
        double took = (Time.GetTicksMsec() / 1000d - extractT0) * Engine.TimeScale;
        Log($"ok: 4-agent roof pad extraction completed in {took:0.0}s game time");
        if (took > 45d)
            throw new Exception($"roof pad ramp traversal took too long ({took:0.0}s), agents may be jittering");
    }

    private async Task RunM05()
    {
        EnforcerAgent.GhostMode = true;
        EnforcerAgent vesper = Agent("Vesper");
        EnforcerAgent vance = Agent("Vance");
        EnforcerAgent cipher = Agent("Cipher");

        Task alley = Interact(vesper, "CoreAlley", "core_alley", 90);
        Task hub = Interact(vance, "CoreHub", "core_hub", 90);
        Task cameras = Interact(Agent("Kovacs"), "GridJunction", "cameras", 90);
        await Task.WhenAll(alley, hub, cameras);

        GuardBrain tech = Find<GuardBrain>("Technician");
        cipher.IssueAttackOrder(tech, false);
        await WaitFor(() => tech.IsOverridden, 60, "Persuadertron override of technician");

        SecurityGate gate = Find<SecurityGate>("PrecinctGate");
        cipher.IssueMoveOrder(gate.GlobalPosition + new Vector3(-2.5f, 0f, 0f), false);
        await WaitFor(() => gate.IsOpen, 60, "biometric gate opened by converted technician");
        await Wait(1.5);

        await Interact(cipher, "CorePrecinct", "core_precinct", 90);
        // RelayMast must already be unlocked after the third core; a mast that is still locked
        // throws.
        if (Find<HackableTerminal>("RelayMast").IsLocked)
            throw new Exception("relay mast should unlock once all three cores are seeded");
        await Interact(vance, "RelayMast", "uplink", 180);
        await Extract(300);
    }

    /// <summary>
    /// All synthetic input passes through here. The true argument to PushInput marks the event as
    /// already in local viewport coordinates.
    /// </summary>
    private void Push(InputEvent e)
    {
        GetViewport().PushInput(e, true);
    }

    /// <summary>
    /// Sends a press and then a release of the same action back to back, so listeners see one
    /// complete tap.
    /// </summary>
    private void Action(string action)
    {
        Push(new InputEventAction { Action = action, Pressed = true });
        Push(new InputEventAction { Action = action, Pressed = false });
    }

    /// <summary>
    /// Press and release at the same point, with Position and GlobalPosition set alike; the button
    /// defaults to left.
    /// </summary>
    private void Click(Vector2 at, MouseButton button = MouseButton.Left)
    {
        Push(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = at, GlobalPosition = at });
        Push(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = at, GlobalPosition = at });
    }

    // One half of a left click, so a test can hold the button between press and release.
    private void Mouse(bool pressed, Vector2 at) =>
        Push(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = at, GlobalPosition = at });

    /// <summary>
    /// Index identifies the finger, so calls with different indices can be combined into
    /// multi-touch gestures.
    /// </summary>
    private void Touch(int index, bool pressed, Vector2 at) =>
        Push(new InputEventScreenTouch { Index = index, Pressed = pressed, Position = at });

    /// <summary>
    /// Each 0.5 pass, an agent that can take the target down, or is in range with line of sight,
    /// gets an attack order; the others walk to the closest navmesh point to the target. Throws
    /// TimeoutException once timeout seconds of wall-clock time pass before done returns true.
    /// </summary>
    private async Task Engage(EnforcerAgent[] agents, ITargetable target, Func<bool> done, double timeout, string what, bool force = false)
    {
        // The navigation map comes from the first agent's world, so agents must be non-empty and
        // share that world.
        Rid map = agents[0].GetWorld3D().NavigationMap;
        double end = Time.GetTicksMsec() / 1000d + timeout;
        // Records when and where each agent was last sent, so move orders are reissued only when
        // stale.
        var lastMove = new Dictionary<EnforcerAgent, (double At, Vector3 Point)>();
        while (!done())
        {
            double now = Time.GetTicksMsec() / 1000d;
            if (now > end) throw new TimeoutException("timed out waiting for " + what);

            foreach (EnforcerAgent agent in agents.Where(a => a.IsAlive))
            {
                // A dead or freed target ends the current pass over the agents; the loop then
                // waits and checks done again.
                if (!target.IsAlive || !GodotObject.IsInstanceValid(target.Body)) break;

                // force turns takedowns off, so only range and line of sight decide whether to
                // attack.
                bool takedown = !force && target.Body is ITakedownable takedownable && takedownable.CanBeTakenDown;
                bool canShoot = agent.Weapons.InRange(target) && agent.Weapons.HasLineOfSight(target);
                if (takedown || canShoot)
                {
                    // The order is reissued only when the agent's target differs, so an ongoing
                    // attack is not restarted every pass.
                    if (agent.AttackTarget != target) agent.IssueAttackOrder(target, force);
                }
                else
                {
                    Vector3 point = NavigationServer3D.MapGetClosestPoint(map, target.Body.GlobalPosition);
                    // A move is stale if none is recorded, if it is older than 3 seconds of game
                    // time (3 / TimeScale real seconds, e.g. 0.75 at TimeScale 4), or if the
                    // target's nav point has moved more than 3 units.
                    bool stale = !lastMove.TryGetValue(agent, out var last) || now - last.At > 3d / Engine.TimeScale || last.Point.DistanceTo(point) > 3f;
                    if (agent.CurrentOrder != AgentOrder.Move || stale)
                    {
                        agent.IssueMoveOrder(point, false);
                        lastMove[agent] = (now, point);
                    }
                }
            }
            await Wait(0.5);
        }
        Log("ok: " + what);
    }

    /// <summary>
    /// Projects a world point to viewport pixels through the active 3D camera, for use with Click,
    /// Mouse or Touch.
    /// </summary>
    private Vector2 Screen(Vector3 world)
    {
        return GetViewport().GetCamera3D().UnprojectPosition(world);
    }
}
