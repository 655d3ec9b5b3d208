/*
 * Tracks a Godot node's health, regenerating shield, stun pool and armor, and turns incoming hits
 * into one of three end states: subdued, downed or dead. ApplyDamage scales each hit by armor,
 * penetration and external resistance, then sends it either into the stun pool (non-lethal) or
 * through the shield into health. _Process runs every frame to expire armor stripping, decay stun,
 * count down bleed-out and regenerate shield and health once their delays pass. Signals report
 * damage, neutralization, downing and revival, and _Ready or Configure fills Health before hits
 * land.
 */
using Godot;

namespace CortexZero.Combat;

public partial class HealthAndArmor : Node
{
    [Signal] public delegate void DamagedEventHandler(float amount, Node3D source);
    [Signal] public delegate void NeutralizedEventHandler(bool lethal);
    [Signal] public delegate void DownedEventHandler();
    [Signal] public delegate void RevivedEventHandler();

    [Export] public float MaxHealth { get; set; } = 100f;
    [Export(PropertyHint.Range, "0,0.9")] public float Armor { get; set; }
    [Export] public float StunDecayPerSecond { get; set; } = 6f;
    [Export] public float MaxShield { get; set; }
    [Export] public float ShieldRegenDelay { get; set; } = 4f;
    [Export] public float ShieldRegenPerSecond { get; set; } = 12f;
    [Export] public float HealthRegenPerSecond { get; set; }
    [Export] public float HealthRegenDelay { get; set; } = 6f;
    [Export] public bool CanBeDowned { get; set; }
    [Export] public float BleedOutSeconds { get; set; } = 25f;
    [Export] public bool FatalDamageSubdues { get; set; }

    public float Health { get; private set; }
    public float StunPool { get; private set; }
    public float ExternalDamageResistance { get; set; }
    public bool IsDead { get; private set; }
    public bool IsSubdued { get; private set; }
    public bool IsDowned { get; private set; }
    public float BleedOutRemaining { get; private set; }
    public float Shield { get; private set; }
    public float ShieldFraction => MaxShield > 0 ? Shield / MaxShield : 0f;
    /// <summary>
    /// Any of the three end states counts as not alive, which blocks damage, healing, shield
    /// restore, stun decay and regeneration.
    /// </summary>
    public bool IsAlive => !IsDead && !IsSubdued && !IsDowned;

    private float _armorStripTimer;
    public bool IsArmorStripped => _armorStripTimer > 0f;
    public float EffectiveArmor => IsArmorStripped ? 0f : Armor;
    public float HealthFraction => Mathf.Clamp(Health / MaxHealth, 0f, 1f);
    /// <summary>
    /// Stun is measured against current health rather than MaxHealth, so a wounded target is
    /// subdued by less stun.
    /// </summary>
    public float StunFraction => Health > 0 ? Mathf.Clamp(StunPool / Health, 0f, 1f) : 0f;
    public float SecondsSinceDamage => _sinceDamage;
    private float _sinceDamage;
    [Export] public bool ImmuneToNonLethal { get; set; }

    public override void _Ready()
    {
        Health = MaxHealth;
        Shield = MaxShield;
    }

    public void ApplyDamage(float damage, float armorPenetration = 0f, bool nonLethal = false, Node3D source = null)
    {
        if (!IsAlive || damage <= 0 || (nonLethal && ImmuneToNonLethal)) return;
        float armor = EffectiveArmor * (1f - Mathf.Clamp(armorPenetration, 0f, 1f));
        // Example: damage 50, Armor 0.4 and penetration 0.5 give armor 0.2; resistance 0.25 then
        // gives 50 × 0.8 × 0.75 = 30. A negative resistance, down to -0.5, raises damage by up to
        // 1.5 times.
        float finalDamage = damage * (1f - armor) * (1f - Mathf.Clamp(ExternalDamageResistance, -0.5f, 0.75f));

        if (nonLethal)
        {
            // Non-lethal damage bypasses the shield and leaves _sinceDamage alone, so regeneration
            // timers keep running.
            StunPool += finalDamage;
            EmitSignal(SignalName.Damaged, finalDamage, source);
            if (StunPool >= Health) Subdue();
            return;
        }

        _sinceDamage = 0f;
        // The shield absorbs first. With Shield 10 and finalDamage 30, the shield drops to 0 and
        // health loses 20.
        float lost = Mathf.Min(Shield, finalDamage);
        Shield -= lost;
        Health = Mathf.Max(0f, Health - (finalDamage - lost));
        EmitSignal(SignalName.Damaged, finalDamage, source);

        if (Health <= 0f)
        {
            // Health is set to 1 so a subdued target keeps nonzero health. Subdue proceeds because
            // no end-state flag is set yet.
            if (FatalDamageSubdues) { Health = 1f; Subdue(); }
            else if (CanBeDowned) { IsDowned = true; BleedOutRemaining = BleedOutSeconds; EmitSignal(SignalName.Downed); }
            else { IsDead = true; EmitSignal(SignalName.Neutralized, true); }
        }
    }

    public void Subdue()
    {
        if (!IsAlive) return;
        IsSubdued = true;
        EmitSignal(SignalName.Neutralized, false);
    }

    public void Configure(float maxHealth, float armor)
    {
        MaxHealth = maxHealth;
        Armor = armor;
        // Refills health but leaves Shield unchanged.
        Health = MaxHealth;
    }

    public void Revive(float healthFraction = 0.1f)
    {
        if (!IsDowned) return;
        IsDowned = false;
        // The fraction is clamped to at least 5%, so the default 0.1 with MaxHealth 100 restores
        // 10 health. The shield is not refilled.
        Health = MaxHealth * Mathf.Clamp(healthFraction, 0.05f, 1f);
        _sinceDamage = 0f;
        EmitSignal(SignalName.Revived);
    }

    /// <summary>
    /// Keeps the longer of the running and the new strip time, so a shorter strip never cuts an
    /// active one short.
    /// </summary>
    public void StripArmor(float seconds) => _armorStripTimer = Mathf.Max(_armorStripTimer, seconds);
    public void RestoreShield() { if (IsAlive) Shield = MaxShield; }
    public void Heal(float amount) { if (IsAlive) Health = Mathf.Min(MaxHealth, Health + amount); }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        if (_armorStripTimer > 0f) _armorStripTimer -= dt;
        // Stun only decays while alive, so a subdued target's pool stays frozen.
        if (StunPool > 0f && IsAlive) StunPool = Mathf.Max(0f, StunPool - StunDecayPerSecond * dt);

        if (IsDowned)
        {
            BleedOutRemaining -= dt;
            if (BleedOutRemaining <= 0f) { IsDowned = false; IsDead = true; EmitSignal(SignalName.Neutralized, true); }
            // Returning here skips regeneration and stops the _sinceDamage clock while downed.
            return;
        }
        _sinceDamage += dt;
        if (IsAlive && Shield < MaxShield && _sinceDamage >= ShieldRegenDelay)
            Shield = Mathf.Min(MaxShield, Shield + ShieldRegenPerSecond * dt);
        // With the default HealthRegenDelay of 6, health regeneration starts 6 seconds after the
        // last lethal hit or revive. The shield, with its shorter default delay, starts earlier.
        if (IsAlive && HealthRegenPerSecond > 0 && Health < MaxHealth && _sinceDamage >= HealthRegenDelay)
            Health = Mathf.Min(MaxHealth, Health + HealthRegenPerSecond * dt);
    }
}
