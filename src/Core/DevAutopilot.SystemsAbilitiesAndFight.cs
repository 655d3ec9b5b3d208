/*
 * Runs scripted checks against the live scene for the autopilot. Each async scenario sets up a
 * situation by moving, arming, damaging or freeing nodes. It then drives the squad through orders,
 * named input actions and simulated mouse events, and polls for the expected state. A failed
 * expectation throws an Exception that describes it, and a passed one logs an "ok:" line. Most
 * scenarios first set the static EnforcerAgent.GhostMode, and RunFight switches it off and on
 * again partway through. Steps inside a scenario build on one another, so reordering them changes
 * what later checks see.
 */
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;

namespace CortexZero.Core
{
    /// <summary>
    /// Autonomous tester: plays scripted game scenarios and logs the results.
    /// </summary>
    public partial class DevAutopilot : Node
    {
        /// <summary>
        /// Checks that refused orders from a four-agent selection are grouped: at most one error
        /// sound plays, and no LyraTransmission event is raised.
        /// </summary>
        private async Task RunCommandErrors()
        {
            // All four Enforcers selected; four rejected orders should share ONE error sound.
            EnforcerAgent.GhostMode = true;
            // Snapshotting the living agents keeps the setup loop, the order loop and the final
            // All poll working on the same four agents.
            EnforcerAgent[] agents = Squad.LivingAgents.ToArray();
            if (agents.Length != 4)
                throw new Exception("command feedback requires all four Enforcers");
            var target = Find<GuardBrain>("AlleyGuard1");
            // Moving the guard a thousand metres away makes the later attack order target
            // something unreachable and keeps the agents out of a fight that would change their
            // feedback.
            target.GlobalPosition = new Vector3(1000, 0, 1000); // inaccessible, no combat
            foreach (var a in agents)
            {
                a.GrantWeapon(GameManager.Instance.GetWeapon("gauss_cannon"));
                // The index is looked up in Loadout after the grant, so GrantWeapon has to run
                // first.
                a.EquipWeapon(a.Loadout.FindIndex(w => w.Id == "gauss_cannon"));
                Squad.Select(a, true);
            }

            await Wait(0.5);
            // The counter is attached only after the half-second settle, so transmissions caused
            // by selection and weapon changes are not counted.
            int transmissions = 0;
            // A named local function is used so the same delegate instance can be removed in the
            // finally block.
            void counter(string speaker, string text, string recipient) => transmissions++;
            EventBus.Instance.LyraTransmission += counter;
            try
            {
                foreach (var a in agents) a.SetStance(AgentStance.LowProfileConcealed);

                // Counts AudioManager's AudioStreamPlayer children that are playing a stream whose
                // path ends in ui_error.ogg; a player with no stream counts as false through the
                // ?? fallback. The count runs in the same frame as the four conceal orders, so it
                // must be exactly one.
                int errors = AudioManager.Instance.GetChildren()
                    .OfType<AudioStreamPlayer>()
                    .Count(p => p.Playing && (p.Stream?.ResourcePath.EndsWith("/ui_error.ogg") ?? false));
                if (errors != 1)
                    throw new Exception($"four rejected conceal orders should play one error sound, got {errors}");

                // Self-interaction, an anchored move and an inaccessible attack.
                foreach (var a in agents)
                {
                    a.IssueInteractOrder(a);
                    // The anchor is set just before the move order and cleared right after it, so
                    // only that move is issued as anchored and the attack order below is not.
                    a.AnchorPoint = a.GlobalPosition;
                    a.IssueMoveOrder(a.GlobalPosition + Vector3.Right * 20, false);
                    a.AnchorPoint = null;
                    a.IssueAttackOrder(target, true);
                }

                // Any of the four rejection kinds satisfies the poll for an agent, because the
                // check only needs every agent to be showing some refusal within three seconds.
                await WaitFor(() => agents.All(a => a.Feedback is OrderFeedback.NotAllowedInStance
                    or OrderFeedback.CannotInteract or OrderFeedback.CannotMove or OrderFeedback.InvalidTarget),
                    3, "all four inaccessible attacks rejected");
                // Counted after the poll, so transmissions from every order issued above are
                // included.
                if (transmissions > 0)
                    throw new Exception($"rejected squad commands produced {transmissions} LYRA notifications");
                Log("ok: four selected Enforcers reject conceal, interact, anchored movement and inaccessible attacks without LYRA notifications; error sound is shared");
            }
            finally
            {
                // Unsubscribing in finally stops the counter from staying attached to the event
                // bus when a check above throws.
                EventBus.Instance.LyraTransmission -= counter;
            }
        }

