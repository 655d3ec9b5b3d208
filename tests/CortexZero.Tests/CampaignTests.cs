using CortexZero.Core;
using CortexZero.UI;
using CortexZero.World;
using Godot;
using Godot.StandIn;
using Xunit;
using FileAccess = Godot.FileAccess;

namespace CortexZero.Tests;

/// <summary>Jobs 6-8, 10, 11: campaign slots, saves, settings, mission completion and story order.</summary>
public class CampaignTests
{
    /// <summary>
    /// Two frames give the scene change time to finish, so the returned controller is the menu that
    /// is now current.
    /// </summary>
    private static MainMenuController OpenMenu(GameHost game)
    {
        GameManager.Instance.GoToMainMenu();
        game.Step(2);
        return Assert.IsType<MainMenuController>(game.Tree.CurrentScene);
    }

    /// <summary>Stand-ins for the intro and the hub where only the change of screen matters.</summary>
    private static void RegisterPlaceholderIntroAndHub()
    {
        // The names Intro and SanctuaryBase are what the tests compare against CurrentScene.Name
        // to tell which screen was reached.
        Host.RegisterScene(GameManager.IntroScene, () => new Control { Name = "Intro" });
        Host.RegisterScene(GameManager.HubScene, () => new Node3D { Name = "SanctuaryBase" });
    }

