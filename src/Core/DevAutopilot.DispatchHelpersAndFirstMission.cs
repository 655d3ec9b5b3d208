/*
 * Runs the headless test selected by Scenario and supplies the wait, interaction and extraction
 * helpers that the per-scenario routines build on. Begin checks the scenario name in a fixed
 * order: the shot- prefix, then screen tests, cinematic tours, the hub, and finally anything that
 * needs a mission, which is started by id and, once navigation is ready, dispatched to its own
 * routine. Helpers report failure by throwing, and Begin's catch turns that into an AUTOTEST FAIL
 * line. RunM01 plays mission 01 start to finish and checks the objective HUD along the way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Squad;
using CortexZero.World;

namespace CortexZero.Core;

/// <summary>
/// Headless integration tests driven through the game's real input API. The log is the
/// artifact: PASS/FAIL lines describe behaviour, and on failure the agent state is dumped.
/// </summary>
public partial class DevAutopilot : Godot.Node
{
	/// <summary>
	/// The checks run from most specific to the catch-all mission path, and the first match
	/// returns, so a new non-mission scenario must be matched above the final try block or it will
	/// try to start a mission.
	/// </summary>
	private async void Begin(string missionId)
	{
		// Scenarios prefixed with shot- are handed to RunShot and return here, skipping the
		// PASS/FAIL logging and the quit call that the other branches use.
		if (Scenario.StartsWith("shot-"))
		{
			await RunShot(missionId);
			return;
		}

		// Screens have no mission controller, so they take a different verification path.
		if (Scenario is "menu" or "intro" or "briefing" or "story" or "storyreview" or "touchui")
		{
			// Any exception from a screen routine is caught and logged by message only, so no
			// stack trace is printed for these paths.
			try
			{
				if (Scenario == "menu") await RunMenu();
				else if (Scenario == "touchui") await RunTouchUi();
				else if (Scenario == "intro") await RunIntro();
				else if (Scenario == "story") await RunStory();
				else if (Scenario == "storyreview") await RunStoryReview();
				else await RunBriefing();
				Log("AUTOTEST PASS");
			}
			catch (Exception ex)
			{
				Log($"AUTOTEST FAIL: {ex.Message}");
			}
			// This sits outside the try, so the process quits after a PASS and after a FAIL alike.
			AudioManager.Instance.QuitGracefully();
			return;
		}

		// Cinematic tours: drive a screen through its watch-on-TV asset and shoot the beats.
		if (Scenario == "tourintro")
		{
			GameManager.Instance.PlayIntro();
			await Wait(1.0);
			// Each of the nine beats waits 4.5 s, logs the frame count, then presses ui_accept
			// twice 0.05 s apart; with the 1 s lead-in and 3 s tail the tour lasts about 1 + 9 ×
			// 4.55 + 3 ≈ 45 s.
			for (int beat = 0; beat < 9; beat++)
			{
				await Wait(4.5);
				Log($"frame-marker intro-beat {beat} {Godot.Engine.GetFramesDrawn()}");
				Action("ui_accept");
				await Wait(0.05);
				Action("ui_accept");
			}
			await Wait(3);
			AudioManager.Instance.QuitGracefully();
			return;
		}
		if (Scenario == "tourstory")
		{
			GameManager game = GameManager.Instance;
			game.NewCampaign();
			// The fresh campaign gets act1_m01 marked complete before its outro plays, so the
			// interlude runs against the state of a finished first mission.
			game.State.CompletedMissions.Add("act1_m01");
			game.PlayOutro(game.GetMission("act1_m01"));
			await WaitFor(() => Tree.CurrentScene?.Name == "Intro", 10, "interlude");
			Godot.Control nextPanel = (Godot.Control)Tree.CurrentScene.FindChild("NextPanel", true, false);
			// The loop ends when NextPanel becomes visible or after 12 beats, whichever comes
			// first, which caps this phase at 12 × 4.5 = 54 s.
			for (int beat = 0; beat < 12 && !nextPanel.Visible; beat++)
			{
				await Wait(4.5);
				Log($"frame-marker beat{beat} {Godot.Engine.GetFramesDrawn()}");
				Action("ui_accept");
			}
			await Wait(1.5);
			Log($"frame-marker card {Godot.Engine.GetFramesDrawn()}");
			((Godot.Button)Tree.CurrentScene.FindChild("SanctuaryButton", true, false)).EmitSignal(Godot.BaseButton.SignalName.Pressed);
			await WaitFor(() => Tree.CurrentScene?.Name == "SanctuaryBase", 10, "hub");
			await Wait(3);
			Log($"frame-marker hub {Godot.Engine.GetFramesDrawn()}");
			Tree.CurrentScene.GetNode<Godot.Button>("%LaunchButton").EmitSignal(Godot.BaseButton.SignalName.Pressed);
			await Wait(1.5);
			Log($"frame-marker launch {Godot.Engine.GetFramesDrawn()}");
			AudioManager.Instance.QuitGracefully();
			return;
		}

		if (Scenario == "tourhub")
		{
			GameManager.Instance.GoToHub();
			await WaitFor(() => Tree.CurrentScene?.Name == "SanctuaryBase", 20, "hub");
			await Wait(2.0);
			// In Godot node paths the % prefix looks up a scene-unique name, so these buttons are
			// found wherever they sit in the hub's tree.
			string[] stops = { "%IntelButton", "%SurgeryButton", "%LaunchButton" };
			for (int i = 0; i < stops.Length; i++)
			{
				string button = stops[i];
				Log($"frame-marker {button} {Godot.Engine.GetFramesDrawn()}");
				Tree.CurrentScene.GetNode<Godot.Button>(button).EmitSignal(Godot.BaseButton.SignalName.Pressed);
				await Wait(2.0);
			}
			AudioManager.Instance.QuitGracefully();
			return;
		}

		if (Scenario == "hub")
		{
			try
			{
				await RunHub();
				Log("AUTOTEST PASS");
			}
			catch (Exception ex)
			{
				Log($"AUTOTEST FAIL: {ex.Message}");
			}
			AudioManager.Instance.QuitGracefully();
			return;
		}

		try
		{
			// The mission starts inside the try, so a failure to start is logged as a FAIL and
			// QuitGracefully at the end still runs.
			GameManager.Instance.StartMissionById(missionId);
			// Both conditions must hold together; if the controller is missing or the bake is
			// still unfinished after 20 s, the TimeoutException lands in the catch below as a
			// FAIL.
			await WaitFor(() => MissionController.Current != null && MissionController.IsNavigationReady, 20, "navmesh bake");
			await Wait(0.5); // let the squad drop onto the floor

			// Every name starting with ramps shares RunRamps, so this prefix is checked before the
			// exact-name switch.
			if (Scenario.StartsWith("ramps", StringComparison.Ordinal))
			{
				await RunRamps();
			}
			else
			{
				switch (Scenario)
				{
				case "m01": await RunM01(); break;
				case "m02": await RunM02(); break;
				case "m03": await RunM03(); break;
				case "m03lethal": await RunM03Lethal(); break;
				case "m04": await RunM04(); break;
				case "m05": await RunM05(); break;
				case "m06": case "m06noodles": case "m06decoy": await RunM06(); break;
				case "m06layout": await RunM06Layout(); break;
				case "m06suspicion": await RunM06Suspicion(); break;
				case "m06population": await RunM06Population(); break;
				case "m06handover": await RunM06Handover(); break;
				case "m06recover": await RunM06Recovery(); break;
				case "m06lost": case "m06escape": await RunM06Failure(); break;
				case "radar": await RunRadar(); break;
				case "guidance": await RunGuidance(); break;
				case "tour06": await RunTour06(); break;
				case "m07": await RunM07(); break;
				case "m08": await RunM08(); break;
				case "m09": await RunM09(); break;
				case "m10": await RunM10(); break;
				case "m11": await RunM11(); break;
				case "m12": case "m12lethal": case "m12subdue": case "m12mixed": case "m12hold": case "m12late": await RunM12(); break;
				case "m13": await RunM13(); break;
				case "m14": await RunM14(); break;
				case "m15": await RunM15(); break;
				case "m16": await RunM16(); break;
				case "m17": await RunM17(); break;
				case "m18": await RunM18(); break;
				case "m19": await RunM19(); break;
				case "m19sync": await RunM19Sync(); break;
				case "m19edges": await RunM19Edges(); break;
				case "m20": await RunM20(); break;
				case "m20visibility": await RunM20Visibility(); break;
				case "m21": await RunM21(); break;
				case "m22": await RunM22(); break;
				case "m22kill": await RunM22Kill(); break;
				case "m23": await RunM23(); break;
				case "m24": await RunM24(); break;
				case "release": await RunRelease(); break;
				case "commanderrors": await RunCommandErrors(); break;
				case "notifications": await RunNotifications(); break;
				case "systems": await RunSystems(); break;
				case "encounters": await RunEncounters(); break;
				case "readiness": await RunReadiness(); break;
				case "m10walls": await RunM10Walls(); break;
				case "revivepriority": await RunRevivePriority(); break;
				// A when-guarded case matches any name with that prefix, so, for example, both
				// taskspace and taskspace2 reach RunTaskSpace.
				case var s when s.StartsWith("taskspace", StringComparison.Ordinal): await RunTaskSpace(); break;
				case var s when s.StartsWith("targets", StringComparison.Ordinal): await RunMissionTargets(); break;
				case var s when s.StartsWith("persons", StringComparison.Ordinal): await RunPersonTasks(); break;
				case var s when s.StartsWith("tactics", StringComparison.Ordinal): await RunMissionTactics(); break;
				case "guardreset": await RunGuardReset(); break;
				case "characters": await RunCharacters(); break;
				case "worldassets": await RunWorldAssets(); break;
				case "coverduel": await RunCoverDuel(); break;
				case "mech": await RunMech(); break;
				case "autofire": await RunAutofire(); break;
				case "fight": await RunFight(); break;
				case "abilities": await RunAbilities(); break;
				case "tourabilities": await RunTourAbilities(); break;
				case "fight01": await RunFight01(); break;
				case "heavy01": await RunHeavy01(); break;
				case "steam01": await RunSteam01(); break;
				case "warden01": await RunWarden01(); break;
				case "loud01": await RunLoud01(); break;
				case "loud05": await RunLoud05(); break;
				case "loud03": await RunLoud03(); break;
				case "blaze01": await RunBlaze01(); break;
				case var s when s.StartsWith("duel"):
					// The digit comes from index 4 and the flags from index 5 and the last
					// character: duel2cx calls RunDuel(2, true, true). The name duel3 throws on
					// s[5], and duel alone throws on the range, and either error is logged as a
					// FAIL.
					await RunDuel(int.Parse(s[4..5]), s[5] == 'c', s.EndsWith('x'));
					break;
				case "combat": await RunCombat(); break;
				case "input": await RunInput(); break;
				case "stealth": await RunStealth(); break;
				case "tour03": await RunTour03(); break;
				case "tourvesper": await RunTourVesper(); break;
				case var s when s.StartsWith("tourmap"): await RunTourMap(); break;
				case "tourwing01":
				case "toureast03":
				case "tourdepot02":
				{
					TacticalCameraRig rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
					// Only three names reach this block, so the default arm serves toureast03.
					Godot.Vector3[] spots = Scenario switch
					{
						"tourwing01" => new[] { new Godot.Vector3(30, 0, -4), new Godot.Vector3(44, 0, 2) },
						"tourdepot02" => new[] { new Godot.Vector3(-8, 0, -46), new Godot.Vector3(24, 0, -48) },
						_ => new[] { new Godot.Vector3(40, 10, -12), new Godot.Vector3(40, 12, 18) },
					};
					// Each spot gets a snap, a 1.5 s settle, and then a frame-marker line that
					// ties the spot to a drawn-frame count in the log.
					for (int i = 0; i < spots.Length; i++)
					{
						rig.SnapTo(spots[i]);
						await Wait(1.5);
						Log($"frame-marker spot{i} {Godot.Engine.GetFramesDrawn()}");
					}
					break;
				}
				case "tour02":
				{
					// These camera positions are fixed world coordinates for the loaded map, and
					// each one is logged under its own label.
					TacticalCameraRig rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
					(string name, Godot.Vector3 at)[] spots =
					{
						("spawn", new Godot.Vector3(-30, 0, -18)), ("yard", new Godot.Vector3(2, 0, -12)),
						("train", new Godot.Vector3(16, 0, 10)), ("bay", new Godot.Vector3(-28, 0, 16)),
						("gate", new Godot.Vector3(34, 0, -4)),
					};
					for (int i = 0; i < spots.Length; i++)
					{
						rig.SnapTo(spots[i].at);
						await Wait(1.5);
						Log($"frame-marker {spots[i].name} {Godot.Engine.GetFramesDrawn()}");
					}
					break;
				}
				case "tour05":
				{
					TacticalCameraRig rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
					(string name, Godot.Vector3 at)[] spots =
					{
						("transit", new Godot.Vector3(70, 0, -14)), ("mast", new Godot.Vector3(100, 0, -18)),
						("barracks", new Godot.Vector3(80, 0, 20)),
					};
					for (int i = 0; i < spots.Length; i++)
					{
						rig.SnapTo(spots[i].at);
						await Wait(1.5);
						Log($"frame-marker {spots[i].name} {Godot.Engine.GetFramesDrawn()}");
					}
					break;
				}
				case "tour": await RunTour(); break;
				case "towdebug": await RunTowDebug(); break;
				case "tourbrief":
					await Wait(4.0);
					Log($"frame-marker briefing {Godot.Engine.GetFramesDrawn()}");
					await Wait(2.0);
					// BeginButton is found by name anywhere under the current scene and pressed
					// through its signal rather than through simulated input.
					Tree.CurrentScene.FindChild("BeginButton", true, false).EmitSignal(Godot.BaseButton.SignalName.Pressed);
					GameManager.Instance.State.SeenTips.Clear();
					await Wait(3.0);
					Log($"frame-marker tutorial {Godot.Engine.GetFramesDrawn()}");
					await Wait(10.0);
					break;
				}
			}
			Log("AUTOTEST PASS");
		}
		catch (Exception ex)
		{
			// Unlike the screen paths, this logs the whole exception, including its type and stack
			// trace.
			Log($"AUTOTEST FAIL: {ex}");
			// The pattern binds squad only when a controller exists and its Squad is non-null, so
			// a mission that failed to start skips the dump.
			if (MissionController.Current?.Squad is { } squad)
			{
				foreach (var agent in squad.Agents)
					Log($"  {agent.Callsign}: pos={agent.GlobalPosition} hp={agent.Health.Health:0} alive={agent.IsAlive} order={agent.CurrentOrder} " +
						$"weapon={agent.EquippedWeapon?.Id} target={(agent.AttackTarget?.Body is { } tb && Godot.GodotObject.IsInstanceValid(tb) ? tb.Name.ToString() : "-")}");
			}
		}
		AudioManager.Instance.QuitGracefully();
	}

	private static void Log(string msg) => Godot.GD.Print("[autotest] " + msg);
	/// <summary>
	/// The timer comes from the SceneTree, so this wait resolves in engine time rather than by
	/// polling.
	/// </summary>
	private async Task Wait(double seconds) => await ToSignal(Tree.CreateTimer(seconds), Godot.SceneTreeTimer.SignalName.Timeout);
	// The grenade loops' poll delay, in game time like Wait.
	private Task WaitSeconds(double seconds) => Wait(seconds);

	/// <summary>
	/// Polls once per physics frame, but measures the timeout in wall-clock milliseconds. A
	/// condition that is already true returns before any frame passes and still logs its ok line.
	/// With a 20 s timeout, the first check that falls more than 20 s after start throws.
	/// </summary>
	private async Task WaitFor(Func<bool> condition, double timeoutSeconds, string what)
	{
		double start = Godot.Time.GetTicksMsec() / 1000.0;
		while (!condition())
		{
			if (Godot.Time.GetTicksMsec() / 1000.0 - start > timeoutSeconds)
				throw new TimeoutException("timed out waiting for " + what);
			await ToSignal(Tree, Godot.SceneTree.SignalName.PhysicsFrame);
		}
		Log("ok: " + what);
	}

	/// <summary>
	/// These accessors assume an active mission; First throws InvalidOperationException when no
	/// agent or objective matches.
	/// </summary>
	private static SquadManager Squad => MissionController.Current!.Squad;
	private static EnforcerAgent Agent(string callsign) => Squad.Agents.First(a => a.Callsign == callsign);
	/// <summary>
	/// FindChild returns null for a missing name, and a null cast passes through, so the failure
	/// shows up later at first use.
	/// </summary>
	private static T Find<T>(string name) where T : Godot.Node => (T)MissionController.Current!.FindChild(name, true, false);
	private static bool Done(string objective) => MissionController.Current!.Objectives.First(o => o.Id == objective).Completed;

	/// <summary>
	/// Completion is judged by the objective flag when one is given, otherwise by the terminal's
	/// IsUsed flag, within the 60 s default.
	/// </summary>
	private async Task Interact(EnforcerAgent agent, string terminal, string objective = null, double timeout = 60)
	{
		var t = Find<HackableTerminal>(terminal);
		agent.IssueInteractOrder(t);
		try
		{
			if (objective != null)
				await WaitFor(() => Done(objective), timeout, $"{agent.Callsign} → {terminal} ({objective})");
			else
				await WaitFor(() => t.IsUsed, timeout, agent.Callsign + " → " + terminal);
		}
		catch (TimeoutException)
		{
			// On timeout the agent's navigation state is logged so the stall can be read from the
			// log, then throw rethrows the original exception to Begin's catch.
			Log($"{agent.Callsign} at {agent.GlobalPosition} order={agent.CurrentOrder} target={t.InteractionPoint} " +
				$"navFinal={agent.NavAgent.GetFinalPosition()} reachable={agent.NavAgent.IsTargetReachable()} vel={agent.Velocity} floor={agent.IsOnFloor()}");
			Log("path: " + string.Join(" ", agent.NavAgent.GetCurrentNavigationPath().Select(p => p.ToString("0.0"))));
			throw;
		}
	}

	/// <summary>
	/// Extraction is checked in two stages: clicking the zone must give each living agent a
	/// navigation target within the ring's radius, and only then is the mission expected to finish
	/// successfully.
	/// </summary>
	private async Task Extract(double timeout = 90)
	{
		var zone = MissionController.Current!.Extraction;
		Squad.SelectAll();
		await ClickMissionTarget(zone);
		// With a radius of 4, an agent whose navigation target lands 4.5 from the zone centre
		// fails this check at once, before any walking happens.
		if (Squad.LivingAgents.Any(a => a.NavAgent.TargetPosition.DistanceTo(zone.GlobalPosition) > zone.Radius))
			throw new Exception("clicking extraction must place every selected Enforcer inside the ring");

		try
		{
			await WaitFor(() => MissionController.Current!.IsFinished, timeout, "extraction");
		}
		catch (TimeoutException)
		{
			foreach (var a in Squad.LivingAgents)
				Log($"{a.Callsign} at {a.GlobalPosition} order={a.CurrentOrder} inside={zone.AgentsInside} armed={zone.IsArmed} " +
					$"path: " + string.Join(" ", a.NavAgent.GetCurrentNavigationPath().Select(p => p.ToString("0.0"))));
			throw;
		}
		// IsFinished has just become true, so Result is expected to be set here; a finished but
		// failed mission still throws with its reason.
		var result = MissionController.Current!.Result!;
		if (!result.Success) throw new Exception("mission failed: " + result.Reason);
		Log($"result: kills={result.Kills} subdued={result.Subdued} overrides={result.Overrides} alarms={result.Alarms} credits={result.CreditsEarned}");
	}

	// ---------- mission 01 ----------
	private async Task RunM01()
	{
		// Vance enters unarmed, so he must reach the sidearm terminal.
		EnforcerAgent.GhostMode = true;
		var vance = Agent("Vance");
		if (vance.Loadout.Count != 0) throw new Exception("Vance should start unarmed in Mission 01");

		// The local handler counts only locker completions and is subscribed before the
		// interaction, so the cue fired by the real completion is counted too.
		int completions = 0;
		void ObjectiveChanged(string id, string text)
		{
			if (id == "locker") completions++;
		}
		EventBus.Instance.ObjectiveCompleted += ObjectiveChanged;
		try
		{
			await Interact(vance, "EvidenceLocker", "locker");
			// Completing locker a second time, and completing an id that does not exist, must add
			// no cue, which leaves the count at exactly 1.
			MissionController.Current!.CompleteObjective("locker");
			MissionController.Current!.CompleteObjective("missing-objective");
			// ObjectivesChanged is raised by hand before the HUD rows and progress label are read.
			EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged);
			if (completions != 1)
				throw new Exception($"expected one locker completion cue, got {completions}");
			var list = (Godot.VBoxContainer)Tree.CurrentScene.FindChild("ObjectiveList", true, false);
			var row = list.GetChild<Godot.PanelContainer>(0).GetNode<Godot.Label>("Text");
			var progress = (Godot.Label)Tree.CurrentScene.FindChild("ObjectiveProgress", true, false);
			var completed = MissionController.Current!.Objectives.First(o => o.Id == "locker");
			// The row should read exactly as before, now brought to life in cyan.
			if (row.Text != completed.Text || row.GetThemeColor("font_color") != new Godot.Color("#00F0FF"))
				throw new Exception("completed objective should show only its text with a cyan highlight");
			// Optional extras belong after the mandatory work and carry no extra chrome.
			var ordered = MissionController.Current!.Objectives.OrderBy(o => o.Optional).ToList();
			// OrderBy on a bool is stable and sorts false first, so objectives A, optional B, C
			// are expected as rows A, C, B.
			for (int i = 0; i < ordered.Count; i++)
			{
				var entry = list.GetChild<Godot.PanelContainer>(i);
				if (entry.GetNode<Godot.Label>("Text").Text != ordered[i].Text)
					throw new Exception("optional objectives should appear last without extra labels");
				var panel = (Godot.StyleBoxFlat)entry.GetThemeStylebox("panel");
				if (panel.ContentMarginTop != 0 || panel.ContentMarginBottom != 0)
					throw new Exception("objective rows should have no vertical padding");
			}
			int required = MissionController.Current!.Objectives.Count(o => !o.Optional);
			// Only mandatory objectives count: with four of them, one done gives the text "TASKS
			// 1/4".
			if (progress.Text != $"TASKS 1/{required}")
				throw new Exception("objective progress did not update");
			Log("ok: task completion emits once, colors the row, updates progress and keeps optional tasks last");
		}
		finally
		{
			// The handler is removed in finally, so a failed check does not leave it attached to
			// the shared EventBus.
			EventBus.Instance.ObjectiveCompleted -= ObjectiveChanged;
		}

		// After the locker, Vance must hold the pkd_blaster weapon, per the message below.
		if (vance.EquippedWeapon?.Id != "pkd_blaster") throw new Exception("PKD-2049 was not granted");

		await Interact(vance, "ValveConsole", "vents");
		await Interact(vance, "WardenTerminal", "uplink", 90);
		// A height under 3.0 means the uplink was reached without going up the ramp.
		if (vance.GlobalPosition.Y < 3.0f) throw new Exception("uplink hacked without climbing the ramp");
		// This fails only when LiftPower is still locked while the uplink objective reports done.
		if (Find<HackableTerminal>("LiftPower").IsLocked && Done("uplink"))
			throw new Exception("lift power should unlock after the uplink");

		await Interact(vance, "LiftPower", "power", 120);

		var heavy = Find<GuardBrain>("LiftHeavy");
		// The select_agent_1 input action runs before the heavy is described, so the hover text is
		// read with that selection in place.
		Action("select_agent_1");
		var heavyAction = Squad.DescribeTargetAction(heavy);
		// A null action or null hint counts as a failure, as does a hint without the word stun.
		if (heavyAction?.Hint?.Contains("stun") != true)
			throw new Exception("hovering the heavy should say to stun him first");

		await Interact(vance, "GeneratorValves", null);
		// The heavy must be blinded within 3 s of the valves being used, and only then is SILENT
		// TAKEDOWN expected.
		await WaitFor(() => heavy.IsBlinded, 3, "generator steam blinds the heavy");
		heavyAction = Squad.DescribeTargetAction(heavy);
		if (heavyAction?.Text != "SILENT TAKEDOWN")
			throw new Exception("a blinded heavy should offer a takedown");

		vance.IssueAttackOrder(heavy);
		// Success needs the heavy subdued and Vance within 2.5 of the heavy's parent node, not the
		// heavy node itself.
		await WaitFor(() => heavy.IsSubdued && (vance.GlobalPosition - heavy.GetParent<Godot.Node3D>().GlobalPosition).Length() < 2.5f, 20, "Vance grabs the blinded heavy");
		// Extraction gets 180 s here instead of the 90 s default.
		await Extract(180);
	}
}
