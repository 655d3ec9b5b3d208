using CortexZero.Core;
using CortexZero.Hub;
using CortexZero.Input;
using CortexZero.World;
using Godot;
using Xunit;

namespace CortexZero.Tests;

/// <summary>Jobs 12-15: the Sanctuary hub, its stations and the holotable.</summary>
public class HubTests
{
    /// <summary>Boots with a new campaign and enters the hub as GameManager.GoToHub does.</summary>
    private static GameHost EnterHub(Action<GameManager> before = null)
    {
        var game = GameHost.Boot();
        Screens.RegisterHub();
        Screens.RegisterCityHologram();
        // The hook runs after NewCampaign but before GoToHub, so anything it subscribes to or
        // completes is already in place when the hub enters.
        GameManager.Instance.NewCampaign();
        before?.Invoke(GameManager.Instance);
        GameManager.Instance.GoToHub();
        // Two frames let the scene change take effect; the assertion then fails the test early if
        // the hub controller did not become the current scene.
        game.Step(2);
        Assert.IsType<SanctuaryController>(game.Tree.CurrentScene);
        return game;
    }

    /// <summary>
    /// Searches recursively by class with owned set to false, so labels the panel builds at run
    /// time without an owner are found too.
    /// </summary>
    private static IEnumerable<Label> Labels(Node node) => node.FindChildren("*", "Label", true, false).Cast<Label>();

    /// <summary>The action button of the station row whose text starts with the given words.</summary>
    private static Button RowButton(GameHost game, string text)
    {
        // Exactly one live row must match. Rows queued for deletion after a panel rebuild stay in
        // the tree until the frame ends, so they are skipped, and Single throws on zero or several
        // matches.
        var row = game.Tree.Find<Control>("PanelContent").FindChildren("*", "HBoxContainer", true, false)
            .Single(r => !r.IsQueuedForDeletion() && r.GetChildren().OfType<Label>().Any(l => l.Text.StartsWith(text)));
        // Yields null when the row has no button, which the graft test uses to check that an
        // installed implant has no action left.
        return row.GetChildren().OfType<Button>().SingleOrDefault();
    }

    [Fact]
    public void Job12_OpenStationsAndDeploy()
    {
        var lines = new List<string>();
        // Lyra's lines are collected from before the hub enters, so the welcome and next-objective
        // lines sent on entry are caught.
        using var game = EnterHub(gm =>
        {
            // The deploy at the end loads this mission's scene, so it has to be registered before
            // that press.
            Screens.RegisterMission("act1_m01");
            EventBus.Instance.LyraTransmission += (_, text, _) => lines.Add(text);
        });
        var gm = GameManager.Instance;
        Assert.Contains(lines, l => l.StartsWith("This is the Sanctuary."));
        Assert.Contains(lines, l => l.StartsWith("Next: Thaw."));
        var panel = game.Tree.Find<Control>("StationPanel");
        var banner = game.Tree.Find<Control>("ObjectiveBanner");
        var tabs = game.Tree.Find<Control>("EnforcerTabs");
        Assert.False(panel.Visible);
        Assert.Equal("M01 · THAW", game.Tree.Find<Label>("ObjectiveTitle").Text);

        // The intel matrix opens the panel and hides the objective banner, but the enforcer tabs
        // stay hidden because that station has no per-enforcer view.
        game.Tree.Find<Button>("IntelButton").Press();
        Assert.True(panel.Visible);
        Assert.False(banner.Visible);
        Assert.Equal("◈ INTEL MATRIX", game.Tree.Find<Label>("PanelTitle").Text);
        Assert.False(tabs.Visible);

        var router = game.Tree.Find<UnifiedInputRouter>("UnifiedInputRouter");
        // Targeting a station through the router's signal opens it the way a click in the world
        // would; one step lets the panel rebuild before its title is read.
        router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted, game.Tree.Find<HubStation>("ArmoryStation"));
        game.Step();
        Assert.Equal("◈ ARMORY", game.Tree.Find<Label>("PanelTitle").Text);
        Assert.True(tabs.Visible);
        // The tabs list the four enforcers in this order, and the first tab, Vance, starts
        // pressed.
        Assert.Equal(new[] { "VANCE", "KOVACS", "VESPER", "CIPHER" }, tabs.GetChildren().Cast<Button>().Select(b => b.Text));
        Assert.True(tabs.GetChild<Button>(0).ButtonPressed);

