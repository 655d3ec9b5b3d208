/*
 * Builds the armory panel for one operative: a header with portrait and loadout count, then one
 * row per owned weapon with an equip or unequip button. All buttons in one build share a local
 * copy of the loadout list. A toggle is checked against the three-weapon cap and the non-empty
 * rule. Only then is the list written back through the game manager, followed by the caller's
 * refresh callback. The captured equipped flag comes from the list as it was at build time, so
 * each row's button does one fixed action.
 */
using System;
using System.Collections.Generic;
using CortexZero.Core;
using Godot;

namespace CortexZero.Hub;

/// <summary>Loadout (max 3) drawn from the owned arsenal. A Lyra without a firearm is still unarmed.</summary>
public static class ArmoryPanel
{
    public const int MaxLoadout = 3;

    public static void Build(VBoxContainer content, string callsign, Action<string> onMessage, Action refresh)
    {
        var gm = GameManager.Instance;
        // Copied into a new list so edits stay local until a toggle passes both checks and
        // SetLoadout is called.
        List<string> loadout = new(gm.GetLoadout(callsign));

        var column = HubUi.Row(content, HubUi.Image(UI.ArtLibrary.Portrait(callsign), new Vector2(120, 120)));
        column.AddChild(
            HubUi.Header($"ARMORY · {callsign.ToUpperInvariant()} LOADOUT ({loadout.Count}/{MaxLoadout})", new Color("#00F0FF")));
        column.AddChild(HubUi.Body("Concealable sidearms keep you Low Profile in crowds. Heavy ordnance is visible and trips alarms on sight."));

        foreach (var id in gm.State.OwnedWeapons)
        {
            var w = gm.GetWeapon(id);
            // Owned ids with no matching weapon definition get no row.
            if (w == null) continue;
            bool equipped = loadout.Contains(id);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);
            row.AddChild(HubUi.Image(UI.ArtLibrary.WeaponIcon(w.Id), new Vector2(64, 64), cover: false));
            var body = HubUi.Body(
                $"{w.DisplayName}  [{(w.IsPersuadertron ? "NEURAL" : w.IsHeavy ? "HEAVY · VISIBLE" : "CONCEALABLE")}]  DMG {w.Damage:0} · RNG {w.EffectiveRange:0}m · {w.FireRateRoundsPerSec:0.#}/s\n{w.Description}");
            body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            body.AddThemeColorOverride("font_color", equipped ? new Color("#00F0FF") : new Color("#B8C7D6"));
            row.AddChild(body);
            row.AddChild(HubUi.Button(equipped ? "UNEQUIP" : "EQUIP", () =>
            {
                if (equipped)
                    loadout.Remove(id);
                else
                {
                    // With three equipped, a fourth EQUIP sees Count 3 >= 3 and is rejected
                    // without touching the list.
                    if (loadout.Count >= MaxLoadout)
                    {
                        EventBus.CommandRejected();
                        return;
                    }
                    loadout.Add(id);
                }
                // Example: loadout [pistol], UNEQUIP pistol leaves Count 0, so pistol is added
                // back and nothing is saved.
                if (loadout.Count == 0)
                {
                    // a Lyra needs at least one firearm — keep the last one equipped
                    loadout.Add(id);
                    EventBus.CommandRejected();
                    return;
                }
                AudioManager.Instance.Play(equipped ? "ui_close" : "ui_equip", -3f, 0.03f, 0.05f);
                gm.SetLoadout(callsign, loadout);
                refresh();
            }));
            content.AddChild(row);
        }
    }
}
