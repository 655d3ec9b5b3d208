using Godot;
using System;
using CortexZero.Core;
using CortexZero.Data;

namespace CortexZero.Combat;

/// <summary>
/// Attach as a child of an operative/unit placed at the muzzle. Handles fire rate, hitscan
/// with line-of-sight, wall destruction, tracer beams, and noise. Presentation‑light: the
/// visual layer (muzzle flash, beam mesh, hit sparks) is deliberately simple so the arena
/// reads clearly.
/// </summary>
public partial class WeaponController : Node3D
{
    /// <summary>Focus I: damage of a focused shot (a debuffed target drops much faster).</summary>
    public const float FocusDamage = 1.35f;
    /// <summary>Focus II: accuracy multiplier on a focused shot.</summary>
    public const float FocusAccuracy = 1.25f;
    /// <summary>Focus II: how much cover's dampening is shrugged when focused (0.5 = half as effective).</summary>
    public const float FocusCoverPierce = 0.5f;

    /// <summary>
    /// Shared by every weapon controller, so shot and crit rolls draw from one stream across all
    /// shooters.
    /// </summary>
    private static readonly RandomNumberGenerator Rng = new RandomNumberGenerator();

    public WeaponResource Weapon { get; set; }
    public float DamageMultiplier { get; set; } = 1f;
    public float Range => Weapon?.EffectiveRange ?? 0;
    public bool IsReady => _cooldown <= 0;
    /// <summary>The operative is raising to fire — pose the chest piece forward while this holds.</summary>
    public bool IsRaisedToFire => _sinceShot < CoverSystem.PeekSeconds;

    private ICombatant _owner;
    private float _cooldown;
    private float _sinceShot = float.MaxValue;

    // What one world raycast resolved to.
    public readonly record struct WorldHit(GodotObject Collider, Vector3 Position, Vector3 Normal);

    [Signal] public delegate void FiredEventHandler(bool hit);