        // Closing the panel brings the objective banner back. The launch terminal is then opened
        // and closed again through PauseRequested instead of the close button.
        game.Tree.Find<Button>("ClosePanelButton").Press();
        Assert.False(panel.Visible);
        Assert.True(banner.Visible);
        game.Tree.Find<Button>("LaunchButton").Press();
        Assert.Equal("◈ MISSION LAUNCH TERMINAL", game.Tree.Find<Label>("PanelTitle").Text);
        Assert.Contains(game.Tree.Find<Control>("PanelContent").FindChildren("*", "Button", true, false), b => ((Button)b).Text == "DEPLOY · M01  ▸");
        router.EmitSignal(UnifiedInputRouter.SignalName.PauseRequested);
        Assert.False(panel.Visible);

        // DeployNextButton starts the next objective without opening the terminal; after two
        // frames M01 is the active mission and its scene is current.
        game.Tree.Find<Button>("DeployNextButton").Press();
        game.Step(2);
        Assert.Same(gm.GetMission("act1_m01"), gm.ActiveMission);
        Assert.IsType<MissionController>(game.Tree.CurrentScene);
        Assert.Contains(lines, l => l.StartsWith("Deploying to"));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job13_InstallCyberwareAtSurgeryBay()
    {
        using var game = EnterHub();
        var gm = GameManager.Instance;
        game.Tree.Find<Button>("SurgeryButton").Press();
        Assert.Equal("◈ CYBERWARE SURGERY BAY", game.Tree.Find<Label>("PanelTitle").Text);
        // Optics V2 is gated on M12, so its button is disabled and its tooltip carries the unlock
        // rule; V1 is affordable and enabled.
        var locked = RowButton(game, "V2 Optics V2");
        Assert.True(locked.Disabled);
        Assert.Equal("Complete M12 to unlock.", locked.TooltipText);
        var graft = RowButton(game, "V1 Optics V1");
        Assert.Equal("GRAFT ¢500", graft.Text);
        var optics = gm.GetCyberware("optics_v1").Description;
        Assert.NotEmpty(optics);
        Assert.Contains(Labels(game.Tree.Find<Control>("PanelContent")), l => l.Text == "V1 Optics V1 — " + optics);
        Assert.False(graft.Disabled);

        graft.Press();
        game.Step();
        // A 500-credit graft leaving 1500 shows the new campaign began with 2000. The implant is
        // listed under Vance, the tab selected by default.
        Assert.Equal(new[] { "optics_v1" }, gm.State.Cyberware["Vance"]);
        Assert.Equal(1500, gm.State.Credits);
        Assert.Equal("¢ 1500", game.Tree.Find<Label>("CreditsLabel").Text);
        Assert.Equal("Optics V1 grafted onto Vance.", game.Tree.Find<Label>("Toast").Text);
        // The save on disk already holds the graft right after the press, with no explicit save
        // call in between.
        Assert.Equal(new[] { "optics_v1" }, SaveSystem.Instance.Load().Cyberware["Vance"]);
        // Once installed, the V1 row has no button left, and the installed implant appears in the
        // slot summary line instead.
        Assert.Null(RowButton(game, "V1 Optics V1"));
        Assert.Contains(Labels(game.Tree.Find<Control>("PanelContent")), l => l.Text == "OPTICS  ·  V1 Optics V1");
        // Stepping just past three seconds of game time lets the toast timer run out and clear the
        // text.
        game.Seconds(3.1);
        Assert.Equal("", game.Tree.Find<Label>("Toast").Text);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void CyberwareRulesRefuseOwnedLockedSkippedAndUnaffordable()
    {
        using var game = GameHost.Boot();
        var gm = GameManager.Instance;
        gm.NewCampaign();
        CortexZero.Data.CyberwareResource Cw(string id) => gm.GetCyberware(id);
        // Asserts that the install is refused and returns the refusal text, so each check below
        // reads as one expected reason.
        string Refusal(string id) { Assert.False(gm.TryInstallCyberware("Vesper", Cw(id), out var why)); return why; }

        // With nothing completed, the mission lock is reported before the missing V2 prerequisite,
        // so the lock check comes first.
        Assert.Equal("Complete M20 to unlock.", Refusal("legs_v3"));
        // Completing M12 and M20 clears every lock, so the next refusal for V3 is the tier
        // prerequisite.
        gm.State.CompletedMissions.AddRange(new[] { "act3_m12", "act5_m20" });
        Assert.Equal("Requires V2 first.", Refusal("legs_v3"));
        Assert.True(gm.TryInstallCyberware("Vesper", Cw("legs_v1"), out _));
        // After V1, the remaining credits no longer cover V2.
        Assert.Equal("Insufficient credits.", Refusal("legs_v2"));
        gm.State.Credits = 10000;
        // Installing V2 replaces V1 in the slot, so Vesper's list holds only legs_v2; going from
        // 10000 to 8000 puts V2 at 2000 credits.
        Assert.True(gm.TryInstallCyberware("Vesper", Cw("legs_v2"), out _));
        Assert.Equal(new[] { "legs_v2" }, gm.State.Cyberware["Vesper"]);
        // V1 is refused as already installed even though only V2 is listed, so a higher tier
        // counts as covering the lower one.
        Assert.Equal("Already installed.", Refusal("legs_v1"));
        Assert.Equal(8000, gm.State.Credits);
        // Cyberware is kept per enforcer, and enforcers with nothing installed have no entry at
        // all.
        Assert.False(gm.State.Cyberware.ContainsKey("Vance"));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job14_EquipAndUnequipWeapons()
    {
        using var game = EnterHub();
        var gm = GameManager.Instance;
        string Name(string id) => gm.GetWeapon(id).DisplayName;
        // Finds a weapon's row by its display name, checks the button's current label, presses it
        // and steps one frame so the panel rebuilds.
        void Press(string id, string expected)
        {
            var button = RowButton(game, Name(id));
            Assert.Equal(expected, button.Text);
            button.Press();
            game.Step();
        }
        game.Tree.Find<Button>("ArmoryButton").Press();
        // A new campaign gives Vance two weapons.
        Assert.Equal(new[] { "pkd_blaster", "gauss_cannon" }, gm.GetLoadout("Vance"));
        var rail = gm.GetWeapon("rail_rifle");
        Assert.NotEmpty(rail.Description);
        // Each weapon row's label starts with the name and ends with a newline and then the
        // description.
        Assert.Contains(Labels(game.Tree.Find<Control>("PanelContent")),
            l => l.Text.StartsWith(rail.DisplayName) && l.Text.EndsWith("\n" + rail.Description));

        Press("rail_rifle", "EQUIP");
        // Equipping appends to the end of the loadout and is written to the save at once.
        Assert.Equal(new[] { "pkd_blaster", "gauss_cannon", "rail_rifle" }, gm.GetLoadout("Vance"));
        Assert.Equal(new[] { "pkd_blaster", "gauss_cannon", "rail_rifle" }, SaveSystem.Instance.Load().Loadouts["Vance"]);
        // A fourth weapon is refused at the three-weapon cap, so the count stays at 3.
        Press("stun_tether", "EQUIP");
        Assert.Equal(3, gm.GetLoadout("Vance").Count);
        Press("gauss_cannon", "UNEQUIP");
        Press("rail_rifle", "UNEQUIP");
        // Removing the last weapon is refused: the button still reads UNEQUIP, but the loadout
        // keeps pkd_blaster, so a loadout never goes empty here.
        Press("pkd_blaster", "UNEQUIP");
        Assert.Equal(new[] { "pkd_blaster" }, gm.GetLoadout("Vance"));
        Assert.Contains(Labels(game.Tree.Find<Control>("PanelContent")), l => l.Text == "ARMORY · VANCE LOADOUT (1/3)");

        // Switching to Kovacs's tab rebuilds the panel with his 2/3 loadout and leaves Vance's
        // saved loadout as it was.
        game.Tree.Find<Control>("EnforcerTabs").GetChild<Button>(1).Press();
        game.Step();
        Assert.Contains(Labels(game.Tree.Find<Control>("PanelContent")), l => l.Text == "ARMORY · KOVACS LOADOUT (2/3)");
        Assert.Equal(new[] { "pkd_blaster" }, SaveSystem.Instance.Load().Loadouts["Vance"]);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job15_IntelRosterLogAndHolotable()
    {
        var lines = new List<string>();
        using var game = EnterHub(gm =>
        {
            EventBus.Instance.LyraTransmission += (_, text, _) => lines.Add(text);
            foreach (var id in new[] { "act1_m01", "act1_m02", "act1_m03" }) Screens.RegisterMission(id);
            // Completing M01 inside the hook makes the hub's first line the welcome-home message
            // quoting the ¢1000 instead of the new-campaign introduction.
            gm.CompleteMission(new MissionResult("act1_m01", true, "", 300f, 0, 0, 0, 0, 0, 1000));
        });
        var gm = GameManager.Instance;
        var m01 = gm.GetMission("act1_m01");
        Assert.All(new[] { m01.Location, m01.PostMissionIntel }, Assert.NotEmpty);
        Assert.StartsWith("Welcome home. ¢1000 is in the Sanctuary account", lines[0]);
        var holo = game.Tree.Find<IntelMatrixHolo>("IntelMatrixHolo");
        var structures = (MeshInstance3D)holo.FindChild("CityStructures", true, false);
        var surface = (MeshInstance3D)holo.FindChild("OpticalMapSurface", true, false);
        // With M01 done, the holotable's liberated shader value is 1/24 on both the city
        // structures and the map surface, compared to five decimal places.
        Assert.Equal(1f / 24f, ((ShaderMaterial)structures.MaterialOverride).GetShaderParameter("liberated").AsSingle(), 5);
        Assert.Equal(1f / 24f, ((ShaderMaterial)surface.MaterialOverride).GetShaderParameter("liberated").AsSingle(), 5);

        game.Tree.Find<Button>("IntelButton").Press();
        var content = game.Tree.Find<Control>("PanelContent");
        var texts = Labels(content).Select(l => l.Text).ToList();
        // The intel roster groups missions under six act headings in order.
        Assert.Equal(new[] { "ACT I", "ACT II", "ACT III", "ACT IV", "ACT V", "ACT VI" }, texts.Where(t => t.StartsWith("ACT ")));
        // Each status is shown in its own form: M01 completed, M02 as the next objective, M03
        // locked, and M04 and later classified.
        Assert.Contains($"M01  THAW  ·  {m01.Location}  [✓ COMPLETED]", texts);
        Assert.Contains(texts, t => t.StartsWith("M02 ") && t.EndsWith("[◆ NEXT OBJECTIVE]"));
        Assert.Contains(texts, t => t.StartsWith("M03 ") && t.EndsWith("[LOCKED]"));
        Assert.Contains(texts, t => t.StartsWith("M04 ") && t.EndsWith("[CLASSIFIED]"));
        Assert.Contains("◈ " + m01.PostMissionIntel, texts);
        var buttons = content.FindChildren("*", "Button", true, false).Cast<Button>().Select(b => b.Text).ToList();
        // Only two buttons are built: a replay for the completed M01 and a deploy for the next
        // one.
        Assert.Equal(new[] { "REPLAY", "DEPLOY · M02  ▸" }, buttons);

        // The first button is REPLAY, so pressing it restarts M01 rather than advancing the
        // campaign.
        content.FindChildren("*", "Button", true, false).Cast<Button>().First().Press();
        game.Step(2);
        Assert.Same(m01, gm.ActiveMission);
        Assert.IsType<MissionController>(game.Tree.CurrentScene);
        Assert.Empty(game.Errors);
    }
}
