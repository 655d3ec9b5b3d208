/*
 * Builds one enforcer's surgery screen into the given container. It adds a portrait header with
 * credits, then one section per cyberware slot. Each section lists that slot's catalog grafts in
 * tier order. Every graft that is not yet owned gets a purchase button enabled by GameManager's
 * install check. Clicking it attempts the install, plays sounds, passes the message to onMessage
 * and then calls refresh.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.UI;
using Godot;

namespace CortexZero.Hub;

/// <summary>Cybernetic grafting. Four slots; each upgrades V1 to V3.</summary>
public static class SurgeryBay
{
    public static void Build(VBoxContainer content, string callsign, System.Action<string> onMessage, System.Action refresh)
    {
        var gm = GameManager.Instance;
        // For an unknown callsign the profile is null. The header then shows only the callsign,
        // the fallback colour is used, and the archetype and bio line becomes just a newline.
        var profile = EnforcerProfiles.Get(callsign);
        Node body = HubUi.Row(content, HubUi.Image(ArtLibrary.Portrait(callsign), new Vector2(150, 150), true));
        body.AddChild(HubUi.Header($"{profile?.Designation} · {callsign.ToUpperInvariant()}", profile?.Accent ?? new Color("#00F0FF")), false, Node.InternalMode.Disabled);
        body.AddChild(HubUi.Body(profile?.Archetype + "\n" + profile?.Bio), false, Node.InternalMode.Disabled);
        body.AddChild(HubUi.Body($"Credits available: ¢{gm.State.Credits}. Each slot upgrades V1 → V2 → V3. Advanced grafts unlock through campaign missions."), false, Node.InternalMode.Disabled);

        // Sections appear in enum declaration order.
        foreach (var slot in System.Enum.GetValues<CyberwareSlot>())
        {
            // Null means the slot is still stock.
            CyberwareResource installed = gm.GetInstalledInSlot(callsign, slot);
            VBoxContainer section = HubUi.Row(content, HubUi.Image(ArtLibrary.CyberwareIcon(slot), new Vector2(56, 56), false));
            section.AddChild(HubUi.Header($"{slot.ToString().ToUpperInvariant()}  ·  {(installed is null ? "STOCK" : $"V{installed.Tier} {installed.DisplayName}")}", new Color("#FF9E00")), false, Node.InternalMode.Disabled);

            IEnumerable<CyberwareResource> options = gm.CyberwareCatalog.Values.Where(c => c.Slot == slot).OrderBy(c => c.Tier);
            foreach (var cw in options)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 12);
                // Owned means the installed tier is equal or higher. With V2 installed, the V1 and
                // V2 rows are greyed and only V3 gets a button.
                bool owned = installed is not null && installed.Tier >= cw.Tier;
                // reason feeds both the label, shown only for unowned blocked grafts, and the
                // button tooltip.
                bool canInstall = gm.CanInstallCyberware(callsign, cw, out string reason);

                var label = HubUi.Body($"V{cw.Tier} {cw.DisplayName} — {cw.Description}" + (!owned && !canInstall ? $"\n{reason}" : ""));
                label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                label.AddThemeColorOverride("font_color", owned ? new Color("#5C7085") : new Color("#E8F1F5"));
                row.AddChild(label, false, Node.InternalMode.Disabled);
                if (!owned)
                {
                    var install = HubUi.Button($"GRAFT ¢{cw.Cost}", () =>
                    {
                        // The install is attempted again at click time rather than relying on
                        // canInstall from build time. On failure a rejection is signalled and
                        // nothing else runs.
                        if (!gm.TryInstallCyberware(callsign, cw, out var msg)) { EventBus.CommandRejected(); return; }
                        AudioManager.Instance.Play("graft", -2f);
                        AudioManager.Instance.Play("credits_ding", -6f);
                        onMessage(msg); refresh();
                    }, UiImportance.Normal);
                    AudioManager.SetUiImportance(install, UiImportance.High);
                    // Blocked grafts keep a visible but disabled button, so the price and tooltip
                    // reason still show.
                    install.Disabled = !canInstall;
                    install.TooltipText = reason;
                    row.AddChild(install, false, Node.InternalMode.Disabled);
                }
                section.AddChild(row, false, Node.InternalMode.Disabled);
            }
        }
    }
}
