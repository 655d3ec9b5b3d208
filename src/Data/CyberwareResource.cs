/*
 * Godot resource holding one cybernetic graft as editor-editable data: identity, slot, tier, price
 * and an optional mission requirement, then the stat changes the graft carries.
 */
using Godot;
using System;

namespace CortexZero.Data;

[GlobalClass]
public partial class CyberwareResource : Resource
{
    [Export] public string Id { get; set; } = "";
    [Export] public string DisplayName { get; set; } = "";
    [Export(PropertyHint.MultilineText)] public string Description { get; set; } = "";
    [Export] public CyberwareSlot Slot { get; set; }
    /// <summary>
    /// The range hint limits the inspector to tiers 1 to 3; code can still assign other values.
    /// </summary>
    [Export(PropertyHint.Range, "1,3")] public int Tier { get; set; } = 1;
    [Export] public int Cost { get; set; } = 500;
    [Export] public string RequiredMissionId { get; set; } = "";

    [Export] public float AccuracyBonus { get; set; }
    [Export] public float CritBonus { get; set; }
    /// <summary>
    /// The three multipliers default to 1 and the other numeric fields to 0, so a graft only sets
    /// the stats it changes.
    /// </summary>
    [Export] public float MoveSpeedMultiplier { get; set; } = 1f;
    [Export] public float DamageResistance { get; set; }
    [Export] public float HackSpeedMultiplier { get; set; } = 1f;
    [Export] public float IpaRecoveryMultiplier { get; set; } = 1f;
    [Export] public float ScannerMasking { get; set; }
    [Export] public bool RemovesHeavyWeaponPenalty { get; set; }
    [Export] public float CloakDurationSeconds { get; set; }
    [Export] public float BlinkDistance { get; set; }
}
