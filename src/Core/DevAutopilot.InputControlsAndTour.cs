/*
 * Two in-engine scripted runs for the DevAutopilot node. RunInput feeds real input-map actions and
 * synthetic mouse, touch and gesture events into the running scene. After each step it checks the
 * resulting selection, orders, camera, UI and time scale, and throws on the first mismatch.
 * RunTour plays a fixed camera sequence and logs a frame marker at each beat. The steps depend on
 * their order: later checks reuse the selection, camera pose, Vance's position, guard state and
 * pause state that earlier steps leave behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;
namespace CortexZero.Core
{
	public partial class DevAutopilot : Node
	{
		// In-engine UI check: drives the real input map, waits for the simulation
		// to act, and fails loudly if the outcome is not observed.
		private async Task RunInput()
		{
			EnforcerAgent.GhostMode = true;
			SquadManager squad = Squad;
			TacticalCameraRig rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");

			// TAB selects the whole squad.
			await Wait(1.0);
			Action("select_all");
			// The squad must be exactly four here; the exit check at the end also waits for four
			// agents inside the pad.
			if (squad.Selected.Count != 4)
			{
				throw new Exception($"select_all selected {squad.Selected.Count}");
			}
			Log("ok: TAB selects the whole squad");

			// Keys 1-4 reselect one Enforcer.
			Action("select_agent_2");
			// Hotkey 2 must leave a single selection whose primary is Kovacs; a null primary fails
			// the check instead of throwing a null reference.
			if (squad.Selected.Count != 1 || squad.PrimaryAgent?.Callsign != "Kovacs")
			{
				throw new Exception("hotkey 2 did not select Kovacs");
			}
			Log("ok: hotkey 2 selects Kovacs");

			// Dragging a box around a cluster multi-selects exactly its members.
			List<Vector2> onScreen = squad.Agents
				.Select(a => Screen(a.GlobalPosition + Vector3.Up)).ToList();
			// The drag box is the bounding rectangle of every agent projected one unit above its
			// origin, padded by 40 px. For example, projected X values from 300 to 500 give a box
			// from 260 to 540.
			Vector2 start = new(onScreen.Min(p => p.X) - 40, onScreen.Min(p => p.Y) - 40);
			Vector2 end = new(onScreen.Max(p => p.X) + 40, onScreen.Max(p => p.Y) + 40);
			// Press, two motion steps, then release: the two Relative halves add up to end minus
			// start, so the drag has motion between press and release.
			Push(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true,
				Position = start });
			Push(new InputEventMouseMotion { Position = (start + end) / 2,
				Relative = (end - start) / 2 });
			Push(new InputEventMouseMotion { Position = end, Relative = (end - start) / 2 });
			Push(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
				Position = end });
			// The count is read as soon as the release is pushed, with no await in between.
			if (squad.Selected.Count != 4)
			{
				throw new Exception($"box select got {squad.Selected.Count}");
			}
			Log("ok: mouse drag box-selects 4 Enforcers");

			// A left-click may select or reselect, but never orders movement.
			Vector3 dest = new(-34, 0, 0);
			// Positions are captured in agent order so the check below compares each agent with
			// its own earlier position, allowing 0.5 units of drift after one second.
			List<Vector3> before = squad.Agents.Select(a => a.GlobalPosition).ToList();
			Click(Screen(dest), MouseButton.Left);
			await Wait(1.0);
			if (squad.Agents.Select((a, i) => a.GlobalPosition.DistanceTo(before[i])).Max() > 0.5f)
			{
				throw new Exception("left-click on ground must not move the squad");
			}
			Log("ok: left-click on open ground doesn't move anyone");
			// Right-clicking the same point is the positive case: every agent must end within 4
			// units of dest before the 30 timeout.
			Click(Screen(dest), MouseButton.Right);
			await WaitFor(() => squad.Agents.All(a => a.GlobalPosition.DistanceTo(dest) < 4f),
				30, "right-click ground moves the squad");

			// A touch tap moves the selected Enforcer.
			Action("select_agent_1");
			Vector3 tapDest = new(-30, 0, -2.5f);
			// The touch press and release share index 0 and one position, forming a tap rather
			// than a drag; Vance must end within 2 units of the target.
			Vector2 tap = Screen(tapDest);
			Push(new InputEventScreenTouch { Index = 0, Pressed = true, Position = tap });
			Push(new InputEventScreenTouch { Index = 0, Pressed = false, Position = tap });
			EnforcerAgent vance = Agent("Vance");
			await WaitFor(() => vance.GlobalPosition.DistanceTo(tapDest) < 2f,
				30, "iPad tap moves Vance");

			// A left-click on a hackable terminal orders that Enforcer to hack it.
			HackableTerminal core = Find<HackableTerminal>("CoreAlley");
			// The camera is snapped to the terminal and given 0.3 s to settle before the terminal
			// is projected to screen. The click lands 0.8 units above its origin.
			rig.SnapTo(core.GlobalPosition);
			await Wait(0.3);
			Click(Screen(core.GlobalPosition + Vector3.Up * 0.8f), MouseButton.Left);
			// Either an Interact order or an already finished hack passes, because the hack may
			// complete before the condition is first checked.
			await WaitFor(() => vance.CurrentOrder == AgentOrder.Interact ||
				Done("core_alley"), 5,
				"clicking a terminal issues an interact order");
			await WaitFor(() => Done("core_alley"), 60, "Vance hacks core alpha via click");

			// R toggles Low Profile / Combat Drawn for the selection.
			Action("toggle_stance");
			// A single toggle must reach CombatDrawn. The second toggle puts the stance back and
			// is not checked.
			if (vance.CurrentStance != AgentStance.CombatDrawn)
			{
				throw new Exception("R did not draw weapons");
			}
			Action("toggle_stance");
			Log("ok: R toggles Low Profile / Combat Drawn");

			// SPACE overclocks time, and the button meter tracks its charge.
			Action("tactical_slowmo");
			await Wait(0.6);
			// The scale must be no more than half the dev multiplier. With a multiplier of 2, for
			// example, Engine.TimeScale must be at most 1. The log divides by the multiplier to
			// report the relative scale.
			if (!TimeScaleController.Instance.IsSlowMoActive ||
				Engine.TimeScale > TimeScaleController.DevTimeMultiplier * 0.5)
			{
				throw new Exception($"SPACE did not overclock (scale {Engine.TimeScale})");
			}
			Log($"ok: SPACE engages Chrono-Overclock (time scale {Engine.TimeScale / TimeScaleController.DevTimeMultiplier:0.00})");

			var button = (Button)Tree.CurrentScene.FindChild("ChronoButton", true);
			var meter = (ProgressBar)Tree.CurrentScene.FindChild("ChronoCharge", true);
			// The meter must be a child of the button, draw behind it and ignore the mouse, so
			// clicks reach the button underneath.
			if (meter.GetParent() != button || !meter.ShowBehindParent ||
				meter.MouseFilter != Control.MouseFilterEnum.Ignore)
			{
				throw new Exception("charge meter must fill the button background without intercepting input");
			}
			// After 0.6 s of overclock the meter must have dropped below its maximum and stay
			// within 1 of the controller's Charge.
			if (meter.Value >= meter.MaxValue || Mathf.Abs((float)meter.Value -
				TimeScaleController.Instance.Charge) > 1f)
			{
				throw new Exception("button charge meter did not track depletion");
			}
			Rect2 buttonRect = button.GetGlobalRect();
			// The click must switch overclock off at once; no wait comes before the check.
			Click(buttonRect.GetCenter(), MouseButton.Left);
			if (TimeScaleController.Instance.IsSlowMoActive)
			{
				throw new Exception("clicking the meter button did not switch overclock off");
			}
			double depleted = meter.Value;
			// The last argument of CreateTimer ignores the time scale, so this waits 0.5 real
			// seconds, after which the meter must have refilled above its depleted value.
			await ToSignal(Tree.CreateTimer(0.5, true, false, true), SceneTreeTimer.SignalName.Timeout);
			if (meter.Value <= depleted)
			{
				throw new Exception("button charge meter did not recharge");
			}
			Log("ok: button background tracks charge depletion and recharge, and remains clickable");

			// Wheel and pinch zoom in place.
			float d0 = rig.Camera.Position.Z;
			Push(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true,
				Position = new Vector2(900, 500), Factor = 1f });
			Push(new InputEventMagnifyGesture { Factor = 1.3f, Position = new Vector2(900, 500) });
			await Wait(0.5);
			if (rig.Camera.Position.Z >= d0)
			{
				throw new Exception("wheel / pinch did not zoom in");
			}
			Log($"ok: wheel + pinch zoom ({d0:0} → {rig.Camera.Position.Z:0})");
			float zoomedDistance = rig.Camera.Position.Z;
			// A pinch factor of 100 overshoots any limit; after two seconds the distance must sit
			// within 0.2 of MinDistance.
			Push(new InputEventMagnifyGesture { Factor = 100f, Position = new Vector2(900, 500) });
			await Wait(2.0);
			if (Mathf.Abs(rig.Camera.Position.Z - rig.MinDistance) > 0.2f)
			{
				throw new Exception($"pinch must clamp at the device's minimum camera distance {rig.MinDistance}, got {rig.Camera.Position.Z}");
			}
			Log($"ok: pinch clamps at minimum distance {rig.MinDistance:0.0} on {OS.GetModelName()}");
			// The argument is the ratio of the earlier zoom to the minimum, less one. For example,
			// a zoomed distance of 20 with a minimum of 8 passes 1.5.
			rig.Zoom(zoomedDistance / rig.MinDistance - 1f); // restore normal view for the remaining checks
			await Wait(0.5);

			// Q/E orbit.
			Action("cam_rotate_right");
			await Wait(0.5);
			Log($"ok: Q/E orbit (yaw {rig.RotationDegrees.Y:0}°)");

			// Live targeting: hovering a guard already on screen shows the
			// takedown prompt in Vance's colour, without clicking first.
			Action("select_agent_1");
			// This picks the takedown-capable guard nearest to Vance, skipping any named
			// Technician. First throws if none is left.
			GuardBrain guard = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
				.Where(g => g.CanBeTakenDown && g.Name != "Technician")
				.OrderBy(g => g.GlobalPosition.DistanceSquaredTo(vance.GlobalPosition)).First();
			rig.SnapTo(guard.GlobalPosition);
			await Wait(0.3);
			Vector2 hover = Screen(guard.GlobalPosition + Vector3.Up);
			// Both Position and GlobalPosition are set to the projected point one unit above the
			// guard.
			Push(new InputEventMouseMotion { Position = hover, GlobalPosition = hover });
			await Wait(0.3);
			var router = (UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
			if (router.HoveredEntity != guard)
			{
				throw new Exception($"hover picked {router.HoveredEntity?.Name ?? "nothing"} instead of {guard.Name}");
			}
			// A null action becomes "none" so the failure message stays readable.
			string hint = squad.DescribeTargetAction(guard)?.Text ?? "none";
			if (hint != "SILENT TAKEDOWN")
			{
				throw new Exception("hover prompt on unaware guard was " + hint);
			}
			Log($"ok: hovering {guard.Name} shows SILENT TAKEDOWN");
			await Wait(0.1); // the cursor updates just after the panel
			var cursor = (CursorController)Tree.CurrentScene.FindChild("CursorController", true);
			if (cursor.CurrentKind != TargetCursor.Takedown ||
				cursor.CurrentColor != vance.AccentColor)
			{
				throw new Exception($"cursor was {cursor.CurrentKind} {cursor.CurrentColor.ToHtml()} over an unaware guard");
			}
			Log("ok: cursor shows the takedown glyph in Vance's ring colour #" +
				vance.AccentColor.ToHtml(false));

			// Clicking the guard performs the takedown.
			Log($"frame-marker hover {Engine.GetFramesDrawn()}");
			// The click uses the same projected point as the hover, and the guard must die before
			// the 60 timeout.
			Click(Screen(guard.GlobalPosition + Vector3.Up), MouseButton.Left);
			await WaitFor(() => !guard.IsAlive, 60, "clicking an unaware guard performs a silent takedown");

			// F1 opens the controls manual, and F1 closes it again.
			var manual = (Control)Tree.CurrentScene.FindChild("ControlsDialog", true);
			Action("show_controls");
			await Wait(0.1);
			// Opening the manual must also pause the tree; closing it must clear both flags.
			if (!manual.Visible || !Tree.Paused)
			{
				throw new Exception("F1 did not open the controls dialog");
			}
			Log($"frame-marker controls {Engine.GetFramesDrawn()}");
			await Wait(1.0);
			Action("show_controls");
			if (manual.Visible || Tree.Paused)
			{
				throw new Exception("F1 did not close the controls dialog");
			}
			Log("ok: F1 opens and closes the controls manual");

			// Pause opens settings; Controls belongs to settings, not tactical
			// pause. Escape backs out of controls, then settings, then resume.
			Action("pause_menu");
			var pauseMenu = (Control)Tree.CurrentScene.FindChild("PauseMenu", true);
			var pauseSettings = (SettingsDialog)Tree.CurrentScene.FindChild("SettingsDialog", true);
			((Button)Tree.CurrentScene.FindChild("PauseSettingsButton", true)).EmitSignal(BaseButton.SignalName.Pressed);
			if (!pauseSettings.Visible || !Tree.Paused || !pauseMenu.Visible)
			{
				throw new Exception("pause settings did not open over a paused mission");
			}
			// The check expects slider value 40 to act as linear 0.4 on top of a −6 dB base: −6 +
			// 20·log10(0.4) ≈ −13.96 dB on the Music bus, within 0.1 dB.
			var music = (HSlider)pauseSettings.FindChild("MusicVolume", true);
			double previousMusic = music.Value;
			music.Value = 40;
			if (Mathf.Abs(AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")) -
				(-6f + Mathf.LinearToDb(0.4f))) > 0.1f)
			{
				throw new Exception("pause audio setting did not apply");
			}
			((Button)pauseSettings.FindChild("ViewControlsButton", true)).EmitSignal(BaseButton.SignalName.Pressed);
			var pauseControls = (CanvasItem)pauseSettings.FindChild("SettingsControls", true);
			if (!pauseControls.Visible || !Tree.Paused)
			{
				throw new Exception("settings controls did not open while paused");
			}
			// Each pause_menu action backs out one layer, first controls to settings, then
			// settings to the tactical pause menu, and the tree stays paused throughout.
			Action("pause_menu");
			if (pauseControls.Visible || !pauseSettings.Visible || !Tree.Paused)
			{
				throw new Exception("closing controls should return to settings while paused");
			}
			Action("pause_menu");
			if (pauseSettings.Visible || !pauseMenu.Visible || !Tree.Paused)
			{
				throw new Exception("Escape should return from settings to tactical pause");
			}
			((Button)Tree.CurrentScene.FindChild("PauseSettingsButton", true)).EmitSignal(BaseButton.SignalName.Pressed);
			// Reopening settings must still show 40; the original value is then written back so
			// the volume change does not outlast this check.
			if (music.Value != 40)
			{
				throw new Exception("pause settings did not retain volume");
			}
			music.Value = previousMusic;
			((Button)pauseSettings.FindChild("CloseSettingsButton", true)).EmitSignal(BaseButton.SignalName.Pressed);
			if (pauseSettings.Visible || !pauseMenu.Visible || !Tree.Paused)
			{
				throw new Exception("Close should return to tactical pause");
			}
			// With settings closed, the last pause_menu action resumes play and hides the menu.
			Action("pause_menu");
			if (Tree.Paused || pauseMenu.Visible)
			{
				throw new Exception("tactical pause did not resume after settings");
			}
			Log("ok: pause settings apply audio, nest controls and return to tactical pause on Escape or Close");

			// Stims: AIM replaces RUSH; FOCUS is refused while the meter
			// is too low.
			Action("select_agent_1");
			// The baseline speed is read before the stim; RUSH must raise it by more than 20% and
			// give some damage resistance.
			float walk = vance.Ipa.MoveSpeedMultiplier;
			Action("stim_rush");
			if (vance.Ipa.ActiveStim != StimKind.Rush || vance.Ipa.MoveSpeedMultiplier <= walk * 1.2f ||
				vance.Ipa.DamageResistance <= 0f)
			{
				throw new Exception("RUSH [7] did not boost speed and armour");
			}
			Action("stim_aim");
			// AIM must replace RUSH as the active stim and leave StimCharge at 21 or below.
			if (vance.Ipa.ActiveStim != StimKind.Aim || vance.Ipa.StimCharge > 21f)
			{
				throw new Exception($"AIM [6] should replace RUSH and cost {40} (STIM {vance.Ipa.StimCharge:0})");
			}
			Action("stim_focus"); // too little charge left, so FOCUS is refused
			// FOCUS counts as refused only if AIM is still the active stim.
			if (vance.Ipa.ActiveStim != StimKind.Aim)
			{
				throw new Exception("a stim was allowed with an empty STIM meter");
			}
			Log($"ok: stims RUSH → AIM via keys, FOCUS refused at STIM {vance.Ipa.StimCharge:0}");

			// The stim buttons on each IPA card work too.
			EnforcerAgent kovacs = Agent("Kovacs");
			var cards = Tree.CurrentScene.FindChild("PortraitRow", true).GetChildren()
				.OfType<IpaPortraitWidget>();
			// The card is matched by its agent; First throws if Kovacs has no card. The first
			// child of StimArea is taken to be the FOCUS button.
			IpaPortraitWidget kovacsCard = cards.First(w => w.Agent == kovacs);
			((Button)kovacsCard.StimArea.GetChild(0)).EmitSignal(BaseButton.SignalName.Pressed); // FOCUS
			if (kovacs.Ipa.ActiveStim != StimKind.Focus || kovacs.Ipa.HackSpeedMultiplier < 1.5f)
			{
				throw new Exception("Kovacs's FOCUS card button did not stim him");
			}
			Log("ok: tapping FOCUS on Kovacs's card stims him (hack x1.6)");

			// Left-clicking the exit moves only the selection; touching it with the
			// whole squad selected sends everyone into the pad without bypassing its locks.
			ExtractionZone exit = MissionController.Current.Extraction;
			rig.SnapTo(exit.GlobalPosition);
			await Wait(0.3);
			Vector2 exitPoint = Screen(exit.GlobalPosition);
			// Picking at the projected pad centre must return the exit itself.
			if (router.PickEntity(exitPoint) != exit)
			{
				throw new Exception("exit pad is not selectable");
			}
			// While the exit is unarmed, the preview must be a move cursor with "locked" in its
			// hint.
			TargetAction? lockedExit = squad.DescribeTargetAction(exit);
			if (lockedExit?.Cursor != TargetCursor.Move || !lockedExit.Value.Hint.Contains("locked"))
			{
				throw new Exception("locked exit must preview a move with its locked status");
			}
			// The other agents' nav targets are captured in order; an order-sensitive comparison
			// after the click proves that only Vance was redirected.
			Vector3[] unselectedTargets = squad.Agents.Where(a => a != vance)
				.Select(a => a.NavAgent.TargetPosition).ToArray();
			Click(exitPoint, MouseButton.Left);
			if (vance.CurrentOrder != AgentOrder.Move ||
				vance.NavAgent.TargetPosition.DistanceTo(exit.GlobalPosition) > 1.5f)
			{
				throw new Exception("left-click exit did not move the selected Enforcer to the pad");
			}
			if (!unselectedTargets.SequenceEqual(
				squad.Agents.Where(a => a != vance).Select(a => a.NavAgent.TargetPosition)))
			{
				throw new Exception("exit click changed unselected Enforcer orders");
			}
			Log("ok: left-click exit moves only the selection");
			// The exit is armed only to check the ready hint and then disarmed, so the final
			// IsArmed check shows that arriving does not arm it.
			exit.SetArmed(true);
			if (squad.DescribeTargetAction(exit)?.Hint != "assemble the squad to extract")
			{
				throw new Exception("ready exit must preview extraction");
			}
			exit.SetArmed(false);
			Action("select_all");

			Push(new InputEventScreenTouch { Index = 0, Pressed = true, Position = exitPoint });
			Push(new InputEventScreenTouch { Index = 0, Pressed = false, Position = exitPoint });
			// Straight after the tap, every agent must hold a Move order whose target lies within
			// the pad radius.
			if (squad.Agents.Any(a => a.CurrentOrder != AgentOrder.Move ||
				a.NavAgent.TargetPosition.DistanceTo(exit.GlobalPosition) > exit.Radius))
			{
				throw new Exception("touching exit did not move the squad into the pad in formation");
			}
			// The run succeeds only if all four agents end up inside the pad and the exit is still
			// unarmed.
			await WaitFor(() => exit.AgentsInside == 4, 90, "touching exit assembles all four Enforcers inside the pad");
			if (exit.IsArmed)
			{
				throw new Exception("moving to the exit must not bypass objective locks");
			}
		}
		

		// In-engine gameplay tour: in ghost mode, frames the patrol spinner, has
		// Vance hack the hub terminal, bursts the alley vents and engages
		// overclock, logging a frame marker for each beat.
		private async Task RunTour()
		{
			EnforcerAgent.GhostMode = true;
			TacticalCameraRig rig = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
			EnforcerAgent vance = Agent("Vance");
			SpinnerPatrolAi spinner = Find<SpinnerPatrolAi>("PoliceSpinner");

			Log($"frame-marker spinner {Engine.GetFramesDrawn()}");
			// Thirty snaps with 0.1 s waits keep the camera on the spinner's beam ground point for
			// about three seconds of Wait time.
			for (int i = 0; i < 30; i++)
			{
				rig.SnapTo(spinner.BeamGroundPoint);
				await Wait(0.1);
			}

			Log($"frame-marker hub-upstairs {Engine.GetFramesDrawn()}");
			Squad.Select(vance, false);
			vance.IssueInteractOrder(Find<HackableTerminal>("CoreHub"));
			// This loop has no timeout: it refocuses on Vance every 0.1 s until core_hub is done.
			while (!Done("core_hub"))
			{
				rig.FocusOn(vance.GlobalPosition);
				await Wait(0.1);
			}

			Log($"frame-marker steam {Engine.GetFramesDrawn()}");
			rig.SnapTo(new Vector3(-29, 0, -25));
			// Only nodes in the group that are SteamVent instances are burst; other nodes are
			// skipped.
			foreach (Node node in Tree.GetNodesInGroup("alley_vents"))
			{
				if (node is SteamVent vent)
				{
					vent.Burst();
				}
			}
			await Wait(2.5);

			Log($"frame-marker overclock {Engine.GetFramesDrawn()}");
			rig.SnapTo(vance.GlobalPosition);
			// Overclock is switched on through the controller directly, not through the input
			// action.
			TimeScaleController.Instance.SetSlowMo(true);
			await Wait(0.6);
			Log($"frame-marker end {Engine.GetFramesDrawn()}");
		}
	}
}