    /// <summary>
    /// Walks up the tree to the nearest combatant; without one TryFire always refuses.
    /// </summary>
    public override void _Ready()
    {
        var n = GetParent();
        while (n != null && n is not ICombatant) n = n.GetParent();
        _owner = n as ICombatant;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_cooldown > 0) _cooldown -= (float)delta;
        if (_sinceShot < CoverSystem.PeekSeconds) _sinceShot += (float)delta;
    }

    public Vector3 MuzzlePosition => GlobalPosition;

    public bool HasLineOfSight(ITargetable target) => HasLineOfSight(MuzzlePosition, target.AimPoint, Weapon?.DestroysWalls ?? false, target);

    private bool HasClearOrigin(Vector3 from)
    {
        if (_owner == null) return true;
        var shooterEye = _owner.Body.GlobalPosition with { Y = from.Y };
        return RaycastWorld(shooterEye, from) == null;
    }

    /// <summary>True when the ray from origin to destination reaches 'to' without being interrupted by a non-target object.</summary>
    public bool HasLineOfSight(Vector3 from, Vector3 to, bool canBreachWalls = false, ITargetable intendedTarget = null)
    {
        if (!HasClearOrigin(from)) return false;
        var hit = RaycastWorld(from, to);
        if (hit == null) return true;
        if (intendedTarget != null && Hostility.FromCollider(hit.Value.Collider) == intendedTarget) return true;
        return canBreachWalls && hit.Value.Collider is DestructibleWall;
    }

    /// <summary>True when the target is behind cover and the shooter has clear sight of the cover blocking it.</summary>
    public bool CanPinBehindCover(ITargetable target)
    {
        if (target.Body is not ICoverUser user) return false;
        var cover = user.CurrentCover;
        if (cover == null || CoverSystem.GetHitChanceReduction(cover, target.Body.GlobalPosition, MuzzlePosition) <= 0f) return false;
        // Aims 1.3 above the body origin rather than at AimPoint, to test sight of the covered
        // torso.
        return HasLineOfSight(MuzzlePosition, target.Body.GlobalPosition + Vector3.Up * 1.3f, Weapon?.DestroysWalls ?? false, target);
    }

    public bool InRange(ITargetable target) => Weapon != null && MuzzlePosition.DistanceTo(target.AimPoint) <= Weapon.EffectiveRange;

    /// <summary>Spend a shot without firing: starts the weapon's cooldown and raises it.</summary>
    /// <param name="cooldownMultiplier">Scales the weapon's SecondsPerShot for this shot.</param>
    public void ConsumeShot(float cooldownMultiplier = 1f)
    {
        if (Weapon == null) return;
        _cooldown = Weapon.SecondsPerShot * cooldownMultiplier;
        _sinceShot = 0f;
    }

    /// <summary>Focus II: shave the trigger's remaining cooldown by this fraction (0..1) — sustained fire picks its moments.</summary>
    public void QuickenCooldown(float fraction) => _cooldown *= 1f - Mathf.Clamp(fraction, 0f, 1f);

    public bool TryFire(ITargetable target, bool requireLineOfSight = true, bool focused = false, float bonusDamage = 0f, bool allowNoise = true)
    {
        if (Weapon == null || Weapon.IsPersuadertron) return false;
        if (_owner == null || !IsReady) return false;

        // AccuracyMultiplier carries per-caste profile scales (BaseGuardProfile.FireChance, MiragePublic.FireChance, …);
        // the multiplicative form keeps each weapon's own accuracy curve intact around it.
        float acc = Weapon.Accuracy * _owner.AccuracyMultiplier * (focused ? FocusAccuracy : 1f);
        // These checks come after the accuracy product but before the cooldown, so a refused shot
        // costs no time.
        if (!target.IsAlive) return false;
        if (target is DestructibleWall wall && !wall.CanDamageWith(Weapon)) return false;
        if (!InRange(target)) return false;
        // Checked from the owner's body to the muzzle, so a muzzle poking through a wall cannot
        // fire past it.
        if (!HasClearOrigin(MuzzlePosition)) return false;

        var from = MuzzlePosition;
        var aim = target.AimPoint;
        var blocker = RaycastWorld(from, aim);

        // Blocked by geometry the weapon can't pass? Missing feels better than a shot through a wall.
        if (blocker != null && Hostility.FromCollider(blocker.Value.Collider) != target)
        {
            if (Weapon.DestroysWalls && blocker.Value.Collider is DestructibleWall w)
                w.Destroy(blocker.Value.Position);
            else if (requireLineOfSight)
                return false;
        }

        // Firing jitters the cooldown by plus or minus 10%, so a 0.5 s weapon waits 0.45 to 0.55 s
        // and squads drift out of lockstep volleys.
        _cooldown = Weapon.SecondsPerShot * Rng.RandfRange(0.9f, 1.1f);
        _sinceShot = 0f;

        // Accuracy falls off with distance (up to 35% at EffectiveRange), movement,
        // cover, and cloaking — Focus II's focused shot shrugs a slice of the cover term — all on
        // top of the per-caste profile multiplier folded in above.
        float dist = from.DistanceTo(aim);
        // Range falloff: a shot at half of EffectiveRange loses 17.5% accuracy, at full range 35%.
        // The max with 1 keeps a zero range from dividing by zero.
        acc *= 1f - 0.35f * Mathf.Clamp(dist / Mathf.Max(Weapon.EffectiveRange, 1f), 0f, 1f);
        if (_owner.IsMoving) acc *= 0.8f;
        // Cover is measured from the owner's body, not the muzzle. A focused shot halves the cover
        // term, so a 0.4 reduction becomes 0.2.
        if (target.Body is ICoverUser coverUser) acc *= 1f - CoverSystem.GetHitChanceReduction(coverUser.CurrentCover, target.Body.GlobalPosition, _owner.Body.GlobalPosition)
            * (focused ? (1f - FocusCoverPierce) : 1f);
        if (target.IsCloaked) acc *= 0.4f;
        // The clamp keeps every shot between a 5% floor and a 97% ceiling, so stacked penalties
        // never make a target unhittable and bonuses never make a hit certain.
        acc = Mathf.Clamp(acc, 0.05f, 0.97f);

        bool hit = Rng.Randf() < acc;
        var beamEnd = aim;
        var fxParent = GetTree().CurrentScene;

        if (hit)
        {
            bool crit = Rng.Randf() < _owner.CritChance;
            float dmg = Weapon.Damage * DamageMultiplier * (crit ? 2f : 1f)
                        * (focused ? FocusDamage : 1f) * (1f + bonusDamage);
            target.Health.ApplyDamage(dmg, Weapon.ArmorPenetration, Weapon.IsNonLethal, _owner.Body);
            AudioManager.Instance?.PlayAt("hit", aim, crit ? -2f : -7f, 0.15f, 0.06f);
        }
        else
        {
            // Miss: pass wide of the target and dissipate.
            var wobble = new Vector3(Rng.RandfRange(-1f, 1f), Rng.RandfRange(-0.4f, 0.6f), Rng.RandfRange(-1f, 1f));
            // Miss spread grows with distance, 0.06 per unit clamped to 0.4..2, so a 10 m miss
            // strays about 0.6 and a 50 m miss the full 2.
            beamEnd = aim + wobble * Mathf.Clamp(dist * 0.06f, 0.4f, 2f);
            var dir = (beamEnd - from).Normalized();
            // The miss ray runs 6 past the target and stops at the first world surface, so the
            // tracer ends on geometry rather than in the air.
            var far = RaycastWorld(from, from + dir * (dist + 6f));
            beamEnd = far != null ? far.Value.Position : from + dir * (dist + 6f);
        }

        // Splash centres on the beam end, so a miss still splashes where the tracer lands.
        if (Weapon.SplashRadius > 0) ApplySplash(beamEnd, target);

        if (Weapon.SuppressionSeconds > 0 && target.Body is CortexZero.AI.GuardBrain brain)
            brain.Suppress(Weapon.SuppressionSeconds);
        if (Weapon.Id == "concordance_suppressor" && target.Body is CortexZero.Squad.EnforcerAgent enf)
            enf.Suppress(Weapon.SuppressionSeconds);

        Vfx.VfxFactory.Beam(fxParent, from, beamEnd, Weapon.TracerColor, Weapon.TracerWidth * (focused ? 1.6f : 1f),
                            Weapon.DestroysWalls ? 0.35f : 0.09f);
        Vfx.VfxFactory.MuzzleFlash(fxParent, from, Weapon.TracerColor);
        if (Weapon.DestroysWalls) Vfx.VfxFactory.Explosion(fxParent, beamEnd, 0.9f);
        else Vfx.VfxFactory.Sparks(fxParent, beamEnd, Weapon.TracerColor, 10);

        // Lethal weapons always raise an alarm; non-lethal ones emit noise only when they have a
        // radius, and then flagged as non-lethal.
        if (allowNoise && (!Weapon.IsNonLethal || Weapon.NoiseRadius > 0))
            EventBus.EmitNoise(from, Weapon.NoiseRadius, _owner.Faction, !Weapon.IsNonLethal);
        AudioManager.Instance?.PlayAt(Weapon.FireSfx, from, Weapon.DestroysWalls ? 2f : -2f, 0.06f, Weapon.FireSfxInterval);

        EmitSignal(SignalName.Fired, hit);
        return true;
    }

    private void ApplySplash(Vector3 center, ITargetable primary)
    {
        foreach (var group in new[] { "guards", "enforcers", "civilians", "spinners" })
        foreach (var n in GetTree().GetNodesInGroup(group))
        {
            // The primary target and the shooter are skipped, so splash never double-hits the
            // target or hurts its own owner.
            if (n is not ITargetable t || t == primary || !t.IsAlive || t == _owner) continue;
            float d = t.AimPoint.DistanceTo(center);
            if (d > Weapon.SplashRadius) continue;
            // Linear falloff: at half the splash radius a bystander takes 0.6 × 0.5 = 30% of base
            // damage, non-lethal whenever the weapon is.
            float falloff = 1f - (d / Weapon.SplashRadius);
            t.Health.ApplyDamage(Weapon.Damage * 0.6f * falloff, Weapon.ArmorPenetration, Weapon.IsNonLethal, _owner.Body);
        }
    }

    public WorldHit? RaycastWorld(Vector3 from, Vector3 to)
    {
        // Collision mask 1 only, so only world geometry on the first layer blocks or is reported.
        using var result = PhysicsUtil.Ray(GetWorld3D().DirectSpaceState, from, to, 1u, null, false, true);
        if (result.Count == 0) return null;
        return new WorldHit(result["collider"].AsGodotObject(), result["position"].AsVector3(), result["normal"].AsVector3());
    }
}
