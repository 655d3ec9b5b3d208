/*
 * Boots a GameHost, starts a mission with input enabled and drives the squad the way a player
 * would, then steps the game and asserts on agents, guards, SquadManager selection and the HUD
 * nodes. Input reaches the game either as synthetic key and mouse events passed to
 * Godot.Input.ParseInputEvent, or as signals emitted straight on the UnifiedInputRouter when a
 * test needs a precise target or flag. OnScreen projects world points through the root viewport's
 * camera, so clicks and hovers land on entities wherever the camera sits. Godot.Input's action
 * state and Engine.TimeScale are global, so any test that holds force_fire releases it before
 * continuing. Every test ends by asserting that the host logged no errors.
 */
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;
using Godot;
using Xunit;

namespace CortexZero.Tests;

/// <summary>Squad control, driven through the input router (keys, clicks, its signals) into SquadManager.</summary>
public class SquadTests
{
    /// <summary>
    /// Covers four selection routes: the first agent is selected at start, a number key picks one
    /// agent and makes it primary, Tab picks the whole squad, and a box drag picks whoever it
    /// encloses.
    /// </summary>
    [Fact]
    public void Job21_SelectAgents()
    {
        using var game = GameHost.Boot();
        var squad = Start(game).Squad;
        // A selection box node is added only in this test so that the drag further down has a
        // handler, and the step lets it settle before any input arrives.
        game.Add(new SelectionBoxController { Name = "SelectionBox" });
        game.Step();
        // Roster order is asserted next, so index 0 to 3 match the callsigns listed.
        var (vance, kovacs, vesper, cipher) = (squad.Agents[0], squad.Agents[1], squad.Agents[2], squad.Agents[3]);
        Assert.Equal(new[] { "Vance", "Kovacs", "Vesper", "Cipher" }, squad.Agents.Select(a => a.Callsign));
        Assert.Equal(new[] { vance }, squad.Selected);

        Press(Key.Key2);
        Assert.Equal(new[] { kovacs }, squad.Selected);
        Assert.Same(kovacs, squad.PrimaryAgent);

        Press(Key.Tab);
        Assert.Equal(squad.Agents, squad.Selected);
        Assert.All(squad.Agents, a => Assert.True(a.IsSelected));

        // Key1 first narrows the selection back to Vance; the signal's true flag then adds Vesper
        // instead of replacing the selection, which leaves Kovacs deselected.
        Press(Key.Key1);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.AgentSelectRequested, vesper, true);
        Assert.Equal(new[] { vance, vesper }, squad.Selected);
        Assert.False(kovacs.IsSelected);

        // The projected point is one unit above Cipher's feet, and the 24 by 24 pixel box around
        // it, from minus 12 to plus 12 on each axis, must enclose only Cipher.
        var head = OnScreen(game, cipher.GlobalPosition + Vector3.Up);
        Drag(head - new Vector2(12, 12), head + new Vector2(12, 12));
        Assert.Equal(new[] { cipher }, squad.Selected);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job22_MoveOrdersWaypointsAndCover()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var squad = mission.Squad;
        var vance = squad.Agents[0];
        var router = Router(game);

