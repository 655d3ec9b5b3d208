using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Persuadertron;
using CortexZero.UI;
using CortexZero.World;
using Godot;

namespace CortexZero.Squad;

/// <summary>
/// The mission's player squad: spawns one Enforcer per callsign of the mission, keeps the roster and
/// the selection, and hands the input router's squad signals on to the agents. It sits under the
/// MissionController, which finds it as its Squad; everything else finds it in "squad_manager".
/// </summary>
public partial class SquadManager : Node3D
{
    [Signal] public delegate void AgentAddedEventHandler(EnforcerAgent agent);
    [Signal] public delegate void SelectionChangedEventHandler();

    /// <summary>One agent scene per callsign; {0} is the callsign.</summary>
    [Export] public string AgentScenePath { get; set; } = "res://scenes/entities/squad/{0}.tscn";

    /// <summary>Roster order, downed and dead agents included; joiners are appended.</summary>
    public List<EnforcerAgent> Agents { get; } = new();
    public IEnumerable<EnforcerAgent> LivingAgents => Agents.Where(a => IsInstanceValid(a) && a.IsAlive);
    public List<EnforcerAgent> Selected { get; } = new();
    /// <summary>The lead: the first living selected agent, else the first living one.</summary>
    public EnforcerAgent PrimaryAgent => Selected.FirstOrDefault(a => a.IsAlive) ?? LivingAgents.FirstOrDefault();

    private static readonly Color Refused = new("#FF1E42");
    private UnifiedInputRouter _router;
    // A copy, so orders that change the selection don't disturb the loop.
    private List<EnforcerAgent> LivingSelected => Selected.Where(a => a.IsAlive).ToList();

    public override void _EnterTree()
    {
        AddToGroup("squad_manager");
    }

    /// <summary>Runs before the MissionController's _Ready, so the squad stands before navigation is ready.</summary>
    public override void _Ready()
    {
        var callsigns = (MissionController.Current?.Mission ?? GameManager.Instance?.ActiveMission)?.Squad ?? Array.Empty<string>();
        for (int i = 0; i < callsigns.Length; i++)
        {
            // Each agent loads its own loadout and cyberware in its _Ready.
            if (GD.Load<PackedScene>(string.Format(AgentScenePath, callsigns[i]))?.Instantiate() is not EnforcerAgent agent) continue;
            agent.Position = Slot(i, callsigns.Length);
            AddChild(agent);
            Register(agent);
        }
        if (Agents.Count > 0) Select(Agents[0]);

        _router = GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter;
        if (_router == null) return;
        _router.GroundMoveRequested += OnGroundMove;
        _router.EntityTargeted += OnEntityTargeted;
        _router.AgentSelectRequested += (agent, additive) => Select((EnforcerAgent)agent, additive);
        _router.SelectAgentIndexRequested += i => { if (i < Agents.Count) Select(Agents[i]); };
        _router.SelectAllRequested += SelectAll;
        _router.StanceToggleRequested += ToggleStanceSelected;
        _router.CycleWeaponRequested += () => { foreach (var a in LivingSelected) a.CycleWeapon(); };
        _router.AbilityRequested += () => { foreach (var a in LivingSelected) a.ActivateAbility(); };
        _router.StimRequested += kind => { foreach (var a in LivingSelected) a.Stim((StimKind)kind); };
        _router.NeuralReleaseRequested += entity => (GetTree().GetFirstNodeInGroup("persuadertron") as PersuadertronSystem)
            ?.TryReleaseTarget(entity.GetNode<NeuralOverrideTarget>("NeuralOverrideTarget"));
        _router.FocusRequested += () => { if (PrimaryAgent is { } lead) _router.RequestCameraFocus(lead.GlobalPosition); };
        _router.TacticalSlowMoToggled += () => TimeScaleController.Instance.ToggleSlowMo();
    }

    /// <summary>A joiner not yet in the tree: it readies at the position, then the HUD and tutorial hear of it.</summary>
    public void AddAgent(EnforcerAgent agent, Vector3 position)
    {
        agent.Position = ToLocal(position);
        AddChild(agent);
        Register(agent);
        EmitSignal(SignalName.AgentAdded, agent);
    }

    private void Register(EnforcerAgent agent)
    {
        Agents.Add(agent);
        // Downed and neutralized agents drop out of the selection.
        agent.Died += () => { if (Selected.Remove(agent)) EmitSignal(SignalName.SelectionChanged); };
    }

