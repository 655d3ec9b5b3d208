/*
 * Fills the intel panel: a city header, then every mission grouped by act in ascending order, then
 * the decrypted intel log. Each mission's completed, playable and next-objective flags choose its
 * status label, colour, dossier art and dimming. They also decide whether the briefing and a
 * launch button are shown. The launch button hands the mission to the caller's onLaunch callback,
 * so this class never starts a mission itself.
 */
using System;
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using Godot;

namespace CortexZero.Hub;

public static class IntelMatrixManager
{
    public static void Build(VBoxContainer content, Action<MissionResource> onLaunch)
    {
        var gm = GameManager.Instance;
        content.AddChild(HubUi.Header("NEW MERIDIAN · 12,000,000 CHIMES ONLINE", new Color("#FF1E42")));
        content.AddChild(HubUi.Body("Every red point on the table is a mind the Concordance prunes each night during Baseline Sync. Each operation strips another layer of the grid."));

        foreach (var group in gm.Missions.GroupBy(m => m.Act).OrderBy(g => g.Key))
        {
            content.AddChild(HubUi.Header($"ACT {ToRoman(group.Key)}", new Color("#FF9E00")));
            foreach (var m in group)
            {
                bool done = gm.IsMissionCompleted(m.Id);
                bool playable = gm.IsMissionPlayable(m);
                // Compared by reference to the manager's current story mission, and computed again
                // for each row.
                bool next = gm.NextStoryMission() == m;
                bool revealed = done || next;
                // Checked in order: completed, then next, then not playable (CLASSIFIED). A
                // mission that is playable but neither done nor next reads LOCKED.
                string status = done ? "✓ COMPLETED" : (next ? "◆ NEXT OBJECTIVE" : (!playable ? "CLASSIFIED" : "LOCKED"));
                var color = done ? new Color("#5C7085") : (next ? new Color("#FF9E00") : new Color("#8FA3B8"));
                // Playability alone picks the real dossier art; non-playable missions get the
                // generic locked image.
                var art = HubUi.Image(gm.IsMissionPlayable(m) ? UI.ArtLibrary.Dossier(m) : UI.ArtLibrary.Art("dossier_locked"), new Vector2(192, 108));
                // A locked or classified dossier is dimmed so the roster reads as a map of what is
                // still ahead without spoiling the mission or the person it exposes.
                if (!revealed && !done) art.Modulate = new Color(0.45f, 0.5f, 0.6f, 1f);
                var column = HubUi.Row(content, art);
                var title = HubUi.Body($"{m.Code}  {m.Title.ToUpperInvariant()}  ·  {m.Location}  [{status}]");
                title.AddThemeColorOverride("font_color", color);
                column.AddChild(title);
                // Done implies revealed, so the briefing shows only for completed missions and the
                // next objective.
                if (revealed || done)
                {
                    var brief = HubUi.Body(m.Briefing);
                    brief.AddThemeColorOverride("font_color", new Color("#B8C7D6"));
                    brief.AddThemeFontSizeOverride("font_size", 16);
                    column.AddChild(brief);
                }
                if (playable && revealed)
                {
                    // Playable and revealed means the button reads DEPLOY for the next objective
                    // and REPLAY for a completed mission.
                    var b = HubUi.Button(next ? "DEPLOY · " + m.Code + "  ▸" : "REPLAY", () => onLaunch(m), UiImportance.High);
                    b.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                    column.AddChild(b);
                }
            }
        }

        content.AddChild(HubUi.Header("DECRYPTED INTEL", new Color("#00F0FF")));
        // An empty log shows a placeholder line; otherwise each entry gets its own label.
        if (gm.State.IntelLog.Count == 0)
            content.AddChild(HubUi.Body("No shards decrypted yet. Bring me something from the city, Commander."));
        foreach (var line in gm.State.IntelLog)
            content.AddChild(HubUi.Body("◈ " + line));
    }

    /// <summary>
    /// Acts 1 to 6 get numerals; any other act number is printed as plain digits.
    /// </summary>
    private static string ToRoman(int n) => n switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", 6 => "VI", _ => n.ToString() };
}
