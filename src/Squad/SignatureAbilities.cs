/*
 * Carries out each operator's signature ability against nodes in the "guards" or "enforcers"
 * groups near the caster, plays its visual and sound effects, and returns that ability's cooldown
 * in seconds for the caller to apply. Breach Charge splits into a throw and a delayed Detonate: a
 * 0.6 s scene-tree timer fixes the landing point at throw time, and the guards and walls are
 * looked up again when it fires. Name turns an ability into its display label, with an empty
 * string for any unmatched value.
 */
using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Vfx;

namespace CortexZero.Squad;

/// <summary>
/// The "Signature Abilities" — one per agent operator (cooldown-gated gadget keypress).
/// All radii are in world metres.
/// </summary>
public static class SignatureAbilities
{
    public const float ReadRadius = 30f;
    public const float ReadSeconds = 8f;
    public const float ReadCooldown = 25f;

    public const float BreachThrowRange = 14f;
    public const float BreachStunRadius = 6f;
    public const float BreachStunSeconds = 4f;
    public const float BreachCooldown = 30f;

    public const float TriageRadius = 8f;
    public const float TriageHeal = 60f;
    public const float TriageCooldown = 35f;

    public static string Name(SignatureAbility ability) => ability switch
    {
        SignatureAbility.ReadTheRoom => "READ THE ROOM",
        SignatureAbility.BreachCharge => "BREACH CHARGE",
        SignatureAbility.ThermoCamo => "THERMO-OPTIC CAMO",
        SignatureAbility.NeuralTriage => "NEURAL TRIAGE",
        _ => ""
    };

    /// <summary>Vance's E: reveals every live Concordance guard within range for a few seconds.</summary>
    public static float ReadTheRoom(EnforcerAgent vance)
    {
        var tree = vance.GetTree();
        int tagged = 0;
        foreach (var guard in tree.GetNodesInGroup("guards").OfType<GuardBrain>())
        {
            // Dead guards and any faction other than Concordance are skipped before the range
            // check, so the tagged count only covers live Concordance guards.
            if (!guard.IsAlive || guard.Faction != Faction.Concordance) continue;
            if (guard.GlobalPosition.DistanceTo(vance.GlobalPosition) > ReadRadius) continue;
            GuardReveal.Attach(guard, ReadSeconds);
            tagged++;
        }
        // The pulse is drawn at half the reveal radius, so a 30 m scan shows a 15 m ring.
        VfxFactory.NeuralPulse(tree.CurrentScene, vance.GlobalPosition + Vector3.Up * 0.1f, vance.AccentColor, ReadRadius * 0.5f, 0.8f);
        AudioManager.Instance?.PlayAt("terminal_boot", vance.GlobalPosition, -4f);
        // The empty-scan notice fires only when nothing was tagged, but the full cooldown is still
        // returned below.
        if (tagged == 0) EventBus.Notify("scan_empty", "Read the Room: no guards within thirty metres.", priority: LyraPriority.Tactical, cooldown: 30f);
        return ReadCooldown;
    }

    /// <summary>Kovacs' E: throws a stun charge at the nearest guard in range (or ahead); destroys nearby destructible walls, stuns, makes noise.</summary>
    public static float BreachCharge(EnforcerAgent kovacs)
    {
        var tree = kovacs.GetTree();
        // Picks the closest live Concordance guard within 14 m; with none in range, FirstOrDefault
        // gives null and the fallback below is used.
        var target = tree.GetNodesInGroup("guards").OfType<GuardBrain>()
            .Where(g => g.IsAlive && g.Faction == Faction.Concordance && g.GlobalPosition.DistanceTo(kovacs.GlobalPosition) <= BreachThrowRange)
            .OrderBy(g => g.GlobalPosition.DistanceTo(kovacs.GlobalPosition)).FirstOrDefault();   // aim assist
        // Godot's forward axis is -Z, so the fallback point is 3 m in front of the thrower.
        var at = target?.GlobalPosition ?? kovacs.GlobalPosition - kovacs.GlobalBasis.Z * 3f;

        VfxFactory.Beam(tree.CurrentScene, kovacs.AimPoint, at + Vector3.Up * 0.3f, new Color("#FF6A3D"), 0.05f, 0.4f);
        AudioManager.Instance?.PlayAt("gadget", kovacs.GlobalPosition, -2f);
        // The lambda captures the position from throw time, so the blast does not follow a guard
        // who moves during the delay; processAlways lets the timer keep counting while the tree is
        // paused.
        tree.CreateTimer(0.6, processAlways: true).Timeout += () => Detonate(tree, at, kovacs);
        return BreachCooldown;
    }

    private static void Detonate(SceneTree tree, Vector3 at, EnforcerAgent kovacs)
    {
        // The scene may have been unloaded during the 0.6 s delay, so nothing happens in that
        // case.
        if (tree.CurrentScene == null) return;
        VfxFactory.Explosion(tree.CurrentScene, at + Vector3.Up * 0.4f, 1.3f);
        AudioManager.Instance?.PlayAt("explosion", at, 2f);
        // Walls use a fixed 3.5 m blast radius, separate from the 6 m stun radius, and the matches
        // are copied into a list before any wall is destroyed.
        foreach (var wall in tree.CurrentScene.Descendants<DestructibleWall>().Where(w => w.GlobalPosition.DistanceTo(at) < 3.5f).ToList())
            wall.Destroy(at);
        foreach (var guard in tree.GetNodesInGroup("guards").OfType<GuardBrain>())
        {
            if (!guard.IsAlive || guard.Faction != Faction.Concordance || guard.GlobalPosition.DistanceTo(at) > BreachStunRadius) continue;
            // The thrower may have been freed before detonation, in which case the damage is
            // applied with no source.
            guard.Health.ApplyDamage(12f, 0.5f, source: GodotObject.IsInstanceValid(kovacs) ? kovacs : null);
            guard.ApplyStun(BreachStunSeconds);
        }
        EventBus.EmitNoise(at, 35f, Faction.Player, isGunfire: true);  // a loud bang that draws nearby patrols in
    }

    /// <summary>Cipher's E: revives downed allies and heals and re-shields living allies within range.</summary>
    public static float NeuralTriage(EnforcerAgent cipher)
    {
        var tree = cipher.GetTree();
        // Allies are not filtered by faction, and the caster is included because its own distance
        // is zero.
        foreach (var ally in tree.GetNodesInGroup("enforcers").OfType<EnforcerAgent>())
        {
            if (ally.GlobalPosition.DistanceTo(cipher.GlobalPosition) > TriageRadius) continue;
            // Because of the else-if, a downed ally is only revived and gets no heal or shield in
            // the same cast; allies that are neither downed nor alive are skipped.
            if (ally.IsDowned) { ally.Health.Revive(0.1f); }
            else if (ally.IsAlive) { ally.Health.Heal(TriageHeal); ally.Health.RestoreShield(); }
        }
        VfxFactory.NeuralPulse(tree.CurrentScene, cipher.GlobalPosition + Vector3.Up * 0.1f, new Color("#3DDC97"), TriageRadius, 0.9f);
        AudioManager.Instance?.PlayAt("success_chime", cipher.GlobalPosition, -2f);
        return TriageCooldown;
    }
}