    /// <summary>Selecting a downed agent sends a squadmate to revive it instead.</summary>
    public void Select(EnforcerAgent agent, bool additive = false)
    {
        if (!Agents.Contains(agent)) return;
        if (agent.IsDowned) Interact(agent, Selected.Count > 0 ? LivingSelected : LivingAgents);
        else if (agent.IsAlive) SetSelection(additive ? Selected.Append(agent) : new[] { agent });
    }

    public void SelectAll() => SetSelection(LivingAgents);

    /// <summary>Selects the agents whose head point projects into the rect; a box that catches nobody changes nothing.</summary>
    public void SelectInScreenRect(Camera3D camera, Rect2 rect, bool additive)
    {
        var boxed = LivingAgents.Where(a => !camera.IsPositionBehind(a.GlobalPosition + Vector3.Up)
            && rect.HasPoint(camera.UnprojectPosition(a.GlobalPosition + Vector3.Up))).ToList();
        if (boxed.Count == 0) return;
        SetSelection(additive ? Selected.Concat(boxed) : boxed);
    }

    private void SetSelection(IEnumerable<EnforcerAgent> agents)
    {
        var next = agents.Distinct().ToList();
        foreach (var a in Selected) a.SetSelected(false);
        Selected.Clear();
        Selected.AddRange(next);
        foreach (var a in Selected) a.SetSelected(true);
        EmitSignal(SignalName.SelectionChanged);
    }

    /// <summary>The selection follows the lead's stance, so it stays in step.</summary>
    public void ToggleStanceSelected()
    {
        var stance = PrimaryAgent?.CurrentStance == AgentStance.CombatDrawn ? AgentStance.Holstered : AgentStance.CombatDrawn;
        foreach (var a in LivingSelected) a.SetStance(stance);
    }

    private void OnGroundMove(Vector3 position, bool queueWaypoint)
    {
        var movers = LivingSelected;
        for (int i = 0; i < movers.Count; i++) movers[i].IssueMoveOrder(position + Slot(i, movers.Count), queueWaypoint);
    }

    /// <summary>A lone agent gets the point itself; a group forms a 2-wide grid 1.4 m apart around it.</summary>
    private static Vector3 Slot(int index, int count) =>
        count == 1 ? Vector3.Zero : new Vector3(index % 2 - 0.5f, 0f, index / 2 - 0.5f) * 1.4f;

    /// <summary>Marked destinations spread the selection into slots, things to use get one agent, and
    /// targets get every selected agent that would take the attack order.</summary>
    private void OnEntityTargeted(Node3D entity)
    {
        bool force = _router.IsForceFireHeld;
        var squad = LivingSelected;
        if (!force && entity is IMoveOrderTarget spot)
        {
            var movers = squad.Where(a => entity is not ExtractionZone || MissionController.Current?.StaysBehind(a) != true).ToList();
            for (int i = 0; i < movers.Count; i++) movers[i].IssueMoveOrder(spot.ArrivalPosition(i, movers.Count));
            return;
        }
        if (!force && entity is IInteractable it && (squad.Any(it.CanInteract) || entity is not ITargetable { IsAlive: true }))
        {
            Interact(it, squad);
            return;
        }
        if (entity is not ITargetable { IsAlive: true } target) return;
        var attackers = squad.Where(a => WouldAttack(a, target, force)).ToList();
        if (attackers.Count == 0) EventBus.CommandRejected();
        foreach (var a in attackers) a.IssueAttackOrder(target, force);
    }

    /// <summary>The nearest able agent not busy with another interaction walks over; an agent already on it stays.</summary>
    private static void Interact(IInteractable it, IEnumerable<EnforcerAgent> candidates)
    {
        var able = candidates.Where(it.CanInteract).ToList();
        if (able.Any(a => a.InteractTarget == it)) return;
        var pick = able.OrderBy(a => a.CurrentOrder == AgentOrder.Interact).ThenBy(a => a.GlobalPosition.DistanceTo(it.InteractionPoint)).FirstOrDefault();
        if (pick == null) EventBus.CommandRejected();
        else pick.IssueInteractOrder(it);
    }

    /// <summary>Mirrors EnforcerAgent's own refusals, so an agent that would refuse keeps its current order.</summary>
    private static bool WouldAttack(EnforcerAgent a, ITargetable t, bool force) =>
        t.Body is DestructibleWall wall ? wall.CanDamageWith(a.EquippedWeapon)
        : force || (Hostility.AreHostile(Faction.Player, t.Faction) || Persuades(a, t))
            && (!PersonTaskHints.RequiresNonLethalCapture(t.Body) || a.Loadout.Any(w => w.IsNonLethal && !w.IsPersuadertron));

    private static bool Persuades(EnforcerAgent a, ITargetable t) =>
        a.EquippedWeapon is { IsPersuadertron: true } && t.Body.GetNodeOrNull<NeuralOverrideTarget>("NeuralOverrideTarget") is { IsConverted: false };

