/*
 * Scripted drills that play the live level through the squad by issuing orders, simulated clicks
 * and hotkey actions. Each drill then polls game state with timed waits and throws an exception
 * when an expected outcome fails to appear, logging "ok:" lines as each step passes. Agents,
 * guards and terminals are looked up by name or by scene-tree group, and steps run strictly in
 * sequence. The loud drills share RunLoud, which on each poll either targets the nearest hittable
 * hostile or walks the next waypoint of a route, until the squad falls, the mission ends or a
 * game-time budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.World;
using Godot;

namespace CortexZero.Core;

/// <summary>
/// Scripted test runs that drive the squad through missions against the live level.
/// </summary>
public partial class DevAutopilot
{
    /// <summary>
    /// Brawl drill: Vance walks unarmed at the nearest guard that is not takedown-immune until that
    /// guard turns hostile, and hovering the guard must then offer BRAWL. A second guard's hit must
    /// interrupt the brawl; with the other guards removed, the brawl must subdue the guard. It then
    /// checks late clicks, out-of-combat regeneration and that losing the last Enforcer fails the
    /// mission.
    /// </summary>
    private async Task RunFight01()
    {
        EnforcerAgent vance = Agent("Vance");
        MissionController mc = MissionController.Current;

        // First() throws when no guard qualifies, so the level needs at least one guard without
        // TakedownImmune.
        GuardBrain guard = Tree!.GetNodesInGroup("guards").OfType<GuardBrain>()
            .Where(g => !g.TakedownImmune)
            .OrderBy(g => g.GlobalPosition.DistanceTo(vance.GlobalPosition))
            .First();
        CortexZero.Camera.TacticalCameraRig rig = (CortexZero.Camera.TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
        Action("select_agent_1");

        vance.IssueMoveOrder(guard.GlobalPosition);
        // Hostility is awaited before distance so the BRAWL label is checked against an alerted
        // guard; 6.5 units is the range this drill treats as close enough to rush.
        await WaitFor(() => guard.IsHostileToPlayer, 60, $"{guard.Name} spots unarmed Vance");
        await WaitFor(() => vance.GlobalPosition.DistanceTo(guard.GlobalPosition) < 6.5f, 15, "Vance is close enough to rush him");
        // Snapping the camera onto the guard keeps his aim point on screen, so the Screen
        // projection and the click land on him.
        rig.SnapTo(guard.GlobalPosition);
        await Wait(0.3);

        // When nothing is offered, Text is null, the check fails and the message ends with an
        // empty value.
        TargetAction? offered = Squad!.DescribeTargetAction(guard);
        if (offered?.Text != "BRAWL")
        {
            throw new Exception("hovering an alerted guard unarmed should offer BRAWL, got " + offered?.Text);
        }

        Click(Screen(guard.AimPoint), MouseButton.Left);
        await WaitFor(() => vance.IsTakingDown, 20, "clicking the shooter rushes him into a brawl");

        // A shot from another guard must interrupt the brawl.
        GuardBrain shooter = Tree.GetNodesInGroup("guards").OfType<GuardBrain>().First(g => g != guard && g.IsAlive);
        // Passing the shooter as the damage source is what ties the hit to another guard; the 0.2
        // s wait gives the brawl time to react before the check.
        vance.Health.ApplyDamage(5f, 0f, false, shooter);
        await Wait(0.2);
        if (vance.IsTakingDown || guard.Health.IsSubdued)
        {
            throw new Exception("a second guard's shot should break the brawl");
        }
        Log("ok: another guard's shot breaks the brawl");

        // Removing every other guard, the shooter included, leaves the second brawl free from
        // interruption.
        foreach (GuardBrain other in Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Where(g => g != guard))
        {
            other.QueueFree();
        }

        await WaitFor(() => vance.GlobalPosition.DistanceTo(guard.GlobalPosition) < 6.5f, 15, "Vance is back in brawl range");
        rig.SnapTo(guard.GlobalPosition);
        await Wait(0.2);
        Click(Screen(guard.AimPoint), MouseButton.Left);
        await WaitFor(() => guard.Health.IsSubdued, 12, "the brawl wrestles the guard down");
        Log($"ok: unarmed brawl beat an alerted guard - hp={vance.Health.Health:0}");

        // This click arrives right after the subdue, and the one-second wait lets any drag or
        // Interact order start before the check.
        Click(Screen(guard.AimPoint), MouseButton.Left);
        await Wait(1);
        if (guard.DraggedBy != null || vance.CurrentOrder == AgentOrder.Interact)
        {
            throw new Exception("a click right after the brawl shouldn't start a body drag");
        }
        Log("ok: late clicks on a fallen guard don't start a drag");

        // GhostMode is held on only for the regeneration wait. Example: if Vance is left at 30
        // health, the wait ends once health passes 40.
        EnforcerAgent.GhostMode = true;
        vance.Health.ApplyDamage(120f, 1f, false, null);
        float wounded = vance.Health.Health;
        await WaitFor(() => vance.Health.Health > wounded + 10f, 20, "health regenerates out of combat");
        Log($"ok: health regenerates ({wounded:0} -> {vance.Health.Health:0})");
        EnforcerAgent.GhostMode = false;

        // 99999 damage is far beyond any health value, so Vance goes down with nobody left
        // standing.
        vance.Health.ApplyDamage(99999f, 1f, false, null);
        await WaitFor(() => mc.IsFinished, 5, "losing the last Enforcer ends the mission");
        // `?? true` makes a missing Result count as success, so a finished mission without a
        // result also fails the drill.
        if (mc.Result?.Success ?? true)
        {
            throw new Exception("mission should fail when nobody is left to revive the fallen");
        }
        Log("ok: the last Enforcer down ends the mission");
    }

    /// <summary>
    /// Steam drill: Vance gets the blaster and goes low profile, and the locker and uplink
    /// objectives are marked complete. He waits by the store door until the patrol pair has passed
    /// x 33 and 32, then fires the valves. One burst must stun both techs and the heavy with the
    /// alarm below red, after which he grabs each guard in turn.
    /// </summary>
    private async Task RunHeavy01()
    {
        MissionController mc = MissionController.Current;
        EnforcerAgent vance = Agent("Vance");

        vance.GrantWeapon(GameManager.Instance.GetWeapon("pkd_blaster"));
        vance.SetStance(AgentStance.LowProfileConcealed);
        mc.CompleteObjective("locker");
        mc.CompleteObjective("uplink");
        Action("select_agent_1");

        GuardBrain tech1 = Find<GuardBrain>("GeneratorTech1"), tech2 = Find<GuardBrain>("GeneratorTech2");
        GuardBrain heavy = Find<GuardBrain>("LiftHeavy");
        HackableTerminal valves = Find<HackableTerminal>("GeneratorValves");

        // Sit just off the store's east (open) door so the patrol marches past within earshot.
        vance.GlobalPosition = NavigationServer3D.MapGetClosestPoint((vance.GetWorld3D()).NavigationMap, new Vector3(20.5f, 0, 9.5f));
        await Wait(0.5);
        // Both X thresholds must hold in the same poll for the wait to end.
        await WaitFor(() => tech1.GlobalPosition.X > 33f && tech2.GlobalPosition.X > 32f, 90, "the patrol pair heads to the far side");

        vance.IssueInteractOrder(valves);
        await WaitFor(() => tech1.State == GuardState.Stunned || mc.AlarmLevel == MissionController.AlarmState.Red, 20, "steam burst");
        Log($"burst: alarm={mc.AlarmLevel} tech1={tech1.State} tech2={tech2.State} heavy={heavy.State}");
        if (mc.AlarmLevel == MissionController.AlarmState.Red) { throw new Exception("Vance was spotted reaching the steam console"); }
        if (heavy.State != GuardState.Stunned || tech2.State != GuardState.Stunned)
        {
            throw new Exception("one burst should blind the whole wing");
        }

        // t0 is wall-clock seconds; the grab log multiplies elapsed time by Engine.TimeScale to
        // report game time.
        double t0 = Time.GetTicksMsec() / 1000.0;
        foreach (GuardBrain g in new[] { tech1, tech2, heavy })
        {
            // If he has recovered, or the stun would wear off before Vance gets there,
            // wait for the valves and re-burst so all three stay blind while Vance walks the wing.
            float travel = vance.GlobalPosition.DistanceTo(g.GlobalPosition) / 4f + 1.5f + 0.5f;
            // Travel is distance over 4 plus 2 s of margin. Example: 12 units gives 12/4 + 1.5 +
            // 0.5 = 5 s, so a guard with 4 s of stun left triggers a re-burst.
            if (!g.CanBeTakenDown || (g.State == GuardState.Stunned && g.StunRemaining < travel))
            {
                Log($"{g.Name} recovered ({g.State}) - re-bursting");
                // Each wait also exits on a red alarm, so the red check after the grab reports a
                // sighting instead of a timeout.
                await WaitFor(() => valves.CooldownRemaining <= 0 || mc.AlarmLevel == MissionController.AlarmState.Red, 30, "valve cooldown");
                vance.IssueInteractOrder(valves);
                // `&&` binds tighter than `||`, so this waits for (stunned with more than 9 s
                // left) or a red alarm.
                await WaitFor(() => g.State == GuardState.Stunned && g.StunRemaining > 9 || mc.AlarmLevel == MissionController.AlarmState.Red, 30, "second burst");
            }

            vance.IssueAttackOrder(g, false);
            // A grab counts as done once the guard is subdued.
            await WaitFor(() => g.Health.IsSubdued || mc.AlarmLevel == MissionController.AlarmState.Red, 20, $"grab {g.Name}");
            if (mc.AlarmLevel == MissionController.AlarmState.Red) { throw new Exception($"alarm raised while grabbing {g.Name}"); }
            Log($"ok: {g.Name} grabbed at +{(Time.GetTicksMsec() / 1000.0 - t0) * Engine.TimeScale:0.0}s game time");
        }

        if (!vance.IsAlive) { throw new Exception("Vance should clear the wing alive"); }
    }

    /// <summary>
    /// Waypoints are visited in order; each is only an anchor, and RunLoud spreads the agents along
    /// X from it.
    /// </summary>
    private Task RunLoud05() => RunLoud(
    [
        new(-28, 0, -22), // cover in the west entry
        new(-8, 0, 0),    // open ground the fight breaks out on
        new(24, 0, -14),  // north-east cover
        new(20, 0, 18),   // south-east cover
        new(34, 0, 26),   // cargo bay entrance
        new(60, 0, 0),    // east throughway
        new(90, 0, -8),   // far wall
    ]);

    /// <summary>
    /// Every agent equips the first loadout weapon that is neither non-lethal nor the Persuadertron
    /// before the catwalk route starts.
    /// </summary>
    private Task RunLoud03()
    {
        foreach (EnforcerAgent a in Squad!.Agents)
        {
            a.EquipWeapon(a.Loadout.FindIndex(w => !w.IsNonLethal && !w.IsPersuadertron));
        }

        // Up on the catwalk.
        return RunLoud(
        [
            new(-14, 10, -12),
            new(-2, 10, -14),
            new(20, 10, -10),
            new(40, 10, -12),
            new(36, 12, 18),
            new(16, 12, 20),
            new(-16, 10, 16),
        ]);
    }

    /// <summary>
    /// Vance is armed with the blaster before the shared loud loop starts.
    /// </summary>
    private Task RunBlaze01()
    {
        Agent("Vance").GrantWeapon(GameManager.Instance.GetWeapon("pkd_blaster"));
        return RunLoud(
        [
            new(-10, 0, -6),  // north yard cover
            new(0, 0, 3),     // central open ground
            new(-2, 0, 11),   // south yard cover
            new(14, 0, 0),    // manufacturing throughway
            new(12, 0, -8),   // module bank cover
            new(10, 0, 13),   // south module cover
            new(30, 0, 0),    // west panel line
            new(44, 0, 0),    // under the east catwalk
        ]);
    }

    /// <summary>Drive the squad along a route through a loud mission and let the fight happen.</summary>
    private async Task RunLoud(Vector3[] route)
    {
        // The loop polls every 0.25 s. Shooting takes precedence over moving, and the run ends
        // early only once the route is done and no alerted guard or unsent wave remains.
        MissionController mc = MissionController.Current;
        CortexZero.Camera.TacticalCameraRig rig = (CortexZero.Camera.TacticalCameraRig)Tree!.GetFirstNodeInGroup("camera_rig");

        // All agents draw weapons and the whole squad is selected, so one click or move order
        // reaches everyone.
        foreach (EnforcerAgent a in Squad!.Agents) { a.SetStance(AgentStance.CombatDrawn); }
        Action("select_all");
        EnforcerAgent vance = Agent("Vance");

        // The set grows over every poll, so the final tally covers reinforcement waves and guards
        // already down.
        HashSet<GuardBrain> guards = [];
        int downs = 0;
        // Each Downed event adds one, so an agent downed twice counts twice.
        foreach (EnforcerAgent a in Squad.Agents) { a.Health.Downed += () => downs++; }

        // leg is the current waypoint index; issuedLeg holds the leg that last received orders (-1
        // forces a reissue), and issuedAt holds when.
        int leg = 0, issuedLeg = -1;
        double issuedAt = 0;
        Rid map = vance.GetWorld3D().NavigationMap;
        double t0 = Time.GetTicksMsec() / 1000.0;
        // The limit is 240 game seconds, computed from wall time scaled by Engine.TimeScale; at
        // TimeScale 4 this is 60 real seconds.
        while (Squad.LivingAgents.Any() && !mc.IsFinished && (Time.GetTicksMsec() / 1000.0 - t0) * Engine.TimeScale < 240)
        {
            foreach (GuardBrain g in Tree!.GetNodesInGroup("guards").OfType<GuardBrain>())
            {
                guards.Add(g);
            }

            // Downed agents drop out of the selection.
            foreach (EnforcerAgent a in Squad.Agents.Where(a => a.IsDowned)) { Squad.Select(a, false); }

            // No await runs between the loop test and this list, so it holds at least one agent
            // and shooters[0] below has a value.
            var shooters = Squad.LivingAgents.ToList();
            var hostiles = guards.Where(g => g.IsAlive && g.IsHostileToPlayer).ToList();

            // Target the nearest hostile that any shooter can hit.
            GuardBrain? inShot = hostiles
                .Where(g => shooters.Any(a => a.Weapons.InRange(g) && a.Weapons.HasLineOfSight(g)))
                .OrderBy(g => g.GlobalPosition.DistanceTo(shooters[0].GlobalPosition))
                .FirstOrDefault();
            // A click is issued only when no shooter holds a focus target, so a running volley is
            // not retargeted on every poll.
            if (inShot != null)
            {
                if (shooters.All(a => a.FocusTarget == null))
                {
                    Action("select_all");
                    foreach (EnforcerAgent a in shooters)
                    {
                        // Lining up for a volley shouldn't turn into a foot chase across the yard.
                        if (a.CurrentOrder == AgentOrder.Move) { a.IssueMoveOrder(a.GlobalPosition); }
                    }

                    // The camera snaps to the target before the click so its aim point projects
                    // onto the screen.
                    rig.SnapTo(inShot.GlobalPosition);
                    await Wait(0.05);
                    Click(Screen(inShot.AimPoint), MouseButton.Left);
                }
            }
            else if (leg < route.Length)
            {
                double now = Time.GetTicksMsec() / 1000.0;
                // Any shooter within 4 units of the waypoint advances the leg and clears
                // issuedLeg, so the next waypoint gets orders in the same poll.
                if (shooters.Any(a => a.GlobalPosition.DistanceTo(route[leg]) < 4f)) { leg++; issuedLeg = -1; }
                // Orders are reissued when the leg is new, when more than 20 game seconds have
                // passed since the last issue, or when every shooter has stopped.
                if (leg < route.Length && (issuedLeg != leg || ((now - issuedAt) * Engine.TimeScale) > 20
                    || shooters.All(a => !a.IsMoving)))
                {
                    Action("select_all");
                    // Each agent's goal is offset by its selection index × 1.5 along X and snapped
                    // to the mesh; index 2 aims 3 units east of the waypoint.
                    Squad.Selected.ForEach(a => a.IssueMoveOrder(NavigationServer3D.MapGetClosestPoint(map,
                        route[leg] + new Vector3(Squad.Selected.IndexOf(a) * 1.5f, 0, 0))));
                    issuedLeg = leg;
                    issuedAt = now;
                }
            }
            else if (hostiles.Count == 0 && mc.WavesSent >= mc.ReinforcementWaves)
            {
                // Leaving early needs all three conditions: the route is finished, no hostile is
                // alive and alerted, and every reinforcement wave has been sent.
                break;
            }

            // _loudTick is a field that is not reset here, so the every-40th-poll progress log can
            // shift between runs.
            if (++_loudTick % 40 == 0)
            {
                Log($"  t={(Time.GetTicksMsec() / 1000.0 - t0) * Engine.TimeScale:0}s leg={leg} hostiles={hostiles.Count} " +
                    $"{string.Join(" ", shooters.Select(a => $"{a.Callsign}@{a.GlobalPosition:0}/{a.CurrentOrder}"))}");
            }

            await Wait(0.25);
        }

        // The summary only reports; RunLoud itself never fails a drill on the outcome.
        double gameSeconds = (Time.GetTicksMsec() / 1000.0 - t0) * Engine.TimeScale;
        Log($"LOUD {mc.Mission?.Id}: {Squad.LivingAgents.Count()}/{Squad.Agents.Count} standing after {gameSeconds:0}s " +
            $"- downs={downs} dead={Squad.Agents.Count(a => a.Health.IsDead)} hp=[{string.Join(" ", Squad.Agents.Select(a => $"{a.Callsign}:{a.Health.Health:0}"))}] " +
            $"neutralised={guards.Count(g => !g.IsAlive)}/{guards.Count} waves={mc.WavesSent}");
    }
    /// <summary>
    /// Solo loud drill: Vance gets the blaster, the first wave is set to 8, and he moves to the
    /// cover point nearest (-8, 0, -5). He then raises the alarm himself and shoots the nearest
    /// hostile guard in range and sight until the fight ends or he falls.
    /// </summary>
    private async Task RunLoud01()
    {
        MissionController mc = MissionController.Current;
        EnforcerAgent vance = Agent("Vance");

        vance.GrantWeapon(GameManager.Instance.GetWeapon("pkd_blaster"));
        Action("select_agent_1");
        mc.FirstWaveDelay = 8;

        CortexZero.Camera.TacticalCameraRig rig = (CortexZero.Camera.TacticalCameraRig)Tree!.GetFirstNodeInGroup("camera_rig");
        CoverPoint cover = Tree.GetNodesInGroup("cover_points").OfType<CoverPoint>()
            .OrderBy(c => c.GlobalPosition.DistanceTo(new Vector3(-8, 0, -5))).First();
        vance.IssueMoveOrder(cover.GlobalPosition);
        // The wait also ends if the alarm is already red, so the drill goes on even if he is
        // spotted before reaching cover.
        await WaitFor(() => mc.AlarmLevel == MissionController.AlarmState.Red || (vance.CurrentCover != null && !vance.IsMoving), 40, "Vance gets into cover");
        EventBus.RaiseAlarm(vance.GlobalPosition, vance);

        // Target the nearest hostile in range and sight, repeat until the fight's over or he falls.
        HashSet<GuardBrain> guards = [];
        double t0 = Time.GetTicksMsec() / 1000.0;
        // This 60 s limit is wall-clock time, not scaled by Engine.TimeScale like the other loops.
        while (vance.IsAlive && (Time.GetTicksMsec() / 1000.0 - t0) < 60)
        {
            foreach (GuardBrain g in Tree!.GetNodesInGroup("guards").OfType<GuardBrain>())
            {
                guards.Add(g);
            }

            // A new target is clicked only while Vance has none, so his current target is not
            // replaced mid-fight.
            if (vance.FocusTarget == null)
            {
                GuardBrain? next = guards
                    .Where(g => g.IsAlive && g.IsHostileToPlayer && vance.Weapons.InRange(g) && vance.Weapons.HasLineOfSight(g))
                    .OrderBy(g => g.GlobalPosition.DistanceTo(vance.GlobalPosition))
                    .FirstOrDefault();
                if (next != null)
                {
                    rig.SnapTo(next.GlobalPosition);
                    await Wait(0.05);
                    Click(Screen(next.AimPoint), MouseButton.Left);
                }
            }
            await Wait(0.25);
            // The exit check runs after the wait, so guards killed by the last shot are seen as
            // down.
            if (mc.WavesSent >= mc.ReinforcementWaves && !guards.Any(g => g.IsAlive && g.IsHostileToPlayer))
            {
                break;
            }
        }

        int neutralised = guards.Count(g => !g.IsAlive);
        double gameSeconds = (Time.GetTicksMsec() / 1000.0 - t0) * Engine.TimeScale;
        Log($"LOUD M01: {(vance.IsAlive ? "SURVIVED" : "DIED")} {gameSeconds:0}s - hp={vance.Health.Health:0} neutralised={neutralised} waves={mc.WavesSent} alarm={mc.AlarmLevel}");
        // Only Vance's death fails the drill; the time limit or leftover hostiles do not.
        if (!vance.IsAlive) { throw new Exception("a careful player in cover should survive M01 going loud"); }
    }

    /// <summary>
    /// Sneaks Vance to the warden's porch, waits for the yard patrol to pass out of sight, takes the
    /// warden guard down from behind and hacks the uplink without raising the alarm.
    /// </summary>
    private async Task RunWarden01()
    {
        MissionController mc = MissionController.Current;
        EnforcerAgent vance = Agent("Vance");

        Action("select_agent_1");

        GuardBrain warden = Find<GuardBrain>("WardenGuard");
        // The guard list is taken once, so guards spawned later are not included in the patrol
        // check.
        List<GuardBrain> guards = Tree!.GetNodesInGroup("guards").OfType<GuardBrain>().ToList();

        Rid map = vance.GetWorld3D().NavigationMap;
        // GhostMode stays on through the approach and the patrol wait, and is switched off before
        // the warden's sight check and the takedown.
        EnforcerAgent.GhostMode = true;
        var porch = NavigationServer3D.MapGetClosestPoint(map, new Vector3(12, 0, -4.8f));
        vance.IssueMoveOrder(porch);
        await WaitFor(() => vance.GlobalPosition.DistanceTo(porch) < 1.2f && !vance.IsMoving, 60, "Vance reaches the warden's porch");
        // The warden is exempt; every other guard must be more than 8 units away and unable to see
        // Vance's aim point in the same poll.
        await WaitFor(() => guards.All(g => g == warden || g.GlobalPosition.DistanceTo(vance.GlobalPosition) > 8f
                                          && !g.Sensor.CanSee(vance.AimPoint, out _)),
            60, "the yard patrol passes");
        EnforcerAgent.GhostMode = false;

        if (warden.Sensor.CanSee(vance.AimPoint, out _))
        {
            throw new Exception("the warden guard shouldn't see the front door");
        }

        vance.IssueAttackOrder(warden);
        // The wait also ends on a red alarm, so the check below reports the sighting instead of a
        // timeout.
        await WaitFor(() => warden.Health.IsSubdued || mc.AlarmLevel == MissionController.AlarmState.Red, 20, "takedown on the warden guard");
        if (mc.AlarmLevel == MissionController.AlarmState.Red) { throw new Exception("alarm raised entering the warden's office"); }
        Log("ok: warden guard taken down from behind");

        await Interact(vance, "WardenTerminal", "uplink");
        // The alarm is checked once more after the uplink interaction returns.
        if (mc.AlarmLevel == MissionController.AlarmState.Red) { throw new Exception("alarm raised at the uplink"); }
    }
}
