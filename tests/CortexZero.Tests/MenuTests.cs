/*
 * Checks the main-menu dialogs and the settings overlay on a booted game. Each test presses
 * buttons or sends Escape and F1 through SquadTests.Press, then asserts on visibility, focus, the
 * tree's pause state and node validity. Together they check that dialogs free themselves or hide,
 * give focus back to the button that opened them, and close the topmost layer first.
 */
using CortexZero.Core;
using CortexZero.UI;
using Godot;
using Xunit;
using FileAccess = Godot.FileAccess;

namespace CortexZero.Tests;

/// <summary>Job 9: the controls reference, credits and privacy policy dialogs.</summary>
public class MenuTests
{
    [Fact]
    public void Job09_ControlsCreditsAndPrivacyDialogs()
    {
        using var game = GameHost.Boot();
        Screens.RegisterMainMenu();
        GameManager.Instance.GoToMainMenu();
        game.Step(2);
        var menu = Assert.IsType<MainMenuController>(game.Tree.CurrentScene);

        game.Tree.Find<Button>("CreditsButton").Press();
        var credits = game.Tree.Find<Control>("CreditsDialog");
        Assert.Contains(credits.FindChildren("*", "Label", true, false), l => ((Label)l).Text == "ENGINE");
        // Escape frees the credits dialog after one frame and gives focus back to the Continue
        // button.
        SquadTests.Press(Key.Escape);
        game.Step();
        Assert.False(GodotObject.IsInstanceValid(credits));
        Assert.True(game.Tree.Find<Button>("ContinueButton").HasFocus());

        game.Tree.Find<Button>("SettingsButton").Press();
        var view = game.Tree.Find<Button>("ViewControlsButton");
        view.Press();
        // The controls reference pauses the tree and is moved to be the menu's last child, so it
        // draws above every other menu node.
        var controls = game.Tree.Find<ControlsDialog>("MenuControls");
        Assert.True(controls.Visible);
        Assert.True(game.Tree.Paused);
        Assert.Equal(menu.GetChildCount() - 1, controls.GetIndex());
        // After 0.3 seconds the fade-in has reached full opacity.
        game.Seconds(0.3);
        Assert.Equal(1f, controls.Modulate.A, 3);
        // Escape closes only the controls dialog, which unpauses the tree and gives focus back to
        // the button that opened it; settings stays open.
        SquadTests.Press(Key.Escape);
        Assert.False(controls.Visible);
        Assert.False(game.Tree.Paused);
        Assert.True(view.HasFocus());
        Assert.NotNull(game.Tree.Find<Control>("SettingsDialog"));

        game.Tree.Find<Button>("PrivacyPolicyButton").Press();
        game.Step();
        var privacy = game.Tree.Find<Control>("PrivacyPolicyDialog");
        var policy = FileAccess.GetFileAsString("res://resources/legal/privacy-policy.txt");
        Assert.NotEmpty(policy);
        // The dialog shows the policy file's whole text in one label.
        Assert.Contains(privacy.FindChildren("*", "Label", true, false), l => ((Label)l).Text == policy);
        game.Tree.Find<Button>("CloseMenuDialog").Press();
        game.Step();
        Assert.False(GodotObject.IsInstanceValid(privacy));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void SettingsOverlayKeepsPauseStateAndClosesTopmostFirst()
    {
        using var game = GameHost.Boot();
        var settings = game.Add(new SettingsDialog { Name = "SettingsDialog" });
        // The tree is paused before settings opens, so closing it has to restore the paused state
        // instead of unpausing.
        game.Tree.Paused = true;
        settings.Open();
        SquadTests.Press(Key.F1);
        var controls = (ControlsDialog)settings.FindChild("SettingsControls", true, false);
        Assert.True(controls.Visible);
        // Each Escape closes only the topmost layer: first the controls panel, then the settings
        // dialog.
        SquadTests.Press(Key.Escape);
        Assert.False(controls.Visible);
        Assert.True(settings.Visible);
        SquadTests.Press(Key.Escape);
        Assert.False(settings.Visible);
        Assert.True(game.Tree.Paused);

        // Opened on an unpaused tree, settings pauses it and closing undoes that.
        game.Tree.Paused = false;
        settings.Open();
        Assert.True(game.Tree.Paused);
        settings.Close();
        Assert.False(game.Tree.Paused);
        Assert.Empty(game.Errors);
    }
}
