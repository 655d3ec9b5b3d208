/*
 * Runs scripted developer scenarios against the live game and throws an exception with a message
 * at the first failed check; each passing stage logs an "ok:" line. RunMech spawns a siege mech
 * and checks its boss stats, skeleton layout, a hand-stepped walk cycle, its immunities, how much
 * damage it takes, its alternating cannons and its defeat. RunMissionTargets audits the active
 * mission's interactive targets and clicks some of them through the real input router.
 * RunNotifications checks the notification policy against a scripted clock, then a detached
 * toaster, then radar countdowns. The "06" helpers drive a courier-tailing mission: moves,
 * observation, vendor persuasion, tailing and screenshots.
 */
using Godot;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Squad;
using CortexZero.Combat;
using CortexZero.Persuadertron;
using CortexZero.World;
using CortexZero.Data;
using CortexZero.UI;
using CortexZero.Vfx;
using CortexZero.Camera;
using CortexZero.Input;
namespace CortexZero.Core
{
    /// <summary>
    /// Autopilot keyed to real Godot input events. Selection, movement, interaction button and
    /// abilities all travel through the same keyboard/mouse dispatchers used by a player.
    /// </summary>
    public partial class DevAutopilot : Node
    {
        private async Task RunMech()
        {
            // Sets the static ghost flag. Nothing in this method sets it back, so it stays on for
            // any scenario that runs afterwards.
            EnforcerAgent.GhostMode = true;
            GuardBrain mech = GD.Load<PackedScene>("res://scenes/entities/enemies/AresSiegeMech.tscn").Instantiate<GuardBrain>();
            MissionController.Current.AddChild(mech);
            // The mech spawns 8 units along world +X from Vance, so Vance is in range when it is
            // later told to fire at him.
            mech.GlobalPosition = Agent("Vance").GlobalPosition + Vector3.Right * 8f;
            mech.Sensor.SensorEnabled = false;
            mech.NavAgent.AvoidanceEnabled = false;
            // Sensor, avoidance and physics processing are all off, so the mech's own per-frame
            // logic does not move or re-pose it while the checks below measure it.
            mech.SetPhysicsProcess(false);
            await Wait(0.2);
            // Pushes a velocity through the navigation agent's VelocityComputed signal by hand,
            // the same path the agent uses after avoidance, while avoidance itself is disabled.
            mech.NavAgent.EmitSignal(NavigationAgent3D.SignalName.VelocityComputed, Vector3.Right);
            // The boss must have MaxHealth of at least 2400, armour of exactly 0.88 (an exact
            // float comparison), and membership in the "bosses" group.
            if (!mech.IsBoss || !mech.IsWalker || mech.Health.MaxHealth < 2400f || mech.Health.Armor != 0.88f || !mech.IsInGroup("bosses"))
            {
                throw new System.Exception("mech lost its boss health, armour or HUD registration");
            }

            Node3D model = mech.GetNode<Node3D>("Model/BlenderCharacter");
            // Searches recursively, including nodes without an owner. If a bone name is missing,
            // the cast yields null and reading GlobalPosition throws a NullReferenceException
            // instead of one of the messages below.
            Vector3 BonePosition(string bone) => ((Node3D)model.FindChild(bone, true, false)).GlobalPosition;
            if (!(model.FindChild("Pelvis_Surface", true, false) is MeshInstance3D))
            {
                throw new System.Exception("mech mesh missing");
            }
            // The pattern variable mount is the right-hand mount, and it is used again later to
            // find the right cannon muzzle.
            if (!(model.FindChild("WeaponMount", true, false) is Node3D mount) || mount.GetChildCount() == 0)
            {
                throw new System.Exception("mech cannon detached from the gauntlet");
            }
            // A direct cast with no message. A missing left mount fails with a
            // NullReferenceException on the next line.
            Node3D leftMount = (Node3D)model.FindChild("WeaponMountL", true, false);
            if (leftMount.FindChild("WeaponMesh_rotary_minigun", true, false) == null)
            {
                throw new System.Exception("left arm needs its own cannon");
            }
            // Both widths are measured along world X: the legs must be at least 0.55 apart and the
            // forearms at least 1.2 apart.
            if (BonePosition("LegR").X - BonePosition("LegL").X < 0.55f || BonePosition("ForearmR").X - BonePosition("ForearmL").X < 1.2f)
            {
                throw new System.Exception("mech arms or legs reverted to the narrow human stance");
            }
            foreach (string side in new[] { "L", "R" })
            {
                Vector3 thigh = BonePosition("Leg" + side);
                Vector3 shin = BonePosition("Shin" + side);
                Vector3 hock = BonePosition("Hock" + side);
                Vector3 ankle = BonePosition("Ankle" + side);
                // Each joint must sit lower than the one above it. Because world forward is -Z,
                // the shin must be at least 0.15 ahead of the thigh, the hock at least 0.2 behind
                // the shin, and the ankle at least 0.1 ahead of the hock. Together these give a
                // forward-back-forward zigzag.
                if (!(thigh.Y > shin.Y && shin.Y > hock.Y && hock.Y > ankle.Y && shin.Z < thigh.Z - 0.15f && hock.Z > shin.Z + 0.2f && ankle.Z < hock.Z - 0.1f))
                {
                    throw new System.Exception("mech leg must have three connected sections forming an S profile");
                }
            }
            // The aim point must be at least 2.6 above the mech's origin, and the Y scale must be
            // at least 2.
            if (mech.AimPoint.Y - mech.GlobalPosition.Y < 2.6f || mech.Scale.Y < 2f)
            {
                throw new System.Exception("mech aim point is still at human height");
            }
            if (mech.WalkSpeed > 0.85f || mech.RunSpeed > 1.15f || mech.NavAgent.MaxSpeed > 1.15f)
            {
                throw new System.Exception("walker movement must stay at its heavy walking speed");
            }

            CharacterVisualRig rig = mech.GetNode<CharacterVisualRig>("Model/CharacterVisualRig");
            // With the rig's own processing off, the animation advances only through the manual
            // _Process calls below, each with a fixed delta, so every run samples the same frames.
            rig.SetProcess(false);
            // Zeroing the rotation lines the mech's forward up with world -Z, so foot slide can be
            // read on Z alone.
            mech.Rotation = Vector3.Zero;
            Vector3 start = mech.GlobalPosition;
            Node3D[] feet = { (Node3D)model.FindChild("AnkleL", true, false), (Node3D)model.FindChild("AnkleR", true, false) };
            Vector3[] previous = { feet[0].GlobalPosition, feet[1].GlobalPosition };
            // The expected resting ankle height grows with scale. At a Y scale of 2, for example,
            // it is 0.22 above the mech's origin.
            float groundY = start.Y + 0.11f * mech.Scale.Y;
            int grounded = 0;
            float maxLift = 0f;
            const float speed = 0.85f;
            const double delta = 1.0 / 60.0;
            // 240 frames at 1/60 s cover 4 s of walking, which moves the body 0.85 × 4 = 3.4 units
            // forward, about 0.0142 per frame.
            const int steps = 240; // Cover the complete extended gait cycle.
            for (int i = 0; i < steps; i++)
            {
                mech.GlobalPosition += Vector3.Forward * (float)(speed * delta);
                mech.Velocity = Vector3.Forward * speed;
                rig._Process(delta);
                for (int side = 0; side < 2; side++)
                {
                    Vector3 foot = feet[side].GlobalPosition;
                    maxLift = Mathf.Max(maxLift, foot.Y - groundY);
                    // A foot counts as planted only after frame 45, and only when it is within
                    // 0.00002 of ground height in both this frame and the previous one. The first
                    // 46 frames are left out of the slide check.
                    if (i > 45 && Mathf.Abs(foot.Y - groundY) < 0.00002f && Mathf.Abs(previous[side].Y - groundY) < 0.00002f)
                    {
                        float slide = foot.Z - previous[side].Z;
                        // The 0.003 limit is well below the body's 0.0142 per-frame travel, so a
                        // planted foot that moved with the body would fail here.
                        if (Mathf.Abs(slide) > 0.003f)
                        {
                            throw new System.Exception($"planted mech foot slides instead of supporting its movement (frame {i}, drift {slide:0.0000})");
                        }
                        grounded++;
                    }
                    var up = feet[side].GlobalBasis.Orthonormalized().Y;
                    // A dot product of 0.995 allows the foot's up axis to tilt about 5.7 degrees
                    // from world up.
                    if (up.Dot(Vector3.Up) < 0.995f)
                    {
                        throw new System.Exception("walker feet tilt through the floor during a stride");
                    }
                    // previous is updated per foot after that foot's checks, so each comparison
                    // spans exactly one frame.
                    previous[side] = foot;
                }
            }
            // Frames 46 to 239 give at most 388 samples across both feet. At least 80 must be
            // planted, and some foot must have risen at least 0.15 above ground height at some
            // point.
            if (grounded < 80 || maxLift < 0.15f)
            {
                throw new System.Exception("walker gait needs sustained ground contact and visible foot clearance");
            }

            mech.GlobalPosition = start;
            mech.Velocity = Vector3.Zero;
            // The body is back at its start with zero velocity. The first 60 frames let the pose
            // settle; the next 60 must move the left ankle by no more than 0.002.
            for (int i = 0; i < 60; i++) rig._Process(delta); // settle the pelvis and landing
            Vector3 restStart = feet[0].GlobalPosition;
            for (int i = 0; i < 60; i++) rig._Process(delta);
            if (feet[0].GlobalPosition.DistanceTo(restStart) > 0.0020f)
            {
                throw new System.Exception("stopped walker keeps stepping in place");
            }
            // Hands animation back to the rig's own processing for the combat checks that follow.
            rig.SetProcess(true);
            Log($"ok: slow walker pace, {grounded} planted-foot samples without sliding, lifted returns and level feet; stops cleanly");

            float healthBefore = mech.Health.Health;
            mech.Health.ApplyDamage(1000f, 1f, true);
            mech.ApplyStun(20f);
            mech.ApplyMemoryFlash(20f);
            mech.OnNeuralOverride(Agent("Cipher"));
            // The first damage call, with its third argument true, must leave health unchanged.
            // The stun, memory flash and Cipher's override must not change state or set the
            // override flag, and armour must stay intact with no takedown or brawl available.
            if (mech.Health.Health != healthBefore || mech.State == GuardState.Stunned || mech.IsOverridden ||
                mech.Health.IsArmorStripped || mech.CanBeTakenDown || mech.CanBeBrawled)
            {
                throw new System.Exception("boss bypassed by stun, neural control or a takedown");
            }

            mech.Health.ApplyDamage(34f, 0.35f, false); // ordinary pistol-class damage against armour + durable plates
            float pistol = healthBefore - mech.Health.Health;
            healthBefore = mech.Health.Health;
            mech.Health.ApplyDamage(140f, 0.9f, false); // Gauss-class penetration remains the intended counterplay
            float gauss = healthBefore - mech.Health.Health;
            // Gauss damage must be at least five times pistol damage, and the mech must survive
            // both hits. For example, if the pistol hit removes 4 HP, the Gauss hit must remove at
            // least 20.
            if (gauss < pistol * 5f || !mech.IsAlive)
            {
                throw new System.Exception("boss needs durable armour with effective Gauss counterplay");
            }
            Log($"ok: siege mech retains {mech.Health.MaxHealth:0} HP, scaled aim, cannon and boss HUD; pistol {pistol:0.0}, Gauss {gauss:0.0}");

            // A sighted guard enters real combat.
            mech.Health.ApplyDamage(1f, 1f, false, Agent("Vance"));
            // The one-point hit credited to Vance gives the mech an attacker; 0.4 s later it must
            // be in Combat with its forearms still at least 1.2 apart.
            await Wait(0.4);
            if (mech.State != GuardState.Combat || BonePosition("ForearmR").X - BonePosition("ForearmL").X < 1.2f)
            {
                throw new System.Exception("combat aim brought the mech's arms together again");
            }
            if (!mech.Weapons.TryFire(Agent("Vance"), false, false, 0f))
            {
                throw new System.Exception("siege cannon cannot fire at an in-range enforcer");
            }
            await Wait(0.2);
            Node3D rightMuzzle = mount.GetNode<Node3D>("CannonMuzzle");
            Node3D leftMuzzle = leftMount.GetNode<Node3D>("CannonMuzzle");
            // After the first shot, the weapon's reported muzzle must be within 0.02 of the left
            // cannon's muzzle, and after the second shot within 0.02 of the right one.
            if (mech.Weapons.MuzzlePosition.DistanceTo(leftMuzzle.GlobalPosition) > 0.02f)
            {
                throw new System.Exception("the second arm cannon does not receive the next shot");
            }
            if (!mech.Weapons.TryFire(Agent("Vance"), false, false, 0f))
            {
                throw new System.Exception("the second arm cannon cannot fire");
            }
            await Wait(0.2);
            if (mech.Weapons.MuzzlePosition.DistanceTo(rightMuzzle.GlobalPosition) > 0.02f)
            {
                throw new System.Exception("gunfire must alternate between the two attached cannon muzzles");
            }
            Log("ok: wide arm/leg spacing, three-part S legs and alternating dual cannon muzzles");

            // Lethal damage plus a 0.8 s wait. The mech must then report defeat, a zero health
            // fraction and not alive before it is freed.
            mech.Health.ApplyDamage(10000f, 1f, false);
            await Wait(0.8);
            if (!mech.IsDefeated || mech.HealthFraction != 0f || mech.IsAlive)
            {
                throw new System.Exception("mech cannot be destroyed or its boss bar stays alive");
            }
            Log("ok: stun/override/takedown immunity and lethal boss defeat");
            mech.QueueFree();
        }

