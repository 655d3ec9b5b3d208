using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CortexZero.Core
{
    public sealed class CampaignState
    {
        /// <summary>
        /// Version defaults to 5 for new saves. A deserializer can overwrite it with the stored
        /// value.
        /// </summary>
        public int Version { get; set; } = 5;
        public string CampaignName { get; set; } = "CORTEX//ZERO";
        public string SavedAtUtc { get; set; } = "";
        // A new campaign opens with 2000 credits (the surgery economy counts from that start).
        public int Credits { get; set; } = 2000;
        public List<string> CompletedMissions { get; set; } = new();
        public List<string> UnlockedMissions { get; set; } = new();

        // A new campaign owns the squad's default arsenal, so the armory has something to equip.
        public List<string> OwnedWeapons { get; set; } =
            Data.EnforcerProfiles.All.SelectMany(p => p.DefaultLoadout).Distinct().ToList();
        /// <summary>
        /// Loadouts and Cyberware are keyed by a string with a list of string entries each, and
        /// start empty.
        /// </summary>
        public Dictionary<string, List<string>> Loadouts { get; set; } = new();
        public Dictionary<string, List<string>> Cyberware { get; set; } = new();
        public List<string> IntelLog { get; set; } = new();
        public List<string> SeenTips { get; set; } = new();
        // Where the session is now, not campaign progress, so it stays out of the save.
        [JsonIgnore] public CampaignScreen CurrentScreen { get; set; }
    }
}
