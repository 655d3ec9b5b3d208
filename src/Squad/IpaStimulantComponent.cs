using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Vfx;

namespace CortexZero.Squad;

/// <summary>
/// "IPA/Stim" gear for the agents — a fast-acting neural stimulant with a charge pool.
///
/// One stim is active at a time. Each stim boosts one core stat:
///   Rush  → boosts ADRENALINE: move speed up, incoming damage down
///   Focus → boosts INTELLIGENCE: hacks faster, RPD bandwidth up
///   Aim   → boosts PERCEPTION: better accuracy, crit chance
/// An unstimmed agent sits at the 1.0 baseline; a stimmed stat reads 2.0.
/// </summary>
public partial class IpaStimulantComponent : Node
{
    /// <summary>
    /// BoostLevel doubles the 1.0 baseline. The stat-derived multipliers below are tuned so the
    /// baseline maps to exactly 1.0x.
    /// </summary>
    public const float MaxStim = 100f;
    public const float BoostLevel = 2f;

    [Signal]
    public delegate void LevelsChangedEventHandler();

    [Export] public float StimSeconds { get; set; } = 12f;
    [Export] public float StimCost { get; set; } = 40f;
    [Export] public float RecoveryRate { get; set; } = 5f;
    /// <summary>Extra recovery multiplier granted by "Fast Recovery" augments.</summary>
    public float RecoveryMultiplier { get; set; } = 1f;

    /// <summary>
    /// Starts full. From 100, with the default cost of 40, two stims can be injected back to back
    /// (100→60→20) before CanAfford turns false.
    /// </summary>
    public float StimCharge { get; private set; } = MaxStim;

    /// <summary>Currently injected stim, or null when idle (all levels at baseline).</summary>
    public StimKind? ActiveStim { get; private set; }
    /// <summary>Seconds of the active stim left before the agent crashes back to baseline.</summary>
    public float StimRemaining { get; private set; }

    public bool CanAfford => StimCharge >= StimCost;

    /// <summary>1.0 baseline, 2.0 while Focus is active.</summary>
    public float Intelligence => ActiveStim == StimKind.Focus ? BoostLevel : 1f;
    /// <summary>1.0 baseline, 2.0 while Aim is active.</summary>
    public float Perception => ActiveStim == StimKind.Aim ? BoostLevel : 1f;
    /// <summary>1.0 baseline, 2.0 while Rush is active.</summary>
    public float Adrenaline => ActiveStim == StimKind.Rush ? BoostLevel : 1f;

    /// <summary>Strength → movement: ADRENALINE 1.0..2.0 maps to 1.0x..~1.29x stock PlayerController speed.</summary>
    public float MoveSpeedMultiplier => Mathf.Lerp(0.8f, 1.45f, Adrenaline / 2f) / 1.125f;
    /// <summary>Strength → durability: each adrenaline point above baseline soaks 25% more incoming damage.</summary>
    public float DamageResistance => (Adrenaline - 1f) * 0.25f;

    /// <summary>Agility → weapon accuracy: PERCEPTION 1.0..2.0 maps to 1.0x..~1.27x accuracy.</summary>
    public float AccuracyMultiplier => Mathf.Lerp(0.75f, 1.3f, Perception / 2f) / 1.025f;
    /// <summary>Agility → critical hits: each perception point above baseline adds 10% crit chance.</summary>
    public float CritBonus => (Perception - 1f) * 0.1f;

    /// <summary>Intelligence → hacking: INTELLIGENCE 1.0..2.0 maps to 1.0x..1.6x hack-timer speed.</summary>
    public float HackSpeedMultiplier => 0.4f + 0.6f * Intelligence;
    /// <summary>Intelligence → RPD bandwidth: the raw site-profile read multiplier (1.0 stock → 2.0 Focus).</summary>
    public float BandwidthMultiplier => Intelligence;

    /// <summary>Injects <paramref name="kind"/>, spending the stim charge. False if the pool can't afford it.</summary>
    public bool TryStim(StimKind kind)
    {
        if (!CanAfford) return false;
        StimCharge -= StimCost;
        // Injecting while another stim is active replaces it and restarts the full timer. The
        // charge is spent again each time.
        ActiveStim = kind;
        StimRemaining = StimSeconds;
        EmitSignal(SignalName.LevelsChanged);
        return true;
    }

    /// <summary>Back to the 1.0/1.0/1.0 baseline (crash or end of stim). Charge keeps recovering.</summary>
    public void ResetToBaseline()
    {
        ActiveStim = null;
        StimRemaining = 0f;
        EmitSignal(SignalName.LevelsChanged);
    }

    public override void _Process(double delta)
    {
        // Charge recovers only while no stim is active. At the default 5 per second, going from 20
        // back up to the 40 cost takes 4 seconds.
        float d = (float)delta;
        if (ActiveStim.HasValue)
        {
            // StimRemaining may dip below zero for one frame. ResetToBaseline snaps it back to 0
            // and signals listeners.
            StimRemaining -= d;
            if (StimRemaining <= 0f) ResetToBaseline();
        }
        else
        {
            StimCharge = Mathf.Min(MaxStim, StimCharge + RecoveryRate * RecoveryMultiplier * d);
        }
    }
}
