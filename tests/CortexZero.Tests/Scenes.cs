using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.Stealth;
using CortexZero.UI;
using CortexZero.World;
using Godot;
using Godot.StandIn;

namespace CortexZero.Tests;

/// <summary>
/// What the missing .tscn files would author, built in code: only the nodes the game looks up by name or type.
/// </summary>
public static class Scenes
{
    public const string GuardScenePath = "res://scenes/entities/enemies/ConcordanceGuard.tscn";
    public const string PortraitScenePath = "res://scenes/ui/IpaPortraitWidget.tscn";
    public const string CivilianScenePath = "res://scenes/entities/civilians/Civilian.tscn";
    /// <summary>SquadManager.AgentScenePath's default; {0} is the callsign.</summary>
    public const string AgentScenePath = "res://scenes/entities/squad/{0}.tscn";

    /// <summary>An Enforcer as its squad scene authors it (profile values, the children _Ready gets by name); not in the tree.</summary>
    public static EnforcerAgent Agent(string callsign)
    {
        var agent = new EnforcerAgent
        {
            Name = callsign,
            Callsign = callsign,
            AccentColor = EnforcerProfiles.Get(callsign)?.Accent ?? Colors.White,
            Signature = callsign switch
            {
                "Vance" => SignatureAbility.ReadTheRoom,
                "Kovacs" => SignatureAbility.BreachCharge,
                "Vesper" => SignatureAbility.ThermoCamo,
                "Cipher" => SignatureAbility.NeuralTriage,
                _ => SignatureAbility.None,
            },
            IsUnchipped = callsign == "Vance",
            IgnoresHeavyPenalty = callsign == "Kovacs",
        };
        agent.AddChild(new NavigationAgent3D { Name = "NavigationAgent3D" });
        agent.AddChild(new HealthAndArmor { Name = "HealthAndArmor", CanBeDowned = true });
        agent.AddChild(new WeaponController { Name = "WeaponController" });
        agent.AddChild(new IpaStimulantComponent { Name = "IpaStimulantComponent" });
        return agent;
    }

    /// <summary>Makes SquadManager's AgentScenePath load for every profile callsign.</summary>
    public static void RegisterAgents()
    {
        foreach (var profile in EnforcerProfiles.All)
        {
            var callsign = profile.Callsign;
            Host.RegisterScene(string.Format(AgentScenePath, callsign), () => Agent(callsign));
        }
    }

    /// <summary>A Concordance guard as ConcordanceGuard.tscn would author it; not in the tree.</summary>
    public static GuardBrain Guard(string name = "Guard")
    {
        var guard = new GuardBrain { Name = name };
        guard.AddChild(new HealthAndArmor { Name = "HealthAndArmor" });
        guard.AddChild(new VisionConeSensor { Name = "VisionConeSensor" });
        guard.AddChild(new WeaponController { Name = "WeaponController" });
        guard.AddChild(new NavigationAgent3D { Name = "NavigationAgent3D" });
        return guard;
    }

    /// <summary>Makes the guard scene MissionController and the directors instantiate load.</summary>
    public static void RegisterGuard() => Host.RegisterScene(GuardScenePath, () => Guard());

    /// <summary>An ambient civilian as the crowd's CivilianScene authors it.</summary>
    public static CivilianCrowdAgent Civilian()
    {
        var civilian = new CivilianCrowdAgent { Name = "Civilian" };
        civilian.AddChild(new HealthAndArmor { Name = "HealthAndArmor" });
        civilian.AddChild(new NavigationAgent3D { Name = "NavigationAgent3D" });
        return civilian;
    }

    /// <summary>The crowd's CivilianScene.</summary>
    public static PackedScene CivilianScene()
    {
        Host.RegisterScene(CivilianScenePath, Civilian);
        return GD.Load<PackedScene>(CivilianScenePath);
    }

    /// <summary>The tactical camera rig with the pivot and camera its _Ready gets by path.</summary>
    public static TacticalCameraRig CameraRig()
    {
        var rig = new TacticalCameraRig { Name = "TacticalCameraRig" };
        var pivot = new Node3D { Name = "PivotPitch" };
        pivot.AddChild(new Camera3D { Name = "Camera3D" });
        rig.AddChild(pivot);
        return rig;
    }