        /// <summary>
        /// Runs one continuous sequence: downing and revive indicators, manual revive, paired
        /// patrol, takedown, dragging, the heavy trooper, the lockdown wave and bleed-out. Guards
        /// freed or killed early stay gone for the later steps.
        /// </summary>
        private async Task RunSystems()
        {
            EnforcerAgent.GhostMode = true;
            var mc = MissionController.Current;
            // With one reinforcement wave and no reserve waves in any EncounterZone under the
            // mission, the later count of Reinforcement1_ guards only sees the lockdown wave.
            mc.ReinforcementWaves = 1;
            foreach (var z in PhysicsUtil.Descendants<EncounterZone>(mc)) z.ReserveWaves = 0;

            // Lethal damage downs an Enforcer; a squadmate revives him.
            var vance = Agent("Vance");
            var kovacs = Agent("Kovacs");
            var reviveRingNode = kovacs.GetNode<MeshInstance3D>("ReviveRing");
            var reviveCountdown = kovacs.GetNode<Label3D>("ReviveCountdown");
            if (reviveRingNode.Visible || reviveCountdown.Visible)
                throw new Exception("healthy Enforcers should have no revive indicator");
            // The damage is far above any health value. It must leave Kovacs downed rather than
            // dead, and the living count must drop from four to three, which shows that a downed
            // agent is not counted as living.
            kovacs.Health.ApplyDamage(99999, 1f);
            if (!kovacs.IsDowned || mc.IsFinished || Squad.LivingAgents.Count() != 3)
                throw new Exception("Kovacs should be downed, not dead, with the mission still running");
            // Deselecting first shows that the ring and countdown appear for a downed agent
            // whether or not he is selected.
            kovacs.SetSelected(false); // tactical feedback, not only player-selection feedback

            if (!reviveRingNode.Visible || !reviveCountdown.Visible || !reviveCountdown.Text.Contains("25s"))
                throw new Exception("a downed, deselected Enforcer should show a ring and the initial revive countdown");
            // The ring scale is sampled before and after a wait of about one second. A pulse must
            // change the scale, and the countdown must name KOVACS and no longer read 25s.
            var initialScale = reviveRingNode.Scale;
            Squad.Select(kovacs, false);
            await Wait(1.1);
            var pulsedScale = reviveRingNode.Scale;
            if (pulsedScale.IsEqualApprox(initialScale)
                || !reviveCountdown.Text.Contains("KOVACS") || reviveCountdown.Text.Contains("25s"))
                throw new Exception("the revive ring should pulse and the overhead countdown should decrease");
            // The 30-second budget is longer than the 25s shown on the countdown.
            await WaitFor(() => kovacs.IsAlive, 30, "a squadmate revives downed Kovacs");
            // An approximate comparison is used because 10% of max health is a float fraction.
            if (!Mathf.IsEqualApprox(kovacs.Health.HealthFraction, 0.1f))
                throw new Exception("revive should restore exactly 10% health");
            if (reviveRingNode.Visible || reviveCountdown.Visible)
                throw new Exception("reviving should remove both revive indicators");
            Log("ok: downed Enforcer ring pulses, countdown decreases, and both clear on revive at 10% health");

            // Manual revive takes 1.5 seconds.
            kovacs.Health.ApplyDamage(99999, 1f);
            // One ProgressInteraction call with exactly 1.5 seconds must return true and finish
            // the revive. A requirement of 1.5 seconds or less passes, and a longer one fails.
            if (!kovacs.ProgressInteraction(Agent("Cipher"), 1.5f)
                || !kovacs.IsAlive || !Mathf.IsEqualApprox(kovacs.Health.HealthFraction, 0.1f))
                throw new Exception("Cipher's manual revive should finish in 1.5 seconds at exactly 10% health");

            var g1 = Find<GuardBrain>("AlleyGuard1");
            var g2 = Find<GuardBrain>("AlleyGuard2");
            // After three seconds of patrol, the partner guard must still be within 4 m of
            // AlleyGuard1.
            await Wait(3);
            if (g2.GlobalPosition.DistanceTo(g1.GlobalPosition) > 4)
                throw new Exception($"paired guard strayed {g2.GlobalPosition.DistanceTo(g1.GlobalPosition):0.0}m");
            Log($"ok: paired patrol keeps formation");

            // Clear the rest of the zone so the fight below is isolated.
            g2.QueueFree();
            Find<GuardBrain>("AlleyGuard3").QueueFree();

            // Sneak attack takedown: bring Vance into range of G1.
            Action("select_agent_1");
            vance.IssueAttackOrder(g1);
            await WaitFor(() => vance.IsTakingDown || !g1.IsAlive, 60, "Vance reaches the guard and grapples");
            // The timer starts once the grapple has begun, so the measured time covers only the
            // takedown itself.
            ulong start = Time.GetTicksMsec();
            await WaitFor(() => !g1.IsAlive, 10, "takedown completes");
            // Wall-clock milliseconds scaled by Engine.TimeScale give game seconds. For example,
            // 750 ms at a time scale of 2 gives 1.5 s. Only a lower bound of 1.0 s is enforced.
            double tookSeconds = (Time.GetTicksMsec() - start) / 1000.0 * Engine.TimeScale;
            if (tookSeconds < 1.0) throw new Exception($"takedown should take ~1.5s, took {tookSeconds:0.00}s");
            Log($"ok: takedown took {tookSeconds:0.0}s");

            // Dragging: order Vance somewhere and the body should come along.
            var bodyStart = g1.GlobalPosition;
            // An interact order on the downed g1 starts the drag. The move order 6 m along
            // negative X then carries the body, and the drag is expected to end on its own when
            // Vance stops.
            vance.IssueInteractOrder(g1);
            await WaitFor(() => g1.DraggedBy == vance, 20, "Vance drags the body");
            vance.IssueMoveOrder(bodyStart + new Vector3(-6, 0, 0), false);
            await WaitFor(() => g1.DraggedBy == null, 30, "the body drops when Vance stops");
            // The body must end at least 3 m from where it fell, which shows it moved with Vance.
            if (g1.GlobalPosition.DistanceTo(bodyStart) < 3) throw new Exception("body should have been dragged away");
            Log($"ok: body dragged {g1.GlobalPosition.DistanceTo(bodyStart):0.0}m");

            // Heavy: armoured and takedown-immune; suppression works.
            var heavy = Find<GuardBrain>("MastHeavy1");
            // Immunity is checked twice, through the flag and through CanBeTakenDown, and
            // MaxHealth must be at least 200.
            if (!heavy.TakedownImmune || heavy.CanBeTakenDown || heavy.Health.MaxHealth < 200)
                throw new Exception("heavy trooper should be armoured and takedown-immune");
            float baseAim = heavy.AccuracyMultiplier;
            heavy.Suppress(2f);
            // The threshold is 60% of the base value, so a base of 1.0 must fall to 0.6 or lower;
            // halving it to 0.5 passes.
            if (heavy.AccuracyMultiplier > baseAim * 0.6f) throw new Exception("suppression should halve accuracy");
            Log($"ok: heavies are takedown-immune; suppression halves accuracy");

            // Lockdown: dispatch codes delay the first wave; an alarm then sends it.
            float firstWave0 = mc.FirstWaveDelay;
            // Completing the dispatch objective must add at least 29 seconds to FirstWaveDelay.
            // The delay is then forced to 1 s so the wave arrives within the 15-second poll.
            mc.CompleteObjective("dispatch");
            if (mc.FirstWaveDelay < firstWave0 + 29)
                throw new Exception("dispatch codes should delay the lockdown");
            mc.FirstWaveDelay = 1f;
            heavy.Investigate(vance.GlobalPosition, true);
            EventBus.RaiseAlarm(vance.GlobalPosition, vance);
            await WaitFor(() => mc.WavesSent >= 1, 15, "lockdown reinforcement wave");
            // Reinforcements are recognised by the Reinforcement1_ name prefix, and their count
            // must equal WaveSize.
            var wave = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                .Count(g => g.Name.ToString().StartsWith("Reinforcement1_"));
            if (wave != mc.WaveSize) throw new Exception($"wave should bring {mc.WaveSize} troopers, got {wave}");
            Log($"ok: lockdown wave of {wave} troopers");

            // An unattended downed Enforcer bleeds out; losing one doesn't end the mission.
            var vesper = Agent("Vesper");
            // Shortening BleedOutSeconds to one second lets the 10-second poll cover the
            // bleed-out.
            vesper.Health.BleedOutSeconds = 1f;
            vesper.Health.ApplyDamage(99999, 1f);
            await WaitFor(() => vesper.Health.IsDead, 10, "an unattended downed Enforcer bleeds out");
            if (vesper.GetNode<MeshInstance3D>("ReviveRing").Visible
                || vesper.GetNode<Label3D>("ReviveCountdown").Visible)
                throw new Exception("bleeding out should remove both revive indicators");
            // With Vesper dead and the others alive, the mission must still be running.
            if (mc.IsFinished) throw new Exception("losing one Enforcer shouldn't end the mission");
        }

