/*
 * Runs scripted checks against the live scenes. Each routine drives the GameManager and SaveSystem
 * singletons and presses buttons by emitting their Pressed signals. It waits for scene changes or
 * fixed delays, and throws an Exception with a message as soon as an expectation fails. After each
 * group passes it logs an "ok:" line. RunMenu's steps build on the save files written by earlier
 * steps, so their order matters; RunTouchUi checks touch wording and the first mission's HUD, and
 * RunIntro presses accept until the intro hands over to that mission.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using CortexZero.World;

namespace CortexZero.Core
{
    /// <summary>
    /// Drives a quick scripted playthrough against the real scenes, checking the main menu,
    /// campaign save slots, the touch UI and the intro hand-over to the first mission.
    /// </summary>
    public partial class DevAutopilot : Node
    {
        // ------------------------------------------------------------------ menu

        private async Task RunMenu()
        {
            // The same GameManager is used throughout; gm.State is whichever campaign was most
            // recently started or loaded.
            var gm = GameManager.Instance;
            // The menu's buttons (and those of its dialogs) by node name.
            Button ButtonNamed(string name) => (Button)Tree.CurrentScene.FindChild(name, true, false);
            // Starts a campaign, then deletes each existing slot file for indices 0 to 2, so the
            // menu opened next sees no saved campaign.
            gm.NewCampaign();
            for (int i = 0; i < 3; i++)
                if (SaveSystem.Instance.SlotExists(i))
                    DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SaveSystem.SlotPath(i)));
            gm.GoToMainMenu();
            // The main menu's scene root is named Boot; this waits up to 10 seconds for it, then
            // pauses briefly so the menu can build its buttons.
            await WaitFor(() => Tree.CurrentScene?.Name == "Boot", 10.0, "main menu opens");
            await Wait(0.2);
            await CheckUiAudio();

            // With no save, ContinueButton must read NEW CAMPAIGN and be enabled. ButtonNamed
            // casts the FindChild result, so a missing button yields null and the check fails with
            // a NullReferenceException instead of this message.
            if (ButtonNamed("ContinueButton").Disabled || ButtonNamed("ContinueButton").Text != "NEW CAMPAIGN")
                throw new Exception("without a save the primary menu button must offer New Campaign");
            if (Tree.CurrentScene.FindChild("QuickDeployButton", true, false) != null ||
                Tree.CurrentScene.FindChild("LeashButton", true, false) != null)
                throw new Exception("main menu must not offer campaign-skipping shortcuts");

            // Builds a campaign with act1_m01 completed and saves it. The later checks compare
            // this text with SlotPath(0), so they rely on the save landing in slot index 0.
            gm.NewCampaign();
            gm.State.CompletedMissions.Add("act1_m01");
            SaveSystem.Instance.Save(gm.State);
            gm.GoToMainMenu();
            await Wait(0.3);
            // Snapshot of the save file's text. Any later write by opening the slot dialog or by a
            // rejected replacement shows up as a text difference.
            var savedBeforeOpeningSlots = FileAccess.GetFileAsString(SaveSystem.SavePath);
            var summary = (Label)Tree.CurrentScene.FindChild("SaveSummary", true, false);
            // With act1_m01 completed, the summary must name the code of the next story mission
            // and must not mention M01. It must also start its line with the slot label and
            // contain no newline.
            if (ButtonNamed("ContinueButton").Text != "CONTINUE CAMPAIGN" || summary.Text.Contains("M01") ||
                summary.Text.Contains("\n") || !summary.Text.Contains("SLOT 01 · Next operation:") ||
                !summary.Text.Contains(gm.NextStoryMission().Code))
                throw new Exception("save summary must show only the slot and next operation on one line");
            if (Tree.CurrentScene.FindChild("NewGameButton", true, false) != null)
                throw new Exception("main menu must use a single Load Campaign entry point");
            // Emitting Pressed runs the connected handlers at once, so the dialog's children can
            // be searched without waiting a frame.
            ButtonNamed("LoadCampaignButton").EmitSignal(BaseButton.SignalName.Pressed);
            // In FindChildren, "?" matches exactly one character and the type filter is
            // PanelContainer, so only cards named CampaignSlot plus one character are counted.
            if (Tree.CurrentScene.FindChildren("CampaignSlot?", "PanelContainer", true, false).Count != 3)
                throw new Exception("Load Campaign must show exactly three save cards");
            // Button names count slots from 1 while SaveSystem indices start at 0: ResumeSlot1
            // belongs to SlotPath(0), and StartSlot2 and StartSlot3 to the empty indices 1 and 2.
            if (ButtonNamed("ResumeSlot1").Disabled || ButtonNamed("StartSlot2").Disabled || ButtonNamed("StartSlot3").Disabled)
                throw new Exception("saved and empty slots must offer Resume and Start together");
            if (FileAccess.GetFileAsString(SaveSystem.SavePath) != savedBeforeOpeningSlots)
                throw new Exception("opening slots modified the save");
            ButtonNamed("CloseMenuDialog").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            // Slot index 0 is occupied, so NewCampaign called with false as its second argument
            // must return false. It must also leave the file unchanged.
            if (gm.NewCampaign(0, false))
                throw new Exception("occupied slots must reject unconfirmed replacements");
            if (FileAccess.GetFileAsString(SaveSystem.SlotPath(0)) != savedBeforeOpeningSlots)
                throw new Exception("rejected replacement modified the save");
            Log("ok: unified campaign dialog offers Resume and Start while preserving existing saves");

            ButtonNamed("SettingsButton").EmitSignal(BaseButton.SignalName.Pressed);
            var music = (HSlider)Tree.CurrentScene.FindChild("MusicVolume", true, false);
            var originalMusicVolume = music.Value;
            music.Value = 40;
            // The expected bus level is -6 dB plus LinearToDb of the slider value divided by 100.
            // For 40 that is -6 + (-7.96), about -13.96 dB, with 0.1 dB tolerance.
            if (Mathf.Abs(AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")) - (-6f + Mathf.LinearToDb(0.4f))) > 0.1f)
                throw new Exception("audio setting did not apply");
            ButtonNamed("CloseMenuDialog").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            ButtonNamed("SettingsButton").EmitSignal(BaseButton.SignalName.Pressed);
            // The slider is looked up again after reopening Settings, so the value 40 has to come
            // back from stored settings rather than from the old node.
            music = (HSlider)Tree.CurrentScene.FindChild("MusicVolume", true, false);
            if (music.Value != 40) throw new Exception("audio setting did not persist");
            var musicRow = music.GetParent();
            // Child 0 of the slider's row is the name label and child 2 is the percentage label.
            // Starting from 40, clicking the name gives 0, then the percentage gives 100, then the
            // name again gives 0.
            foreach (var (label, expected) in new[] {
                (musicRow.GetChild<Label>(0), 0.0), (musicRow.GetChild<Label>(2), 100.0), (musicRow.GetChild<Label>(0), 0.0) })
            {
                // Only a left-button press event is sent; no release follows.
                label.EmitSignal(Control.SignalName.GuiInput,
                    new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
                // The percentage label must show the expected value with no decimals, for example
                // "100%".
                if (music.Value != expected || musicRow.GetChild<Label>(2).Text != $"{expected:0}%")
                    throw new Exception($"clicking '{label.Text}' should set Music to {expected}%, got {music.Value}%");
            }
            Log("ok: clicking a volume's name or percentage toggles it between 0% and 100%");
            // Puts Music back to the value it had before the clicks.
            music.Value = originalMusicVolume;
            ButtonNamed("ViewControlsButton").EmitSignal(BaseButton.SignalName.Pressed);
            var menuControls = (CortexZero.UI.ControlsDialog)Tree.CurrentScene.FindChild("MenuControls", true, false);
            // "In front" is checked as being the last child of the scene root, because Godot draws
            // later sibling Controls over earlier ones.
            if (!menuControls.Visible || menuControls.GetIndex() != Tree.CurrentScene.GetChildCount() - 1)
                throw new Exception("controls must open in front of settings");
            menuControls.Close();

            ButtonNamed("PrivacyPolicyButton").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            var privacy = Tree.CurrentScene.FindChild("PrivacyPolicyDialog", true, false) as Control;
            // Searches every Label under the dialog for the disclosure sentence; a missing dialog,
            // a hidden dialog or a missing sentence all fail.
            if (privacy == null || !privacy.Visible ||
                !privacy.FindChildren("*", "Label", true, false).OfType<Label>()
                    .Any(label => label.Text.Contains("does not collect or transmit personal information")))
                throw new Exception("Settings must display the bundled privacy policy");
            Log("ok: privacy policy is accessible from Settings and contains the bundled disclosure");
            ButtonNamed("CloseMenuDialog").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);

            ButtonNamed("CreditsButton").EmitSignal(BaseButton.SignalName.Pressed);
            var credits = Tree.CurrentScene.FindChild("CreditsDialog", true, false) as Control;
            if (credits == null || !credits.Visible) throw new Exception("credits did not open");
            ButtonNamed("CloseMenuDialog").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);

            // With a save present, ContinueButton loads it into SanctuaryBase, and the completed
            // act1_m01 proves saved progress was restored.
            ButtonNamed("ContinueButton").EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFor(() => Tree.CurrentScene?.Name == "SanctuaryBase", 10.0,
                "Continue loads the saved campaign in the Sanctuary");
            if (!gm.IsMissionCompleted("act1_m01")) throw new Exception("Continue lost campaign progress");

            // Existing campaigns now live in explicit slots. A player can start another campaign
            // from an empty slot without deleting the one they already built, and later resume the
            // campaign that we left behind rather than mistaking Slot 01 for the whole game.
            gm.GoToMainMenu();
            await Wait(0.3);
            // StartSlot2 is slot index 1, so the new campaign must report ActiveSlot 1 with no
            // completed missions.
            ButtonNamed("LoadCampaignButton").EmitSignal(BaseButton.SignalName.Pressed);
            ButtonNamed("StartSlot2").EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFor(() => Tree.CurrentScene?.Name == "Intro", 10.0,
                "empty Slot 02 starts a second campaign");
            if (SaveSystem.Instance.ActiveSlot != 1 || gm.State.CompletedMissions.Count != 0)
                throw new Exception("new campaign did not use the selected empty slot");
            if (FileAccess.GetFileAsString(SaveSystem.SlotPath(0)) != savedBeforeOpeningSlots)
                throw new Exception("new campaign overwrote Slot 01");

            // Credits of 777 make slot index 1's file distinct. It is snapshotted to catch a later
            // save from another slot writing into it.
            gm.State.Credits = 777;
            SaveSystem.Instance.Save(gm.State);
            var secondCampaign = FileAccess.GetFileAsString(SaveSystem.SlotPath(1));
            gm.GoToMainMenu();
            await Wait(0.3);
            ButtonNamed("LoadCampaignButton").EmitSignal(BaseButton.SignalName.Pressed);
            if (ButtonNamed("StartSlot3").Disabled) throw new Exception("empty slots must offer Start Campaign");
            ButtonNamed("ResumeSlot1").EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFor(() => Tree.CurrentScene?.Name == "SanctuaryBase", 10.0,
                "Load Campaign resumes Slot 01");
            if (SaveSystem.Instance.ActiveSlot != 0 || !gm.IsMissionCompleted("act1_m01"))
                throw new Exception("loading an earlier slot did not restore its campaign");
            // After resuming slot index 0, saving must change only SlotPath(0); the slot index 1
            // text must still match its snapshot.
            gm.State.Credits += 25;
            SaveSystem.Instance.Save(gm.State);
            if (FileAccess.GetFileAsString(SaveSystem.SlotPath(1)) != secondCampaign)
                throw new Exception("autosave crossed into another slot");
            // Slot index 0's current text, used to prove that cancelling deletion writes nothing.
            var firstCampaign = FileAccess.GetFileAsString(SaveSystem.SlotPath(0));
            Log("ok: independent slots preserve earlier campaigns, resume correctly and isolate autosaves");

            // Deletion is scoped to one slot and requires explicit confirmation. First remove the
            // Slot 01 campaign, leaving Slot 02 untouched and current...
            gm.GoToMainMenu();
            await Wait(0.3);
            ButtonNamed("LoadCampaignButton").EmitSignal(BaseButton.SignalName.Pressed);
            // Snapshot of slot index 1. After slot index 0 is deleted, this file must be unchanged
            // and ActiveSlot must be 1.
            var slotBeforeDelete = FileAccess.GetFileAsString(SaveSystem.SlotPath(1));
            ButtonNamed("DeleteSlot1").EmitSignal(BaseButton.SignalName.Pressed);
            var confirm = Tree.CurrentScene.FindChild("DeleteCampaignConfirm", true, false) as Control;
            if (confirm == null || !confirm.Visible) throw new Exception("deletion must require confirmation");
            ButtonNamed("CancelDeleteCampaign").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            if (FileAccess.GetFileAsString(SaveSystem.SlotPath(0)) != firstCampaign)
                throw new Exception("cancelling deletion changed the campaign");
            ButtonNamed("DeleteSlot1").EmitSignal(BaseButton.SignalName.Pressed);
            ButtonNamed("ConfirmDeleteCampaign").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            // Deletion must remove both the slot file and its ".bak" sibling.
            if (SaveSystem.Instance.SlotExists(0) || FileAccess.FileExists(SaveSystem.SlotPath(0) + ".bak"))
                throw new Exception("deleted campaign or its backup remains in the slot");
            if (FileAccess.GetFileAsString(SaveSystem.SlotPath(1)) != slotBeforeDelete ||
                SaveSystem.Instance.ActiveSlot != 1)
                throw new Exception("deleting an inactive campaign changed the current campaign");
            // The emptied card must offer StartSlot1, and no node named DeleteSlot1 may remain.
            if (ButtonNamed("StartSlot1").Disabled || Tree.CurrentScene.FindChild("DeleteSlot1", true, false) != null)
                throw new Exception("deleted slot should be empty with no Delete action");

            // ...then the active campaign: the surviving Slot 03 becomes current. Deleting the
            // last campaign leaves no current save and therefore offers New Campaign.
            gm.NewCampaign(2, false);
            // Slot index 2 gets Credits of 333 as a marker, and LoadCampaign(1) makes index 1
            // active. Deleting it through DeleteSlot2 removes the active campaign. The remaining
            // campaign must then be active and loaded, shown by ActiveSlot 2 and 333 credits.
            gm.State.Credits = 333;
            SaveSystem.Instance.Save(gm.State);
            gm.LoadCampaign(1);
            gm.GoToMainMenu();
            await Wait(0.3);
            ButtonNamed("LoadCampaignButton").EmitSignal(BaseButton.SignalName.Pressed);
            ButtonNamed("DeleteSlot2").EmitSignal(BaseButton.SignalName.Pressed);
            ButtonNamed("ConfirmDeleteCampaign").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            if (SaveSystem.Instance.ActiveSlot != 2 || gm.State.Credits != 333 ||
                ButtonNamed("ContinueButton").Text != "CONTINUE CAMPAIGN")
                throw new Exception("deleting the active campaign should select and load the remaining campaign");

            // Deletes the only remaining campaign, so the menu must fall back to New Campaign and
            // report no saved campaigns.
            ButtonNamed("DeleteSlot3").EmitSignal(BaseButton.SignalName.Pressed);
            ButtonNamed("ConfirmDeleteCampaign").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            if (SaveSystem.Instance.HasAnySave || ButtonNamed("ContinueButton").Text != "NEW CAMPAIGN" ||
                !((Label)Tree.CurrentScene.FindChild("SaveSummary", true, false)).Text.Contains("No saved campaigns"))
                throw new Exception("deleting the last campaign must offer New Campaign and clear the summary");

            // Writes the old slot index 0 text to the legacy path and reruns SaveSystem._Ready by
            // hand. HasAnySave must stay false, so the legacy file must not bring a deleted
            // campaign back.
            using (var legacy = FileAccess.Open(SaveSystem.LegacySavePath, FileAccess.ModeFlags.Write))
                legacy.StoreString(firstCampaign);
            SaveSystem.Instance._Ready();
            if (SaveSystem.Instance.HasAnySave)
                throw new Exception("deleted campaigns resurrected from the legacy save");

            // A slot file that is not valid JSON. The dialog is closed and reopened so its cards
            // are rebuilt from disk. The card must disable Resume but still allow Delete to remove
            // the file.
            using (var file = FileAccess.Open(SaveSystem.SlotPath(0), FileAccess.ModeFlags.Write))
                file.StoreString("{invalid json");
            ButtonNamed("CloseMenuDialog").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            ButtonNamed("LoadCampaignButton").EmitSignal(BaseButton.SignalName.Pressed);
            if (!ButtonNamed("ResumeSlot1").Disabled)
                throw new Exception("corrupt campaign should not offer Resume");
            ButtonNamed("DeleteSlot1").EmitSignal(BaseButton.SignalName.Pressed);
            ButtonNamed("ConfirmDeleteCampaign").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            if (SaveSystem.Instance.SlotExists(0))
                throw new Exception("unreadable campaign could not be deleted");
            Log("ok: deletion requires confirmation, preserves other slots, handles active/last/unreadable saves and prevents legacy resurrection");

            ButtonNamed("CloseMenuDialog").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.1);
            // With no saves left, ContinueButton starts a new campaign. It must create slot index
            // 0 empty of progress and open the Intro.
            ButtonNamed("ContinueButton").EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFor(() => Tree.CurrentScene?.Name == "Intro", 10.0, "New Campaign starts the intro");
            if (SaveSystem.Instance.ActiveSlot != 0 || !SaveSystem.Instance.SlotExists(0) ||
                gm.State.CompletedMissions.Count != 0)
                throw new Exception("New Campaign must start a fresh campaign in Slot 01");
            Log("ok: New Campaign starts a fresh campaign in Slot 01 when no saves exist");
        }

        // ------------------------------------------------------------------ touch / iPad UI

        /// <summary>
        /// Checks the touch UI (--autotest=touchui): every keyboard hint is rewritten into
        /// what the player actually does on touch.
        /// </summary>
        private async Task RunTouchUi()
        {
            // The touch flag must already be on, since every check below depends on it.
            if (!CortexZero.UI.TouchUiTranslation.IsTouch)
                throw new Exception("--autotest=touchui must enable the touch UI");

            // Every hint string must resolve to its touch wording the moment a HUD asks for it.
            foreach (var pair in new[] {
                ("Click to tow to dropship pad", "Tap to tow to dropship pad"),
                ("AMBER CASE · CLICK TO OBSERVE", "AMBER CASE · TAP TO OBSERVE"),
                ("aimed fire · keep clicking to build focus (up to +60%)",
                    "aimed fire · keep tapping to build focus (up to +60%)"),
                ("out of range or sight · right-click to reposition", "out of range or sight · tap open ground to reposition"),
                ("FORCE [CTRL] makes clicks shoot - no sneaking up, no persuading.",
                    "FORCE makes taps shoot - no sneaking up, no persuading."),
                ("▽ LOW PROFILE  [R]", "▽ LOW PROFILE"),
                ("CLICK · TAP · SPACE TO CONTINUE      ESC TO SKIP", "TAP TO CONTINUE"),
                ("[B] reopens this briefing  ·  Select a deployed Enforcer", "BRIEF reopens this briefing  ·  Select a deployed Enforcer"),
                ("Click or tap the radar to look there.", "Tap the radar to look there."),
                ("Use the STUN-TETHER [X to switch] - lethal rounds", "Use the STUN-TETHER (tap its weapon card) - lethal rounds"),
                ("CONTROL 3/6", "CONTROL 3/6")})
            {
                // Each keyboard phrase must translate to its touch wording exactly. The last pair
                // checks that text with no input wording passes through unchanged.
                var actual = TranslationServer.Translate(pair.Item1);
                if (actual != pair.Item2)
                    throw new Exception($"touch wording for '{pair.Item1}' was '{actual}', expected '{pair.Item2}'");
            }
            Log("ok: UI text is rewritten for touch (tap wording, no keyboard hints) through the translation server");

            var gm = GameManager.Instance;
            // Starts M01 and waits up to 20 seconds for a mission controller with ready
            // navigation, then half a second more for the HUD to build.
            gm.NewCampaign();
            gm.StartMissionById("act1_m01");
            await WaitFor(() => MissionController.Current != null && MissionController.IsNavigationReady,
                20.0, "M01 loads");
            await Wait(0.5);

            // Controls manual: gesture lines instead of PC keys.
            var controlLabels = Tree.Root.FindChildren("*", "", true, false).OfType<CortexZero.UI.ControlsDialog>().First()
                .FindChildren("*", "Label", true, false).OfType<Label>().Select(l => l.Text).ToList();
            // Collects label texts from the first ControlsDialog in the tree. They must include
            // TAP PORTRAIT and PINCH, and no label may mention RIGHT-CLICK or start with "iPAD".
            if (!controlLabels.Contains("TAP PORTRAIT") || !controlLabels.Contains("PINCH") ||
                controlLabels.Any(t => t.Contains("RIGHT-CLICK") || t.StartsWith("iPAD")))
                throw new Exception("the controls manual must show touch gestures and buttons instead of keys");
            Log("ok: controls manual lists touch gestures and on-screen buttons");

            // HUD: no keyboard hints leak onto buttons or portraits.
            var button = Tree.Root.FindChildren("AbilityButton", "Button", true, false).OfType<Button>().First();
            // A '[' in the text returned by button.Atr marks a key hint such as "[R]", which must
            // not appear on touch.
            if (button.Atr(button.Text).Contains('['))
                throw new Exception("HUD buttons must not show keyboard hints: " + button.Atr(button.Text));
            // Any visible Label with the text "1" inside a portrait widget counts as a hotkey
            // badge; other numbers are not examined.
            if (Tree.Root.FindChildren("*", "", true, false).OfType<CortexZero.UI.IpaPortraitWidget>()
                    .Any(p => p.FindChildren("*", "Label", true, false).OfType<Label>()
                        .Any(l => l.Visible && l.Text == "1")))
                throw new Exception("portraits must hide their number-key badge on touch");
            Log("ok: HUD shows '" + button.Atr(button.Text) + "' and portraits drop their hotkey badges");
        }

        // ------------------------------------------------------------------ intro -> mission 1

        private async Task RunIntro()
        {
            // Starts a campaign and plays the intro, then waits for the Intro scene.
            GameManager.Instance.NewCampaign();
            GameManager.Instance.PlayIntro();
            await WaitFor(() => Tree.CurrentScene?.Name == "Intro", 10.0, "intro scene loads");
            // press accept until the intro hands over to the mission
            for (int i = 0; i < 40 && MissionController.Current == null; i++) { Action("ui_accept"); await Wait(0.2); }
            // The accept loop sends ui_accept up to 40 times at 0.2-second intervals, about 8
            // seconds, and stops early once any mission controller appears. This wait then
            // requires the mission to be act1_m01 within 15 seconds.
            await WaitFor(() => MissionController.Current?.Mission?.Id == "act1_m01", 15.0,
                "intro hands over to M01 Thaw");
        }
    }
}
