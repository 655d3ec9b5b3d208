/*
 * Singleton game node that owns the campaign: at startup it loads the weapon, cyberware and
 * mission resources into lookup tables, restores the saved CampaignState and acts on developer
 * command-line flags. Other code reads catalogs and progress through it and calls it to buy
 * cyberware, set loadouts, manage the three save slots, start and finish missions and step through
 * the story. Changes to progress are written through SaveSystem.Instance, and every scene switch
 * goes through ChangeScene, which also resets time scale and pause. Story review mode swaps in a
 * throwaway CampaignState so story scenes can be replayed without touching saved progress.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.Data;
using CortexZero.UI;
using Godot;

namespace CortexZero.Core;

public partial class GameManager : Node
{
    public const string BootScene = "res://scenes/boot/Boot.tscn";
    /// <summary>
    /// ChangeScene compares paths against this one to set State.CurrentScreen to Hub; every other
    /// path is recorded as Other.
    /// </summary>
    public const string HubScene = "res://scenes/hub/SanctuaryBase.tscn";
    public const string IntroScene = "res://scenes/boot/Intro.tscn";
    public const string BriefingPreviewScene = "res://scenes/ui/MissionBriefingPreview.tscn";

    /// <summary>
    /// Assigned in _EnterTree, so the instance can be reached as soon as this node enters the tree,
    /// before its _Ready has loaded any catalog.
    /// </summary>
    public static GameManager Instance { get; private set; }
    public CampaignState State { get; private set; } = new();
    public MissionResource ActiveMission { get; private set; }
    public MissionResult LastResult { get; private set; }
    /// <summary>
    /// Static, so it outlives campaign swaps; BeginStoryReview forces it back to false.
    /// </summary>
    public static bool SkipBriefings { get; set; }

    /// <summary>
    /// Keyed by each resource's Id; if two files share an Id, the one loaded later replaces the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<string, WeaponResource> _weapons = new();
    private readonly Dictionary<string, CyberwareResource> _cyberware = new();
    /// <summary>
    /// Kept sorted by Number only; story order uses CampaignOrder, which sorts by Act first.
    /// </summary>
    private readonly List<MissionResource> _missions = new();

    public IReadOnlyDictionary<string, WeaponResource> Weapons => _weapons;
    public IReadOnlyDictionary<string, CyberwareResource> CyberwareCatalog => _cyberware;
    public IReadOnlyList<MissionResource> Missions => _missions;

    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        Engine.MaxFps = 120;
        TouchUiTranslation.Install();
        // On touch devices the whole root viewport is scaled, not individual controls.
        if (TouchUiTranslation.IsTouch)
            GetTree().Root.ContentScaleFactor = TouchUiTranslation.UiScale;
        SettingsDialog.ApplyPreferences();

        foreach (var w in LoadAll<WeaponResource>("res://resources/weapons")) _weapons[w.Id] = w;
        foreach (var c in LoadAll<CyberwareResource>("res://resources/cyberware")) _cyberware[c.Id] = c;
        _missions.AddRange(LoadAll<MissionResource>("res://resources/missions").OrderBy(m => m.Number));

        // A null from Load, such as when nothing is saved, starts a fresh campaign in memory.
        State = SaveSystem.Instance.Load() ?? new CampaignState();

        // CLI: --mission=<id> jumps straight into a mission for dev testing.
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // Scene-changing flags are deferred so they run after _Ready and the current scene
            // setup finish. A --mission= id that matches no mission fails this test and matches no
            // later branch, so it is ignored.
            if (arg.StartsWith("--mission=")
                && GetMission(arg["--mission=".Length..]) is { } m)
                CallDeferred(MethodName.StartMissionById, m.Id);
            else if (arg == "--intro")
                CallDeferred(MethodName.PlayIntro);
            else if (arg == "--hub")
                CallDeferred(MethodName.GoToHub);
            else if (arg == "--story-review" || arg.StartsWith("--story-review="))
                CallDeferred(MethodName.BeginStoryReview,
                    arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..] : "");
            else if (arg == "--ghost")
                Squad.EnforcerAgent.GhostMode = true;
            else if (arg.StartsWith("--autotest="))
            {
                // The autopilot lives as a child of this node, so it persists across scene
                // changes.
                var pilot = new DevAutopilot { Scenario = arg["--autotest=".Length..] };
                AddChild(pilot);
            }
            else if (arg == "--dump-ui")
                // Give scenes time to materialize before the tree dump.
                GetTree().CreateTimer(3.0).Timeout += () => DumpControls(GetTree().Root, 0);
        }
    }

    /// <summary>
    /// Prints each Control with two spaces of indent per depth level. Nodes at depth 13 are still
    /// printed, but their children are not visited.
    /// </summary>
    private static void DumpControls(Node node, int depth)
    {
        if (node is Control c)
            GD.Print($"{new string(' ', depth * 2)}{c.Name} vis={c.IsVisibleInTree()} rect={c.GetGlobalRect()}");
        if (depth <= 12)
            foreach (var child in node.GetChildren())
                DumpControls(child, depth + 1);
    }

    /// <summary>
    /// Exported builds list files with a ".remap" suffix; stripping it gives the path
    /// ResourceLoader expects. Files of other types are skipped, as are resources that are not a T,
    /// and loading happens lazily as the caller iterates.
    /// </summary>
    private static IEnumerable<T> LoadAll<T>(string dir) where T : Resource
    {
        foreach (var f in DirAccess.GetFilesAt(dir))
        {
            var name = f.Replace(".remap", "");
            if (!name.EndsWith(".tres") && !name.EndsWith(".res")) continue;
            if (ResourceLoader.Load(dir + "/" + name) is T r) yield return r;
        }
    }

    /// <summary>
    /// These lookups return null for an unknown id; GetMission is a linear search.
    /// </summary>
    public WeaponResource GetWeapon(string id) => _weapons.GetValueOrDefault(id);
    public CyberwareResource GetCyberware(string id) => _cyberware.GetValueOrDefault(id);
    public MissionResource GetMission(string id) => _missions.FirstOrDefault(m => m.Id == id);

    public bool IsMissionCompleted(string id) => State.CompletedMissions.Contains(id);
    public bool IsMissionUnlocked(string id) => State.UnlockedMissions.Contains(id);
    /// <summary>
    /// A mission counts as playable only if it names a scene and that scene resource exists in this
    /// build.
    /// </summary>
    public bool IsMissionPlayable(MissionResource m)
        => !string.IsNullOrEmpty(m.ScenePath) && ResourceLoader.Exists(m.ScenePath);

    // --- Loadout / inventory ---

    public List<string> GetLoadout(string callsign)
    {
        // A missing or empty saved loadout falls back to the profile defaults, which are written
        // into State without saving. The live list is returned, so changes a caller makes to it
        // change State directly.
        if (State.Loadouts.TryGetValue(callsign, out var ids) && ids.Count > 0) return ids;
        var defaults = EnforcerProfiles.Get(callsign)?.DefaultLoadout ?? System.Array.Empty<string>();
        return State.Loadouts[callsign] = defaults.ToList();
    }

    /// <summary>
    /// Installed ids that no longer match a catalog entry are dropped silently.
    /// </summary>
    public List<CyberwareResource> GetInstalledCyberware(string callsign) =>
        State.Cyberware.TryGetValue(callsign, out var ids)
            ? ids.Select(GetCyberware).Where(c => c != null).ToList()
            : new List<CyberwareResource>();

    /// <summary>
    /// If a slot somehow holds several items, the highest tier is the one reported.
    /// </summary>
    public CyberwareResource GetInstalledInSlot(string callsign, CyberwareSlot slot) =>
        GetInstalledCyberware(callsign).Where(c => c.Slot == slot).OrderByDescending(c => c.Tier).FirstOrDefault();

    /// <summary>
    /// The checks run in a fixed order: tier already owned, required mission, tier sequence, then
    /// credits. For example, with V1 installed a tier-3 graft fails with "Requires V2 first.", and
    /// any tier at or below the current one reports "Already installed."
    /// </summary>
    public bool CanInstallCyberware(string callsign, CyberwareResource cw, out string message)
    {
        var current = GetInstalledInSlot(callsign, cw.Slot);
        int curTier = current?.Tier ?? 0;
        if (cw.Tier <= curTier) { message = "Already installed."; return false; }
        if (!string.IsNullOrEmpty(cw.RequiredMissionId) && !IsMissionCompleted(cw.RequiredMissionId))
        {
            message = "Complete " + (GetMission(cw.RequiredMissionId)?.Code ?? cw.RequiredMissionId) + " to unlock.";
            return false;
        }
        if (cw.Tier != curTier + 1) { message = $"Requires V{cw.Tier - 1} first."; return false; }
        if (State.Credits < cw.Cost) { message = "Insufficient credits."; return false; }
        message = "";
        return true;
    }

    public bool TryInstallCyberware(string callsign, CyberwareResource cw, out string message)
    {
        if (!CanInstallCyberware(callsign, cw, out message)) return false;
        // Looked up after validation so the grafted item replaces the slot's current highest-tier
        // id rather than adding a second item to the slot.
        var current = GetInstalledInSlot(callsign, cw.Slot);
        State.Credits -= cw.Cost;
        if (!State.Cyberware.TryGetValue(callsign, out var installed))
            State.Cyberware[callsign] = installed = new List<string>();
        if (current != null) installed.Remove(current.Id);
        installed.Add(cw.Id);
        SaveSystem.Instance.Save(State);
        message = $"{cw.DisplayName} grafted onto {callsign}.";
        return true;
    }

    public void SetLoadout(string callsign, List<string> weaponIds)
    {
        // Stores the caller's list itself, not a copy, before saving.
        State.Loadouts[callsign] = weaponIds;
        SaveSystem.Instance.Save(State);
    }

    // --- Campaign slots ---

    public bool NewCampaign()
    {
        var saves = SaveSystem.Instance;
        // Autotest runs always reuse slot 0 and overwrite it.
        if (SaveSystem.IsAutotest)
            return NewCampaign(0, replaceExisting: true);

        // Picks the first empty slot among 0, 1 and 2, or -1 when all three are taken, in which
        // case no campaign is created.
        int slot = Enumerable.Range(0, 3)
            .FirstOrDefault(slot => !saves.SlotExists(slot), -1);
        return slot >= 0 && NewCampaign(slot);
    }

    public bool NewCampaign(int slot, bool replaceExisting = false)
    {
        var saves = SaveSystem.Instance;
        var campaign = new CampaignState();
        // If the save system refuses, the current campaign and review mode are left untouched.
        if (!saves.CreateCampaign(slot, campaign, replaceExisting)) return false;
        StoryReview = false;
        State = campaign;
        ActiveMission = null;
        LastResult = null;
        return true;
    }

    public bool LoadCampaign(int slot)
    {
        var campaign = SaveSystem.Instance.LoadSlot(slot);
        if (campaign == null) return false;
        // The slot is selected only after its data loaded successfully.
        SaveSystem.Instance.SelectSlot(slot);
        StoryReview = false;
        State = campaign;
        ActiveMission = null;
        LastResult = null;
        return true;
    }

    public bool DeleteCampaign(int slot)
    {
        // Checked before the delete call. Only when the active campaign is removed is in-memory
        // state replaced, using whatever Load now returns or a fresh state.
        bool deletingActive = SaveSystem.Instance.ActiveSlot == slot;
        if (!SaveSystem.Instance.DeleteCampaign(slot)) return false;
        if (deletingActive)
        {
            StoryReview = false;
            State = SaveSystem.Instance.Load() ?? new CampaignState();
            ActiveMission = null;
            LastResult = null;
        }
        return true;
    }

    // --- Mission flow ---

    public void StartMissionById(string id)
    {
        if (GetMission(id) is { } m) StartMission(m);
    }

    public void StartMission(MissionResource mission)
    {
        // An unplayable mission only logs a warning; ActiveMission and the current scene stay as
        // they were.
        if (!IsMissionPlayable(mission))
        {
            GD.PushWarning($"Mission {mission.Id} has no playable scene in this build.");
            return;
        }
        ActiveMission = mission;
        LastResult = null;
        ChangeScene(mission.ScenePath);
    }

    public void RestartMission()
    {
        if (ActiveMission != null) StartMission(ActiveMission);
    }

    /// <summary>
    /// A failed result is recorded for the results screen but grants nothing and is not saved.
    /// Credits are added on every success, including replays, while the completed, unlocked and
    /// intel lists skip duplicates.
    /// </summary>
    public void CompleteMission(MissionResult result)
    {
        LastResult = result;
        if (!result.Success) return;
        var mission = GetMission(result.MissionId);

        State.Credits += result.CreditsEarned;
        if (!State.CompletedMissions.Contains(result.MissionId))
            State.CompletedMissions.Add(result.MissionId);
        if (mission != null)
        {
            foreach (var unlock in mission.UnlocksMissionIds)
                if (!State.UnlockedMissions.Contains(unlock))
                    State.UnlockedMissions.Add(unlock);

            // Post-mission intel note.
            if (!string.IsNullOrWhiteSpace(mission.PostMissionIntel)
                && !State.IntelLog.Contains(mission.PostMissionIntel))
                State.IntelLog.Add(mission.PostMissionIntel);
        }

        SaveSystem.Instance.Save(State);
    }

    // --- Story sequence ---

    public MissionResource PendingOutro { get; private set; }

    public void PlayIntro()
    {
        // Clears PendingOutro before loading the same scene that PlayOutro uses, so the two cases
        // differ only by that property.
        PendingOutro = null;
        ChangeScene(IntroScene);
    }

    public void PlayOutro(MissionResource mission)
    {
        // A mission with no outro lines goes straight to the hub and leaves PendingOutro
        // unchanged.
        if (mission.StoryOutro.Length == 0) { GoToHub(); return; }
        PendingOutro = mission;
        ChangeScene(IntroScene);
    }

    /// <summary>
    /// Orders by Act then Number, so the last mission of act 1 comes before the first of act 2
    /// whatever their numbers are.
    /// </summary>
    private IEnumerable<MissionResource> CampaignOrder
        => _missions.OrderBy(m => m.Act).ThenBy(m => m.Number);

    /// The next campaign event in linear campaign order: missions are authored
    /// story arcs, not a completion DAG, so a finished mission (or a bonus one
    /// unlocked off the critical path) must not snap the story back to the
    /// earliest incomplete prerequisite. In story review every mission is
    /// treated as available, playable or not.
    public MissionResource NextStoryMission()
        => CampaignOrder.FirstOrDefault(m => !IsMissionCompleted(m.Id)
            && (StoryReview || IsMissionPlayable(m)));

    /// <summary>
    /// Static, and cleared by NewCampaign, LoadCampaign and deleting the active campaign.
    /// </summary>
    public static bool StoryReview { get; private set; }
    public MissionResource PreviewMission { get; private set; } = null;

    /// Plays the intro, then every mission outro in campaign order, then the
    /// hub — without changing campaign progress.
    public void BeginStoryReview(string startId)
    {
        // Replaces State with a blank campaign in memory only; nothing here saves it. For example,
        // if the start id is the third mission in CampaignOrder, the first two are marked complete
        // and the second one's outro plays. An unknown id, or the first mission, plays the intro
        // instead.
        StoryReview = true;
        SkipBriefings = false;
        State = new CampaignState();
        var start = GetMission(startId);
        var prior = start == null ? new List<MissionResource>()
            : CampaignOrder.TakeWhile(m => m != start).ToList();
        foreach (var m in prior) State.CompletedMissions.Add(m.Id);
        if (prior.Count > 0) PlayOutro(prior[^1]);
        else PlayIntro();
    }

    public void DeployStory(MissionResource mission)
    {
        // Unplayable missions open the briefing preview, which records the mission as both
        // PreviewMission and ActiveMission.
        if (IsMissionPlayable(mission)) { StartMission(mission); return; }
        PreviewMission = mission;
        ActiveMission = mission;
        ChangeScene(BriefingPreviewScene);
    }

    public void SkipMissionForReview(MissionResource mission)
    {
        // Marks the mission done in the review state so that NextStoryMission moves past it, then
        // runs its outro.
        if (!State.CompletedMissions.Contains(mission.Id)) State.CompletedMissions.Add(mission.Id);
        PlayOutro(mission);
    }

    /// Outro script used by the mission Continue button: the fiction-only
    /// beats of the next unplayable missions (timed recap cards, shown by
    /// IntroSequence) between this outro and the next playable scene.
    public string[] OutroScript(MissionResource mission)
    {
        // Copies the outro so that the appended lines never alter the mission resource.
        var lines = new List<string>(mission.StoryOutro);
        // The campaign ends where it ends: in review the dossier cards must still
        // run even when nothing is deployable afterwards (outro → credits → END).
        if (StoryReview) return lines.ToArray();
        var next = NextStoryMission();
        if (next == null) return lines.ToArray();
        // Takes the missions strictly after this one and stops at the next story mission or at the
        // first playable one, whichever comes first. A mission with Number 7 and a recap adds a
        // card tagged "dossier_m07" before its own outro lines.
        foreach (var m in CampaignOrder
            .SkipWhile(m => m != mission).Skip(1).TakeWhile(m => m != next && !IsMissionPlayable(m)))
        {
            if (!string.IsNullOrWhiteSpace(m.Recap))
                lines.Add($"N::dossier_m{m.Number:00}::{m.Code} · {m.Title.ToUpperInvariant()}::{m.Recap}");
            lines.AddRange(m.StoryOutro);
        }
        return lines.ToArray();
    }

    /// Play order across the linear story, including the unplayable mission
    /// beats the gameplay campaign skips over.
    public MissionResource NextStoryChapter()
        => NextStoryMission() ?? CampaignOrder.FirstOrDefault(m =>
            !IsMissionCompleted(m.Id) && m.Act * 100 + m.Number > LastCompletedOrder);

    /// Only the current story point is selectable: completed missions can be
    /// replayed for sim practice, upcoming ones stay locked until reached.
    public bool IsStoryAvailable(MissionResource m)
        => IsMissionCompleted(m.Id) || NextStoryMission() == m;

    /// <summary>
    /// The sort key is Act*100+Number, so act 2 mission 3 gives 203. The key only matches
    /// CampaignOrder while Number stays below 100. Returns 0 when nothing is completed.
    /// NextStoryChapter uses it to skip unplayable missions behind the last one finished.
    /// </summary>
    private int LastCompletedOrder => _missions
        .Where(m => IsMissionCompleted(m.Id)).Select(m => m.Act * 100 + m.Number).DefaultIfEmpty(0).Max();

    public void GoToHub() => ChangeScene(HubScene);
    public void GoToMainMenu() => ChangeScene(BootScene);

    private void ChangeScene(string path)
    {
        // Time scale and pause are reset first so the next scene never starts slowed or paused.
        TimeScaleController.Instance.ResetTime();
        GetTree().Paused = false;
        State.CurrentScreen = path == HubScene ? CampaignScreen.Hub : CampaignScreen.Other;
        // Deferred so the current scene finishes its frame before being freed.
        GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, path);
    }
}