        /// <summary>
        /// Visual walkthrough with no assertions. It places agents and the camera, triggers Read
        /// the Room and the scope, logs a "frame-marker" line with Engine.GetFramesDrawn at each
        /// moment of interest, and ends by calling QuitGracefully(0).
        /// </summary>
        private async Task RunTourAbilities()
        {
            EnforcerAgent.GhostMode = true;
            var vance = Agent("Vance");
            var vesper = Agent("Vesper");
            var map = vance.GetWorld3D().NavigationMap;
            var rig = (CortexZero.Camera.TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");

            // Vance reads the room near a guard.
            var target = Find<GuardBrain>("AlleyGuard1");
            // MapGetClosestPoint snaps the offset point onto the navigation map, so the agent is
            // placed on walkable ground near the guard.
            vance.GlobalPosition = NavigationServer3D.MapGetClosestPoint(
                map, target.GlobalPosition + new Vector3(8, 0, 4));
            rig.SnapTo(vance.GlobalPosition);
            await Wait(6);
            Action("select_agent_1");
            Action("agent_ability");
            await Wait(1.5);
            Log($"frame-marker read {Engine.GetFramesDrawn()}");

            // Vesper scopes a guard from range.
            target = Find<GuardBrain>("AlleyGuard2");
            vesper.GlobalPosition = NavigationServer3D.MapGetClosestPoint(
                map, target.GlobalPosition + new Vector3(-12, 0, 6));
            vesper.EquipWeapon(vesper.Loadout.FindIndex(w => w.HasScope));
            Action("select_agent_3");
            rig.SnapTo(target.GlobalPosition);
            var cam = GetViewport().GetCamera3D();
            Vector2 screen = GetViewport().GetVisibleRect().Size / 2f;
            // The mouse is centred before the scope is raised, so the scope starts from the middle
            // of the view.
            Push(new InputEventMouseMotion { Position = screen, GlobalPosition = screen });
            Action("scope_toggle");
            await Wait(1.2); // glide in
            // The camera is snapped again after the glide-in. The mouse is then moved onto the
            // screen projection of a point 1.72 m above the guard's origin.
            rig.SnapTo(target.GlobalPosition);
            await Wait(0.3);
            Vector2 onTarget = cam.UnprojectPosition(target.GlobalPosition + Vector3.Up * 1.72f);
            Push(new InputEventMouseMotion { Position = onTarget, GlobalPosition = onTarget });
            await Wait(0.4);
            Log($"frame-marker scope {Engine.GetFramesDrawn()}");
            await Wait(0.3);
            // Quitting has to come last, after the final frame marker has been logged.
            AudioManager.Instance.QuitGracefully(0);
        }

        /// <summary>
        /// Checks each signature ability in turn and then a scoped headshot. Agents are teleported
        /// onto the navigation map near their targets instead of walking there.
        /// </summary>
        private async Task RunAbilities()
        {
            EnforcerAgent.GhostMode = true; // isolate this test from the tactical AI
            var vance = Agent("Vance");
            var kovacs = Agent("Kovacs");
            var vesper = Agent("Vesper");
            var cipher = Agent("Cipher");
            var map = vance.GetWorld3D().NavigationMap;

            // --- every Enforcer has exactly one distinct signature ability ---
            string[] expected =
            {
                "READ THE ROOM", "BREACH CHARGE", "THERMO-OPTIC CAMO", "NEURAL TRIAGE"
            };
            // The names are compared in the fixed order Vance, Kovacs, Vesper, Cipher, so a
            // swapped ability fails the check just as a missing one does.
            var names = new[] { vance, kovacs, vesper, cipher }.Select(a => a.AbilityName).ToArray();
            if (!names.SequenceEqual(expected))
                throw new Exception("signature abilities wrong: " + string.Join(", ", names));
            if (Squad.Agents.Any(a => string.IsNullOrEmpty(LyraTutorial.AbilityIntro(a))))
                throw new Exception("every Enforcer needs a Lyra ability intro");
            Log("ok: one signature ability each, each with a Lyra intro");

            // --- READ THE ROOM: throughwall reveal ---
            var g1 = Find<GuardBrain>("AlleyGuard1");
            // Local helper that snaps any point onto the navigation map; every placement below
            // goes through it.
            Vector3 Near(Vector3 c) => NavigationServer3D.MapGetClosestPoint(map, c);
            vance.GlobalPosition = Near(g1.GlobalPosition + new Vector3(8, 0, 4));
            await Wait(0.2);
            Action("select_agent_1");
            Action("agent_ability");
            await Wait(0.3);
            // The reveal nodes are counted shortly after activation. No marks, or no cooldown,
            // fails the check, and then the group must empty within 15 seconds.
            int marked = Tree.GetNodesInGroup("guard_reveals").Count;
            if (marked == 0 || vance.AbilityCooldown <= 0f)
                throw new Exception("Read the Room should mark nearby guards and go on cooldown");
            await WaitFor(() => Tree.GetNodesInGroup("guard_reveals").Count == 0, 15, "the read fades");
            Log($"ok: Read the Room marked {marked} guards through walls");

            // --- BREACH CHARGE: an armoured heavy goes from immune to grabbable ---
            var heavy = Find<GuardBrain>("MastHeavy1");
            kovacs.GlobalPosition = Near(heavy.GlobalPosition + new Vector3(5, 0, 0));
            await Wait(0.2);
            if (!kovacs.ActivateAbility()) throw new Exception("breach charge should fire");
            // The heavy was shown to be takedown-immune earlier, so CanBeTakenDown turning true
            // shows the stun overrides immunity.
            await WaitFor(() => heavy.BreachStun > 0, 3, "the breach charge stuns the heavy");
            if (!heavy.CanBeTakenDown) throw new Exception("a breach-stunned heavy should be open to a grab");
            Log("ok: breach charge stunned an armoured heavy");

            // --- NEURAL TRIAGE: a downed squadmate up close comes back at 10% ---
            vesper.GlobalPosition = Near(cipher.GlobalPosition + new Vector3(2, 0, 0));
            await Wait(0.2);
            vesper.Health.ApplyDamage(99999, 1f);
            if (!vesper.IsDowned) throw new Exception("Vesper should be downed");
            // The return value is ignored, and Vesper's state is checked at once with no wait, so
            // the revive has to happen inside the call.
            cipher.ActivateAbility();
            if (!vesper.IsAlive || !Mathf.IsEqualApprox(vesper.Health.HealthFraction, 0.1f))
                throw new Exception("Neural Triage should revive a downed squadmate in range at exactly 10% health");
            var vesperRing = vesper.GetNode<MeshInstance3D>("ReviveRing");
            var vesperCountdown = vesper.GetNode<Label3D>("ReviveCountdown");
            if (vesperRing.Visible || vesperCountdown.Visible)
                throw new Exception("Neural Triage should remove both revive indicators");
            Log("ok: Neural Triage revived Vesper");

            // --- SCOPE: Vesper at range, V, one headshot ---
            var target = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                .Where(g => g.IsAlive && g.Faction == Faction.Concordance && !g.TakedownImmune)
                .OrderBy(g => g.GlobalPosition.X).First();
            // Tries sixteen evenly spaced angles, i·Tau/16; for example, i = 4 gives Tau/4, a
            // quarter turn. Each try places Vesper 14 m out, snapped to the navigation map, and
            // the first spot more than 8 m away with line of sight wins. If none qualifies, she
            // stays at the last try.
            foreach (float a in Enumerable.Range(0, 16).Select(i => i * Mathf.Tau / 16))
            {
                vesper.GlobalPosition = Near(target.GlobalPosition
                    + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 14);
                if (vesper.GlobalPosition.DistanceTo(target.GlobalPosition) > 8.0f
                    && vesper.Weapons.HasLineOfSight(target)) break;
            }
            vesper.EquipWeapon(vesper.Loadout.FindIndex(w => w.HasScope));
            Action("select_agent_3");
            ((CortexZero.Camera.TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig"))
                .SnapTo(target.GlobalPosition);
            Vector2 view = GetViewport().GetVisibleRect().Size / 2f;
            Push(new InputEventMouseMotion { Position = view, GlobalPosition = view });
            Action("scope_toggle");
            // The search is recursive from the current scene, and the cast assumes the node named
            // ScopeController exists.
            var scope = (ScopeController)Tree.CurrentScene.FindChild("ScopeController", true, false);
            if (!scope.Active) throw new Exception("V should raise the scope");
            await Wait(1.0);
            // Sway is read after a one-second settle. It is subtracted from the head projection,
            // scaled by the target's Y scale, so the click lands on the head once sway is applied.
            Vector2 sway = scope.Sway;
            Vector2 spot = GetViewport().GetCamera3D().UnprojectPosition(
                target.GlobalPosition + Vector3.Up * 1.72f * target.Scale.Y) - sway;
            Push(new InputEventMouseMotion { Position = spot, GlobalPosition = spot });
            Click(spot, MouseButton.Left);
            await WaitFor(() => !target.IsAlive, 2,
                $"one headshot drops the trooper");
            Log($"ok: scoped headshot dropped {target.Name} at {vesper.GlobalPosition.DistanceTo(target.GlobalPosition):0}m");
            Action("scope_toggle");
            // Toggling again must lower the scope at once, with no wait.
            if (scope.Active) throw new Exception("V should lower the scope");
        }

        /// <summary>
        /// Tests combat: a botched takedown that turns into a firefight, attack orders with no
        /// shot, and aimed fire that builds focus on a distant guard.
        /// </summary>
        private async Task RunFight()
        {
            var vance = Agent("Vance");
            var g1 = Find<GuardBrain>("AlleyGuard1");
            var g2 = Find<GuardBrain>("AlleyGuard2");
            Find<GuardBrain>("AlleyGuard3").QueueFree();
            Action("select_agent_1");

            // --- Botched takedown: the partner sees it and joins in ---
            EnforcerAgent.GhostMode = true;
            vance.IssueAttackOrder(g1);
            await WaitFor(() => vance.IsTakingDown, 60, "Vance grapples the guard");
            EnforcerAgent.GhostMode = false;
            // The partner spots the grab; the committed grapple still lands, then Vance draws.
            await WaitFor(() => g2.IsHostileToPlayer, 15, "the partner spots the grab");
            // Even after the partner turns hostile, the grapple already under way must still
            // subdue g1.
            await WaitFor(() => g1.Health.IsSubdued, 5, "a committed grapple still lands once Vance is seen");
            await WaitFor(() => vance.CurrentStance == AgentStance.CombatDrawn, 3,
                "Vance draws as soon as the grapple ends");
            int shots = 0;
            // Shots are counted through the Fired event to show that Vance fires without a player
            // order.
            vance.Weapons.Fired += _ => shots++;
            await WaitFor(() => shots > 0, 5, "selected Vance returns fire automatically");
            // Selected Vance's auto-engage finishes the fight.
            await WaitFor(() => !g2.IsAlive, 20, "selected Vance's auto-engage drops the partner");
            Action("select_agent_1");
            if (!vance.IsAlive) throw new Exception("Vance should survive a 1-on-1 after a botched takedown");
            Log($"ok: botched takedown survived - hp={vance.Health.Health:0}");

            // Chooses the nearest living, non-immune, non-technician Concordance guard more than
            // 32 m from Vance. First throws if there is none.
            var far = Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                .Where(g => g.IsAlive && g.Faction == Faction.Concordance && !g.TakedownImmune
                    && !g.IsTechnician && g.GlobalPosition.DistanceTo(vance.GlobalPosition) > 32)
                .OrderBy(g => g.GlobalPosition.DistanceTo(vance.GlobalPosition)).First();

            // --- An attack order on an out-of-reach guard holds Vance in place ---
            far.Health.ApplyDamage(1, 0, false, vance);
            await WaitFor(() => far.IsHostileToPlayer, 3, $"{far.Name} starts hunting");
            await WaitFor(() => !vance.IsMoving, 5, "Vance stands still");
            // If DescribeTargetAction returns null, Text is null and the check fails.
            if (Squad.DescribeTargetAction(far)?.Text != "NO SHOT")
                throw new Exception("hovering an out-of-reach guard should say NO SHOT");
            Vector3 heldPosition = vance.GlobalPosition;
            // Four re-selections and attack orders, 0.3 s apart, must leave Vance within 0.5 m of
            // where he stood.
            for (int i = 0; i < 4; i++)
            {
                Squad.Select(vance, false);
                vance.IssueAttackOrder(far);
                await Wait(0.3);
            }
            if (vance.GlobalPosition.DistanceTo(heldPosition) > 0.5f)
                throw new Exception("attacking with no shot must not close in on the target");
            Log($"ok: attack orders on out-of-reach {far.Name} stand fast instead of advancing");

            // --- Deliberate aimed fire: click the target, build focus, down him ---
            EnforcerAgent.GhostMode = true;
            // Every other guard within 20 m of the target is freed, leaving a one-on-one fight.
            foreach (var g in Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                .Where(g => g != far && g.GlobalPosition.DistanceTo(far.GlobalPosition) < 20))
                g.QueueFree();
            var map = vance.GetWorld3D().NavigationMap;
            // Zeroing Y keeps the offset level. For example, (3, 2, 4) becomes (3, 0, 4), which
            // normalises to (0.6, 0, 0.8), and times 7 gives (4.2, 0, 5.6).
            var awayFrom = vance.GlobalPosition - far.GlobalPosition;
            awayFrom.Y = 0;
            vance.GlobalPosition = NavigationServer3D.MapGetClosestPoint(
                map, far.GlobalPosition + awayFrom.Normalized() * 7);
            await Wait(0.3);
            ((CortexZero.Camera.TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig")).SnapTo(far.GlobalPosition);
            await Wait(0.3);
            Squad.Select(vance, false);
            Vector3 positionBeforeClick = vance.GlobalPosition;
            // Clicking 24 px right and 10 px below the aim point is a deliberate near miss that
            // must still lock aimed fire on the guard.
            Click(Screen(far.AimPoint) + new Vector2(24, 10), MouseButton.Left);
            await WaitFor(() => vance.FocusTarget == far || !far.IsAlive, 3, "a near-miss click locks aimed fire onto the guard");
            int peak = 0;
            // Makes up to four clicks 0.12 s apart and records the peak FocusStacks; it stops
            // early if the guard dies.
            for (int i = 0; i < 4 && far.IsAlive; i++)
            {
                Click(Screen(far.AimPoint), MouseButton.Left);
                await Wait(0.12);
                peak = Mathf.Max(peak, vance.FocusStacks);
            }
            // The stack check applies only if the guard is still alive, since a kill within the
            // clicks ends the stacking.
            if (far.IsAlive && peak < 3) throw new Exception($"rapid clicks should build focus stacks, peaked at {peak}");
            Log($"ok: rapid clicks built focus x{peak}");
            // Neither a move order nor more than 0.5 m of drift is allowed after the clicks.
            if (vance.CurrentOrder == AgentOrder.Move || vance.GlobalPosition.DistanceTo(positionBeforeClick) > 0.5f)
                throw new Exception("a near-miss click on a guard must not move Vance");

            await WaitFor(() => !far.IsAlive, 40, "aimed fire drops him");
            await Wait(0.2);
            // The short wait after the kill gives FocusTarget time to clear before it is checked.
            if (vance.FocusTarget != null) throw new Exception("focus marker should clear once the target is down");
            Log($"ok: aimed fire on {far.Name} - hp={vance.Health.Health:0}");
        }
    }
}