        /// <summary>
        /// Clicks a target through real mouse input, but only at a screen point where the input
        /// router's pick already returns that exact node. The centre of the visible point is tried
        /// first, then four points offset along ±X and ±Z. The offset is 0.75 of an extraction
        /// zone's radius (a radius of 4 gives 3) or 0.7 for anything else. The method throws if no
        /// tried point picks the target.
        /// </summary>
        private async Task ClickMissionTarget(Node3D target)
        {
            ((TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig")).SnapTo(target.GlobalPosition);
            await Wait(0.2);
            UnifiedInputRouter router = (UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
            // Targetable nodes use their aim point; other nodes use a point 0.1 above their
            // origin.
            Vector3 visible = target is ITargetable blip ? blip.AimPoint : target.GlobalPosition + Vector3.Up * 0.10f;
            float spread = target is ExtractionZone zone ? zone.Radius * 0.75f : 0.7f;
            foreach (Vector3 offset in new[] { Vector3.Zero, new Vector3(spread, 0f, 0f), new Vector3(-spread, 0f, 0f), new Vector3(0f, 0f, spread), new Vector3(0f, 0f, -spread) })
            {
                Vector2 screen = Screen(visible + offset);
                if (ReferenceEquals(router.PickEntity(screen), target))
                {
                    Click(screen, MouseButton.Left);
                    return;
                }
            }
            throw new System.Exception($"{target.GetPath()} has no clickable point on its visible target");
        }

        private async Task RunMissionTargets()
        {
            EnforcerAgent.GhostMode = true;
            MissionResource mission = GameManager.Instance.ActiveMission;
            // Waits up to 30 s for the controller to hold the active mission and for navigation to
            // be ready, plus a short extra pause.
            await WaitFor(() => MissionController.Current?.Mission?.Id == mission.Id && MissionController.IsNavigationReady,
                30.0, $"M{mission.Number:00} target audit loads");
            await Wait(0.3);
            MissionController mc = MissionController.Current;
            Squad.SelectAll();

            foreach (HackableTerminal terminal in PhysicsUtil.Descendants<HackableTerminal>(mc))
            {
                // The mask combines collision layer bits 1, 2, 3, 4 and 6. A terminal fails if it
                // has none of them or if the squad cannot describe an action for it.
                if ((terminal.CollisionLayer & (1u << 1 | 1u << 2 | 1u << 3 | 1u << 4 | 1u << 6)) == 0 ||
                    Squad.DescribeTargetAction(terminal) == null)
                {
                    throw new System.Exception($"M{mission.Number:00}: {terminal.Name} has no contextual click target or restriction hint");
                }
            }
            foreach (DestructibleWall wall in PhysicsUtil.Descendants<DestructibleWall>(mc))
            {
                bool pickable = (wall.CollisionLayer & (1u << 1 | 1u << 2 | 1u << 3 | 1u << 4 | 1u << 6)) != 0;
                // A wall must be on one of the same layers exactly when its targeting is enabled,
                // no more and no less.
                if (pickable != wall.IsTargetingEnabled)
                {
                    throw new System.Exception($"M{mission.Number:00}: {wall.Name} targeting does not match its reveal state");
                }
            }
            foreach (ObjectiveZone zone in PhysicsUtil.Descendants<ObjectiveZone>(mc))
            {
                MissionMoveTarget marker = zone.GetNodeOrNull<MissionMoveTarget>("MissionTarget");
                if (marker == null)
                {
                    throw new System.Exception($"M{mission.Number:00}: {zone.Name} is missing its destination target");
                }
                // Every zone must have the marker, but only visible markers are clicked.
                if (marker.Visible)
                {
                    await ClickMissionTarget(marker);
                }
            }
            foreach (CarryablePod pod in PhysicsUtil.Descendants<CarryablePod>(mc).Where(p => !p.DeliveryPath.IsEmpty))
            {
                // DeliveryPath is resolved relative to the pod. The target must be a child of that
                // node, and a node at the path that is not a Node3D counts as missing.
                Node podGeometry = pod.GetNodeOrNull<Node3D>(pod.DeliveryPath);
                if (podGeometry?.GetNodeOrNull<MissionMoveTarget>("DeliveryTarget") == null)
                {
                    throw new System.Exception($"M{mission.Number:00}: {pod.Name} delivery is missing its target");
                }
            }
            foreach (HoldOutDirector defense in PhysicsUtil.Descendants<HoldOutDirector>(mc))
            {
                // Every holdout director checks the same DefenseTarget node under the mission
                // controller, not a node of its own.
                if (string.IsNullOrEmpty(defense.DefenseLabel) ||
                    mc.GetNodeOrNull<MissionMoveTarget>("DefenseTarget") == null)
                {
                    throw new System.Exception($"M{mission.Number:00}: the holdout has no marked defense target");
                }
            }
            if (mc.Extraction is ExtractionZone ex)
            {
                Squad.SelectAll();
                await ClickMissionTarget(ex);
                // After the click, every living agent's navigation target must lie within one
                // radius of the zone's centre.
                if (Squad.LivingAgents.Any(a => a.NavAgent.TargetPosition.DistanceTo(ex.GlobalPosition) > ex.Radius))
                {
                    throw new System.Exception($"M{mission.Number:00}: extraction click sends an Enforcer outside the ring");
                }
            }
            Log($"ok: M{mission.Number:00} destructibles, destination markers, cargo delivery and extraction expose contextual targets");
        }

        private async Task RunNotifications()
        {
            EnforcerAgent.GhostMode = true;
            LyraNotificationPolicy policy = new LyraNotificationPolicy();
            // Timeline with a 20 s cooldown. West is accepted at 0 and rejected at 1, while east
            // is accepted at 1 because it is a separate incident. West is rejected at 19 and
            // accepted at 20. If the rejected repeats restarted the cooldown, 20 would still fall
            // inside the window opened at 19.
            if (!Allow(policy, "contact", "west", "", 0, LyraPriority.Tactical) ||
                Allow(policy, "contact", "west", "", 1, LyraPriority.Tactical) ||
                !Allow(policy, "contact", "east", "", 1, LyraPriority.Tactical) ||
                Allow(policy, "contact", "west", "", 19, LyraPriority.Tactical) ||
                !Allow(policy, "contact", "west", "", 20, LyraPriority.Tactical))
            {
                throw new System.Exception("incident reports must merge without extending cooldowns or silencing another area");
            }
            // Inbound and then arrived for the same incident are both accepted, one second apart,
            // because the state changed.
            if (!Allow(policy, "response", "west", "inbound", 20, LyraPriority.Tactical) ||
                !Allow(policy, "response", "west", "arrived", 21, LyraPriority.Tactical))
            {
                throw new System.Exception("new response states must bypass the inbound cooldown");
            }
            // Inbound at 22 passes because the last state was "arrived". Inbound again at 23 is a
            // repeat of the same state and is rejected.
            if (!Allow(policy, "response", "west", "inbound", 22, LyraPriority.Tactical) ||
                Allow(policy, "response", "west", "inbound", 23, LyraPriority.Tactical))
            {
                throw new System.Exception("a new inbound transition must pass even inside the previous inbound cooldown");
            }
            for (int i = 0; i < 2; i++)
            {
                // Down and revived are sent with the same timestamp, in two rounds at 24 and 25.
                // All four calls must be accepted.
                if (!Allow(policy, "agent", "Vance", "down", 24 + i, LyraPriority.Critical) ||
                    !Allow(policy, "agent", "Vance", "revived", 24 + i, LyraPriority.Tactical))
                {
                    throw new System.Exception("repeated down/revive cycles must not leave a stale downed notification");
                }
            }
            // The routine event at 20 must be rejected. Critical events must be accepted both at
            // 20 and at 21, one second later.
            if (Allow(policy, "routine", "", "", 20, LyraPriority.Routine) ||
                !Allow(policy, "urgent", "", "", 20, LyraPriority.Critical) ||
                !Allow(policy, "urgent", "", "", 21, LyraPriority.Critical))
            {
                throw new System.Exception("routine filtering must never throttle urgent events");
            }
            policy.Reset();
            // West was accepted at 20, so only the reset lets it through again at 21.
            if (!Allow(policy, "contact", "west", "", 21, LyraPriority.Tactical))
            {
                throw new System.Exception("mission reset must clear incident memory");
            }
            Log("ok: shared area cooldowns, independent areas/states, routine filtering, urgent bypass and mission reset");

            bool wasPaused = Tree.Paused;
            DialogueToaster realFeed = Find<DialogueToaster>("TransmissionFeed");
            Node originalParent = realFeed.GetParent();
            // The real feed is detached for the test and re-attached in the finally block. The
            // test feed has processing disabled, so its cards change only through the
            // notifications below and the manual _Process calls.
            originalParent.RemoveChild(realFeed);
            DialogueToaster feed = new DialogueToaster { Name = "NotificationTestFeed", ProcessMode = ProcessModeEnum.Disabled };
            // Cards still in the test feed (a replaced card is only queued for deletion yet), and
            // whether one of them reads that text.
            int CardCount() => feed.GetChildren().Count(c => !c.IsQueuedForDeletion());
            bool HasText<T>(T text) => feed.GetChildren().Where(c => !c.IsQueuedForDeletion())
                .Any(c => c.Descendants<Label>().Any(l => l.Text == text.ToString()));
            Tree.CurrentScene.AddChild(feed);
            try
            {
                // The tree is paused while notifications are sent to the feed; the finally block
                // restores the earlier pause state.
                Tree.Paused = true;
                EventBus.Notify("test_contact", "Guard A spotted the squad", "west", "", LyraPriority.Tactical, 20f);
                EventBus.Notify("test_contact", "Guard B spotted the squad", "west", "", LyraPriority.Tactical, 20f);
                EventBus.Notify("test_contact", "Guard C spotted the squad", "east", "", LyraPriority.Tactical, 20f);
                // Two west contacts and one east contact must give exactly two cards, and Guard
                // B's text must not appear.
                if (CardCount() != 2 || HasText("Guard B spotted the squad"))
                {
                    throw new System.Exception("different guard names must merge within one incident");
                }
                EventBus.Notify("test_response", "Response inbound", "west", "inbound", LyraPriority.Tactical, 20f);
                EventBus.Notify("test_response", "Response arrived", "west", "arrived", LyraPriority.Tactical, 20f);
                // The response adds a third card, and "arrived" must replace the "inbound" text
                // rather than add a card.
                if (CardCount() != 3 || HasText("Response inbound") || !HasText("Response arrived"))
                {
                    throw new System.Exception("response arrival must replace the pending card");
                }
                EventBus.Notify("test_routine", "Routine confirmation", "", "", LyraPriority.Routine, 20f);
                if (CardCount() != 3)
                {
                    throw new System.Exception("routine feedback must not make a transmission card");
                }

                for (int i = 0; i < 4; i++)
                {
                    // Each of the four critical notices uses a different incident key, from "0" to
                    // "3".
                    EventBus.Notify("test_down", "Enforcer down " + i, i.ToString(), "", LyraPriority.Critical, 20f);
                }
                // Exactly four cards must remain, so the three earlier tactical cards are gone.
                // HasText is passed the ints 0 to 3, so it checks that no label reads exactly a
                // bare digit.
                if (CardCount() != 4 || Enumerable.Range(0, 4).Any(HasText))
                {
                    throw new System.Exception("urgent cards must displace tactical chatter");
                }
                EventBus.Notify("test_low", "Another body", "other", "", LyraPriority.Tactical, 20f);
                // A tactical notice for a new incident must be dropped while four critical cards
                // are showing.
                if (HasText("Another body") || CardCount() != 4)
                {
                    throw new System.Exception("tactical chatter must not evict critical cards");
                }
                EventBus.Lyra("First-use explanation", "LYRA");
                if (HasText("First-use explanation"))
                {
                    throw new System.Exception("teaching should wait behind four urgent warnings");
                }
                // Advances the feed by up to 2000 frames of 0.016 s, about 32 s, and stops as soon
                // as the teaching text appears.
                for (int i = 0; i < 2000 && !HasText("First-use explanation"); i++)
                {
                    feed._Process(0.016);
                }
                if (!HasText("First-use explanation"))
                {
                    throw new System.Exception("one-time teaching must be retained until urgent cards expire");
                }
                feed.Push("LYRA", "Repeated line");
                feed.Push("LYRA", "Intervening line");
                int cardsBefore = CardCount();
                // The same text pushed again after a different line must not add a card.
                feed.Push("LYRA", "Repeated line");
                if (CardCount() != cardsBefore)
                {
                    throw new System.Exception("existing exact text must not duplicate after another message");
                }
                Log("ok: actual feed merges reporter variants, replaces response states, protects urgent cards, retains teaching and rejects interleaved duplicates");
            }
            finally
            {
                Tree.Paused = wasPaused;
                feed.QueueFree();
                // Godot calls _Ready only once per node unless RequestReady is called, so this
                // re-runs the real feed's ready logic when it is added back.
                realFeed.RequestReady();
                originalParent.AddChild(realFeed);
            }

            await Wait(0.1);
            TacticalRadar radar = Find<TacticalRadar>("TacticalRadar");
            // Takes the first encounter zone with reserve waves; First throws if the mission has
            // none.
            EncounterZone zone = PhysicsUtil.Descendants<EncounterZone>(MissionController.Current).First(z => z.ReserveWaves > 0);
            // Clears the zone's three objective-related strings before the alarm is raised.
            zone.ReleaseAfterObjective = zone.SuppressAfterObjective = zone.TriggerObjective = "";
            EventBus.RaiseAlarm(zone.GlobalPosition, null);
            // The radar is refreshed by hand so its contact list reflects the alarm immediately.
            radar.RefreshContacts();
            if (!zone.Pending || !radar.Contacts.Any(Incoming))
            {
                throw new System.Exception("pending local response needs a live radar entry/countdown");
            }
            // The terminal signal must clear Pending, and after a refresh no incoming contact may
            // still belong to a pending zone's response entry.
            zone.OnTerminalSignal(null);
            radar.RefreshContacts();
            if (zone.Pending || radar.Contacts.Any(UnjammedIncoming))
            {
                throw new System.Exception("jamming dispatch must clear the radar countdown immediately");
            }
            Log("ok: incoming response entries/countdowns appear on radar and disappear when dispatch is jammed");
        }

        // The policy as the event bus asks it, with the bus's default 20 s cooldown.
        private static bool Allow(LyraNotificationPolicy policy, string family, string incident, string state, double now, LyraPriority priority) =>
            policy.Accept(family, incident, state, priority, now, 20.0);

        private static bool Incoming(RadarContact c) => c.Kind == RadarKind.Incoming;

        // An incoming countdown that still belongs to a pending (not jammed) encounter response.
        private static bool UnjammedIncoming(RadarContact c) => Incoming(c) &&
            MissionController.Current.Descendants<EncounterZone>().Any(z => z.Pending && z.ResponseEntry == c.Source);

        /// <summary>
        /// Issues a move order and waits up to 45 s until the agent is within distance of the point
        /// (1.8 by default).
        /// </summary>
        private async Task Move06(EnforcerAgent agent, Vector3 point, float distance = 1.8f)
        {
            agent.IssueMoveOrder(point);
            await WaitFor(() => agent.GlobalPosition.DistanceTo(point) < distance, 45.0, $"{agent.Callsign} reaches {point}");
        }

        /// <summary>
        /// Vance walks to a fixed spot and is selected. Then the router's EntityTargeted signal is
        /// emitted with the courier, the same signal a click would raise, and the method waits up
        /// to 30 s for Done("find").
        /// </summary>
        private async Task Observe06(PaperGhostsDirector d)
        {
            UnifiedInputRouter router = (UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
            await Move06(Agent("Vance"), new Vector3(-23f, 0f, 22f));
            Squad.Select(Agent("Vance"));
            router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, d.Courier);
            await WaitFor(() => Done("find"), 30.0, "courier identified through unified input");
        }

        private async Task Prepare06(string vendor)
        {
            var cipher = Agent("Cipher");
            var v = Find<PaperGhostsContact>(vendor);
            // The vendor must refuse Vance before Cipher is sent.
            if (v.CanInteract(Agent("Vance"))) throw new System.Exception("vendor should require Cipher's array");
            var d = Find<PaperGhostsDirector>("PaperGhosts");
            // Cipher goes through two waypoints when the courier is not yet identified, and always
            // for the noodle vendor, which also needs a third.
            if (!d.Identified || vendor == "NoodleVendor") { await Move06(cipher, new Vector3(-22f, 0f, 20f)); await Move06(cipher, new Vector3(-22f, 0f, -16f)); }
            if (vendor == "NoodleVendor") await Move06(cipher, new Vector3(24f, 0f, -16f));
            cipher.IssueInteractOrder(v);
            await WaitFor(() => v.IsOverridden, 45.0, "Cipher persuades " + vendor);
            var ps = (PersuadertronSystem)Tree.GetFirstNodeInGroup("persuadertron");
            // After the override, exactly one override must be recorded and exactly one unit of
            // bandwidth must be in use.
            if (ps.TotalOverrides != 1 || ps.CurrentUsedBandwidth != 1) throw new System.Exception("vendor did not consume actual Persuadertron bandwidth");
            // Cipher then moves to an end point that depends on the vendor.
            await Move06(cipher, vendor == "TeaVendor" ? new Vector3(-29f, 0f, -5f) : new Vector3(34f, 0f, -16f));
        }

        /// <summary>
        /// Places Vance 13 units from the courier, on a side chosen by route stop: +Z at stop 0, -X
        /// at stops 1 and 2, -Z at stop 3, and +X beyond that. Z is then clamped to [-17, 22] and Y
        /// set to 0. For example, a courier at (5, 0, 15) on stop 0 gives (3.5, 0, 28), clamped to
        /// (3.5, 0, 22).
        /// </summary>
        private static Vector3 TailPosition06(PaperGhostsDirector d)
        {
            Vector3 off = d.RouteIndex switch { 0 => new Vector3(-1.5f, 0f, 13f), 1 or 2 => new Vector3(-13f, 0f, 1.5f), 3 => new Vector3(2f, 0f, -13f), _ => new Vector3(13f, 0f, 1.5f) };
            Vector3 p = d.Courier.GlobalPosition + off; p.Z = Mathf.Clamp(p.Z, -17.0f, 22.0f); p.Y = 0f; return p;
        }

        private async Task Tail06(PaperGhostsDirector d, int stop)
        {
            var vance = Agent("Vance");
            // The deadline is 100 s of real time from the engine's millisecond tick counter,
            // independent of game time.
            double deadline = Time.GetTicksMsec() / 1000.0 + 100.0;
            int probe = 0;
            while (d.RouteIndex != stop || !d.CanSwap)
            {
                if (MissionController.Current.IsFinished || d.Fleeing) throw new System.Exception($"tail failed at stop {d.RouteIndex}, suspicion={d.Suspicion}, lost={d.LostContact}");
                if (Time.GetTicksMsec() / 1000.0 > deadline) throw new System.Exception("courier did not reach swap window");
                // probe counts up by one each half-second pass, so a diagnostic line is logged on
                // the first pass and then about every 10 s.
                if ((probe++) % 20 == 0) Log($"tail probe: courier={d.Courier.GlobalPosition} stop={d.RouteIndex} suspicion={d.Suspicion:0} lost={d.LostContact:0} next={d.Courier.Navigation.GetNextPathPosition()} wall={d.Courier.IsOnWall()}");
                Vector3 p = TailPosition06(d);
                // The move order is reissued every 0.5 s so Vance keeps following as the courier
                // moves.
                vance.IssueMoveOrder(p);
                await Wait(0.5);
            }
            Log($"ok: tail reaches stop {stop} with suspicion {d.Suspicion:0}, window {d.StopRemaining:0}s");
        }

        private async Task Capture06(string name, Vector3? focus = null)
        {
            // Does nothing on the headless display server.
            if (DisplayServer.GetName() == "headless") return;
            Tree.Root.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
            Tree.Root.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
            // Forces viewport scaling to a fixed 1920×1080 with the aspect ratio ignored, so
            // screenshots come out the same size.
            Tree.Root.ContentScaleSize = new Vector2I(1920, 1080);
            if (focus is Vector3 v) ((TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig")).SnapTo(v);
            await ToSignal(Tree, SceneTree.SignalName.ProcessFrame);
            // Waits two process frames so the new scaling and camera position are rendered before
            // the viewport image is read and saved as a PNG named after name.
            await ToSignal(Tree, SceneTree.SignalName.ProcessFrame);
            GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m06-rebuilt-" + name + ".png");
        }
    }
}
