using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Hub;
using CortexZero.Input;
using CortexZero.UI;
using CortexZero.World;
using Godot;
using Godot.StandIn;

namespace CortexZero.Tests;

/// <summary>
/// The screens whose .tscn files are missing (Boot, Intro, SanctuaryBase, MissionBriefingPreview, a mission),
/// built in code and registered at the paths GameManager changes to: only the nodes the controllers look up
/// (%Name marks a unique name, as the scene would set it).
/// </summary>
public static class Screens
{
    /// <summary>Adds node under parent with its name; unique makes it reachable as %name from the scene root.</summary>
    private static T Add<T>(Node parent, T node, string name, bool unique = true) where T : Node
    {
        node.Name = name;
        node.UniqueNameInOwner = unique;
        parent.AddChild(node);
        return node;
    }

    /// <summary>Boot.tscn, the main menu (MainMenuController).</summary>
    public static void RegisterMainMenu() => Host.RegisterScene(GameManager.BootScene, () =>
    {
        var root = new MainMenuController { Name = "Boot" };
        var menu = Add(root, new Control(), "Menu", false);
        var panel = Add(menu, new PanelContainer(), "MenuPanel");
        var buttons = Add(panel, new VBoxContainer(), "Buttons", false);
        foreach (var name in new[] { "ContinueButton", "LoadCampaignButton", "SettingsButton", "CreditsButton", "QuitButton" })
            Add(buttons, new Button(), name);
        Add(menu, new Label(), "SaveSummary");
        Add(root, new Label(), "VersionLabel");
        return root;
    });

    /// <summary>Intro.tscn (IntroController): art layers, caption and speaker panels, the next-operation panel.</summary>
    public static void RegisterIntro() => Host.RegisterScene(GameManager.IntroScene, () =>
    {
        var root = new IntroController { Name = "Intro" };
        Add(root, new TextureRect(), "ArtA");
        Add(root, new TextureRect(), "ArtB");
        Add(root, new Label(), "Kicker");
        Add(Add(root, new PanelContainer(), "CaptionPanel"), new Label(), "Caption");
        var lyra = Add(root, new PanelContainer(), "LyraPanel");
        var row = Add(lyra, new HBoxContainer(), "HBox", false);
        Add(row, new TextureRect(), "LyraPortrait");
        var column = Add(row, new VBoxContainer(), "VBox", false);
        Add(column, new Label(), "Name", false);
        Add(column, new Label(), "Role", false);
        Add(column, new Label(), "LyraText");
        Add(Add(root, new PanelContainer(), "PurposePanel"), new VBoxContainer(), "PurposeList");
        Add(root, new Label(), "Hint");
        Add(root, new Button(), "SkipButton");
        var next = Add(root, new VBoxContainer { Visible = false }, "NextPanel");
        foreach (var name in new[] { "NextKicker", "NextTitle", "NextLocation", "NextBriefing", "NextSquad" })
            Add(next, new Label(), name);
        Add(next, new TextureRect(), "NextArt");
        Add(next, new Button(), "DeployButton");
        Add(next, new Button(), "SanctuaryButton");
        return root;
    });

    /// <summary>
    /// SanctuaryBase.tscn: the hub (SanctuaryController) with its input router, an Intel and an Armory station
    /// (the Intel one carrying the holotable) and the HUD's station panel and buttons.
    /// </summary>
    public static void RegisterHub() => Host.RegisterScene(GameManager.HubScene, () =>
    {
        var root = new SanctuaryController { Name = "SanctuaryBase" };
        Add(root, new UnifiedInputRouter(), "UnifiedInputRouter", false);
        var intel = Add(root, new HubStation { Kind = StationKind.IntelMatrix, Title = "INTEL MATRIX" }, "IntelStation", false);
        Add(intel, new IntelMatrixHolo(), "IntelMatrixHolo", false);
        Add(root, new HubStation { Kind = StationKind.Armory, Title = "ARMORY" }, "ArmoryStation", false);
        var safeArea = Add(Add(root, new CanvasLayer(), "HUD", false), new Control(), "SafeArea", false);
        var panel = Add(safeArea, new PanelContainer(), "StationPanel");
        var column = Add(panel, new VBoxContainer(), "VBox", false);
        Add(column, new Label(), "PanelTitle");
        Add(column, new HBoxContainer(), "EnforcerTabs");
        Add(column, new VBoxContainer(), "PanelContent");
        Add(column, new Button(), "ClosePanelButton");
        Add(safeArea, new Label(), "CreditsLabel");
        Add(safeArea, new Label(), "Toast");
        foreach (var name in new[] { "IntelButton", "SurgeryButton", "ArmoryButton", "LaunchButton", "MainMenuButton" })
            Add(safeArea, new Button(), name);
        return root;
    });

    /// <summary>The imported holotable model (assets/models/hub/city_hologram.glb): the three meshes it names.</summary>
    public static void RegisterCityHologram() => Host.RegisterScene("res://assets/models/hub/city_hologram.glb", () =>
    {
        var model = new Node3D { Name = "city_hologram" };
        foreach (var name in new[] { "CityStructures", "CityOutlines", "BroadcastLinks" })
            Add(model, new MeshInstance3D(), name, false);
        return model;
    });

    /// <summary>MissionBriefingPreview.tscn (BriefingPreviewController over BriefingContent's briefing panel).</summary>
    public static void RegisterBriefingPreview() => Host.RegisterScene(GameManager.BriefingPreviewScene, () =>
    {
        var root = new BriefingPreviewController { Name = "MissionBriefingPreview" };
        Add(root, new TextureRect(), "Backdrop");
        var briefing = Add(root, new Control { Visible = false }, "Briefing");
        var column = Add(Add(briefing, new PanelContainer(), "Panel", false), new VBoxContainer(), "VBox", false);
        Add(column, new Label(), "BriefTitle");
        Add(column, new Label(), "BriefLocation");
        Add(column, new TextureRect(), "BriefArt");
        Add(column, new TextureRect(), "BriefLyra");
        Add(column, new Label(), "BriefText");
        Add(column, new VBoxContainer(), "BriefObjectives");
        var notes = Add(column, new VBoxContainer(), "Notes", false);
        Add(notes, new Label(), "NotesTitle", false);
        Add(notes, new GridContainer(), "BriefNotes");
        Add(Add(column, new VBoxContainer(), "Squad", false), new HBoxContainer(), "BriefSquad");
        var footer = Add(column, new HBoxContainer(), "Footer", false);
        Add(footer, new Label(), "Help", false);
        Add(footer, new Button(), "BeginButton");
        return root;
    });

    /// <summary>
    /// The mission's scene (its ScenePath), as Scenes.Mission builds it, with the story review button the HUD adds
    /// while GameManager.StoryReview is on. Registering it makes the mission playable.
    /// </summary>
    public static MissionResource RegisterMission(string id)
    {
        var mission = GameManager.Instance.GetMission(id);
        Scenes.RegisterMission(mission, root =>
        {
            if (GameManager.StoryReview) Add(Add(root, new Control(), "SafeArea", false), new StoryReviewOverlay(), "StoryReviewOverlay", false);
        });
        return mission;
    }

    /// <summary>The first node named name under the current scene.</summary>
    public static T Find<T>(this SceneTree tree, string name) where T : Node => (T)tree.CurrentScene.FindChild(name, true, false);

    /// <summary>Presses a button as a click does (its Pressed signal).</summary>
    public static void Press(this BaseButton button) => button.EmitSignal(BaseButton.SignalName.Pressed);
}
