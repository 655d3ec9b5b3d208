/*
 * Scripted gameplay checks that stage a scene, drive squad and guard nodes directly, wait on
 * conditions and throw an exception with a descriptive message when an expectation fails, logging
 * an "ok:" line when it passes. Each check first isolates the case it tests, usually by disabling
 * other enemies' processing and teleporting agents. The async checks put back what they changed in
 * finally blocks: saved process modes, agent positions, weapons and stances. Several steps depend
 * on order: seeding combat with a tiny hit, clearing recorded hits, then waiting for fresh shots.
 * EnforcerAgent.GhostMode is set back to true whenever a check finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.World;
using Godot;

namespace CortexZero.Core;

/// <summary>Scripted in-game regression checks for squad gameplay.</summary>
public partial class DevAutopilot : Node
{
    private int _loudTick;

    private SceneTree Tree => GetTree();

    private async Task RunAutofire()
    {
        // The autofire run freezes every guard so only the squad acts and the two alley guards
        // stay where they are placed.
        EnforcerAgent.GhostMode = true;
        foreach (var guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>())
        {
            guard.ProcessMode = ProcessModeEnum.Disabled;
        }
        var target = Find<GuardBrain>("AlleyGuard1");
        var backup = Find<GuardBrain>("AlleyGuard2");
        // The two guards stand 10 units apart on Z, so the backup can be engaged separately once
        // the target drops.
        target.GlobalPosition = new Vector3(-40f, 0f, -5f);
        backup.GlobalPosition = new Vector3(-40f, 0f, 5f);
        target.Health.Configure(10000f, 0f);
        backup.Health.Configure(10000f, 0f);
        var damage = new Dictionary<EnforcerAgent, float>();
        // Records the latest amount each Enforcer dealt, so each agent's entry is overwritten by
        // its newest hit. Hits with a null or non-agent source are ignored.
        target.Health.Damaged += (amount, source) =>
        {
            if (source is EnforcerAgent agent) damage[agent] = amount;
        };

        var agents = Squad.Agents.ToArray();
        for (int i = 0; i < agents.Length; i++)
        {
            var agent = agents[i];
            agent.StopOrders();
            // Agents are spaced 2 units apart at x = -43, -41, -39 and -37, all a few units from
            // the target at x = -40.
            agent.GlobalPosition = new Vector3(-43 + i * 2, 0f, 0f);
            // The weapon is duplicated so setting damage, accuracy and noise changes only this
            // agent's copy. With Damage = 1, the expected hits are 1 or 2 on autofire and 1.35 or
            // 2.7 when focused.
            var controlled = (WeaponResource)GameManager.Instance.GetWeapon("pkd_blaster").Duplicate(false);
            controlled.Damage = 1f;
            controlled.Accuracy = 1f;
            controlled.NoiseRadius = 0f;
            agent.GrantWeapon(controlled);
            agent.SetStance(AgentStance.CombatDrawn);
        }

        // Select everyone and damage the target once so all four begin autofire.
        Action("select_all");
        // This seed hit is attributed to agents[0], so the handler may record its 0.01 for that
        // agent. The Clear on the next line stops it from satisfying the wait or failing the
        // damage check.
        target.Health.ApplyDamage(0.01f, 1f, false, agents[0]);
        damage.Clear();
        await WaitFor(() => agents.All(damage.ContainsKey), 10.0, "all four selected Enforcers auto-fire");
        // Selecting everyone must not by itself set a focus target.
        if (agents.Any(a => !a.IsSelected || a.FocusTarget != null))
            throw new Exception("autofire must work with everyone selected without creating focus orders");
        if (damage.Values.Any(d => !Mathf.IsEqualApprox(d, 1f) && !Mathf.IsEqualApprox(d, 2f)))
            throw new Exception("autofire must use base damage (or a normal critical hit)");
        Log("ok: all four selected Enforcers auto-fire at base damage");

        // One click on the enemy: all four focus it and every shot uses focused damage.
        ((TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig")).SnapTo(target.GlobalPosition);
        // The short wait follows the camera snap, before the target's aim point is projected to
        // screen coordinates for the click.
        await Wait(0.2);
        Click(Screen(target.AimPoint), MouseButton.Left);
        if (agents.Any(a => a.FocusTarget != target)) throw new Exception("one enemy click must focus all four selected Enforcers");
        damage.Clear();
        await WaitFor(() => agents.All(damage.ContainsKey), 10.0, "all focused Enforcers land a shot");
        // 1.35 is base damage 1 × 1.35, and 2.7 is the same hit doubled as a critical.
        if (damage.Values.Any(d => !Mathf.IsEqualApprox(d, 1.35f) && !Mathf.IsEqualApprox(d, 2.7f)))
            throw new Exception("player focus fire must deal 35% more damage than autofire, including critical hits");
        Log("ok: one enemy click directs all four Enforcers and deals +35% damage");

        // When the selected focus target drops, the whole group autonomously resumes normal combat.
        var resumed = new HashSet<EnforcerAgent>();
        backup.Health.Damaged += (_, source) =>
        {
            if (source is EnforcerAgent agent) resumed.Add(agent);
        };
        // A fresh hit on the backup, credited to an agent, gives the squad a new fight to continue
        // once the focused target dies.
        backup.Health.ApplyDamage(0.01f, 1f, false, agents[0]);     // begin a fresh battle
        // The starting hit is cleared so it is not taken for a resumed shot.
        resumed.Clear();
        // The killing blow has a null source, so neither handler records it as squad fire.
        target.Health.ApplyDamage(99999f, 1f, false, null);
        await WaitFor(() => agents.All(resumed.Contains), 10.0, "selected squad resumes autofire after focus target drops");
        if (agents.Any(a => a.FocusTarget != null)) throw new Exception("focus must clear after a target drops");
        Log("ok: selected squad resumes autofire after its focus target drops");
    }

    /// <summary>
    /// Checks that a keep-alive cadet can be captured with one click. Every other guard and the
    /// boss are paused, and each living agent's position, weapon index and stance are saved for the
    /// finally block.
    /// </summary>
    private async Task CheckCadetCaptureClick(GuardBrain cadet)
    {
        var mission = MissionController.Current;
        var enemies = mission.Descendants<Node>()
            .Where(n => n != cadet && (n is GuardBrain or VesperBossAi))
            .Select(n => (node: n, mode: n.ProcessMode)).ToArray();
        var agents = Squad.LivingAgents.Select(a => (agent: a, position: a.GlobalPosition,
            weapon: a.ActiveWeaponIndex, stance: a.CurrentStance)).ToArray();
        // The starting health is kept so the check can prove that nothing during the capture dealt
        // lethal damage.
        float health = cadet.Health.Health;
        try
        {
            // Isolate the player command from the rest of the mission's enemies.
            foreach (var entry in enemies) entry.node.ProcessMode = ProcessModeEnum.Disabled;
            for (int i = 0; i < agents.Length; i++)
            {
                var agent = agents[i].agent;
                agent.StopOrders();
                // Agents form a row 3 units along +Z from the post, with x offsets of -1.1, 0, 1.1
                // and so on for i = 0, 1, 2.
                agent.GlobalPosition = NavNear(cadet.PostPosition + new Vector3((i - 1) * 1.1f, 0f, 3f));
                agent.Velocity = Vector3.Zero;
                agent.EquipWeapon(0);
                agent.SetStance(AgentStance.CombatDrawn);
            }

            // The first agent whose loadout has no capture weapon (non-lethal and not the
            // Persuadertron) is used to test the warning preview. The step is skipped if every
            // agent carries one.
            var lethalOnly = agents.Select(a => a.agent).FirstOrDefault(a =>
                !a.Loadout.Any(w => w.IsNonLethal && !w.IsPersuadertron));
            if (lethalOnly != null)
            {
                Squad.Select(lethalOnly, false);
                if (Squad.DescribeTargetAction(cadet)?.Text != "STUN-TETHER REQUIRED")
                    throw new Exception("a lethal-only selection must explain the missing capture weapon");
            }
            Squad.SelectAll();
            if (Squad.DescribeTargetAction(cadet)?.Text != "SUBDUE")
                throw new Exception("keep-alive cadets must preview SUBDUE with mixed squad weapons");
            EnforcerAgent.GhostMode = false;   // let the cadet return fire during the capture
            await ClickMissionTarget(cadet);
            foreach (var item in agents)
            {
                // Agents carrying a capture weapon must target the cadet with a non-lethal weapon
                // equipped. All other agents must not target the cadet at all.
                bool cleared = item.agent.Loadout.Any(w => w.IsNonLethal && !w.IsPersuadertron)
                    ? item.agent.AttackTarget == cadet && item.agent.EquippedWeapon is { IsNonLethal: true }
                    : item.agent.AttackTarget != cadet;
                if (!cleared) throw new Exception("capture click must equip tethers and exclude lethal squadmates");
            }
            await WaitFor(() => !cadet.IsAlive, 15.0, "one mixed-squad click subdues the defending cadet with Stun-Tethers");
            // The cadet must end subdued, not dead, and at exactly its starting health, which
            // shows its return fire never turned the order into lethal damage.
            if (!cadet.Health.IsSubdued || cadet.Health.IsDead || cadet.Health.Health != health)
                throw new Exception("return fire must never turn the capture order into lethal damage");
            Log("ok: mixed-squad SUBDUE click equips tethers and knocks out alive without lethal friendly fire");
        }
        finally
        {
            EnforcerAgent.GhostMode = true;
            foreach (var item in agents)
            {
                item.agent.StopOrders();
                item.agent.GlobalPosition = item.position;
                item.agent.Velocity = Vector3.Zero;
                item.agent.EquipWeapon(item.weapon);
                item.agent.SetStance(item.stance);
            }
            foreach (var entry in enemies) entry.node.ProcessMode = entry.mode;
        }
    }

    /// <summary>
    /// Tests the cadet's defence at its post. Vance is placed in front of the post to provoke fire,
    /// then moved away, then approaches from behind while concealed. Every other guard and the boss
    /// are paused, except any node that is Vance or an ancestor of Vance.
    /// </summary>
    private async Task CheckCadetPostDefense(GuardBrain cadet, EnforcerAgent vance)
    {
        var mission = MissionController.Current;
        var paused = mission.Descendants<Node>().Where(n => (n is GuardBrain or VesperBossAi) &&
            n != cadet && n != vance && !n.IsAncestorOf(vance))
            .Select(n => (node: n, mode: n.ProcessMode)).ToArray();
        var original = vance.GlobalPosition;
        var stance = vance.CurrentStance;
        int weaponIndex = vance.ActiveWeaponIndex;
        int shots = 0;
        // A named local function gives an identical delegate, so the same handler can be
        // unsubscribed in the finally block.
        void Shot(bool _) => shots++;
        cadet.Weapons.Fired += Shot;
        try
        {
            foreach (var entry in paused) entry.node.ProcessMode = ProcessModeEnum.Disabled;
            vance.StopOrders();
            vance.GrantWeapon(GameManager.Instance.GetWeapon("stun_tether"));
            vance.SetStance(AgentStance.CombatDrawn);
            // Godot treats -Z as a node's forward direction, so Vance stands 3 units in front of
            // the post.
            var facing = -cadet.GlobalBasis.Z;
            vance.GlobalPosition = NavNear(cadet.PostPosition + facing * 3f);
            vance.Velocity = Vector3.Zero;
            EnforcerAgent.GhostMode = false;
            // The stun pool is captured before combat. An unchanged value afterwards shows that
            // squad autofire did not wear the cadet down.
            float stun = cadet.Health.StunPool;
            await WaitFor(() => cadet.State == GuardState.Combat && shots > 0,
                10.0, "cadet detects and fires at an armed Enforcer in front of the post");
            // While defending, the cadet must fire but stay within 1.2 units of its post, refuse
            // takedowns and remain non-hostile to the player.
            if (cadet.State != GuardState.Combat || cadet.CanBeTakenDown || cadet.IsHostileToPlayer ||
                cadet.GlobalPosition.DistanceTo(cadet.PostPosition) > 1.2f ||
                cadet.Health.StunPool != stun)
                throw new Exception("local defense must block silent takedowns, hold position and retain autofire protection");

            vance.GlobalPosition = original;
            vance.Velocity = Vector3.Zero;
            vance.StopOrders();
            EnforcerAgent.GhostMode = true;
            // With Vance back at his starting position, the cadet must fall back to Suspicious
            // rather than pursue.
            await WaitFor(() => cadet.State == GuardState.Suspicious && !cadet.CanBeTakenDown,
                5.0, "cadet drops a lost target without pursuit");

            // Once unseen behind the post, the defensive state must clear
            // and the rear takedown must work again.
            facing = -cadet.GlobalBasis.Z;
            vance.SetStance(AgentStance.LowProfileConcealed);
            await Wait(2.0);
            // Forward is read again after the 2-second wait because the cadet may have turned.
            // Vance is then placed 2.5 units directly behind it.
            facing = -cadet.GlobalBasis.Z;
            vance.GlobalPosition = NavNear(cadet.PostPosition - facing * 2.5f);
            vance.Velocity = Vector3.Zero;
            EnforcerAgent.GhostMode = false;
            await Wait(1.0);
            // The message includes state, suspicion, positions, facing and line of sight to help
            // diagnose why the rear takedown stayed blocked.
            if (cadet.State != GuardState.Unaware || !cadet.CanBeTakenDown)
                throw new Exception($"unseen takedown: state={cadet.State}, suspicion={cadet.Sensor.Suspicion}, guard={cadet.GlobalPosition}, facing={-cadet.GlobalBasis.Z}, agent={vance.GlobalPosition}, seen={cadet.Sensor.CanSee(vance.AimPoint, out _)}");
            Log("ok: cadet fires on visible armed threats, stays at post, ignores allied autofire and allows unseen takedowns");
        }
        finally
        {
            EnforcerAgent.GhostMode = true;
            vance.GlobalPosition = original;
            vance.Velocity = Vector3.Zero;
            vance.StopOrders();
            vance.EquipWeapon(weaponIndex);
            vance.SetStance(stance);
            cadet.Weapons.Fired -= Shot;
            foreach (var entry in paused) entry.node.ProcessMode = entry.mode;
        }
    }

    /// <summary>
    /// Probes the extraction zone with fixed points. A point at stretcher hover height above the
    /// pad centre must count as inside. A point 0.1 beyond the radius, or 3.5 units above or below
    /// the centre, must count as outside.
    /// </summary>
    private void CheckCaptiveLandingZone()
    {
        var zone = MissionController.Current.Extraction;
        if (!zone.ContainsPayload(zone.GlobalPosition + Vector3.Up * HoverStretcher.HoverHeight) ||
            zone.ContainsPayload(zone.GlobalPosition + Vector3.Right * (zone.Radius + 0.1f)) ||
            zone.ContainsPayload(zone.GlobalPosition + Vector3.Up * 3.5f) ||
            zone.ContainsPayload(zone.GlobalPosition + Vector3.Down * 3.5f))
            throw new Exception("captive boarding must require the stretcher inside the circle on the pad's floor");
        Log("ok: captive boarding excludes stretchers outside the ring and on other floors");
    }

    /// <summary>
    /// Called while extraction is still in progress: the stretcher must be inside the zone and
    /// carry a label reporting the captive alive and aboard before the mission finishes.
    /// </summary>
    private void CheckCaptiveBoarded(HoverStretcher stretcher)
    {
        var mission = MissionController.Current;
        if (mission.IsFinished || !mission.Extraction.ContainsPayload(stretcher.GlobalPosition) ||
            !stretcher.Descendants<Label3D>().Any(label => label.Text.Contains("ALIVE · ABOARD")))
            throw new Exception("the living captive must visibly board before squad extraction completes");
    }

    private async Task RunCharacters()
    {
        EnforcerAgent.GhostMode = true;
        foreach (var name in new[] { "Vance", "Kovacs", "Vesper", "Cipher" })
        {
            var agent = Agent(name);
            var body = agent.Model.GetNode<Node3D>("BlenderCharacter");
            // Fewer than 15 mesh instances under the imported body counts as missing authored
            // meshes.
            if (body.FindChildren("*", "MeshInstance3D", true, false).Count < 15)
                throw new Exception($"{name}: missing authored body meshes");
            if (!body.IsAncestorOf(agent.WeaponModel))
                throw new Exception($"{name}: weapon is detached from the imported hand");
        }
        var guards = Tree.GetNodesInGroup("guards").OfType<GuardBrain>().ToArray();
        // Every archetype must be present, because later steps look up a heavy guard and two plain
        // guards.
        if (!guards.Any(g => g.IsHeavy) || !guards.Any(g => g.IsTechnician) || !guards.Any(g => g.IsHarmonizer))
            throw new Exception("character test needs every enemy archetype");
        foreach (var guard in guards)
        {
            var body = guard.GetNode<Node3D>("Model/BlenderCharacter");
            if (body.FindChild("Visor", true, false) is not MeshInstance3D)
                throw new Exception($"{guard.Name}: imported visor missing");
            // Technicians fail the check if any node named WeaponMesh_* is found anywhere under
            // their body.
            if (guard.IsTechnician && body.FindChildren("WeaponMesh_*", "Node3D", true, false).Count > 0)
                throw new Exception("unarmed technician should not gain a visible gun during the model swap");
        }
        Log("ok: all Enforcers and enemy archetypes use imported Blender body meshes and hand attachments");

        // Feet must stay planted while walking, running, turning and stopping.
        var resident = new Resident();
        // A resident is created only for the gait check and freed afterwards.
        Tree.CurrentScene.AddChild(resident);
        var civilian = Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>().First();
        foreach (CharacterBody3D walker in guards.Cast<CharacterBody3D>().Append(resident).Append(civilian).Append(Agent("Vance")))
            CheckGroundedGait(walker);
        resident.QueueFree();
        Log("ok: imported resident, civilian, guard and squad boots stay planted at walk/run speeds, through turns and stops");

        // Concealing hides the weapon, drawing shows it, and walking must
        // animate the imported leg joint.
        var vance = Agent("Vance");
        vance.SetStance(AgentStance.LowProfileConcealed);
        await Wait(0.2);
        if (vance.WeaponModel.IsVisibleInTree()) throw new Exception("concealed weapon remains visible");
        vance.SetStance(AgentStance.CombatDrawn);
        await Wait(0.2);
        if (!vance.WeaponModel.IsVisibleInTree()) throw new Exception("drawn weapon is hidden");
        var leg = (Node3D)vance.Model.GetNode("BlenderCharacter").FindChild("LegL", true, false);
        vance.IssueMoveOrder(vance.GlobalPosition + Vector3.Right * 5f, false);
        // The left leg joint must rotate more than 0.08 radians on X during the 5-unit move, which
        // shows the walk animation drives the imported skeleton.
        await WaitFor(() => Mathf.Abs(leg.Rotation.X) > 0.08f, 12.0, "imported hip joint animates while walking");
        vance.StopOrders();

        // Cloaking must make the imported body meshes translucent.
        var vesper = Agent("Vesper");
        if (!vesper.ActivateAbility()) throw new Exception("Vesper's cloak could not activate");
        await Wait(0.2);
        // Weapon meshes are excluded, so only body parts must reach the cloak's transparency of at
        // least 0.5.
        var bodyParts = vesper.Model.GetNode("BlenderCharacter").FindChildren("*", "MeshInstance3D", true, false)
            .OfType<MeshInstance3D>().Where(m => !vesper.WeaponModel.IsAncestorOf(m)).ToArray();
        if (bodyParts.Any(m => m.Transparency < 0.5f))
            throw new Exception("cloak did not reach imported body parts");
        Log("ok: conceal/draw, articulated walking and thermo-optic cloak work on the new models");

        // A neural override must recolour only the converted guard's visor.
        var target = guards.First(g => !g.IsHeavy && !g.IsHarmonizer && !g.IsTechnician);
        var other = guards.First(g => g != target && !g.IsHeavy && !g.IsHarmonizer && !g.IsTechnician);
        var visor = other.GetNode<Node3D>("Model/BlenderCharacter").FindChild("Visor", true, false) as MeshInstance3D;
        // The other guard's visor override reference is saved. If the converted guard edited a
        // shared material instead of its own copy, the reference or its colour would change here
        // as well.
        object? originalGlobal = visor!.MaterialOverride;
        target.OnNeuralOverride(Agent("Cipher"));
        var overridden = (target.GetNode("Model/BlenderCharacter").FindChild("Visor", true, false) as MeshInstance3D)!
            .MaterialOverride as StandardMaterial3D;
        // The converted visor's emission must be mostly green: G at least 0.8 and R at most 0.1.
        if (overridden == null || overridden.Emission.G < 0.8f || overridden.Emission.R > 0.1f ||
            visor.MaterialOverride != originalGlobal)
            throw new Exception("override colour should change only the converted guard's imported visor");

        // The imported figure needs articulated body nodes for the collapse.
        var heavy = guards.First(g => g.IsHeavy && g != target);
        var pelvis = heavy.GetNode("Model/BlenderCharacter").FindChild("Pelvis", true, false) as Node3D;
        heavy.Health.Subdue();
        // A pelvis height below 0.3 after subduing shows that the imported body's collapse
        // animation ran.
        await WaitFor(() => pelvis!.Position.Y < 0.3f, 5.0, "imported character collapses when subdued");
        Log("ok: faction visor changes are per instance and imported limbs animate the collapse");
    }

}
