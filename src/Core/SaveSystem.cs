using System;
using System.Linq;
using System.Text.Json;
using Godot;

namespace CortexZero.Core;

/// <summary>
/// Campaign saves: three independent slots, one JSON file each under user://. Autoload listed
/// before GameManager, whose _Ready loads the active slot.
/// </summary>
public partial class SaveSystem : Node
{
    public const string SettingsPath = "user://settings.cfg";

    public static SaveSystem Instance { get; private set; }
    public static bool IsAutotest => OS.GetCmdlineUserArgs().Any(arg => arg.StartsWith("--autotest="));
    // Autotests delete and replace slots, so they work in a folder of their own.
    private static string Root => IsAutotest ? "user://autotest/" : "user://";
    public static string LegacySavePath => Root + "savegame.json";
    public static string SlotPath(int slot) => $"{Root}saves/slot_{slot + 1}.json";
    public static string SavePath => SlotPath(Instance.ActiveSlot);
    // Written by the first start with slots, so the pre-slot save is imported at most once and
    // never brings back deleted campaigns.
    private static string IndexPath => Root + "saves/slots.cfg";

    public int ActiveSlot { get; private set; }
    public string LastError { get; private set; } = "";
    public bool HasAnySave => Enumerable.Range(0, 3).Any(SlotExists);
    public bool HasSave => SlotExists(ActiveSlot);

    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        DirAccess.MakeDirRecursiveAbsolute(Root + "saves");
        var index = new ConfigFile();
        if (index.Load(IndexPath) != Error.Ok && !HasAnySave && FileAccess.FileExists(LegacySavePath))
            using (var file = FileAccess.Open(SlotPath(0), FileAccess.ModeFlags.Write))
                file.StoreString(FileAccess.GetFileAsString(LegacySavePath));
        // The slot played last stays active while its file exists; otherwise the first campaign.
        int last = (int)index.GetValue("slots", "active", 0);
        SelectSlot(SlotExists(last) ? last : Enumerable.Range(0, 3).FirstOrDefault(SlotExists));
    }

    /// <summary>True when the slot's file exists, readable or not (a .bak alone does not count).</summary>
    public bool SlotExists(int slot) => FileAccess.FileExists(SlotPath(slot));

    /// <summary>The campaign stored in the slot, or null when the file is missing or unreadable. Never writes.</summary>
    public CampaignState LoadSlot(int slot)
    {
        if (!SlotExists(slot)) return null;
        try { return JsonSerializer.Deserialize(FileAccess.GetFileAsString(SlotPath(slot)), CortexJsonContext.Default.CampaignState); }
        catch (JsonException) { return null; }
    }

    public CampaignState Load() => LoadSlot(ActiveSlot);

    /// <summary>
    /// Writes the campaign to the active slot only. Story review plays on a throwaway campaign,
    /// which must not replace the player's save.
    /// </summary>
    public bool Save(CampaignState state) => !GameManager.StoryReview && Write(ActiveSlot, state);

    /// <summary>Writes a new campaign into the slot and makes it active. An occupied slot is left untouched unless replaceExisting.</summary>
    public bool CreateCampaign(int slot, CampaignState state, bool replaceExisting)
    {
        LastError = "";
        if (SlotExists(slot) && !replaceExisting)
        {
            LastError = $"Slot {slot + 1:00} already holds a campaign. Delete it first to start a new one there.";
            return false;
        }
        if (!Write(slot, state)) return false;
        SelectSlot(slot);
        return true;
    }

    /// <summary>Removes the slot's file and its backup. Deleting the active slot makes the first remaining campaign active.</summary>
    public bool DeleteCampaign(int slot)
    {
        LastError = "";
        var error = DirAccess.RemoveAbsolute(SlotPath(slot));
        if (error != Error.Ok)
        {
            LastError = $"Slot {slot + 1:00} could not be deleted ({error}).";
            return false;
        }
        DirAccess.RemoveAbsolute(SlotPath(slot) + ".bak");
        if (slot == ActiveSlot) SelectSlot(Enumerable.Range(0, 3).FirstOrDefault(SlotExists));
        return true;
    }

    /// <summary>Makes the slot active and remembers it for the next start.</summary>
    public void SelectSlot(int slot)
    {
        ActiveSlot = slot;
        var index = new ConfigFile();
        index.SetValue("slots", "active", slot);
        index.Save(IndexPath);
    }

    private bool Write(int slot, CampaignState state)
    {
        LastError = "";
        string path = SlotPath(slot);
        state.SavedAtUtc = DateTime.UtcNow.ToString("o");
        // The previous save is kept beside the slot, in case this write is cut short.
        if (FileAccess.FileExists(path))
            using (var backup = FileAccess.Open(path + ".bak", FileAccess.ModeFlags.Write))
                backup?.StoreString(FileAccess.GetFileAsString(path));
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file != null && file.StoreString(JsonSerializer.Serialize(state, CortexJsonContext.Default.CampaignState)))
            return true;
        LastError = $"The campaign could not be saved to Slot {slot + 1:00} ({(file == null ? FileAccess.GetOpenError() : Error.FileCantWrite)}). Your other campaigns were not changed.";
        return false;
    }
}
