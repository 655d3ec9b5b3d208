/*
 * Defines an immutable record for a playable enforcer and a fixed roster of four, searched by
 * callsign. The surgery screen reads designation, archetype, bio and accent colour from it.
 */
using Godot;

namespace CortexZero.Data;

/// <summary>Playable character data.</summary>
public sealed record EnforcerProfile(
    string Callsign, string Designation, string Archetype, string Bio, Color Accent, string[] DefaultLoadout);

/// <summary>Static roster.</summary>
public static class EnforcerProfiles
{
    /// <summary>
    /// Each entry lists callsign, designation, archetype, bio, an accent colour parsed from a hex
    /// string, and default loadout names.
    /// </summary>
    public static readonly EnforcerProfile[] All =
    {
        new("Vance", "ENFORCER 01", "Pointman / Noir Detective", "Pre-Concordance commander. Unchipped: invisible to biometric and empathy sweeps.", new Color("#FF9E00"), new[] { "pkd_blaster", "gauss_cannon" }),
        new("Kovacs", "ENFORCER 02", "Heavy Breacher / Demolitions", "Hydraulic Titan-Arms. Carries heavy ordnance without a speed penalty.", new Color("#FF6A3D"), new[] { "pkd_blaster", "rotary_minigun" }),
        new("Vesper", "ENFORCER 03", "Ghost / Infiltrator", "Thermo-optic camo (ability) and silent takedowns. Former Harmonizer hunter-killer.", new Color("#B48CFF"), new[] { "rail_rifle", "stun_tether" }),
        new("Cipher", "ENFORCER 04", "Neural Architect / Combat Doc", "Spinal cyber-deck. Wields the Persuadertron Array and hacks security grids fast.", new Color("#00F0FF"), new[] { "persuadertron_array", "stun_tether", "pkd_blaster" })
    };

    /// <summary>
    /// A linear scan with exact, case-sensitive string equality, where the first match wins:
    /// "Vance" returns the first entry, but "vance" returns null.
    /// </summary>
    public static EnforcerProfile? Get(string callsign)
    {
        foreach (var profile in All)
            if (profile.Callsign == callsign) return profile;
        // Callers must handle null; SurgeryBay does this with null-conditional access and a
        // fallback accent.
        return null;
    }
}
