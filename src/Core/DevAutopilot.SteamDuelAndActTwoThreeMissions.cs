/*
 * Scripted playthroughs for the steam stage, a configurable duel, and missions M07 to M11, plus
 * small navigation and resident helpers. Each run drives the squad by issuing orders or simulating
 * mouse clicks, then awaits game state through WaitFor with a time limit and a description of the
 * expected event. Between steps it checks the expected state and throws an Exception naming what
 * went wrong, and it logs "ok:" lines for checks that pass. The steps share
 * MissionController.Current and the static EnforcerAgent.GhostMode flag, and each run only works
 * in the order written, because later objectives and locks depend on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Squad;
using CortexZero.Stealth;
using CortexZero.UI;
using CortexZero.World;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
	/// <summary>Steam stage: ghost Vance to the console, wait for a gap, pull the valve yourself,
	/// then grab a blinded guard.</summary>
	private async Task RunSteam01()
	{
		var mc = MissionController.Current!;
		var vance = Agent("Vance");
		Action("select_agent_1");
		var console = Find<HackableTerminal>("ValveConsole");
		// Only vents[0] is used later, so an empty "m01_vents" group makes the indexing at the
		// vent-mouth step throw.
		var vents = Tree.GetNodesInGroup("m01_vents").OfType<Node3D>().ToList();
		// The guard list is captured once here, so guards added to the group later are not part of
		// the gap or blinded checks.
		var guards = Tree.GetNodesInGroup("guards").OfType<GuardBrain>().ToList();

		EnforcerAgent.GhostMode = true;
		vance.IssueMoveOrder(console.InteractionPoint);
		await WaitFor(
			() => vance.GlobalPosition.DistanceTo(console.InteractionPoint) < 1.5f,
			60.0, "Vance reaches the valve console");
		// The gap holds when every captured guard is more than 7 units from Vance and its sensor
		// cannot see his aim point; with no guards, All is true and the wait ends at once.
		await WaitFor(
			() => guards.All(g => g.GlobalPosition.DistanceTo(vance.GlobalPosition) > 7f
				&& !g.Sensor.CanSee(vance.AimPoint, out _)),
			60.0, "a gap in the patrol");

		EnforcerAgent.GhostMode = false;
		vance.IssueInteractOrder(console);
		// A red alarm also ends the wait, so being spotted fails at once instead of timing out.
		await WaitFor(() => Done("vents") || mc.AlarmLevel == MissionController.AlarmState.Red, 10.0, "steam vented");
		// The alarm is checked again because the wait above also returns on a red alarm, and only
		// this check turns that case into a failure.
		if (mc.AlarmLevel == MissionController.AlarmState.Red) throw new Exception("Vance was spotted pulling the valve");

		// Only stunned guards that are not takedown-immune count as blinded targets for the grab.
		var blinded = guards.Where(g => g.State == GuardState.Stunned && !g.TakedownImmune).ToList();
		Log("blinded: " + string.Join(", ", blinded.Select(g => g.Name)));
		if (blinded.Count == 0) throw new Exception("the steam should blind the guards in the hall");

		// The sight test runs along an 8-unit segment, from 4 units left to 4 units right of a
		// point 1.2 above the first vent.
		var ventMouth = vents[0].GlobalPosition + Vector3.Up * 1.2f;
		if (!SteamVent.BlocksSight(ventMouth + Vector3.Left * 4f, ventMouth + Vector3.Right * 4f))
			throw new Exception("a steam cloud should block sight through it");

		// The nearest blinded guard is chosen so the grab has the shortest walk.
		var target = blinded.OrderBy(g => g.GlobalPosition.DistanceTo(vance.GlobalPosition)).First();
		vance.IssueAttackOrder(target);
		await WaitFor(() => target.Health.IsSubdued || mc.AlarmLevel == MissionController.AlarmState.Red, 12.0, $"grab blinded {target.Name}");
		if (mc.AlarmLevel == MissionController.AlarmState.Red) throw new Exception($"alarm raised grabbing blinded {target.Name}");
		Log($"ok: grabbed blinded {target.Name} unseen");

		// After 8 more seconds the same segment must no longer be blocked.
		await Wait(8.0);
		if (SteamVent.BlocksSight(ventMouth + Vector3.Left * 4f, ventMouth + Vector3.Right * 4f))
			throw new Exception("the steam should clear");
		Log("ok: steam cleared");
	}

	/// <summary>
	/// Surround Vance with <paramref name="count"/> armed guards and click through the
	/// fight. <paramref name="cover"/> pre-holds him at the nearest cover point; otherwise the
	/// click is an open-ground order. <paramref name="spamClicks"/> keeps clicking the focused
	/// target. Reports outcome, game-time duration and how far he moved.
	/// </summary>
	private async Task RunDuel(int count, bool cover, bool spamClicks = false)
	{
		// With no reinforcement waves, only the spawned duelists take part in the fight.
		MissionController.Current!.ReinforcementWaves = 0;
		var vance = Agent("Vance");
		foreach (var other in Squad.Agents.Where(a => a != vance))
			other.Health.ApplyDamage(99999f, 1f, true);
		Action("select_agent_1");
		var rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
		var map = vance.GetWorld3D().NavigationMap;

		if (cover)
		{
			var coverPoint = Tree.GetNodesInGroup("cover_points").OfType<CoverPoint>()
				.OrderBy(c => c.GlobalPosition.DistanceTo(vance.GlobalPosition)).First();
			vance.IssueMoveOrder(coverPoint.GlobalPosition);
			// The wait ends only when he has a cover point and has stopped moving, so the stance
			// change below happens in cover.
			await WaitFor(() => vance.CurrentCover != null && !vance.IsMoving, 30.0, "Vance takes cover");
		}
		vance.SetStance(AgentStance.CombatDrawn);

		var guardScene = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
		var guards = new List<GuardBrain>();
		// In the open the guards fan out along +X; in cover they fan along the cover's forward
		// axis, which is the negative Z of its basis in Godot.
		var facing = vance.CurrentCover == null ? Vector3.Right : -vance.CurrentCover.GlobalBasis.Z;
		for (var i = 0; i < count; i++)
		{
			var guard = (GuardBrain)guardScene.Instantiate();
			guard.Name = $"Duelist{i}";
			Find<Node>("EnemyRoot").AddChild(guard);
			// Guards spread 22 degrees apart around the facing, centred on it: with count 3 the
			// angles are -22, 0 and 22 degrees, and with count 4 they are -33, -11, 11 and 33.
			// Each guard then stands 15 units out, snapped to the nearest navmesh point.
			var direction = facing.Rotated(Vector3.Up, Mathf.DegToRad((i - (count - 1) / 2f) * 22f));
			guard.GlobalPosition = NavigationServer3D.MapGetClosestPoint(map, vance.GlobalPosition + direction * 15f);
			guards.Add(guard);
		}
		// The short wait gives the new guards time in the scene before the alerting hit.
		await Wait(0.3);
		// A scratch of damage from Vance alerts every duelist to him.
		foreach (var guard in guards)
			guard.Health.ApplyDamage(0.01f, 0f, false, vance);

		var start = vance.GlobalPosition;
		var last = start;
		var travelled = 0f;
		// The start time is taken in real seconds from engine ticks, and the loop stops after 40
		// of them even if both sides are still standing.
		var t0 = Time.GetTicksMsec() / 1000.0;
		while (vance.IsAlive && guards.Any(g => g.IsAlive) && Time.GetTicksMsec() / 1000.0 - t0 < 40.0)
		{
			// The loop clicks only when Vance has no focus target. It snaps the camera to the
			// nearest living guard and waits briefly so the screen projection uses the moved
			// camera, then left-clicks that guard.
			if (vance.FocusTarget == null)
			{
				var next = guards.Where(g => g.IsAlive)
					.OrderBy(g => g.GlobalPosition.DistanceTo(vance.GlobalPosition)).FirstOrDefault();
				if (next != null)
				{
					rig.SnapTo(next.GlobalPosition);
					await Wait(0.05);
					Click(Screen(next.AimPoint), MouseButton.Left);
				}
			}
			else if (spamClicks)
			{
				var focused = vance.FocusTarget;
				// Rapid mode sends up to three clicks, 0.08 s apart, while the focused target
				// lives.
				for (var k = 0; k < 3 && focused.IsAlive; k++)
				{
					Click(Screen(focused.AimPoint), MouseButton.Left);
					await Wait(0.08);
				}
			}
			await Wait(0.25);
			// Distance is sampled after every pass, so "moved" sums straight hops between samples,
			// while "net" in the log is the start-to-end distance.
			travelled += vance.GlobalPosition.DistanceTo(last);
			last = vance.GlobalPosition;
		}

		// Real elapsed time is scaled to game time, so 10 real seconds at TimeScale 2 report as
		// 20.0s, assuming the scale did not change during the fight.
		var elapsed = (Time.GetTicksMsec() / 1000.0 - t0) * Engine.TimeScale;
		Log($"DUEL {count} guards, {(cover ? "cover" : "open")}{(spamClicks ? ", rapid clicks" : "")}: "
			+ $"{(vance.IsAlive ? "WON" : "LOST")} in {elapsed:0.0}s game - hp={vance.Health.Health:0} "
			+ $"kills={guards.Count(g => !g.IsAlive)}/{count} moved={travelled:0.0}m (net {vance.GlobalPosition.DistanceTo(start):0.0}m)");
	}

	private async Task RunM07()
	{
		EnforcerAgent.GhostMode = true;
		var mc = MissionController.Current!;


		// The extraction objective id is checked before anything else, so a wrong setup fails at
		// once.
		if (mc.ExtractionObjectiveId != "escape") throw new Exception("M07 should end by hijacking the transport (\"escape\")");

		var vance = Agent("Vance");
		var kovacs = Agent("Kovacs");
		var vesper = Agent("Vesper");
		var cipher = Agent("Cipher");
		var map = vance.GetWorld3D().NavigationMap;

		// Walk to the shift-change gate with the stolen clearance.
		Squad.Select(vance);
		await ClickMissionTarget(Find<ObjectiveZone>("ShiftGate").GetNode<MissionMoveTarget>("MissionTarget"));
		await WaitFor(() => Done("enter"), 40.0, "the shift-change gate takes the stolen clearance");

		// Assault-class bodies: a pistol barely scratches one, the Gauss tears it apart.
		var walker = Find<GuardBrain>("WalkerAlpha");
		// A walker passes only if it is marked as a walker, cannot be taken down, and is immune to
		// non-lethal damage.
		if (!walker.IsWalker || walker.CanBeTakenDown || !walker.Health.ImmuneToNonLethal)
			throw new Exception("walkers should be armoured, ungrabbable and stun-proof");
		// Each hit is measured by health lost, the second from the health left after the first. If
		// the pistol-like hit removes 4, the Gauss-like hit must remove at least 20.
		var h0 = walker.Health.Health;
		walker.Health.ApplyDamage(34f, 0.35f, false);
		var pistolDmg = h0 - walker.Health.Health;
		var h1 = walker.Health.Health;
		walker.Health.ApplyDamage(140f, 0.9f, false);
		var gaussDmg = h1 - walker.Health.Health;
		if (gaussDmg < pistolDmg * 5f) throw new Exception($"Gauss should tear walkers apart compared to pistols ({gaussDmg:0} vs {pistolDmg:0})");
		Log($"ok: walker armour - pistol {pistolDmg:0}, Gauss {gaussDmg:0} of {walker.Health.MaxHealth:0}");

		await Interact(vance, "GaussSchematic");
		var schematics = mc.Objectives.First(o => o.Id == "schematics");
		// After the first download the objective must still be open and read exactly "1/3".
		if (schematics.Completed || schematics.Progress != "1/3")
			throw new Exception("schematics should read 1/3, got '" + schematics.Progress + "'");
		await Interact(vesper, "PlasmaSchematic");
		await Interact(kovacs, "GaussRack");
		if (!kovacs.Loadout.Any(w => w.Id == "gauss_cannon")) throw new Exception("the rack should hand Kovacs a Gauss Cannon");
		// The vault lock is used before the last schematic, and that last call passes
		// "schematics", which the log then reports as 3/3.
		await Interact(cipher, "VaultLock");
		await Interact(cipher, "ShieldSchematic", "schematics");
		Log("ok: all three schematics downloaded (1/3 -> 3/3)");

		foreach (var jig in new[] { "WalkerJig0", "WalkerJig1", "WalkerJig2" })
		{
			var wall = Find<DestructibleWall>(jig);
			Squad.Select(vance);
			// The null-conditional means a missing action description also fails this check.
			var pistolAction = Squad.DescribeTargetAction(wall);
			if (pistolAction?.Text != "GAUSS REQUIRED") throw new Exception("assembly jigs must explain their weapon requirement to a pistol user");
			await ClickMissionTarget(wall);
			// The click must leave Vance without an attack order on the jig and the jig at full
			// health.
			if (vance.AttackTarget == wall || wall.Health.Health != wall.Health.MaxHealth)
				throw new Exception("an incompatible weapon must not attack or damage an assembly jig");

			// This selects the Gauss cannon slot that the rack check above confirmed is in
			// Kovacs's loadout.
			kovacs.EquipWeapon(kovacs.Loadout.FindIndex(weapon => weapon.Id == "gauss_cannon"));
			// The firing spot is 7 units along +Z from the jig, at ground height, snapped to the
			// navmesh.
			var firingPosition = NavNear(new Vector3(wall.GlobalPosition.X, 0.0f, wall.GlobalPosition.Z + 7.0f));
			kovacs.IssueMoveOrder(firingPosition);
			// Kovacs must be at the spot, in range, and have line of sight before he is selected
			// and the jig is clicked.
			await WaitFor(
				() => kovacs.GlobalPosition.DistanceTo(firingPosition) < 1.5f && kovacs.Weapons.InRange(wall) && kovacs.Weapons.HasLineOfSight(wall),
				120.0, $"Kovacs lines up {jig}");
			Squad.Select(kovacs);
			var gaussAction = Squad.DescribeTargetAction(wall);
			if (gaussAction is not { Cursor: TargetCursor.Attack })
				throw new Exception("equipping Gauss must enable the assembly jig's attack cursor");
			await ClickMissionTarget(wall);
			// A jig already destroyed by the click also passes, so a quick kill is not reported as
			// a missing order.
			if (kovacs.AttackTarget != wall && !wall.IsDestroyed) throw new Exception($"clicking {jig} did not assign Kovacs an attack order");
			// IsInstanceValid covers a jig that frees itself once destroyed.
			await WaitFor(() => !GodotObject.IsInstanceValid(wall) || wall.IsDestroyed, 30.0, $"clicking {jig} fires the Gauss and destroys it");
		}
		// The walker-line objective must complete within 3 s of the last jig falling.
		await WaitFor(() => Done("line"), 3.0, "destroying all three jigs breaks the walker line");

		await Extract(240);
		if (!Done("escape")) throw new Exception("boarding the transport should complete the escape");
	}

	/// <summary>Gala: blend in, lure and take Thorne alive, drop the aircar shield and tow her aboard.</summary>
	private async Task RunM08()
	{
		CheckCaptiveLandingZone();
		EnforcerAgent.GhostMode = true;
		var mc = MissionController.Current!;
		var vance = Agent("Vance");
		var kovacs = Agent("Kovacs");
		var vesper = Agent("Vesper");
		var cipher = Agent("Cipher");
		var map = vance.GetWorld3D().NavigationMap;

		var thorne = Find<CaptiveVip>("Thorne");
		// The bar is found by name anywhere under the current scene and must point at Thorne with
		// capture-alive set.
		var bar = (BossBar)Tree.CurrentScene.FindChild("BossBar", true, false);
		if (bar.Boss != thorne || !thorne.CaptureAlive) throw new Exception("Thorne should have the capture-alive boss bar");

		// Gala mode: blend in, then lure her onto the terrace, then isolate + take alive.
		vance.IssueMoveOrder(NavigationServer3D.MapGetClosestPoint(map, new Vector3(-30, 0, 0)));
		await WaitFor(() => Done("blend"), 40.0, "the squad blends into the gala");
		// While blended at the gala, Thorne must not yet be a valid takedown target.
		if (thorne.CanBeTakenDown) throw new Exception("Thorne shouldn't be grabbable beside her bodyguards");

		var waiter = Find<Node3D>("Waiter");
		// An attack order on the waiter is the step that sets off the lure, and the waiter is cast
		// to ITargetable for it.
		cipher.IssueAttackOrder((ITargetable)waiter);   // the persuaded waiter lures her away
		await WaitFor(() => thorne.IsLured, 60.0, "the persuaded waiter lures Thorne away");

		await WaitFor(() => Done("isolate"), 90.0, "Thorne is isolated on the terrace");

		// Take her down alive with a non-lethal weapon, then stretcher.
		vesper.EquipWeapon(vesper.Loadout.FindIndex(w => w.IsNonLethal && !w.IsPersuadertron));
		await Engage(new[] { vesper }, thorne, () => thorne.Health.IsSubdued, 90.0, "Vesper takes Thorne down alive", true);
		if (thorne.Stretcher == null) throw new Exception("subdued Thorne should be laid on a stretcher");
		Log("ok: Thorne lured, isolated and taken alive");

		// Knock out the three shield generators.
		await Interact(kovacs, "ShieldNorth");
		await Interact(vance, "ShieldSouth");
		await Interact(cipher, "ShieldEast", "shields");
		await WaitFor(() => Find<SecurityGate>("AircarShield").IsOpen, 3.0, "the aircar shield drops with its generators");

		// Tow her out to the aircar.
		vesper.IssueInteractOrder(thorne);
		// The wait also ends if Thorne is already evacuated.
		await WaitFor(() => thorne.Stretcher.Carrier == vesper || thorne.IsEvacuated, 90.0, "Vesper takes Thorne's stretcher in tow");
		vesper.IssueMoveOrder(mc.Extraction!.GlobalPosition);
		await WaitFor(() => Done("aboard"), 150.0, "Thorne towed aboard the aircar");
		// Stretcher was checked non-null after the takedown, which the null-forgiving operator
		// relies on.
		CheckCaptiveBoarded(thorne.Stretcher!);
		await Extract(180);
	}

	/// <summary>Calm Mara and the residents, lead them into the drains, then work the three scanners.</summary>
	private async Task RunM09()
	{
		EnforcerAgent.GhostMode = true;
		var mc = MissionController.Current!;
		var vance = Agent("Vance");
		var kovacs = Agent("Kovacs");
		var vesper = Agent("Vesper");
		var cipher = Agent("Cipher");
		var map = vance.GetWorld3D().NavigationMap;

		var mara = Find<Resident>("Mara");
		vance.IssueInteractOrder(mara);
		await WaitFor(() => Done("mara"), 120.0, "Vance reaches Mara and talks her round");
		// Completing the "mara" objective is not enough: Mara must also be following Vance as her
		// escort.
		if (mara.State != ResidentState.Following || mara.Escort != vance)
			throw new Exception("calmed Mara should follow Vance");

		// The three agents work at the same time, each calming its own residents one after
		// another; 3 + 3 + 2 gives the eight in the log.
		await Task.WhenAll(
			InteractResidents(cipher, "Resident0", "Resident1", "Resident2"),
			InteractResidents(vesper, "Resident3", "Resident4", "Resident5"),
			InteractResidents(kovacs, "Resident6", "Resident7"));
		Log("ok: Mara and eight residents calmed and following");

		var drainPoint = Find<Node3D>("DrainPoint").GlobalPosition;
		foreach (var agent in new[] { vance, cipher, vesper, kovacs })
			agent.IssueMoveOrder(NavigationServer3D.MapGetClosestPoint(map, drainPoint + new Vector3(2.5f, 0, -2.5f)));
		await WaitFor(() => Done("residents"), 180.0, "the residents slip into the drainage tunnels");
		// The count includes only residents in the group whose state is Safe.
		Log($"ok: {Tree.GetNodesInGroup("residents").OfType<Resident>().Count(r => r.State == ResidentState.Safe)} residents safe in the drains");

		await Interact(vance, "ScannerWest");
		await Interact(vance, "ScannerNorth");
		// The scanners are worked in this order, and only the last call names the "scanners"
		// objective.
		await Interact(vance, "ScannerSouth", "scanners");

		await Extract(240);
	}

	/// <summary>Board the freighter, open the cells, arm the Unbound and hold the deck before extracting.</summary>
	private async Task RunM10()
	{
		EnforcerAgent.GhostMode = true;
		var mc = MissionController.Current!;
		var vance = Agent("Vance");
		var kovacs = Agent("Kovacs");
		var map = vance.GetWorld3D().NavigationMap;
		var director = Find<HoldOutDirector>("HoldOutDirector");

		// Cross to the freighter and board it.
		vance.IssueMoveOrder(NavigationServer3D.MapGetClosestPoint(map, new Vector3(-46, 0, 0)));
		await WaitFor(() => Done("board"), 40.0, "the squad boards the Tartarus");
		// The armory must still be locked before the cells are opened.
		if (!Find<HackableTerminal>("ArmoryRack").IsLocked) throw new Exception("the armory should stay locked until the cells open");

		await Interact(vance, "CellControl", "cells", 180.0);
		if (!Find<SecurityGate>("CellBlockAGate").IsOpen || !Find<SecurityGate>("CellBlockBGate").IsOpen)
			throw new Exception("cell control should open both cell blocks");
		await Interact(kovacs, "ArmoryRack", "arm", 180.0);
		// The director must report allies armed and the hold started within 3 s of the armory
		// interaction.
		await WaitFor(() => director.AlliesArmed && director.Holding, 3.0, "The Unbound arm and the hold begins");

		// Allies are guards of the Player faction whose names start with "Unbound"; their count
		// must match the director's AllyCount.
		var allies = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
			.Where(g => g.Faction == Faction.Player && g.Name.ToString().StartsWith("Unbound")).ToList();
		if (allies.Count != director.AllyCount) throw new Exception($"expected {director.AllyCount} Unbound allies, got {allies.Count}");
		Log($"ok: {allies.Count} armed Unbound fight beside the squad");

		// Hold the deck until the landings are survived, then extract.
		await WaitFor(() => mc.Objectives.First(o => o.Id == "hold").Progress.EndsWith("s"), 5.0, "the hold countdown shows on the objective");
		await WaitFor(() => Done("hold"), 140.0, "the deck holds until the ferries arrive");
		// At least two gunship waves must have landed by the time the hold completes.
		if (director.WavesLanded < 2) throw new Exception($"gunships should land troops during the hold, landed {director.WavesLanded}");
		Log($"ok: held through {director.WavesLanded} gunship landings");
		await Extract(240);
	}

	/// <summary>Slip past the curfew line, hijack the three repeaters, take the amplifier and leave quietly.</summary>
	private async Task RunM11()
	{
		EnforcerAgent.GhostMode = true;
		var vance = Agent("Vance");
		var vesper = Agent("Vesper");
		var cipher = Agent("Cipher");
		var map = vance.GetWorld3D().NavigationMap;

		// Curfew ring: Chime walkers prowl the bounds, Harmonizer checkpoints hold the gates.
		var checkpoints = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
			.Where(g => g.IsHarmonizer && g.Name.ToString().StartsWith("Checkpoint")).ToList();
		if (checkpoints.Count < 4) throw new Exception("martial law should put Harmonizer scanners on the curfew checkpoints");
		var curfew = Find<GuardBrain>("CurfewWalker");
		// The walker's empathy scanner must flag Vesper and must not flag Vance.
		if (!curfew.IsWalker || curfew.Sensor.Kind != SensorKind.EmpathyScanner
			|| !curfew.Sensor.IsSuspicious(vesper) || curfew.Sensor.IsSuspicious(vance))
			throw new Exception("the curfew walker's Chime scanner should read Vesper but not the Unchipped Vance");

		vance.IssueMoveOrder(NavigationServer3D.MapGetClosestPoint(map, Vector3.Zero));
		await WaitFor(() => Done("curfew"), 60.0, "Vance slips past the curfew line");

		var amp = Find<HackableTerminal>("Amplifier");
		// The amplifier must be locked before any repeater is taken.
		if (!amp.IsLocked) throw new Exception("the amplifier should wait for all three repeaters");

		// Two repeaters are taken in parallel. The gate console comes next, then a 1.5 s pause
		// before the third repeater, whose call names the "repeaters" objective.
		await Task.WhenAll(Interact(vesper, "RepeaterAlley"), Interact(vance, "RepeaterHub"));
		await Interact(cipher, "GateConsole");
		await Wait(1.5);
		await Interact(cipher, "RepeaterPrecinct", "repeaters");

		Log("ok: all three repeaters hijacked (1/3 -> 3/3)");
		if (Find<HackableTerminal>("Amplifier").IsLocked)
			throw new Exception("the amplifier should unlock once the repeaters are ours");
		await Interact(vance, "Amplifier", "amplifier", 240.0);

		await Extract(300);
		// Extraction without an alarm must also have completed the optional "quiet" objective.
		if (!Done("quiet")) throw new Exception("leaving with no alarm should complete the optional quiet objective");
	}

	/// <summary>
	/// Points are snapped onto the navigation map of Vance's world, so this needs a Vance agent in
	/// the scene.
	/// </summary>
	private Vector3 NavNear(Vector3 p)
	{
		var agent = Agent("Vance");
		return NavigationServer3D.MapGetClosestPoint(agent.GetWorld3D().NavigationMap, p);
	}

	// The navmesh point for a spot off the squad's side of the map (the M14 boarding bridge).
	private Vector3 NavOut(Vector3 p) => NavNear(p);

	/// <summary>Calms each named resident in turn and waits until it follows the agent.</summary>
	private async Task InteractResidents(EnforcerAgent agent, params string[] residents)
	{
		// Residents are handled in order, and each gets its own wait of up to 120 s until it
		// follows this agent.
		foreach (var name in residents)
		{
			var resident = Find<Resident>(name);
			agent.IssueInteractOrder(resident);
			await WaitFor(() => resident.State == ResidentState.Following && resident.Escort == agent,
				120.0, $"{agent.Callsign} calms {name}");
		}
	}
}