    /// <summary>
    /// The mission HUD as its scene authors it: LyraHudController with every %Name it and BriefingContent look up,
    /// the portrait scene, and the widgets placed in the HUD scene (radar, ping overlay, toaster). Not in the tree.
    /// </summary>
    public static LyraHudController Hud()
    {
        Host.RegisterScene(PortraitScenePath, () => new IpaPortraitWidget());
        var hud = new LyraHudController { Name = "LyraHud", PortraitScene = GD.Load<PackedScene>(PortraitScenePath) };
        T U<T>(Node parent, string name, T node) where T : Node
        {
            node.Name = name;
            parent.AddChild(node);
            node.Owner = hud;
            node.UniqueNameInOwner = true;
            return node;
        }
        T Plain<T>(Node parent, string name, T node) where T : Node
        {
            node.Name = name;
            parent.AddChild(node);
            node.Owner = hud;
            return node;
        }
        U(hud, "PostProcess", new ColorRect());
        var safe = U(hud, "SafeArea", new Control());
        var card = Plain(Plain(safe, "MissionPanel", new PanelContainer()), "VBox", new VBoxContainer());
        foreach (var label in new[] { "MissionTitle", "MissionLocation", "ObjectiveProgress", "AlarmLabel", "ClockLabel" })
            U(card, label, new Label());
        U(card, "ObjectiveList", new VBoxContainer());
        U(safe, "TacticalRadar", new TacticalRadar());
        U(safe, "TransmissionViewport", new ScrollContainer()).AddChild(new DialogueToaster { Name = "DialogueToaster" });
        var actions = Plain(safe, "ActionColumn", new VBoxContainer());
        U(actions, "PortraitRow", new HBoxContainer());
        U(actions, "WeaponCards", new HBoxContainer());
        U(actions, "ChronoCharge", new ProgressBar());
        foreach (var button in new[] { "ChronoButton", "StanceCard", "AbilityButton", "ForceFireButton", "PauseButton", "BriefButton", "ControlsButton" })
            U(actions, button, new Button());
        Plain(hud, "TacticalPingOverlay", new TacticalPingOverlay());
        var pause = Plain(U(hud, "PauseMenu", new PanelContainer()), "VBox", new VBoxContainer());
        Plain(pause, "Title", new Label());
        Plain(pause, "Note", new Label());
        foreach (var button in new[] { "ResumeButton", "RestartButton", "AbortButton", "MenuButton", "PauseControlsButton", "PauseSettingsButton" })
            U(pause, button, new Button());
        var debrief = U(hud, "DebriefPanel", new VBoxContainer());
        U(debrief, "DebriefArt", new TextureRect());
        U(debrief, "DebriefTitle", new Label());
        U(debrief, "DebriefBody", new Label());
        foreach (var button in new[] { "ContinueButton", "RetryButton", "DebriefMenuButton" })
            U(debrief, button, new Button());
        var brief = Plain(U(hud, "Briefing", new Control()), "Panel", new VBoxContainer());
        foreach (var label in new[] { "BriefTitle", "BriefLocation", "BriefText" })
            U(brief, label, new Label());
        U(brief, "BriefArt", new TextureRect());
        U(brief, "BriefLyra", new TextureRect());
        U(brief, "BriefObjectives", new VBoxContainer());
        var notes = Plain(brief, "Notes", new VBoxContainer());
        Plain(notes, "NotesTitle", new Label());
        U(notes, "BriefNotes", new GridContainer());
        U(Plain(brief, "SquadBox", new VBoxContainer()), "BriefSquad", new HBoxContainer());
        U(brief, "BeginButton", new Button());
        return hud;
    }

    /// <summary>
    /// A mission root: MissionController (mission null = GameManager's active mission), a NavigationRegion3D to bake,
    /// the SquadManager, and optionally an ExtractionZone at <paramref name="extractionAt"/>, the input router
    /// with the camera rig, and the HUD. Registers the agent scenes the squad spawns from.
    /// </summary>
    public static MissionController Mission(MissionResource mission = null, Vector3? extractionAt = null, bool input = false, bool hud = false)
    {
        RegisterAgents();
        var root = new MissionController { Name = "Mission", Mission = mission };
        root.AddChild(new NavigationRegion3D { Name = "NavigationRegion3D", NavigationMesh = new NavigationMesh() });
        if (input)
        {
            root.AddChild(new UnifiedInputRouter { Name = "UnifiedInputRouter" });
            root.AddChild(CameraRig());
        }
        root.AddChild(new SquadManager { Name = "SquadManager" });
        if (extractionAt is { } at) root.AddChild(new ExtractionZone { Name = "ExtractionZone", Position = at });
        if (hud) root.AddChild(Hud());
        return root;
    }

    /// <summary>
    /// Registers the mission's ScenePath as <see cref="Mission"/> (built from GameManager's active mission);
    /// <paramref name="author"/> adds the mission's own nodes to the root before it enters the tree.
    /// </summary>
    public static void RegisterMission(MissionResource mission, Action<MissionController> author = null, Vector3? extractionAt = null,
        bool input = false, bool hud = false) =>
        Host.RegisterScene(mission.ScenePath, () =>
        {
            var root = Mission(null, extractionAt, input, hud);
            author?.Invoke(root);
            return root;
        });

    /// <summary>
    /// Starts a mission (by id, or a resource such as a duplicate with extra authored data) through
    /// GameManager.StartMission as the game does, its scene registered first, and steps until the scene is current
    /// and navigation is ready. Returns MissionController.Current.
    /// </summary>
    public static MissionController Play(GameHost game, string id, Action<MissionController> author = null,
        Vector3? extractionAt = null, bool input = false, bool hud = false) =>
        Play(game, GameManager.Instance.GetMission(id), author, extractionAt, input, hud);

    public static MissionController Play(GameHost game, MissionResource mission, Action<MissionController> author = null,
        Vector3? extractionAt = null, bool input = false, bool hud = false)
    {
        RegisterMission(mission, author, extractionAt, input, hud);
        GameManager.Instance.StartMission(mission);
        for (int i = 0; i < 10 && !MissionController.IsNavigationReady; i++) game.Step();
        return MissionController.Current;
    }
}
