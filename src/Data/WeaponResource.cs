using System.ComponentModel;
using Godot;

namespace CortexZero.Data;

/// <summary>
/// A flat data Resource describing one weapon. Designed to be created and tuned
/// through the Godot editor inspector.
/// </summary>
[GlobalClass]
public partial class WeaponResource : Resource
{
    /// <summary>Stable identifier, unique per weapon.</summary>
    [Export] public string Id { get; set; } = "";

    /// <summary>Player-facing name.</summary>
    [Export] public string DisplayName { get; set; } = "";

    /// <summary>
    /// Multiline hint gives the inspector a text box; an empty string is the default.
    /// </summary>
    [Export(PropertyHint.MultilineText)] public string Description { get; set; } = "";

    /// <summary>The slot class a weapon can be equipped into.</summary>
    [Export] public WeaponCategory Category { get; set; }

    /// <summary>Whether this weapon fits under the Trenchcoat. Heavy ordnance counts as heavy regardless of this flag.</summary>
    [Export] public bool CanConcealUnderCoat { get; set; } = true;

    /// <summary>Hit points removed per successful shot.</summary>
    [Export] public float Damage { get; set; } = 25f;

    /// <summary>0..1 armor pierce.</summary>
    [Export] public float ArmorPenetration { get; set; } = 0.2f;

    /// <summary>Cyclic rate. SecondsPerShot is derived from it.</summary>
    [Export] public float FireRateRoundsPerSec { get; set; } = 3f;

    /// <summary>True if this weapon has a scope.</summary>
    [Export] public bool HasScope { get; set; }

    /// <summary>
    /// No default, so a new weapon starts at 0 seconds until set in the inspector.
    /// </summary>
    [Export] public float SuppressionSeconds { get; set; }

    /// <summary>
    /// Defaults to 28 world units, shorter than the default NoiseRadius of 35, so a default shot is
    /// heard farther than it reaches.
    /// </summary>
    [Export] public float EffectiveRange { get; set; } = 28f;

    /// <summary>0..1 accuracy.</summary>
    [Export] public float Accuracy { get; set; } = 0.8f;

    /// <summary>The per-shot noise radius.</summary>
    [Export] public float NoiseRadius { get; set; } = 35f;

    /// <summary>0 = hitscan only (no area effect); >0 = splash radius in world units.</summary>
    [Export] public float SplashRadius { get; set; }

    /// <summary>
    /// Exported flag only; nothing here ties it to SplashRadius, so a weapon can break walls with a
    /// zero splash radius.
    /// </summary>
    [Export] public bool DestroysWalls { get; set; }

    /// <summary>
    /// Exported flag that defaults to false, so weapons are lethal unless marked.
    /// </summary>
    [Export] public bool IsNonLethal { get; set; }

    /// <summary>
    /// Gates PersuadertronBandwidth, which should stay 0 whenever this is false.
    /// </summary>
    [Export] public bool IsPersuadertron { get; set; }

    /// <summary>Only meaningful when IsPersuadertron is true; 0 for every other weapon.</summary>
    [Export] public int PersuadertronBandwidth { get; set; }

    /// <summary>
    /// Has no effect inside this record; it holds only the tuned value for whatever reads it.
    /// </summary>
    [Export] public float MoveSpeedPenalty { get; set; }

    /// <summary>Tracer line tint.</summary>
    [Export] public Color TracerColor { get; set; } = new Color(1f, 0.62f, 0f, 1f);

    /// <summary>
    /// Width of the tracer line; the default 0.05 pairs with the orange TracerColor default.
    /// </summary>
    [Export] public float TracerWidth { get; set; } = 0.05f;

    /// <summary>Optional projectile or beam effect scene.</summary>
    [Export] public PackedScene? ProjectileOrBeamVfx { get; set; }

    /// <summary>Sound id played when the weapon fires.</summary>
    [Export] public string FireSfx { get; set; } = "pkd";

    /// <summary>0 for one SFX per shot; >0 for automatic weapons so the SFX does not play at every shot.</summary>
    [Export] public float FireSfxInterval { get; set; } = 0.05f;

    // Derived, never serialized as its own property; computed from Category and CanConcealUnderCoat.
    public bool IsHeavy => Category == WeaponCategory.HeavyOrdnance || !CanConcealUnderCoat;

    // Seconds between shots, derived from FireRateRoundsPerSec.
    public float SecondsPerShot => 1f / Mathf.Max(FireRateRoundsPerSec, 0.01f);

}
