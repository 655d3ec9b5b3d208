/*
 * Runs two autopilot checks against the live mission scene: RunPersonTasks tests the task plates
 * the tactical ping overlay shows over people, and RunRadar tests the tactical radar's contacts,
 * input handling and HUD layout. Both change real game state (completing objectives, subduing or
 * damaging actors, sending GUI input, resizing the root content scale), wait with Wait, WaitFor or
 * process frames, then read the overlay or radar back. Any mismatch throws an exception with a
 * message, and each stage that passes is written with Log. Order matters: completed objectives,
 * downed actors and freed nodes stay that way for every later step, and the root window's content
 * scale is left at the last size tested. RunRadar expects nodes named Courier, CaseForger and
 * TeaVendor and objectives find, tail and forge.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.Squad;
using CortexZero.AI;
using CortexZero.Stealth;
using CortexZero.World;
using CortexZero.Data;
using CortexZero.Combat;
using CortexZero.Camera;
using CortexZero.Input;
using CortexZero.UI;
namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
	/// <summary>
	/// Checks run in a fixed order because each stage mutates the mission. Static data checks come
	/// first, then the plate snapshot, protected-guard behaviour, optional screenshots, a
	/// per-mission state walk, and finally the revive plate.
	/// </summary>
	private async Task RunPersonTasks()
	{
		// The autopilot is a human combat test under a headless display, not an
		// instantaneous AI snapshot. Keep the squad observable and prevent them
		// from completing behaviour-specific checks before the visual pass reads.
		EnforcerAgent.GhostMode = true;  var mc = MissionController.Current;

		// One overlay instance is shared by PlateFor and Expect and by the direct refreshes below.
		var overlay = Find<TacticalPingOverlay>("TacticalPingOverlay");
		// The plate the overlay shows over that person right now, or null.
		PersonTaskHint PlateFor(Node3D person, TacticalPingOverlay o)
		{
			// The overlay is refreshed before every lookup, so the answer reflects state changed
			// by the previous call rather than an older snapshot; FirstOrDefault yields null when
			// no plate matches.
			o.RefreshPersonTasks();
			return o.PersonTasks.FirstOrDefault(h => h.Person == person);
		}
		void Expect(Node3D person, PersonTaskKind kind)
		{
			// shown is a nullable kind, so a missing plate (null) never equals the expected kind
			// and the message prints "none".
			var shown = PlateFor(person, overlay)?.Kind;
			if (shown != kind) throw new System.Exception($"{person.Name} should show a {kind} plate, shows {shown?.ToString() ?? "none"}");
		}
		// This static pass covers every mission definition, not just the running one; a marker
		// naming an objective that is absent from its own mission fails at once.
		foreach (var md in GameManager.Instance.Missions)
		{
			// Objective entries are compared by their id prefix: text after "::" is dropped and
			// leading '?' characters are trimmed, so "?abc::x" matches an order whose Objective is
			// "abc".
			foreach (var item in md.PersonTasks.Select(PersonTaskOrder.Parse))
				if (!md.Objectives.Any(o => o.Split("::")[0].TrimStart('?') == item.Objective))
					throw new System.Exception(md.Code + ": person marker references missing objective " + item.Objective);
		}
		// Every order path of the current mission must resolve to a Node3D under the mission
		// controller, otherwise no plate could ever be placed on it.
		foreach (var order in mc.Mission.PersonTasks.Select(PersonTaskOrder.Parse))
			if (mc.GetNodeOrNull<Node3D>(order.Path) == null)
				throw new System.Exception("missing person task actor: " + order.Path);

		// This snapshot is taken before anything is changed, so later checks can compare against
		// the starting set of plates.
		overlay.RefreshPersonTasks();
		var initial = overlay.PersonTasks.ToArray();
		// The `is` pattern binds before &&, so this throws only when the mission number is one of
		// the listed values and the snapshot is empty.
		if (mc.Mission.Number is 4 or 5 or 6 or 8 or 9 or 10 or 12 or 16 or 22 && initial.Length == 0)
			throw new System.Exception("person objectives need persistent markers without hovering");
		// Duplicate people are found by comparing distinct persons with the plate count: three
		// plates over two people gives 2 != 3 and throws.
		if (initial.Select(h => h.Person).Distinct().Count() != initial.Length)
			throw new System.Exception("one person must have one task plate");

		// Non-kill subjects may be protected or escorted, but only from ordinary
		// local investigation into an actual threat. A mission alarm elsewhere,
		// gunfire at a squadmate, or their own future objectives must not make
		// them walk away or turn the room hostile.
		var protectedGuards = initial.Where(h => h.KeepAlive).Select(h => h.Person).OfType<GuardBrain>().ToArray();
		// Each KeepAlive guard gets a remote alarm, a loud player noise at its own position and a
		// forced investigation toward Vance, all at once.
		foreach (var guard in protectedGuards)
		{
			// The alarm is raised at the guard's own position and attributed to the Vance agent
			// found by Agent.
			EventBus.RaiseAlarm(guard.GlobalPosition, Agent("Vance"));
			EventBus.EmitNoise(guard.GlobalPosition, 100f, Faction.Player, true);
			guard.Investigate(Agent("Vance").GlobalPosition, true);  // local, intentionally decisive
		}
		if (protectedGuards.Length > 0)
		{
			// Three seconds gives the guards time to react before their state is read.
			await Wait(3.0);
			// A guard fails if it left its post by more than 1.2 units, turned hostile, is not
			// patrolling, or has its sensor state differ from DefendsPost.
			if (protectedGuards.Any(g => !g.IsHoldingPost || g.IsHostileToPlayer ||
				g.State != GuardState.Patrol || g.Sensor.SensorEnabled != g.DefendsPost ||
				g.GlobalPosition.DistanceTo(g.PostPosition) > 1.2f))
				throw new System.Exception("all non-kill guard tasks must stay out of combat, including future objectives");
			Log("ok: non-kill guard subjects ignore remote alarms and gunfire while retaining local detection");
		}

		// Visual check the overlay where the man and plate are actually visible; it
		// must be persistent, not one specific Vance escort mission. Use a specialist
		// objective across a wall/fixture when available; otherwise review the opening objective.
		PersonTaskHint review = initial.FirstOrDefault(h => h.Person is GuardBrain) ?? initial.FirstOrDefault();
		// Screenshots need a real renderer, so this step is skipped under the headless display
		// server or when there are no plates.
		if (review != null && DisplayServer.GetName() != "headless")
		{
			((TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig")).SnapTo(review.Person.GlobalPosition);
			// Viewport scaling with the aspect ignored stretches the layout to each size below, so
			// both 16:9 and 4:3 frames are captured.
			Tree.Root.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
			Tree.Root.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
			foreach (var size in new[] { new Vector2I(1920, 1080), new Vector2I(1440, 1080) })
			{
				Tree.Root.ContentScaleSize = size;
				// Half a second lets the layout and overlay settle at the new size before the
				// viewport image is read.
				await Wait(0.5);
				// The file name includes the lower-cased mission code and the width, so the two
				// captures of a mission don't overwrite each other.
				GetViewport().GetTexture().GetImage().SavePng(
					"/tmp/cortex-person-tasks-" + mc.Mission.Code.ToLowerInvariant() + "-" + size.X + ".png");
			}
		}

		// Mission numbers with no case here skip the state walk and go straight to the revive
		// check.
		switch (mc.Mission.Number)
		{
			// The pod has no plate while sealed, a Tow plate once unlocked, and none after
			// delivery.
			case 2:
				// A sealed pod must be completely blind to its marker.
				var pod = Find<CarryablePod>("KovacsPod");
				if (PlateFor(pod, overlay) != null) throw new System.Exception("sealed pods must not be revealed by a marker");
				mc.CompleteObjective(pod.UnlockObjective);
				// A short wait lets the unlock take effect before the Tow plate is checked.
				await Wait(0.2);
				Expect(pod, PersonTaskKind.Tow);
				mc.CompleteObjective(pod.DeliverObjective);
				if (PlateFor(pod, overlay) != null) throw new System.Exception("delivered pod marker must clear");
				break;
			// The cloak check only applies if the boss starts cloaked. After the terminal signal
			// the plate must read Subdue, and after the subdue it must read Tow.
			case 3:
				var boss = PhysicsUtil.Descendants<VesperBossAi>(mc).Single();
				if (boss.IsCloaked && PlateFor(boss, overlay) != null) throw new System.Exception("cloaked Vesper must not be revealed");
				boss.OnTerminalSignal(PhysicsUtil.Descendants<HackableTerminal>(mc).First());
				Expect(boss, PersonTaskKind.Subdue);
				boss.Health.Subdue();
				Expect(boss, PersonTaskKind.Tow);
				break;
			// One case serves both missions; the mission number picks both the specialist node
			// name and the objective that completes the escort.
			case 4: case 5:
				var specialist = Find<GuardBrain>(mc.Mission.Number == 4 ? "ChiefSurgeon" : "Technician");
				Expect(specialist, PersonTaskKind.Persuade);
				specialist.OnNeuralOverride(Agent("Vance"));
				Expect(specialist, PersonTaskKind.Escort);
				mc.CompleteObjective(mc.Mission.Number == 4 ? "gates" : "core_precinct");
				if (PlateFor(specialist, overlay) != null) throw new System.Exception("completed escort must remove marker");
				// After release, the specialist gets up to 10 seconds to return to Patrol before
				// its post, hostility and sensor are checked.
				specialist.ReleaseNeuralOverride();
				await WaitFor(() => specialist.State == GuardState.Patrol, 10, "released mission specialist recovers");
				if (!specialist.IsHoldingPost || specialist.IsHostileToPlayer ||
					specialist.Sensor.SensorEnabled != specialist.DefendsPost)
					throw new System.Exception("completing a task and releasing its subject must not turn them into an attacker");
				break;
			// The Follow plate must persist after identification and again after "tail". The
			// courier is then placed on the first route point and stopped there so the Swap plate
			// can appear, and securing the case clears it.
			case 6:
				var courier = PhysicsUtil.Descendants<PaperGhostsCourier>(mc).Single();
				Expect(courier, PersonTaskKind.Identify);
				courier.Director.Identify();
				Expect(courier, PersonTaskKind.Follow);  // infiltration still needs a follow lane
				mc.CompleteObjective("tail");
				Expect(courier, PersonTaskKind.Follow);
				mc.CompleteObjective("forge");
				courier.GlobalPosition = PaperGhostsDirector.Route[0];
				// The wait after teleporting lets the courier settle at the route point before
				// PrepareStop(0) is called.
				await Wait(0.3);
				courier.Director.PrepareStop(0);
				Expect(courier, PersonTaskKind.Swap);
				courier.Director.SecureCase();
				if (PlateFor(courier, overlay) != null) throw new System.Exception("secured case must clear courier marker");
				break;
			// The VIP shows Isolate until every listed bodyguard is subdued; after a 0.6 second
			// wait it shows Subdue, and once subdued it shows Tow.
			case 8:
				var vip = PhysicsUtil.Descendants<CaptiveVip>(mc).Single();
				Expect(vip, PersonTaskKind.Isolate);
				foreach (var path in vip.Bodyguards) vip.GetNode<GuardBrain>(path).Health.Subdue();
				await Wait(0.6);
				Expect(vip, PersonTaskKind.Subdue);
				vip.Health.Subdue();
				Expect(vip, PersonTaskKind.Tow);
				break;
			// Only the first Resident found is walked through Calm, Escort and
			// clear-on-completion.
			case 9:
				var resident = PhysicsUtil.Descendants<Resident>(mc).First();
				Expect(resident, PersonTaskKind.Calm);
				resident.Follow(Agent("Vance"));
				Expect(resident, PersonTaskKind.Escort);
				mc.CompleteObjective(resident.ObjectiveId);
				if (PlateFor(resident, overlay) != null) throw new System.Exception("completed rescue must clear resident marker");
				break;
			// These plates are checked as a set, not per person: some Rescue plate at the start,
			// some Arm plate after "cells", then the first guard flagged SpawnAsAlly must show
			// Protect after "arm".
			case 10:
				if (!initial.Any(h => h.Kind == PersonTaskKind.Rescue)) throw new System.Exception("cell blocks need rescue instruction");
				mc.CompleteObjective("cells");
				overlay.RefreshPersonTasks();
				if (!overlay.PersonTasks.Any(h => h.Kind == PersonTaskKind.Arm)) throw new System.Exception("freed prisoners need arm instruction");
				mc.CompleteObjective("arm");
				await Wait(0.3);
				Expect(PhysicsUtil.Descendants<GuardBrain>(mc).First(g => g.SpawnAsAlly), PersonTaskKind.Protect);
				break;
			// Both cops are handled in turn: overriding the first must drop its plate straight
			// away, and killing the second must finish the mission.
			case 12:
				// Converting is the only route to the final objective; do not
				// re-introduce a parallel live-combat objective for the same cop.
				var converted = Find<GuardBrain>("RiotPolice0");
				Expect(converted, PersonTaskKind.Persuade);
				converted.OnNeuralOverride(Agent("Cipher"));
				if (PlateFor(converted, overlay) != null) throw new System.Exception("converted cop marker must clear even before aggregate completes");
				// Opposite branch: killing the other cop makes that objective
				// impossible and must clear the marker without completing the mission.
				var forcefulCop = Find<GuardBrain>("RiotPolice1");
				// The damage is large enough to kill outright, which exercises the death path
				// rather than the subdue path.
				forcefulCop.Health.ApplyDamage(99999f, 1f, false, Agent("Vance"));
				// A null Result also fails here, since null?.Success is not false.
				if (PlateFor(forcefulCop, overlay) != null || !mc.IsFinished || mc.Result?.Success != false)
					throw new System.Exception("killing an unpersuaded cop must fail and clear the marker");
				break;
			// The cadet's Subdue plate must disappear once the cadet is subdued, with no follow-on
			// plate.
			case 16:
				var cadet = Find<GuardBrain>("HallOfDisciplineCadet0");
				Expect(cadet, PersonTaskKind.Subdue);
				cadet.Health.Subdue();
				if (PlateFor(cadet, overlay) != null) throw new System.Exception("subdued cadets must not retain tasks");
				break;
			case 22:
				// The wait lets the crowd reach its held state before a Held civilian is looked
				// up; First throws if none exists.
				await Wait(0.3);
				var civ = Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>().First(c => c.State == CivilianState.Held);
				Expect(civ, PersonTaskKind.Rescue);
				// Releasing the civilian toward a point 10 units along Vector3.Back must turn its
				// Rescue plate into Protect.
				civ.ReleaseLockstep(civ.GlobalPosition + Vector3.Back * 10f);
				Expect(civ, PersonTaskKind.Protect);
				break;
		}

		// A downed squadmate carries a revive plate until revived.
		if (!mc.IsFinished && mc.Squad.LivingAgents.Count() > 1)
		{
			// The last living agent is downed; since more than one must be alive, at least one
			// squadmate stays up. The block is skipped when an earlier case has already finished
			// the mission.
			var downed = mc.Squad.LivingAgents.Last();
			// The damage has no attacker, so this tests downing by itself, not a kill credited to
			// anyone.
			downed.Health.ApplyDamage(99999f, 1f, false, null);
			Expect(downed, PersonTaskKind.Revive);
			downed.Health.Revive(0.1f);
			if (PlateFor(downed, overlay) != null) throw new System.Exception("revived squadmate marker must clear");
		}
		Log("ok: " + mc.Mission.Code + " authored targets, future objectives, live state changes, cloak/death/completion cleanup and revive markers");
	}

	/// <summary>
	/// Runs as a chain: contacts, coordinate mapping, input, objective progression, HUD layout at
	/// several sizes, headings, then removal of a contact source.
	/// </summary>
	private async Task RunRadar()
	{
		var radar = Find<TacticalRadar>("TacticalRadar");
		var guide = Find<LyraMissionGuide>("LyraMissionGuide");
		// The guide may bind to the radar late, so up to 15 seconds are allowed before contacts
		// are read.
		await WaitFor(() => guide.SensorTarget == radar, 15, "mission guidance binds to radar");
		radar.RefreshContacts();
		// Exactly four squad contacts are required; more or fewer both fail.
		if (radar.Contacts.Count(c => c.Kind == RadarKind.Squad) != 4) throw new System.Exception("radar must show all four Enforcers");
		// Active marks the current target, so the courier must be active and the forger present
		// but inactive.
		if (!radar.Contacts.Any(c => c.Source.Name == "Courier" && c.Active)) throw new System.Exception("courier must be the initial amber target");
		if (!radar.Contacts.Any(c => c.Source.Name == "CaseForger" && !c.Active)) throw new System.Exception("future forger must remain a known point of interest");
		if (Tree.CurrentScene.FindChild("CourierTelemetry", true, false) != null ||
			Tree.CurrentScene.FindChild("ShowPaperGhostsStep", true, false) != null)
			throw new System.Exception("the old Show Next Step box must be removed");
		var forger = Find<HackableTerminal>("CaseForger");
		// The round trip compares only X and Z, so height is not part of the radar mapping; a
		// planar error above 0.1 fails.
		var dot = radar.WorldToRadar(forger.GlobalPosition);
		Vector3 inverse = radar.RadarToWorld(dot);
		if (new Vector2(inverse.X - forger.GlobalPosition.X, inverse.Z - forger.GlobalPosition.Z).Length() > 0.1f)
			throw new System.Exception("radar mapping must round-trip mission coordinates");
		var router = (UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
		var camera = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
		int requests = 0; Vector3 destination = Vector3.Zero;
		// The handler counts focus requests and keeps the last target, so each input below can be
		// checked for exactly one request.
		UnifiedInputRouter.CameraFocusRequestedEventHandler onFocus = target => { requests++; destination = target; };
		router.CameraFocusRequested += onFocus;
		// Selection and orders are saved before any radar input, so the check after the try block
		// can show the radar issued no squad command.
		var selected = Squad.Selected.ToArray();
		var orders = Squad.Agents.Select(a => a.CurrentOrder).ToArray();
		try
		{
			// The request count is checked right after the call, so the focus request must be
			// raised within _GuiInput itself.
			radar._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = dot });
			if (requests != 1 || destination.DistanceTo(forger.GlobalPosition) > 0.1f) throw new System.Exception("radar click must focus its world target through unified input");
			// Two seconds gives the camera time to move; it must end within 1 unit of the forger.
			await Wait(2.0);
			if (camera.FocusPoint.DistanceTo(forger.GlobalPosition) > 1f) throw new System.Exception("radar input did not move the camera");
			// A touch at the same point must raise the second request, proving touch and mouse
			// share one path.
			radar._GuiInput(new InputEventScreenTouch { Pressed = true, Position = dot });
			if (requests != 2) throw new System.Exception("touch must use the same radar focus command");
			radar._GuiInput(new InputEventMouseMotion { Position = dot });
			if (!radar.TooltipText.Contains(forger.DisplayName)) throw new System.Exception("hover must name the POI");
		}
		finally { router.CameraFocusRequested -= onFocus; }
		// Both the selection and every agent's order are compared in sequence against the saved
		// copies.
		if (!selected.SequenceEqual(Squad.Selected) || !orders.SequenceEqual(Squad.Agents.Select(a => a.CurrentOrder)))
			throw new System.Exception("looking at the radar must not select or move Enforcers");
		Log("ok: squad, courier and POIs appear; mouse and touch focus the camera without issuing squad orders");
		// Advance the objective chain and prove the radar follows it.
		MissionController.Current.CompleteObjective("find");
		// Completing "find" and "tail" must make the forger the active step within 5 seconds, and
		// the radar must move its highlight there.
		MissionController.Current.CompleteObjective("tail");
		await WaitFor(() => ((TacticalObjectivePingOverlay)Find<TacticalPingOverlay>("TacticalPingOverlay").Inner).ActiveStep?.Sensor == forger, 5, "forge instructions become current");
		radar.RefreshContacts();
		// The courier must lose its highlight, so exactly one step is emphasised at a time.
		if (!radar.Contacts.Any(c => c.Source == forger && c.Active) ||
			radar.Contacts.Any(c => c.Source.Name == "Courier" && c.Active))
			throw new System.Exception("radar highlight must advance from courier to forger");
		MissionController.Current.CompleteObjective("forge");
		// The step sensor name is compared as a StringName against "TeaVendor".
		await WaitFor(() => ((TacticalObjectivePingOverlay)Find<TacticalPingOverlay>("TacticalPingOverlay").Inner).ActiveStep?.Sensor?.Name == (StringName)"TeaVendor", 5, "vendor instructions become current");
		radar.RefreshContacts();
		if (!radar.Contacts.Any(c => c.Source.Name == "TeaVendor" && c.Active))
			throw new System.Exception("tea vendor must be highlighted for Cipher");

		// Compact viewports must promote radar above the action card. Enabling it
		// must leave intel inputs and mission messages readable and unclipped.
		var hud = Tree.CurrentScene.FindChild("LyraTacticalHud", true, false);
		// The action panel's top edge is the limit the radar must stay above.
		var action = hud.GetNode<Control>("SafeArea/ActionColumn/ActionPanel");
		var messages = Find<ScrollContainer>("TransmissionViewport");
		Tree.Root.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
		Tree.Root.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
		// Four widths at a fixed height are tried, including wider and narrower than 16:9 and an
		// uneven width.
		foreach (var size in new[] { new Vector2I(1920, 1080), new Vector2I(2560, 1080), new Vector2I(1440, 1080), new Vector2I(1543, 1080) })
		{
			Tree.Root.ContentScaleSize = size;
			// 0.8 seconds lets containers re-layout after each resize before rectangles are read.
			await Wait(0.8);
			var visible = Tree.Root.GetVisibleRect();
			// The radar must be fully on screen, and its bottom edge must not go below the action
			// panel's top.
			if (!visible.Encloses(radar.GetGlobalRect()) || radar.GetGlobalRect().End.Y > action.GlobalPosition.Y)
				throw new System.Exception("radar must fit above the Chrono card at " + size);
			if (messages.GetGlobalRect().Intersects(radar.GetGlobalRect()) || !visible.Encloses(messages.GetGlobalRect()))
				throw new System.Exception("messages must scroll below radar at " + size);
			// Require the intended corner layout, not only non-overlap: the
			// objectives hug the safe area's top-right corner and the radar sits
			// along the top edge 8px to their left.
			var safe = hud.GetNode<Control>("SafeArea");
			var missionPanel = hud.GetNode<PanelContainer>("SafeArea/MissionPanel");
			var statusCard = hud.GetNode<Control>("SafeArea/StatusPanel");
			var objectiveStyle = (StyleBoxFlat)missionPanel.GetThemeStylebox("panel");
			// The radar must be exactly 200 by 200, the mission panel's right edge must match the
			// safe area's, and the radar top must match the safe area top. With the radar at x
			// 1000 and 200 wide, the panel must start at about 1208.
			if (radar.Size != new Vector2(200f, 200f) ||
				missionPanel.GetGlobalRect().End.X != safe.GetGlobalRect().End.X ||
				!Mathf.IsEqualApprox(missionPanel.Position.X - (radar.Position.X + radar.Size.X), 8f) ||
				radar.GlobalPosition.Y != safe.GlobalPosition.Y)
				throw new System.Exception("objectives must sit in the top-right corner with an 8px gap to the radar on their left at " + size);
			// Beyond position, the objective card must be fully visible, overlap no other checked
			// panel, and have all four corner radii at zero.
			if (missionPanel.GlobalPosition.Y != safe.GlobalPosition.Y ||
				!visible.Encloses(missionPanel.GetGlobalRect()) ||
				missionPanel.GetGlobalRect().Intersects(radar.GetGlobalRect()) ||
				missionPanel.GetGlobalRect().Intersects(statusCard.GetGlobalRect()) ||
				missionPanel.GetGlobalRect().Intersects(messages.GetGlobalRect()) ||
				objectiveStyle.CornerRadiusTopLeft != 0 || objectiveStyle.CornerRadiusTopRight != 0 ||
				objectiveStyle.CornerRadiusBottomLeft != 0 || objectiveStyle.CornerRadiusBottomRight != 0)
				throw new System.Exception("objective card must align with the top edge, have square corners and avoid other HUD panels at " + size);
			Log("ok: compact corner radar, objectives, messages and action card fit " + size);
		}
		// The real mission headings share this card with the corner radar. Test
		// natural two-line titles across every mission name and location.
		var title = hud.GetNode<Label>("%MissionTitle");
		var location = hud.GetNode<Label>("%MissionLocation");
		var objectiveCard = hud.GetNode<Control>("SafeArea/MissionPanel");
		// The live heading text is saved so it can be restored once every mission's text has been
		// tried.
		string originalTitle = title.Text, originalLocation = location.Text;
		foreach (var item in GameManager.Instance.Missions)
		{
			// Each heading uses the code, a separator and the upper-cased title.
			title.Text = item.Code + " · " + item.Title.ToUpperInvariant();
			location.Text = item.Location;
			// A tenth of a second lets the labels wrap before their rectangles are compared with
			// the card.
			await Wait(0.1);
			if (objectiveCard.GetGlobalRect().Intersects(radar.GetGlobalRect()) ||
				!objectiveCard.GetGlobalRect().Encloses(title.GetGlobalRect()) ||
				!objectiveCard.GetGlobalRect().Encloses(location.GetGlobalRect()))
				throw new System.Exception(item.Code + ": mission heading overlaps the corner radar");
		}
		// Restoring the text keeps later steps from seeing the last mission's heading.
		title.Text = originalTitle; location.Text = originalLocation;
		Log("ok: all 24 mission headings wrap within the objective card beside the radar");
		// A valid source that disappears between refreshes must be skipped, without
		// an exception inside the draw callback.
		forger.QueueFree();
		// Two process frames give the freed node time to be removed and the radar time to refresh
		// its list.
		await ToSignal(Tree, SceneTree.SignalName.ProcessFrame);
		await ToSignal(Tree, SceneTree.SignalName.ProcessFrame);
		// The deleted forger is compared by reference, so any contact still holding it fails.
		if (radar.Contacts.Any(c => c.Source == forger))
			throw new System.Exception("deleted POI remains in radar list");
		// Hovering at the deleted point's old position exercises the tooltip path after its source
		// is gone.
		radar._GuiInput(new InputEventMouseMotion { Position = dot });
		// Queue another radar repaint explicitly: the deleted source no longer
		// emits WorldStateChanged, while hover feedback must leave the node intact.
		radar.QueueRedraw();
		// The wait lets the queued redraw and the hover handling run; the stage passes if nothing
		// throws before the log.
		await Wait(0.4);
		Log("ok: deleted POIs disappear safely between radar refreshes");
	}
}
