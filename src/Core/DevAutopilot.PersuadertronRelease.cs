/*
 * Scripted check of how a persuaded target is released. It overrides a pinned civilian, then feeds
 * synthetic mouse and touch input through the input router. It asserts that a short click still
 * issues an order, and that a drag, a second touch, a pause or a focus loss cancels a hold. It
 * also asserts that a full hold frees the civilian and refunds its bandwidth cost, including under
 * tactical slow-motion. It then checks that a released guard stays stunned and blind until it
 * recovers, and that an ally cannot be released. Any failed check throws with its diagnostic
 * values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Input;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using Godot;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
	async Task RunRelease()
	{
		EnforcerAgent.GhostMode = true;
		var router = (UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
		var system = (PersuadertronSystem)Tree.GetFirstNodeInGroup("persuadertron");
		var camera = (TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
		var cipher = Agent("Cipher");
		// First throws if no living civilian exists, which stops the run here.
		var civilian = Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>().First(c => c.IsAlive);
		// A stationary civilian makes both pointer and touch releases deterministic.
		civilian.SetPhysicsProcess(false);
		civilian.NavAgent.AvoidanceEnabled = false;
		// The civilian is placed a fixed 5 units from Cipher and the camera snaps to it. The wait
		// lets the view settle before the aim point is projected to screen space.
		civilian.GlobalPosition = cipher.GlobalPosition + Vector3.Right * 5f;
		camera.SnapTo(civilian.GlobalPosition);
		await Wait(0.5);
		var neural = civilian.GetNode<NeuralOverrideTarget>("NeuralOverrideTarget");
		if (!system.TryOverrideTarget(neural, cipher, out var reason)) throw new Exception(reason);
		// Baseline after the override; the successful mouse release later expects exactly this
		// minus the target's BandwidthCost.
		int used = system.CurrentUsedBandwidth;

		Vector2 at = Screen(civilian.AimPoint);
		if (router.PickEntity(at) != civilian)
			throw new Exception($"release test must pick the civilian, got {router.PickEntity(at)?.GetPath()} at {at}; civilian={civilian.GlobalPosition}");

		// A short click still issues the normal order; holding releases only a full circle.
		int clicks = 0;
		// Counts targeting events; a completed release hold must leave this count unchanged, which
		// the before snapshot checks.
		router.EntityTargeted += _ => clicks++;
		Mouse(true, at);
		await Wait(0.15);
		// After only 0.15 s, progress must already be positive, yet letting go then still counts
		// as one click and keeps the override.
		if (router.ReleaseHoldProgress <= 0f) throw new Exception("hold should report progress");
		Mouse(false, at);
		if (!civilian.IsOverridden || clicks != 1)
			throw new Exception($"short click failed: overridden={civilian.IsOverridden} clicks={clicks} picked={router.PickEntity(at)?.Name} at={at} progress={router.ReleaseHoldProgress}");

		// An ordinary mouse drag and a second touch each cancel without changing the order.
		Mouse(true, at);
		Push(new InputEventMouseMotion { Position = at + Vector2.Right * 30f, Relative = Vector2.Right * 30f });
		// Each cancellation case holds for 0.9 s and then expects the civilian to still be
		// overridden.
		await Wait(0.9);
		Mouse(false, at + Vector2.Right * 30f);
		if (!civilian.IsOverridden) throw new Exception("mouse drag must cancel release");
		Touch(0, true, at);
		Touch(1, true, at + Vector2.Right * 80f);
		await Wait(0.9);
		Touch(0, false, at);
		Touch(1, false, at + Vector2.Right * 80f);
		if (!civilian.IsOverridden) throw new Exception("second finger must cancel release");
		Mouse(true, at);
		// The hold is pressed first, so the pause arrives mid-hold.
		Tree.Paused = true;
		await Wait(0.9);
		Tree.Paused = false;
		Mouse(false, at);
		if (!civilian.IsOverridden) throw new Exception("pause must cancel release");
		at = Screen(civilian.AimPoint);
		Mouse(true, at);
		// Focus loss is delivered by calling the router's notification handler directly.
		router._Notification((int)Node.NotificationApplicationFocusOut);
		await Wait(0.9);
		Mouse(false, at);
		if (!civilian.IsOverridden) throw new Exception("focus loss must cancel release");

		// Releasing removes the entity from the compromised roster and refunds exactly its cost.
		int before = clicks;
		at = Screen(civilian.AimPoint);
		if (router.PickEntity(at) != civilian) throw new Exception("civilian no longer under pointer");
		Mouse(true, at);
		// This hold lasts 0.95 s, longer than the cancelled 0.9 s cases, and is expected to
		// release.
		await Wait(0.95);
		Mouse(false, at);
		if (civilian.IsOverridden || civilian.Faction != Faction.Civilian || system.CurrentUsedBandwidth != used - neural.BandwidthCost || clicks != before)
			throw new Exception($"mouse release failed: overridden={civilian.IsOverridden} faction={civilian.Faction} used={system.CurrentUsedBandwidth}/{used} clicks={clicks}/{before} progress={router.ReleaseHoldProgress}");
		// Calling the system directly on an already-freed target must fail.
		if (system.TryReleaseTarget(neural)) throw new Exception("release must not succeed twice");
		// The civilian is re-persuaded so the touch cases have an overridden target again.
		if (!system.TryOverrideTarget(neural, cipher, out reason)) throw new Exception(reason);
		Touch(0, true, at);
		Push(new InputEventScreenDrag { Index = 0, Position = at + Vector2.Right * 30f, Relative = Vector2.Right * 30f });
		await Wait(0.9);
		Touch(0, false, at + Vector2.Right * 30f);
		if (!civilian.IsOverridden) throw new Exception("touch drag must cancel release");

		// Releasing uses real duration, not Overclock's scaled simulation time; box drags remain selection-only.
		at = Screen(civilian.AimPoint);
		// Toggled on here and toggled off by the same action after the hold.
		Action("tactical_slowmo");
		await Wait(0.5);
		Touch(0, true, at);
		await Wait(0.95);
		Touch(0, false, at);
		Action("tactical_slowmo");
		// The release must complete in the same 0.95 s despite slow-motion, and the single-finger
		// hold must not start a box selection.
		if (civilian.IsOverridden || router.IsBoxSelecting) throw new Exception("touch hold must release without box selection");
		// Undoes the physics and avoidance changes made at the start.
		civilian.NavAgent.AvoidanceEnabled = true;
		civilian.SetPhysicsProcess(true);
		Log("ok: mouse/touch release, progress, short click, drag, multitouch, pause/focus cancellation, Overclock timing, bandwidth and re-persuasion");

		// Released guards explicitly recover before detection/attack logic is allowed to run again.
		var guard = Tree.GetNodesInGroup("guards").OfType<GuardBrain>().First(g => g.IsAlive && !g.TakedownImmune);
		guard.GlobalPosition = cipher.GlobalPosition + Vector3.Right * 4f;
		var guardNeural = guard.GetNode<NeuralOverrideTarget>("NeuralOverrideTarget");
		// The override and release happen back to back. guardReason only carries text when the
		// override fails.
		if (!system.TryOverrideTarget(guardNeural, cipher, out var guardReason) || !system.TryReleaseTarget(guardNeural))
			throw new Exception(guardReason);
		if (guard.Faction != Faction.Concordance || guard.State != GuardState.Stunned || guard.Sensor.SensorEnabled)
			throw new Exception("released guard must recover before detecting/attacking");
		// WaitFor is given the limit 8 and the label for its failure message.
		await WaitFor(() => guard.State != GuardState.Stunned && guard.Sensor.SensorEnabled && guard.Sensor.Visible, 8, "guard recovers from release");
		if (!guard.Sensor.SensorEnabled || !guard.Sensor.Visible) throw new Exception("guard sight must return after recovery");
		// Mission allies cannot be released.
		guard.JoinAsAlly(cipher);
		// After JoinAsAlly, the system must refuse the release of the same neural target.
		if (system.CanRelease(guardNeural)) throw new Exception("mission allies must not be releasable");
		Log("ok: guard faction, recovery, sensor restoration and mission ally protection");
	}
}