    /// <summary>What a click on the target would do for the selection, or null for nothing. Called every frame.</summary>
    public TargetAction? DescribeTargetAction(Node3D target)
    {
        if (!IsInstanceValid(target) || target.IsQueuedForDeletion() || !target.IsVisibleInTree()) return null;
        var squad = LivingSelected;
        var accent = PrimaryAgent?.AccentColor ?? Colors.White;
        if (target is EnforcerAgent ally)
            return ally.IsDowned ? (LivingAgents.Any(ally.CanInteract) ? new TargetAction(ally.Prompt, new Color("#3DDC97"), "a squadmate runs over", TargetCursor.Revive) : null)
                : ally.IsAlive ? new TargetAction(ally.Callsign.ToUpperInvariant(), ally.AccentColor, null, TargetCursor.Select) : null;
        if (_router?.IsForceFireHeld == true)
            return target is ITargetable { IsAlive: true } forced && squad.Any(a => WouldAttack(a, forced, true))
                ? new TargetAction("FORCE FIRE", Refused, null, TargetCursor.Attack) : null;
        if (target is IMoveOrderTarget spot) return new TargetAction(spot.MoveLabel, accent, spot.MoveHint, TargetCursor.Move);
        if (target is IInteractable it && squad.Any(it.CanInteract))
            return new TargetAction(it.Prompt, accent, (it as HackableTerminal)?.SyncStatus, it switch
            {
                HackableTerminal => TargetCursor.Hack,
                PaperGhostsContact => TargetCursor.Persuade,
                GuardBrain or VesperBossAi or CaptiveVip or CarryablePod => TargetCursor.Grab,
                _ => TargetCursor.Select,
            });
        if (target is HackableTerminal term)
            return term.IsUsed && !term.Reusable ? null : new TargetAction(term.Prompt, Refused,
                term.IsLocked ? "locked" : term.RequiredCallsign != "" ? term.RequiredCallsign + " only" : term.SyncStatus, TargetCursor.Pointer);
        if (target is not ITargetable { IsAlive: true } t) return null;

        var attackers = squad.Where(a => WouldAttack(a, t, false)).ToList();
        if (t.Body is DestructibleWall wall)
            return attackers.Count > 0 ? new TargetAction(wall.TargetName, accent, wall.WeaponRequirement, TargetCursor.Attack)
                : new TargetAction(wall.RequiresHeavyOrdnance ? "GAUSS REQUIRED" : "FIREARM REQUIRED", Refused, wall.WeaponRequirement, TargetCursor.Pointer);
        bool keepAlive = PersonTaskHints.RequiresNonLethalCapture(target);
        if (attackers.Count == 0)
            return keepAlive && squad.Count > 0 ? new TargetAction("STUN-TETHER REQUIRED", Refused, "keep the target alive", TargetCursor.Pointer) : null;
        if (keepAlive) return new TargetAction("SUBDUE", accent, "non-lethal weapon", TargetCursor.Attack);
        if (attackers.Any(a => Persuades(a, t))) return new TargetAction("PERSUADE", accent, null, TargetCursor.Persuade);
        // The grapple conditions of EnforcerAgent.UpdateAttack.
        if (t.Body is ITakedownable k && k.CanBeTakenDown && attackers.Any(a => (a.CurrentStance == AgentStance.Holstered || k.TakedownIgnoresStance)
                && a.EquippedWeapon is not ({ IsPersuadertron: true } or { IsNonLethal: true })))
            return new TargetAction("SILENT TAKEDOWN", accent, null, TargetCursor.Takedown);
        if (t.Body is GuardBrain { CanBeBrawled: true } && attackers.Any(a => a.EquippedWeapon == null
                && a.GlobalPosition.DistanceTo(t.Body.GlobalPosition) <= EnforcerAgent.BrawlRange))
            return new TargetAction("BRAWL", accent, null, TargetCursor.Takedown);
        if (!attackers.Any(a => a.Weapons.InRange(t) && (a.Weapons.HasLineOfSight(t) || a.Weapons.CanPinBehindCover(t))))
            return new TargetAction("NO SHOT", Refused, "out of range or line of sight", TargetCursor.Pointer);
        // Heavies and harmonizers shrug off a grab until something stuns them.
        if (t.Body is GuardBrain { TakedownImmune: true, IsWalker: false, CanBeTakenDown: false })
            return new TargetAction("ARMOURED", accent, "stun him first for a takedown", TargetCursor.Attack);
        return new TargetAction("ATTACK", accent, "click again to focus fire", TargetCursor.Attack);
    }
}
