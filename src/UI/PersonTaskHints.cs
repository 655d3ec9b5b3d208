/*
 * Turns live mission people (squadmates, the boss, VIPs, residents, couriers, contacts, guards,
 * civilians and pods) into HUD hints that name the action the player should take, or null when
 * there is none. Resolve does the work: it first rejects invalid or hidden nodes, then tests the
 * node's type in a fixed sequence and reads that type's state together with the mission
 * controller. Collect runs Resolve over authored (node, order) pairs first and then over plain
 * people, keeping one hint per node. RequiresNonLethalCapture looks up the person's open authored
 * order and asks Resolve whether the result is a Subdue hint that must keep the target alive.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.World;
using Godot;

namespace CortexZero.UI;

/// <summary>How the player should touch a mission person. HUD guidance only — not gameplay truth.</summary>
public static class PersonTaskHints
{
    /// <summary>
    /// Returns false when no mission is running. Each PersonTasks entry is parsed and its path
    /// resolved under the mission node; the first entry that points at this person and has an
    /// incomplete objective becomes the order.
    /// </summary>
    public static bool RequiresNonLethalCapture(Node3D person)
    {
        MissionController? mission = MissionController.Current;
        if (mission == null)
            return false;

        MissionResource? data = mission.Mission;
        PersonTaskOrder? order = data == null
            ? null
            : data.PersonTasks
                .Select(PersonTaskOrder.Parse)
                .FirstOrDefault(o => mission.GetNodeOrNull<Node>(o.Path) == person && !mission.IsObjectiveComplete(o.Objective));

        PersonTaskHint? hint = Resolve(person, mission, order);
        // Only a Subdue hint counts here, so Revive, Tow, Persuade and the other kinds return
        // false even when KeepAlive is set.
        return hint != null && hint.Kind == PersonTaskKind.Subdue && hint.KeepAlive;
    }

    /// <summary>Build a hint for one runtime person. Returns null when there is nothing to click (dead, finished, hostile guard).</summary>
    public static PersonTaskHint? Resolve(Node3D person, MissionController mission, PersonTaskOrder? order = null)
    {
        // Freed, queued or hidden nodes and a finished mission all produce null before any type
        // test, so the branches below only read live nodes.
        if (!GodotObject.IsInstanceValid(person) || person.IsQueuedForDeletion() || !person.IsVisibleInTree() || mission.IsFinished)
            return null;
        // An authored order whose objective is already complete suppresses the hint whatever the
        // node's type.
        if (order != null && mission.IsObjectiveComplete(order.Objective))
            return null;

        // Each branch returns, so the first type that matches decides the hint. In this branch the
        // order is ignored, and a squadmate gets a hint only while downed.
        if (person is EnforcerAgent downedAlly)
        {
            return downedAlly.Health.IsDowned
                ? new PersonTaskHint(downedAlly, PersonTaskKind.Revive, downedAlly.Callsign, "Click with a living squadmate", true)
                : null;
        }

        if (person is VesperBossAi boss)
        {
            // A boss is hinted only if it must be captured alive, is not cloaked, is not dead and
            // has not been evacuated.
            if (!boss.MustCaptureAlive || boss.IsCloaked || boss.State == VesperState.Dead || boss.IsEvacuated)
                return null;
            // The boss moves from Subdue to Tow once subdued, and the tow label names the
            // stretcher carrier when there is one.
            if (boss.State != VesperState.Subdued)
            {
                return new PersonTaskHint(boss, PersonTaskKind.Subdue, boss.BossName,
                    "Stun-Tether or stagger, then takedown", true);
            }
            EnforcerAgent? carrier = boss.Stretcher?.Carrier;
            return new PersonTaskHint(boss, PersonTaskKind.Tow, boss.BossName,
                carrier != null ? $"{carrier.Callsign} → dropship pad" : "Click to tow to dropship pad", true);
        }

        if (person is CaptiveVip vip)
        {
            if (vip.Health.IsDead || vip.IsEvacuated)
                return null;
            // A living VIP moves through Isolate, then Subdue once isolated, then Tow once
            // subdued.
            if (!vip.Health.IsSubdued)
            {
                if (!vip.IsIsolated)
                {
                    return new PersonTaskHint(vip, PersonTaskKind.Isolate, vip.DisplayName,
                        "Persuade waiter or use gala PA", true);
                }
                return new PersonTaskHint(vip, PersonTaskKind.Subdue, vip.DisplayName,
                    "Stun-Tether or silent takedown", true);
            }
            EnforcerAgent? carrier = vip.Stretcher?.Carrier;
            return new PersonTaskHint(vip, PersonTaskKind.Tow, vip.DisplayName,
                carrier != null ? $"{carrier.Callsign} → extraction" : "Click to tow to extraction", true);
        }

        if (person is Resident resident)
        {
            // A resident shows Calm while Panicking and Escort in any other state until it is Safe
            // or its own objective is done.
            if (resident.State == ResidentState.Safe || mission.IsObjectiveComplete(resident.ObjectiveId))
                return null;
            return resident.State != ResidentState.Panicking
                ? new PersonTaskHint(resident, PersonTaskKind.Escort, resident.DisplayName,
                    "Lead to FLOOD DRAIN 12-WEST", true)
                : new PersonTaskHint(resident, PersonTaskKind.Calm, resident.DisplayName,
                    "Click to calm; then escort to drain", true);
        }

        if (person is PaperGhostsCourier courier)
        {
            if (courier.Director.CaseSecured)
                return null;
            // The courier chain runs from Identify to Follow once identified, to distraction-prep
            // Follow once the signature is read, and to Swap once CanSwap is true. CaseSecured
            // ends it.
            return courier.Director.Identified
                ? (courier.Director.SignatureRead
                    ? (courier.Director.CanSwap
                        ? new PersonTaskHint(courier, PersonTaskKind.Swap, "AMBER-CASE COURIER", "Click from behind, concealed", true)
                        : new PersonTaskHint(courier, PersonTaskKind.Follow, "AMBER-CASE COURIER", "Keep distance; prepare the distraction", true))
                    : new PersonTaskHint(courier, PersonTaskKind.Follow, "AMBER-CASE COURIER", "Click to follow at a safe distance", true))
                : new PersonTaskHint(courier, PersonTaskKind.Identify, "AMBER-CASE COURIER", "Click concealed to observe and follow", true);
        }

        if (person is PaperGhostsContact handler)
        {
            if (handler.IsOverridden || handler.Director.CaseSecured)
                return null;
            // The contact is always offered as Persuade, but the text only invites action when the
            // signature is read and the "forge" objective is complete.
            return new PersonTaskHint(handler, PersonTaskKind.Persuade, handler.ContactName,
                handler.Director.SignatureRead && mission.IsObjectiveComplete("forge")
                    ? "Cipher · click to arrange distraction"
                    : "Wait until the decoy is forged", true);
        }

        if (person is GuardBrain guard)
        {
            // This medevac check runs before the IsAlive test, so a guard ready for evacuation
            // still gets a Tow hint even when not alive.
            if (guard.Medevac is { IsReadyForEvac: true } evac)
            {
                EnforcerAgent? carrier = evac.Stretcher?.Carrier;
                return new PersonTaskHint(guard, PersonTaskKind.Tow, guard.DisplayName,
                    carrier != null ? $"{carrier.Callsign} → CONCORDANCE MEDEVAC" : "Click to tow to CONCORDANCE MEDEVAC", true);
            }
            if (!guard.IsAlive)
                return null;
            // An authored order takes precedence here. A Persuade order on a guard that is already
            // overridden turns into Escort under the order's name.
            if (order != null)
            {
                return order.Kind == PersonTaskKind.Persuade && guard.IsOverridden
                    ? new PersonTaskHint(guard, PersonTaskKind.Escort, order.Name, "Lead to the biometric gate", true)
                    : new PersonTaskHint(guard, order.Kind, order.Name, order.Instruction, true);
            }
            // If the override and neutralize objectives share an id, killing the guard also
            // completes it, so the text allows lethal force and keepAlive is false.
            if (!guard.IsOverridden && !string.IsNullOrEmpty(guard.ObjectiveOnOverride) && !mission.IsObjectiveComplete(guard.ObjectiveOnOverride))
            {
                return new PersonTaskHint(guard, PersonTaskKind.Persuade, guard.DisplayName,
                    guard.ObjectiveOnOverride == guard.ObjectiveOnNeutralized
                        ? "Or subdue · lethal force also counts"
                        : "Use Persuadertron; keep target alive",
                    keepAlive: guard.ObjectiveOnOverride != guard.ObjectiveOnNeutralized);
            }
            // Guards spawned as allies are marked Protect until the "hold" objective is complete.
            return guard.SpawnAsAlly && !mission.IsObjectiveComplete("hold")
                ? new PersonTaskHint(guard, PersonTaskKind.Protect, guard.DisplayName, "Keep freed defenders alive", true)
                : null;
        }

        if (person is CivilianCrowdAgent crowd)
        {
            if (!crowd.IsAlive || crowd.IsOverridden)
                return null;
            if (order != null)
                return new PersonTaskHint(crowd, order.Kind, order.Name, order.Instruction, true);
            // A civilian who is not Held gets Protect only when the mission defines a
            // civilian-death fail reason; otherwise the result is null.
            if (crowd.State != CivilianState.Held)
            {
                return string.IsNullOrEmpty(mission.CivilianDeathFailReason)
                    ? null
                    : new PersonTaskHint(crowd, PersonTaskKind.Protect, "CITIZEN", "Keep out of crossfire", true);
            }
            return new PersonTaskHint(crowd, PersonTaskKind.Rescue, "CITIZEN", "Use Counter-Persuadertron beacon", true);
        }

        if (person is CarryablePod box)
        {
            // A pod needs an authored order, must be unlocked and must not yet be delivered.
            if (!box.IsUnlocked || box.IsDelivered || order == null)
                return null;
            EnforcerAgent? carrier = box.Carrier;
            return new PersonTaskHint(box, PersonTaskKind.Tow, order.Name,
                carrier != null ? $"{carrier.Callsign} → loading bay" : order.Instruction, true);
        }

        // Any other node type is hinted only through an authored order.
        return order != null
            ? new PersonTaskHint(person, order.Kind, order.Name, order.Instruction, true)
            : null;
    }

    /// <summary>
    /// Returns at most one hint per node. Authored orders win over the order-free fallback for the
    /// same node.
    /// </summary>
    public static IReadOnlyList<PersonTaskHint> Collect(MissionController mission,
        IEnumerable<Node3D> people, IEnumerable<(Node3D Node, PersonTaskOrder Order)> authored)
    {
        Dictionary<Node3D, PersonTaskHint> byPerson = new();

        foreach ((Node3D node, PersonTaskOrder order) in authored)
        {
            // A node is skipped only after it already has a hint. If its first authored order
            // resolves to null, for example because the objective is done, a later authored pair
            // for the same node still gets a chance.
            if (byPerson.ContainsKey(node))
                continue;
            PersonTaskHint? hint = Resolve(node, mission, order);
            if (hint != null)
                byPerson[node] = hint;
        }

        foreach (Node3D node in people)
        {
            // A person whose authored orders all resolved to null is tried again here without an
            // order.
            if (byPerson.ContainsKey(node))
                continue;
            PersonTaskHint? hint = Resolve(node, mission, null);
            if (hint != null)
                byPerson[node] = hint;
        }

        return byPerson.Values.ToArray();
    }
}