        // Passing false gives a plain move order; the second call passes true, and the agent still
        // passes the first point before ending at the second, so true queues a waypoint after the
        // current move.
        router.EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(6, 0, 4), false);
        Assert.Equal(AgentOrder.Move, vance.CurrentOrder);
        game.Seconds(0.5);
        router.EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(6, 0, -6), true);
        // Only the closest approach to the first point is recorded, because the agent walks
        // through it rather than stopping there.
        float nearFirst = float.MaxValue;
        for (int i = 0; i < 360; i++)
        {
            game.Step();
            nearFirst = Mathf.Min(nearFirst, vance.GlobalPosition.DistanceTo(new Vector3(6, 0, 4)));
        }
        Assert.True(nearFirst < 1.1f);
        Assert.True(vance.GlobalPosition.DistanceTo(new Vector3(6, 0, -6)) < 1.1f);
        // Once the queued waypoints run out, the order falls back to Idle.
        Assert.Equal(AgentOrder.Idle, vance.CurrentOrder);

        // The move target lies about 0.94 units from this full-cover point ((-4.8, -6.5) against
        // (-4, -6)), so the agent is expected to take that cover rather than stand on the clicked
        // spot.
        var cover = game.Add(new CoverPoint { Name = "Cover", Position = new Vector3(-4, 0, -6), IsFullCover = true }, mission);
        router.EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(-4.8f, 0, -6.5f), false);
        game.Seconds(4);
        Assert.Same(cover, vance.CurrentCover);
        Assert.Same(vance, cover.Occupant);
        Assert.True(vance.IsInCover);

        // Tab selects the whole squad, so the targeted MissionMoveTarget moves all four agents,
        // and leaving the cover clears the link on both the agent and the cover point.
        Press(Key.Tab);
        var spot = game.Add(new MissionMoveTarget { Name = "Spot", Position = new Vector3(0, 0, 10) }, mission);
        router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, spot);
        game.Seconds(5);
        Assert.All(squad.Agents, a => Assert.True(a.GlobalPosition.DistanceTo(spot.GlobalPosition) < 2.2f, a.Callsign));
        Assert.Null(vance.CurrentCover);
        Assert.Null(cover.Occupant);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job23_StanceWeaponsAutofireFocusAndForceFire()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vance = mission.Squad.Agents[0];

        // R draws weapons; each X press cycles the equipped weapon, gauss_cannon first and then
        // pkd_blaster.
        Press(Key.R);
        Assert.Equal(AgentStance.CombatDrawn, vance.CurrentStance);
        Press(Key.X);
        Assert.Equal("gauss_cannon", vance.EquippedWeapon.Id);
        Press(Key.X);
        Assert.Equal("pkd_blaster", vance.EquippedWeapon.Id);

        var civilian = AddCivilian(game, mission, new Vector3(-4, 0, 4));
        game.Step();
        // Targeting a civilian without force_fire is ignored and the order stays Idle; holding the
        // force_fire action while the same signal fires sets the civilian as the attack target.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, civilian);
        Assert.Equal(AgentOrder.Idle, vance.CurrentOrder);
        Godot.Input.ActionPress("force_fire");
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, civilian);
        Godot.Input.ActionRelease("force_fire");
        Assert.Same(civilian, vance.AttackTarget);
        // The loop stops at the first frame the civilian has lost health, with 300 frames as the
        // upper bound.
        for (int i = 0; i < 300 && civilian.Health.Health == civilian.Health.MaxHealth; i++) game.Step();
        Assert.True(civilian.Health.Health < civilian.Health.MaxHealth);
        game.Seconds(3);

        var shooter = AddGuard(game, mission, "Shooter", new Vector3(-0.7f, 0, -9), facing: Vector3.Back);
        // The guard turns hostile and is hit while Vance's order is still Idle, which shows
        // autofire from the drawn stance working without any attack order.
        for (int i = 0; i < 240 && shooter.Health.Health == shooter.Health.MaxHealth; i++) game.Step();
        Assert.Equal(GuardState.Combat, shooter.State);
        Assert.True(shooter.Health.Health < shooter.Health.MaxHealth);
        Assert.Equal(AgentOrder.Idle, vance.CurrentOrder);

        // Two clicks on the same guard set it as the attack target, and FocusStacks is expected to
        // stay at 1 after the second.
        Click(OnScreen(game, shooter.AimPoint));
        Click(OnScreen(game, shooter.AimPoint));
        Assert.Same(shooter, vance.AttackTarget);
        Assert.Equal(1, vance.FocusStacks);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job23_ClickedTargetTakesFocusedFireAboveAutofire()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vance = mission.Squad.Agents[0];
        // A boss with 10000 health and no armour survives the whole test and takes unreduced
        // damage, so each hit can be compared exactly with the weapon's listed damage.
        var guard = Scenes.Guard("Brute");
        guard.IsBoss = true;
        guard.BossHealth = 10000f;
        guard.BossArmor = 0f;
        guard.Transform = new Transform3D(Basis.LookingAt(Vector3.Back, Vector3.Up), new Vector3(-0.7f, 0, -9));
        game.Add(guard, mission);
        var hits = new List<float>();
        // Only hits sourced from Vance are counted, so damage from other agents cannot skew the
        // comparison.
        guard.Health.Damaged += (amount, source) => { if (source == vance) hits.Add(amount); };
        float shot = vance.Loadout[0].Damage;

        Press(Key.R);
        for (int i = 0; i < 300 && hits.Count == 0; i++) game.Step();
        Assert.NotEmpty(hits);
        // Before the click, each hit must equal the shot or twice the shot; with a 10 damage
        // weapon that means 10 or 20.
        Assert.All(hits, h => Assert.Contains(h, new[] { shot, shot * 2 }));
        Click(OnScreen(game, guard.AimPoint));
        Assert.Same(guard, vance.FocusTarget);
        // Hits are cleared so that only damage taken after the focus click is checked.
        hits.Clear();
        for (int i = 0; i < 300 && hits.Count == 0; i++) game.Step();
        Assert.NotEmpty(hits);
        // After the click, the same two values are each scaled by WeaponController.FocusDamage, so
        // a 10 damage shot must land as 10 times or 20 times that factor.
        Assert.All(hits, h => Assert.Contains(h, new[] { shot * WeaponController.FocusDamage, shot * 2 * WeaponController.FocusDamage }));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job24_TakedownsAndBrawls()
    {
        using var game = GameHost.Boot();
        // act1_m01 starts Vance without a weapon, so clicking a guard leads to a takedown rather
        // than gunfire.
        var mission = Start(game, "act1_m01");
        var vance = mission.Squad.Agents[0];
        Assert.Null(vance.EquippedWeapon);

        var sentry = AddGuard(game, mission, "Sentry", new Vector3(0, 0, -6), facing: Vector3.Forward);
        game.Step();
        Click(OnScreen(game, sentry.AimPoint));
        Assert.Same(sentry, vance.AttackTarget);
        game.Seconds(3);
        Assert.True(sentry.IsSubdued);
        Assert.Equal(GuardState.Neutralized, sentry.State);
        // A silent takedown leaves the agent's weapons holstered.
        Assert.Equal(AgentStance.Holstered, vance.CurrentStance);

        // Left is -X and the brute stands 4 units along +X from Vance, so it faces him; after R
        // draws, the loop waits up to 120 frames for it to enter combat.
        var brute = AddGuard(game, mission, "Brute", vance.GlobalPosition + new Vector3(4, 0, 0), facing: Vector3.Left);
        Press(Key.R);
        for (int i = 0; i < 120 && brute.State != GuardState.Combat; i++) game.Step();
        Assert.True(brute.IsHostileToPlayer);
        // Clicking a hostile guard that is in combat starts a brawl: the brute is stunned after
        // 1.2 seconds and subdued after another 2.5.
        Click(OnScreen(game, brute.AimPoint));
        game.Seconds(1.2);
        Assert.Equal(GuardState.Stunned, brute.State);
        game.Seconds(2.5);
        Assert.True(brute.IsSubdued);
        Assert.Equal(AgentOrder.Idle, vance.CurrentOrder);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job26_ReviveAndTow()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var squad = mission.Squad;
        var (vance, kovacs) = (squad.Agents[0], squad.Agents[1]);

        // 1000 damage downs Kovacs, and a downed agent drops out of the selection.
        kovacs.Health.ApplyDamage(1000f);
        Assert.True(kovacs.IsDowned);
        Assert.DoesNotContain(kovacs, squad.Selected);
        // The click lands 0.7 units above the body, so it hits the downed agent and becomes a
        // revive interaction for Vance.
        Click(OnScreen(game, kovacs.GlobalPosition + Vector3.Up * 0.7f));
        Assert.Same(kovacs, vance.InteractTarget);
        game.Seconds(3.5);
        Assert.True(kovacs.IsAlive);
        // The revive restores 10% of max health, with a tolerance of 1.
        Assert.Equal(0.1f * kovacs.Health.MaxHealth, kovacs.Health.Health, 1f);

        var sentry = AddGuard(game, mission, "Sentry", new Vector3(3, 0, -6), facing: Vector3.Forward);
        game.Step();
        Click(OnScreen(game, sentry.AimPoint));
        game.Seconds(3);
        Assert.True(sentry.IsSubdued);
        // Targeting a subdued guard starts a tow, and the move order then drags the body along;
        // once the move ends, DraggedBy clears and the speed multiplier returns to 1.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, sentry);
        game.Seconds(1.5);
        Assert.Same(vance, sentry.DraggedBy);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(-8, 0, 8), false);
        game.Seconds(8);
        Assert.Null(sentry.DraggedBy);
        Assert.True(sentry.GlobalPosition.DistanceTo(vance.GlobalPosition) < 3f);
        Assert.Equal(1f, vance.CarrySpeedMultiplier);

        var drop = game.Add(new Marker3D { Name = "Drop", Position = new Vector3(8, 0, -4) }, mission);
        // DeliveryPath "../Drop" is resolved from the pod, and both the pod and the marker are
        // children of the mission.
        var pod = new CarryablePod { Name = "Pod", Position = new Vector3(-5, 0, 4), DeliverObjective = "uplink", DeliveryPath = "../Drop" };
        pod.AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = new BoxShape3D() });
        bool delivered = false;
        pod.Delivered += () => delivered = true;
        game.Add(pod, mission);
        game.Step();

        // Key1 reselects Vance alone, so the pod order goes to him only.
        Press(Key.Key1);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, pod);
        Assert.Same(pod, vance.InteractTarget);
        game.Seconds(3.5);
        Assert.Same(vance, pod.Carrier);
        // Carrying the pod slows the carrier to 0.6 of normal speed until it is delivered.
        Assert.Equal(0.6f, vance.CarrySpeedMultiplier);
        // The marker is created with no children, so its DeliveryTarget child only exists once the
        // pod is in the tree.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, drop.GetNode("DeliveryTarget"));
        game.Seconds(8);
        Assert.True(delivered);
        Assert.True(pod.IsDelivered);
        Assert.True(mission.IsObjectiveComplete("uplink"));
        Assert.Equal(1f, vance.CarrySpeedMultiplier);

        // No body is towed during an alarm: the click is refused with the buzz.
        EventBus.RaiseAlarm(Vector3.Zero);
        game.Step();
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, sentry);
        // The refusal buzz shows up as the AudioManager warning for the ui_error sound in
        // Host.Output.
        Assert.Contains("WARNING: AudioManager: missing res://assets/audio/sfx/ui_error.ogg", Godot.StandIn.Host.Output);
        Assert.Null(vance.InteractTarget);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job26_MedevacGuardTowedAliveToThePad()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vance = mission.Squad.Agents[0];
        game.Add(new Marker3D { Name = "Pad", Position = new Vector3(-10, 0, 10) }, mission);
        var officer = Scenes.Guard("Officer");
        // The relative path climbs from the medevac node to the officer and then to the mission,
        // where the Pad marker sits.
        officer.AddChild(new GuardMedevac { Name = "Medevac", DestinationPath = "../../Pad", ObjectiveId = "uplink" });
        officer.Transform = new Transform3D(Basis.LookingAt(Vector3.Forward, Vector3.Up), new Vector3(3, 0, -6));
        game.Add(officer, mission);
        game.Step();

        Press(Key.R);
        Click(OnScreen(game, officer.AimPoint));
        // Armed fire continues until the officer stops counting as alive, and the asserts that
        // follow show that a subdued guard is not alive.
        for (int i = 0; i < 600 && officer.IsAlive; i++) game.Step();
        game.Step();
        Assert.True(officer.IsSubdued);
        // A subdued medevac guard gets a stretcher, which becomes the carryable that Vance picks
        // up by targeting the officer.
        Assert.NotNull(officer.Medevac.Stretcher);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, officer);
        game.Seconds(3);
        Assert.Same(vance, officer.Medevac.Stretcher.Carrier);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(-10, 0, 10), false);
        game.Seconds(8);
        Assert.True(officer.Medevac.IsEvacuated);
        Assert.True(mission.IsObjectiveComplete("uplink"));
        Assert.Equal(1f, vance.CarrySpeedMultiplier);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job26_AgentDownedMidOrderTakesNewOrdersOnceRevived()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var (vance, vesper) = (mission.Squad.Agents[0], mission.Squad.Agents[2]);
        // ScopeController is added so that the final V press has something to open.
        var scope = game.Add(new ScopeController());
        var console = game.Add(new HackableTerminal { Name = "Console", Position = new Vector3(-4, 0, -5) }, mission);
        var sentry = AddGuard(game, mission, "Sentry", new Vector3(0, 0, 5), facing: Vector3.Back);
        game.Step();
        // Single requires the console to have exactly one Label3D child, and its screen position
        // is the click point for using the console.
        var label = OnScreen(game, console.GetChildren().OfType<Label3D>().Single().GlobalPosition);

        // Vance is ordered to the console, then Vesper, selected with Key3, is ordered onto the
        // sentry.
        Click(label);
        Press(Key.Key3);
        Click(OnScreen(game, sentry.AimPoint));
        // The agents are downed only once Vesper's takedown is in progress, so both are
        // interrupted in the middle of their orders.
        for (int i = 0; i < 120 && !vesper.IsTakingDown; i++) game.Step();
        vance.Health.ApplyDamage(1000f, source: sentry);
        vesper.Health.ApplyDamage(1000f, source: sentry);
        // Cipher, selected with Key4, revives both agents one after the other, 2.5 seconds each.
        Press(Key.Key4);
        Click(OnScreen(game, vance.GlobalPosition + Vector3.Up * 0.7f));
        game.Seconds(2.5);
        Click(OnScreen(game, vesper.GlobalPosition + Vector3.Up * 0.7f));
        game.Seconds(2.5);
        Assert.True(vance.IsAlive && vesper.IsAlive);

        Press(Key.Key1);
        Click(label);
        // The revived agent accepts a fresh Interact order and finishes it, and Vesper can still
        // open the scope.
        Assert.Equal(AgentOrder.Interact, vance.CurrentOrder);
        game.Seconds(5);
        Assert.True(console.IsUsed);
        Press(Key.Key3);
        Press(Key.V);
        Assert.True(scope.Active);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job27_PersuadertronOverrideAndRelease()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var cipher = mission.Squad.Agents[3];
        // The system is placed under the squad node and picks Cipher as its operator; its
        // bandwidth cap is 4.
        var ps = game.Add(new PersuadertronSystem { Name = "PersuadertronSystem" }, mission.Squad);
        var guard = AddGuard(game, mission, "Guard", new Vector3(2, 0, -8), facing: Vector3.Forward, persuadable: true);
        // The civilian costs 4 bandwidth, while the guard's override target keeps its default
        // cost, which the later assert shows is 1.
        var civilian = AddCivilian(game, mission, new Vector3(-5, 0, 5), bandwidthCost: 4);
        game.Step();
        Assert.Same(cipher, ps.Operator);
        Assert.Equal(4, ps.EffectiveMaxBandwidth);

        Press(Key.Key4);
        Click(OnScreen(game, guard.AimPoint));
        game.Seconds(1.5);
        Assert.True(guard.IsOverridden);
        Assert.Equal(Faction.Player, guard.Faction);
        Assert.Equal(1, ps.CurrentUsedBandwidth);

        // With 1 of 4 already in use, the civilian's cost of 4 would bring the total to 5, so the
        // override is refused and Cipher stays Idle.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, civilian);
        game.Seconds(1.5);
        Assert.False(civilian.IsOverridden);
        Assert.Equal(AgentOrder.Idle, cipher.CurrentOrder);

        // Releasing the guard returns it to the Concordance faction in a stunned state and frees
        // all bandwidth, so the same civilian can then be taken at a cost of 4.
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.NeuralReleaseRequested, guard);
        Assert.False(guard.IsOverridden);
        Assert.Equal(Faction.Concordance, guard.Faction);
        Assert.Equal(GuardState.Stunned, guard.State);
        Assert.Equal(0, ps.CurrentUsedBandwidth);

        Router(game).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, civilian);
        game.Seconds(1.5);
        Assert.True(civilian.IsOverridden);
        Assert.Equal(4, ps.CurrentUsedBandwidth);
        Router(game).EmitSignal(UnifiedInputRouter.SignalName.GroundMoveRequested, new Vector3(10, 0, -10), false);
        game.Seconds(6);
        // The overridden civilian follows the squad's move and ends within 4 units of Cipher.
        Assert.True(civilian.GlobalPosition.DistanceTo(cipher.GlobalPosition) < 4f);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job28_SignatureAbilitiesAndStims()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var (vance, kovacs, cipher) = (mission.Squad.Agents[0], mission.Squad.Agents[1], mission.Squad.Agents[3]);
        var guard = AddGuard(game, mission, "Guard", new Vector3(6, 0, -8), facing: Vector3.Forward);
        game.Step();

        // C fires the primary agent's signature ability: for Vance it starts ReadCooldown and adds
        // one GuardReveal node, which is gone after ReadSeconds plus half a second.
        Press(Key.C);
        Assert.Equal(SignatureAbilities.ReadCooldown, vance.AbilityCooldown);
        game.Step();
        Assert.Single(game.Tree.GetNodesInGroup(GuardReveal.GroupName));
        game.Seconds(SignatureAbilities.ReadSeconds + 0.5);
        Assert.Empty(game.Tree.GetNodesInGroup(GuardReveal.GroupName));

        Press(Key.Key2);
        // Kovacs's ability stuns and damages the guard within 0.7 seconds.
        Press(Key.C);
        game.Seconds(0.7);
        Assert.Equal(GuardState.Stunned, guard.State);
        Assert.True(guard.Health.Health < guard.Health.MaxHealth);

        vance.Health.ApplyDamage(1000f);
        Assert.True(vance.IsDowned);
        Press(Key.Key4);
        // Cipher's ability revives the downed Vance at once, with no stepping in between, and
        // starts TriageCooldown.
        Press(Key.C);
        Assert.True(vance.IsAlive);
        Assert.Equal(SignatureAbilities.TriageCooldown, cipher.AbilityCooldown);

        Press(Key.Key2);
        // Key6 and Key7 select the Aim and Rush stims; after Key5, Rush is still active and raises
        // move speed above base.
        Press(Key.Key6);
        Assert.Equal(StimKind.Aim, kovacs.Ipa.ActiveStim);
        Press(Key.Key7);
        Assert.Equal(StimKind.Rush, kovacs.Ipa.ActiveStim);
        Assert.Equal(20f, kovacs.Ipa.StimCharge);
        Press(Key.Key5);
        Assert.Equal(StimKind.Rush, kovacs.Ipa.ActiveStim);
        Assert.True(kovacs.CurrentMoveSpeed > kovacs.BaseMoveSpeed);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job29_SlowTimeAndScope()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var vesper = mission.Squad.Agents[2];
        var scope = game.Add(new ScopeController());
        var guard = AddGuard(game, mission, "Guard", new Vector3(3, 0, -8), facing: Vector3.Forward);
        game.Step();

        // Space turns on slow motion at a time scale of 0.15 and drains charge; a second Space
        // restores a scale of 1.0.
        Press(Key.Space);
        game.Seconds(0.5);
        Assert.True(TimeScaleController.Instance.IsSlowMoActive);
        Assert.Equal(0.15, Engine.TimeScale, 3);
        Assert.True(TimeScaleController.Instance.Charge < 100f);
        Press(Key.Space);
        game.Seconds(0.5);
        Assert.Equal(1.0, Engine.TimeScale, 3);

        Press(Key.Key3);
        Press(Key.V);
        Assert.True(scope.Active);
        Assert.Same(vesper, scope.Shooter);
        Assert.True(Router(game).ScopeActive);
        game.Step();
        // The click aims at head height, 1.72 units up, and subtracts the scope's current sway so
        // that the swayed shot lands on the head and kills the guard.
        Click(OnScreen(game, guard.GlobalPosition + Vector3.Up * 1.72f) - scope.Sway);
        Assert.False(guard.IsAlive);
        Assert.Equal(GuardState.Killed, guard.State);
        Press(Key.V);
        Assert.False(scope.Active);
        Assert.False(vesper.IsScoped);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job30_HoverTargetDescription()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var squad = mission.Squad;
        var vance = squad.Agents[0];
        var cursor = game.Add(new CursorController { Name = "Cursor" });
        game.Add(new TacticalPingOverlay { Name = "PingOverlay" });
        var guard = AddGuard(game, mission, "Guard", new Vector3(2, 0, -8), facing: Vector3.Forward);
        game.Step();

        // Hover moves the mouse and steps six frames so that HoveredEntity and the cursor can
        // update.
        Hover(game, OnScreen(game, guard.AimPoint));
        Assert.Same(guard, Router(game).HoveredEntity);
        // With weapons holstered, the guard reads as a silent takedown, and the cursor takes
        // Vance's accent colour.
        Assert.Equal("SILENT TAKEDOWN", squad.DescribeTargetAction(guard)?.Text);
        Assert.Equal(TargetCursor.Takedown, cursor.CurrentKind);
        Assert.Equal(vance.AccentColor, cursor.CurrentColor);

        Press(Key.R);
        game.Step(2);
        Assert.Equal("ATTACK", squad.DescribeTargetAction(guard)?.Text);
        Assert.Equal(TargetCursor.Attack, cursor.CurrentKind);

        Godot.Input.ActionPress("force_fire");
        game.Step(2);
        Assert.Equal("FORCE FIRE", squad.DescribeTargetAction(guard)?.Text);
        Godot.Input.ActionRelease("force_fire");

        // Screen point (20, 20) is expected to hit no entity, so the cursor falls back to Move.
        Hover(game, new Vector2(20, 20));
        Assert.Equal(TargetCursor.Move, cursor.CurrentKind);

        squad.Agents[1].Health.ApplyDamage(1000f);
        // A downed agent is described with the Revive cursor.
        Assert.Equal(TargetCursor.Revive, squad.DescribeTargetAction(squad.Agents[1])?.Cursor);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job30_ArmouredHeavyAsksForAStunBeforeATakedown()
    {
        using var game = GameHost.Boot();
        var mission = Start(game);
        var squad = mission.Squad;
        var heavy = Scenes.Guard("Heavy");
        // A heavy guard first gets a hint mentioning a stun; once Kovacs's ability has stunned it,
        // Vance is offered the takedown.
        heavy.IsHeavy = true;
        heavy.Transform = new Transform3D(Basis.LookingAt(Vector3.Forward, Vector3.Up), new Vector3(2, 0, -8));
        game.Add(heavy, mission);
        game.Step();

        Hover(game, OnScreen(game, heavy.AimPoint));
        Assert.Same(heavy, Router(game).HoveredEntity);
        Assert.Contains("stun", squad.DescribeTargetAction(heavy)?.Hint);

        Press(Key.Key2);
        Press(Key.C);
        game.Seconds(0.7);
        Press(Key.Key1);
        Assert.Equal("SILENT TAKEDOWN", squad.DescribeTargetAction(heavy)?.Text);
        Assert.Empty(game.Errors);
    }

    // --- The mission and its input, as the program joins them ---

    internal static MissionController Start(GameHost game, string missionId = "act2_m05")
    {
        // The mission is played with input enabled, and five frames pass before tests read its
        // squad.
        var mission = Scenes.Play(game, missionId, input: true);
        game.Step(5);
        return mission;
    }

    internal static UnifiedInputRouter Router(GameHost game) => (UnifiedInputRouter)game.Tree.GetFirstNodeInGroup("input_router");

    /// <summary>
    /// UnprojectPosition gives the viewport pixel position of a world point as seen by the root's
    /// camera.
    /// </summary>
    internal static Vector2 OnScreen(GameHost game, Vector3 point) => game.Root.GetCamera3D().UnprojectPosition(point);

    internal static GuardBrain AddGuard(GameHost game, Node parent, string name, Vector3 at, Vector3 facing, bool persuadable = false)
    {
        var guard = Scenes.Guard(name);
        // The override target is added before the guard enters the tree and keeps its default
        // bandwidth cost.
        if (persuadable) guard.AddChild(new NeuralOverrideTarget { Name = "NeuralOverrideTarget" });
        // Basis.LookingAt turns the facing direction into the guard's rotation at the given
        // position.
        guard.Transform = new Transform3D(Basis.LookingAt(facing, Vector3.Up), at);
        return game.Add(guard, parent);
    }

    internal static CivilianCrowdAgent AddCivilian(GameHost game, Node parent, Vector3 at, int bandwidthCost = 0)
    {
        var civilian = Scenes.Civilian();
        // A cost of 0 adds no override target, so such a civilian cannot be overridden.
        if (bandwidthCost > 0) civilian.AddChild(new NeuralOverrideTarget { Name = "NeuralOverrideTarget", BandwidthCost = bandwidthCost });
        civilian.Position = at;
        return game.Add(civilian, parent);
    }

    internal static void Press(Key key)
    {
        // A key press is sent as a down event followed by an up event on the same physical key.
        Godot.Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = true });
        Godot.Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Pressed = false });
    }

    internal static void Click(Vector2 at)
    {
        Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
    }

    internal static void Drag(Vector2 from, Vector2 to)
    {
        Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from });
        // The motion event between press and release, carrying Relative, is what turns the press
        // into a drag.
        Godot.Input.ParseInputEvent(new InputEventMouseMotion { Position = to, Relative = to - from });
        Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to });
    }

    internal static void Hover(GameHost game, Vector2 at)
    {
        // The motion has no button pressed, and the six steps let the router and cursor react to
        // the new position.
        Godot.Input.ParseInputEvent(new InputEventMouseMotion { Position = at });
        game.Step(6);
    }
}
