using Godot;

namespace CortexZero.Data;

/// <summary>
/// Data definition for a single mission in the campaign.
/// </summary>
[GlobalClass]
public partial class MissionResource : Resource
{
    [Export] public string Id { get; set; } = "";
    [Export] public int Act { get; set; } = 1;
    [Export] public int Number { get; set; } = 1;
    [Export] public string Title { get; set; } = "";
    [Export] public string Location { get; set; } = "";
    [Export(PropertyHint.MultilineText)] public string Briefing { get; set; } = "";
    [Export(PropertyHint.MultilineText)] public string PostMissionIntel { get; set; } = "";
    [Export] public string[] StoryOutro { get; set; } = System.Array.Empty<string>();
    [Export(PropertyHint.MultilineText)] public string Recap { get; set; } = "";
    [Export(PropertyHint.File, "*.tscn")] public string ScenePath { get; set; } = "";
    [Export] public string[] Objectives { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// Defaults to a one-member squad so a new mission always has at least one character.
    /// </summary>
    [Export] public string[] Squad { get; set; } = new[] { "Vance" };
    [Export] public string[] FieldOrders { get; set; } = System.Array.Empty<string>();
    [Export] public string[] PersonTasks { get; set; } = System.Array.Empty<string>();
    [Export] public string[] OpeningTransmissions { get; set; } = System.Array.Empty<string>();
    [Export] public string[] BriefingTips { get; set; } = System.Array.Empty<string>();
    [Export] public string[] UnlocksMissionIds { get; set; } = System.Array.Empty<string>();
    [Export] public bool StartUnarmed { get; set; } = false;

    /// <summary>
    /// Per-character starting weapons, as "Callsign::Weapon1,Weapon2,Weapon3". Read through GetLoadoutOverride.
    /// </summary>
    [Export] public string[] LoadoutOverrides { get; set; } = System.Array.Empty<string>();

    /// <summary>
    /// Per-mission guard-stat multipliers; 1.0 leaves a stat unchanged.
    /// </summary>
    [Export] public float GuardHealthMultiplier { get; set; } = 1.0f;
    [Export] public float GuardDamageMultiplier { get; set; } = 1.0f;
    [Export] public float GuardAccuracyMultiplier { get; set; } = 1.0f;
    /// <summary>
    /// <c>0</c> = no time limit.
    /// </summary>
    [Export] public float TimeLimitSeconds { get; set; } = 0.0f;

    /// <summary>
    /// Per-mission music and ambience track keys (e.g. "frameworks", "rain_alley").
    /// </summary>
    [Export] public string StealthMusic { get; set; } = "frameworks";
    [Export] public string CombatMusic { get; set; } = "through";
    [Export] public string AmbiencePrimary { get; set; } = "rain_alley";
    [Export] public string AmbienceSecondary { get; set; } = "";

    /// <summary>
    /// Optional per-mission dossier portrait.
    /// </summary>
    [Export] public Texture2D DossierArt { get; set; }

    /// <summary>
    /// Credit reward for the mission.
    /// </summary>
    [Export] public int CreditsReward { get; set; } = 1000;

    /// <summary>
    /// Returns the weapons listed for one callsign in LoadoutOverrides, split on "::" and then on commas, trimmed and without empty entries; null when the callsign has no entry.
    /// </summary>
    public string[] GetLoadoutOverride(string callsign)
    {
        foreach (string entry in LoadoutOverrides)
        {
            // Split with a count of 2 cuts only at the first "::", so "Vance::A::B" gives callsign
            // "Vance" and weapons text "A::B". An entry without "::" yields one part and is
            // skipped.
            string[] parts = entry.Split("::", 2);
            // Callsign matching is ordinal and case-sensitive, and the first matching entry wins;
            // later duplicates for the same callsign are ignored.
            if (parts.Length == 2 && parts[0] == callsign)
            {
                // "Vance:: Pistol, ,SMG" returns ["Pistol", "SMG"]. An entry with nothing after
                // "::" returns an empty array rather than null, so callers can tell "no override"
                // apart from "override with no weapons".
                return parts[1].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            }
        }
        // Null means no override was listed for this callsign, including when LoadoutOverrides is
        // empty.
        return null;
    }

    /// <summary>Zero-padded two-digit display code (e.g. "M01") derived from Number.</summary>
    public string Code => $"M{Number:00}";
}