    [Fact]
    public void Job06_NewCampaignContinueLoadDelete()
    {
        using var game = GameHost.Boot();
        Screens.RegisterMainMenu();
        RegisterPlaceholderIntroAndHub();
        var gm = GameManager.Instance;
        var saves = SaveSystem.Instance;

        OpenMenu(game);
        Assert.Equal("No saved campaigns", game.Tree.Find<Label>("SaveSummary").Text);
        var proceed = game.Tree.Find<Button>("ContinueButton");
        Assert.Equal("NEW CAMPAIGN", proceed.Text);
        // With no saves the same button reads NEW CAMPAIGN, and pressing it is expected to create
        // slot 0 and open the intro.
        proceed.Press();
        game.Step(2);
        Assert.Equal("Intro", game.Tree.CurrentScene.Name.ToString());
        Assert.True(saves.SlotExists(0));

        OpenMenu(game);
        game.Tree.Find<Button>("LoadCampaignButton").Press();
        // Three slot panels are expected, matched by the one-character wildcard in CampaignSlot?.
        Assert.Equal(3, game.Tree.CurrentScene.FindChildren("CampaignSlot?", "PanelContainer", true, false).Count);
        // Button labels count from 1 and slot indices from 0, so StartSlot3 makes ActiveSlot 2.
        game.Tree.Find<Button>("StartSlot3").Press();
        game.Step(2);
        Assert.Equal("Intro", game.Tree.CurrentScene.Name.ToString());
        Assert.Equal(2, saves.ActiveSlot);
        gm.State.Credits = 777;
        saves.Save(gm.State);

        OpenMenu(game);
        // The summary describes the active slot, which is now slot index 2 (shown as 03), not the
        // older slot 0.
        Assert.Equal("SLOT 03 · Coming next: M01 · Thaw", game.Tree.Find<Label>("SaveSummary").Text);
        proceed = game.Tree.Find<Button>("ContinueButton");
        Assert.Equal("CONTINUE CAMPAIGN", proceed.Text);
        proceed.Press();
        game.Step(2);
        Assert.Equal("SanctuaryBase", game.Tree.CurrentScene.Name.ToString());
        Assert.Equal(777, gm.State.Credits);

        OpenMenu(game);
        game.Tree.Find<Button>("LoadCampaignButton").Press();
        // ResumeSlot1 loads slot 0, which was created at 2000 credits and never changed, so
        // switching slots also swaps the state.
        game.Tree.Find<Button>("ResumeSlot1").Press();
        game.Step(2);
        Assert.Equal("SanctuaryBase", game.Tree.CurrentScene.Name.ToString());
        Assert.Equal(0, saves.ActiveSlot);
        Assert.Equal(2000, gm.State.Credits);

        OpenMenu(game);
        game.Tree.Find<Button>("LoadCampaignButton").Press();
        game.Tree.Find<Button>("DeleteSlot1").Press();
        game.Step();
        // The cancel button is expected to hold focus once the delete dialog opens.
        Assert.True(game.Tree.Find<Button>("CancelDeleteCampaign").HasFocus());
        game.Tree.Find<Button>("ConfirmDeleteCampaign").Press();
        game.Step();
        Assert.False(saves.SlotExists(0));
        // Deleting a slot that is not active leaves the active slot, its 777 credits and the
        // summary as they were, and slot 1 offers Start again.
        Assert.Equal(2, saves.ActiveSlot);
        Assert.Equal(777, gm.State.Credits);
        Assert.Equal("SLOT 03 · Coming next: M01 · Thaw", game.Tree.Find<Label>("SaveSummary").Text);
        Assert.NotNull(game.Tree.Find<Button>("StartSlot1"));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void CampaignSlotsRefuseOverwritesAndKeepUnreadableSaves()
    {
        using var game = GameHost.Boot();
        Screens.RegisterMainMenu();
        RegisterPlaceholderIntroAndHub();
        var gm = GameManager.Instance;
        var saves = SaveSystem.Instance;
        // Each call without a slot fills the next free one, so three succeed and the fourth is
        // refused once all three are taken.
        Assert.True(gm.NewCampaign() && gm.NewCampaign() && gm.NewCampaign());
        var first = FileAccess.GetFileAsString(SaveSystem.SlotPath(0));
        Assert.False(gm.NewCampaign());
        // Asking for an occupied slot by index is refused as well, sets LastError, and leaves the
        // file byte for byte as before.
        Assert.False(gm.NewCampaign(0));
        Assert.Equal("Slot 01 already holds a campaign. Delete it first to start a new one there.", saves.LastError);
        Assert.Equal(first, FileAccess.GetFileAsString(SaveSystem.SlotPath(0)));

        // Writing broken JSON into slot index 1 straight through FileAccess sets up an unreadable
        // save for the menu.
        using (var file = FileAccess.Open(SaveSystem.SlotPath(1), FileAccess.ModeFlags.Write))
            file.StoreString("{ not json");
        OpenMenu(game);
        game.Tree.Find<Button>("LoadCampaignButton").Press();
        var unreadable = game.Tree.Find<Button>("ResumeSlot2");
        // The unreadable slot cannot be resumed, but its Delete button is still offered.
        Assert.True(unreadable.Disabled);
        Assert.Equal("UNAVAILABLE", unreadable.Text);
        Assert.Contains(game.Tree.Find<Control>("CampaignSlot2").FindChildren("*", "Label", true, false),
            l => ((Label)l).Text == "UNREADABLE SAVE");
        Assert.NotNull(game.Tree.Find<Button>("DeleteSlot2"));

        saves.SelectSlot(1);
        // Continuing into the unreadable slot should keep the menu open with an error panel and
        // leave the bad file as it was.
        OpenMenu(game).GetNode<Button>("%ContinueButton").Press();
        game.Step();
        Assert.IsType<MainMenuController>(game.Tree.CurrentScene);
        Assert.NotNull(game.Tree.Find<Control>("CampaignSaveError"));
        Assert.Equal("{ not json", FileAccess.GetFileAsString(SaveSystem.SlotPath(1)));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job07_SaveAndLoadAcrossRestart()
    {
        using var game = GameHost.Boot();
        var gm = GameManager.Instance;
        gm.NewCampaign(1);
        // After one completed mission the credits are expected to be 2500, with act1_m02 unlocked
        // and the mission's intel logged.
        gm.CompleteMission(new MissionResult("act1_m01", true, "", 300f, 0, 2, 0, 0, 0, 1000));
        Assert.True(gm.TryInstallCyberware("Vance", gm.GetCyberware("optics_v1"), out _));
        gm.SetLoadout("Kovacs", new List<string> { "rotary_minigun" });
        EventBus.TeachOnce("stims", "Stims restore your stamina.");
        // The Hub screen is set before the restart, yet the reloaded state is expected to report
        // Other.
        gm.State.CurrentScreen = CampaignScreen.Hub;

        game.Restart();
        var state = GameManager.Instance.State;
        Assert.Equal(1, SaveSystem.Instance.ActiveSlot);
        Assert.Equal(2500, state.Credits);
        Assert.Equal(new[] { "act1_m01" }, state.CompletedMissions);
        Assert.Equal(new[] { "act1_m02" }, state.UnlockedMissions);
        Assert.Equal(new[] { GameManager.Instance.GetMission("act1_m01").PostMissionIntel }, state.IntelLog);
        Assert.Equal(new[] { "optics_v1" }, state.Cyberware["Vance"]);
        Assert.Equal(new[] { "rotary_minigun" }, state.Loadouts["Kovacs"]);
        Assert.Equal(new[] { "lyra_notice_stims" }, state.SeenTips);
        Assert.Equal(CampaignScreen.Other, state.CurrentScreen);
        Assert.True(DateTimeOffset.TryParse(state.SavedAtUtc, out _));
        // The .bak copy is expected to hold an earlier save: it names Kovacs but not the tip seen
        // later.
        var backup = FileAccess.GetFileAsString(SaveSystem.SavePath + ".bak");
        Assert.Contains("\"Kovacs\"", backup);
        Assert.DoesNotContain("lyra_notice_stims", backup);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void UnreadableSaveStartsFreshAndLegacySaveImportsOnce()
    {
        using var game = GameHost.Boot();
        // A garbage slot file gives a fresh 2000-credit state after restart, and the file itself
        // is left as it was.
        using (var file = FileAccess.Open(SaveSystem.SlotPath(0), FileAccess.ModeFlags.Write))
            file.StoreString("garbage");
        game.Restart();
        Assert.Equal(2000, GameManager.Instance.State.Credits);
        Assert.Equal("garbage", FileAccess.GetFileAsString(SaveSystem.SlotPath(0)));

        // With slot 0 and the slot index removed, a restart imports the legacy file into slot 0
        // and keeps its 999 credits and completed mission.
        DirAccess.RemoveAbsolute(SaveSystem.SlotPath(0));
        DirAccess.RemoveAbsolute("user://saves/slots.cfg");
        using (var file = FileAccess.Open(SaveSystem.LegacySavePath, FileAccess.ModeFlags.Write))
            file.StoreString("{ \"Credits\": 999, \"CompletedMissions\": [\"act1_m01\"] }");
        game.Restart();
        Assert.True(SaveSystem.Instance.SlotExists(0));
        Assert.Equal(999, GameManager.Instance.State.Credits);
        Assert.Equal(new[] { "act1_m01" }, GameManager.Instance.State.CompletedMissions);

        // Once the imported campaign is deleted, a later restart must not import the legacy file a
        // second time, so no save exists and the credits stay at the default 2000.
        Assert.True(GameManager.Instance.DeleteCampaign(0));
        Assert.Equal(2000, GameManager.Instance.State.Credits);
        game.Restart();
        Assert.False(SaveSystem.Instance.HasAnySave);
        Assert.Equal(2000, GameManager.Instance.State.Credits);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job08_SettingsPersistAndApplyAtStart()
    {
        using var game = GameHost.Boot();
        Screens.RegisterMainMenu();
        Assert.Equal(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode());
        OpenMenu(game);
        game.Tree.Find<Button>("SettingsButton").Press();

        game.Tree.Find<HSlider>("MusicVolume").Value = 40;
        var effects = game.Tree.Find<HSlider>("SFXVolume");
        // Clicking the label in front of the effects slider is expected to set it to 0, with the
        // label after the slider showing 0%.
        effects.GetParent().GetChild<Label>(0).EmitSignal(Control.SignalName.GuiInput,
            new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Assert.Equal(0, effects.Value);
        Assert.Equal("0%", effects.GetParent().GetChild<Label>(2).Text);
        var toggles = game.Tree.Find<Control>("SettingsDialog").FindChildren("*", "CheckButton", true, false).Cast<CheckButton>().ToList();
        toggles.Single(t => t.Text == "Fullscreen").ButtonPressed = false;
        toggles.Single(t => t.Text == "Vertical sync").ButtonPressed = false;

        void AssertApplied()
        {
            // Music is expected at -6 dB plus LinearToDb(0.4), about -6 + -7.96 = -13.96 dB, while
            // the SFX bus at 0 is muted and the UI bus sits at -5 dB.
            Assert.Equal(-6f + Mathf.LinearToDb(0.4f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")), 3);
            Assert.False(AudioServer.IsBusMute(AudioServer.GetBusIndex("Music")));
            Assert.True(AudioServer.IsBusMute(AudioServer.GetBusIndex("SFX")));
            Assert.Equal(-5f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("UI")), 3);
            Assert.Equal(DisplayServer.WindowMode.Windowed, DisplayServer.WindowGetMode());
            Assert.Equal(DisplayServer.VSyncMode.Disabled, DisplayServer.WindowGetVsyncMode());
        }
        AssertApplied();
        var file = new ConfigFile();
        Assert.Equal(Error.Ok, file.Load(SaveSystem.SettingsPath));
        // The settings file stores the raw slider values 40 and 0, not the dB levels.
        Assert.Equal(40.0, (double)file.GetValue("audio", "Music"));
        Assert.Equal(0.0, (double)file.GetValue("audio", "SFX"));
        Assert.False((bool)file.GetValue("display", "fullscreen"));

        game.Restart();
        AssertApplied();
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job08_BrokenSettingsAndSlotIndexStartWithDefaults()
    {
        using var game = GameHost.Boot();
        GameManager.Instance.NewCampaign(1);
        GameManager.Instance.State.Credits = 4321;
        SaveSystem.Instance.Save(GameManager.Instance.State);
        // Both config files are written with broken syntax so the restart must fall back to
        // defaults while still loading the campaign from slot index 1.
        File.WriteAllText(Path.Combine(game.UserDir, "settings.cfg"), "[audio\nMusic 40\n");
        File.WriteAllText(Path.Combine(game.UserDir, "saves", "slots.cfg"), "slots active\n");

        game.Restart();
        Assert.Equal(24, GameManager.Instance.Missions.Count);
        Assert.Equal(12, GameManager.Instance.Weapons.Count);
        Assert.Equal(4321, GameManager.Instance.State.Credits);
        // The defaults are expected to return Music to -6 dB and the window to fullscreen.
        Assert.Equal(-6f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")), 3);
        Assert.Equal(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode());
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job10_CompleteMissionBanksRewards()
    {
        using var game = GameHost.Boot();
        var gm = GameManager.Instance;
        gm.NewCampaign();
        var mission = Screens.RegisterMission("act1_m01");
        Assert.NotEmpty(mission.PostMissionIntel);
        gm.StartMission(mission);
        game.Step(2);
        MissionController.Current.EndMission(true, "Mission objectives complete.");

        var state = gm.State;
        // 2000 starting credits plus 1000 and 750 gives 3750, and the same total is expected in
        // the saved file.
        Assert.Equal(2000 + 1000 + 750, state.Credits);
        Assert.Equal(new[] { "act1_m01" }, state.CompletedMissions);
        Assert.Equal(new[] { "act1_m02" }, state.UnlockedMissions);
        Assert.Equal(new[] { mission.PostMissionIntel }, state.IntelLog);
        Assert.Equal(3750, SaveSystem.Instance.Load().Credits);

        // A failed run of the same mission is expected to leave credits at 3750.
        gm.RestartMission();
        game.Step(2);
        MissionController.Current.EndMission(false, "The squad was wiped out.");
        Assert.False(gm.LastResult.Success);
        Assert.Equal(3750, state.Credits);

        gm.RestartMission();
        game.Step(2);
        MissionController.Current.EndMission(true, "The squad extracted.");
        // A successful replay is expected to add 1750 more credits without adding the mission or
        // its intel a second time.
        Assert.Equal(3750 + 1750, state.Credits);
        Assert.Single(state.CompletedMissions);
        Assert.Single(state.IntelLog);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job11_StoryOrderOutroRecapAndNextOperation()
    {
        using var game = GameHost.Boot();
        Screens.RegisterIntro();
        var gm = GameManager.Instance;
        var m01 = Screens.RegisterMission("act1_m01");
        var m02 = gm.GetMission("act1_m02");
        var m03 = Screens.RegisterMission("act1_m03");
        Assert.All(new[] { m02.Title, m02.Recap }, Assert.NotEmpty);
        Assert.NotEmpty(m01.StoryOutro);
        gm.NewCampaign();
        Assert.Same(m01, gm.NextStoryMission());

        gm.CompleteMission(new MissionResult("act1_m01", true, "", 300f, 0, 0, 0, 0, 0, 1000));
        // Only m01 and m03 are registered as playable scenes here, and after m01 the next story
        // mission and chapter are both expected to be m03.
        Assert.Same(m03, gm.NextStoryMission());
        Assert.Same(m03, gm.NextStoryChapter());
        // The recap line uses four "::" fields: N, the m02 dossier key, an uppercased M02 heading
        // and the recap text, inserted between the outros of m01 and m02.
        var recap = $"N::dossier_m02::M02 · {m02.Title.ToUpperInvariant()}::{m02.Recap}";
        Assert.Equal(m01.StoryOutro.Append(recap).Concat(m02.StoryOutro), gm.OutroScript(m01));

        gm.PlayOutro(m01);
        game.Step(2);
        Assert.IsType<IntroController>(game.Tree.CurrentScene);
        // The first outro line's fourth field is expected in the Lyra text label.
        Assert.Equal(m01.StoryOutro[0].Split("::")[3], game.Tree.Find<Label>("LyraText").Text);
        // Two Enter presses are sent for each outro line, after which the m02 recap card is
        // expected on screen.
        foreach (var _ in m01.StoryOutro)
        {
            SquadTests.Press(Key.Enter);
            SquadTests.Press(Key.Enter);
        }
        Assert.Equal($"M02 · {m02.Title.ToUpperInvariant()}", game.Tree.Find<Label>("Kicker").Text);
        Assert.Equal(m02.Recap, game.Tree.Find<Label>("Caption").Text);
        game.Tree.Find<Button>("SkipButton").Press();

        Assert.True(game.Tree.Find<Control>("NextPanel").Visible);
        Assert.Equal("NEXT OPERATION", game.Tree.Find<Label>("NextKicker").Text);
        var deploy = game.Tree.Find<Button>("DeployButton");
        Assert.Equal("DEPLOY · M03  ▸", deploy.Text);
        deploy.Press();
        game.Seconds(1);
        Assert.Same(m03, gm.ActiveMission);
        Assert.IsType<MissionController>(game.Tree.CurrentScene);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void StoryReviewPreviewsUnbuiltMissionsAndSkipsBuiltOnes()
    {
        // The finally block ends story review so it does not carry over into later tests.
        try
        {
            using var game = GameHost.Boot();
            Screens.RegisterIntro();
            Screens.RegisterBriefingPreview();
            var gm = GameManager.Instance;
            Screens.RegisterMission("act1_m01");
            var m02 = gm.GetMission("act1_m02");
            var m03 = Screens.RegisterMission("act1_m03");
            gm.NewCampaign();
            // This snapshot lets the end of the test check that story review never wrote the save
            // file.
            var saved = FileAccess.GetFileAsString(SaveSystem.SavePath);

            gm.BeginStoryReview("act1_m02");
            game.Step(2);
            game.Tree.Find<Button>("SkipButton").Press();
            Assert.Equal("DEPLOY · M02  ▸", game.Tree.Find<Button>("DeployButton").Text);
            game.Tree.Find<Button>("DeployButton").Press();
            game.Seconds(1);
            Assert.IsType<BriefingPreviewController>(game.Tree.CurrentScene);
            Assert.Same(m02, gm.PreviewMission);

            var complete = game.Tree.Find<Button>("BeginButton");
            // The preview of the unbuilt m02 offers to complete it, and doing so marks it done and
            // sets it as the pending outro.
            Assert.Equal("COMPLETE MISSION  ▸", complete.Text);
            complete.Press();
            game.Seconds(1);
            Assert.Contains("act1_m02", gm.State.CompletedMissions);
            Assert.Same(m02, gm.PendingOutro);
            game.Tree.Find<Button>("SkipButton").Press();
            game.Tree.Find<Button>("DeployButton").Press();
            game.Seconds(1);

            Assert.Same(m03, gm.ActiveMission);
            Assert.True(game.Tree.Find<Button>("StoryReviewOverlay").Visible);
            // In story review, F8 is expected to finish the running m03 at once with the skip
            // reason and mark it complete.
            Godot.Input.ParseInputEvent(new InputEventKey { Keycode = Key.F8, PhysicalKeycode = Key.F8, Pressed = true });
            Assert.True(MissionController.Current.IsFinished);
            Assert.Equal("Story review: mission skipped.", gm.LastResult.Reason);
            Assert.Contains("act1_m03", gm.State.CompletedMissions);
            Assert.Equal(saved, FileAccess.GetFileAsString(SaveSystem.SavePath));
            Assert.Empty(game.Errors);
        }
        finally { StartTests.EndStoryReview(); }
    }
}
