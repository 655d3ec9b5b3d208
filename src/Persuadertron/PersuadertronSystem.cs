using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.Persuadertron;

/// <summary>
/// Manages neural overrides. The Enforcer carrying a Persuadertron generates the link; bandwidth = Cipher's Intelligence slider × the Persuadertron's max.
/// Simple drones/machines are overridden directly; humans that require weakening must be wounded (or have their armor stripped) first; Inquisitors are never converted and
/// get a Memory Flash instead. In the prototype there's no Perception Matrix init phase — overrides happen on command, range-gated.
/// </summary>
public partial class PersuadertronSystem : Node3D
{
    [Export] public int BaseMaxBandwidth { get; set; } = 4;
    [Export] public float OverrideRange { get; set; } = 16f;
    [Export] public float ChannelSeconds { get; set; } = 0.7f;
    [Export] public float MemoryFlashSeconds { get; set; } = 5f;

    private readonly List<NeuralOverrideTarget> _controlledTargets = new();

    public IReadOnlyList<NeuralOverrideTarget> ControlledTargets => _controlledTargets;

    /// <summary>Is this target currently releasable by the Persuadertron? True iff it's alive, converted, in our list AND its OverrideOwner implements IReleasableOverride.</summary>
    public bool CanRelease(NeuralOverrideTarget target)
    {
        // IsInstanceValid is checked first so a freed node never reaches the member accesses that
        // follow.
        if (!IsInstanceValid(target) || !_controlledTargets.Contains(target) || !target.IsConverted) return false;
        if (target.OverrideOwner is not IReleasableOverride) return false;
        return target.Targetable?.IsAlive == true;
    }

    /// <summary>Releases (de-converts) the target if its OverrideOwner supports it. Returns false if it can't be released.</summary>
    public bool TryReleaseTarget(NeuralOverrideTarget target)
    {
        if (!CanRelease(target)) return false;
        ((IReleasableOverride)target.OverrideOwner).ReleaseNeuralOverride();
        // Removal comes after the owner's release call and before the signal, so listeners read
        // the reduced bandwidth.
        _controlledTargets.Remove(target);
        EmitSignal(SignalName.BandwidthChanged);
        AudioManager.Instance?.Play("tech_notify", -4f, 0.03f, minInterval: 0.05f);
        return true;
    }

    /// <summary>
    /// Summed on every read, so it always reflects the list after removals.
    /// </summary>
    public int CurrentUsedBandwidth => _controlledTargets.Sum(t => t.BandwidthCost);

    private SquadManager _squad;

    public override void _EnterTree()
    {
        AddToGroup("persuadertron");
    }

    public override void _Ready()
    {
        // Prefers the parent SquadManager and falls back to the first node in the "squad_manager"
        // group; if neither exists, Operator stays null and the system reports unavailable.
        _squad = GetParent() as SquadManager ?? (GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager);
    }

    /// <summary>The acting Operator = the squad's living Enforcer carrying a Persuadertron with the greatest loaded Intelligence. Null if nobody's carrying one.</summary>
    public EnforcerAgent Operator =>
        _squad?.LivingAgents
            .Where(a => a.Loadout.Any(w => w.IsPersuadertron))
            .OrderByDescending(a => a.Ipa.Intelligence)
            .FirstOrDefault();

    public bool IsAvailable => Operator != null;

    /// <summary>Max controlled targets @ this Intelligence level: round(Base × intelligence), floor 1. Base = min(BaseMaxBandwidth, weapon's PersuadertronBandwidth).</summary>
    public int GetEffectiveMaxBandwidth(float intelligenceSlider)
    {
        var weaponBandwidth = Operator?.Loadout.FirstOrDefault(w => w.IsPersuadertron)?.PersuadertronBandwidth ?? 0;
        // The smaller of the two caps wins when both are positive; otherwise whichever is
        // positive. Example: BaseMaxBandwidth 4, weapon 6 gives base 4.
        var baseBandwidth = (BaseMaxBandwidth > 0 && weaponBandwidth > 0) ? Mathf.Min(BaseMaxBandwidth, weaponBandwidth)
                            : (weaponBandwidth > 0 ? weaponBandwidth : BaseMaxBandwidth);
        // Both caps at zero or below still yield a base of 4, so the result never depends on an
        // unset weapon value.
        if (baseBandwidth <= 0) baseBandwidth = 4;
        // The result is never below 1. Example: base 4 × 0.3 = 1.2 rounds to 1; 4 × 1.4 = 5.6
        // rounds to 6.
        return Mathf.Max(1, Mathf.RoundToInt(baseBandwidth * intelligenceSlider));
    }

    /// <summary>
    /// Passes the operator's BandwidthMultiplier rather than raw Intelligence, which is used only
    /// to pick the operator.
    /// </summary>
    public int EffectiveMaxBandwidth => Operator != null ? GetEffectiveMaxBandwidth(Operator.Ipa.BandwidthMultiplier) : 0;

    public bool TryOverrideTarget(NeuralOverrideTarget target, EnforcerAgent operatorAgent, out string failReason)
    {
        failReason = "";
        if (target.IsConverted) { failReason = "Target is already overridden."; EventBus.CommandRejected(); return false; }
        var scene = GetTree().CurrentScene;
        // no Perception Matrix init phase in the prototype — just range & bandwidth
        if (operatorAgent.GlobalPosition.DistanceTo(target.GlobalPosition) > OverrideRange)
        {
            failReason = "Out of range."; EventBus.CommandRejected(); return false;
        }
        // A null Targetable counts as alive here and in the cleanup loop, so such targets are only
        // dropped once their node is freed.
        if (target.Targetable != null && !target.Targetable.IsAlive)
        {
            failReason = "Target is down."; EventBus.CommandRejected(); return false;
        }

        if (target.IsHarmonizerInquisitor)
        {
            target.ApplyMemoryFlashStun(MemoryFlashSeconds);
            AudioManager.Instance?.PlayAt("memory_flash", target.GlobalPosition, volumeDb: 2f, pitchJitter: 0.06f, minInterval: 0.04f);
            // a second layer under the flash
            AudioManager.Instance?.PlayAt("glitch_heavy", target.GlobalPosition, volumeDb: -2f, pitchJitter: 0.05f, minInterval: 0f);
            VfxFactory.NeuralPulse(scene, target.GlobalPosition + Vector3.Up * 1.2f, new Color("#E8F1F5"), 3.5f, 0.8f);
            EmitSignal(SignalName.TargetMemoryFlashed, target.Body);
            EventBus.TeachOnce("memory_flash", "Memory Flash! He's drowning in everything they made him forget. Five seconds - armour's down.");
            // Returns true so callers treat the stun as a success, but the target is neither
            // listed nor charged bandwidth.
            return true; // no bandwidth, no convert
        }

        if (target.RequiresWeakening)
        {
            // a healthy human: must be softened first — require health to have dropped (or armor to be stripped)
            if (target.Targetable is { Health.HealthFraction: > 0.5f } && !target.Targetable.Health.IsArmorStripped)
            {
                failReason = "Neural resistance too high. Wound them first."; EventBus.CommandRejected(); return false;
            }
        }

        // Free capacity can go negative if the operator's multiplier drops after targets were
        // taken, which then rejects every new override without releasing old ones.
        int free = GetEffectiveMaxBandwidth(operatorAgent.Ipa.BandwidthMultiplier) - CurrentUsedBandwidth;
        if (target.BandwidthCost > free)
        {
            failReason = $"Insufficient bandwidth ({target.BandwidthCost} needed, {free} free). Push Cipher's Intelligence.";
            EventBus.CommandRejected(); return false;
        }

        // The target is listed before conversion so CurrentUsedBandwidth already includes it when
        // BandwidthChanged fires below.
        _controlledTargets.Add(target);
        target.ConvertToPlayerFaction(operatorAgent);
        TotalOverrides++;
        AudioManager.Instance?.Play("tech_notify", -4f, 0.03f, minInterval: 0.05f);
        VfxFactory.NeuralPulse(scene, target.GlobalPosition + Vector3.Up * 1.0f, new Color("#00F0FF"), 2.2f, 0.6f);
        EmitSignal(SignalName.TargetOverridden, target.Body, target.BandwidthCost);
        EmitSignal(SignalName.BandwidthChanged);
        EventBus.Instance.EmitSignal(EventBus.SignalName.TargetOverridden, target.Body);
        return true;
    }

    public int TotalOverrides { get; private set; }

    public override void _Process(double delta)
    {
        // clean up dead targets
        if (_controlledTargets.RemoveAll(t => !IsInstanceValid(t) || t.Targetable?.IsAlive == false) > 0)
            EmitSignal(SignalName.BandwidthChanged);
    }

    [Signal] public delegate void TargetOverriddenEventHandler(Node3D target, int bandwidthUsed);
    [Signal] public delegate void TargetMemoryFlashedEventHandler(Node3D target);
    [Signal] public delegate void BandwidthChangedEventHandler();
}
