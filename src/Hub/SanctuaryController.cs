/*
 * Runs the hub scene. It wires the four station buttons and input-router targeting to one shared
 * station panel, and it builds an objective banner along the bottom of the screen. Missions are
 * started through GameManager. Each time a station opens or a tab is picked, Rebuild clears the
 * panel and draws it again from two fields: _openStation and _selectedEnforcer. The Surgery Bay
 * and Armory builders are handed ShowToast and Rebuild as callbacks. _Process counts down the
 * toast timer and blanks the toast label when the timer runs out.
 */
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Input;
using Godot;
using System;
using System.Linq;

namespace CortexZero.Hub;

public partial class SanctuaryController : Node3D
{
    private Label _credits;
    private Label _panelTitle;
    private Label _toast;
    private Control _panel;
    private VBoxContainer _content;
    private HBoxContainer _tabs;
    /// <summary>
    /// Station that Rebuild draws. It is set only in Open, so Rebuild must not run before Open has
    /// been called.
    /// </summary>
    private StationKind _openStation;
    /// <summary>
    /// Callsign passed to the Surgery Bay and Armory builders. An enforcer tab shows as pressed
    /// only when its callsign matches this value exactly.
    /// </summary>
    private string _selectedEnforcer = "Vance";
    /// <summary>
    /// Seconds left before the toast label is cleared. Zero or below means no toast is counting
    /// down.
    /// </summary>
    private float _toastTimer;
    /// <summary>
    /// Bottom banner, kept visible only while the station panel is hidden.
    /// </summary>
    private Control _objective;

    public override void _Ready()
    {
        // The % names refer to scene-unique nodes, and each one must exist in the scene, or
        // GetNode fails.
        _credits = GetNode<Label>("%CreditsLabel");
        _panel = GetNode<Control>("%StationPanel");
        _panelTitle = GetNode<Label>("%PanelTitle");
        _content = GetNode<VBoxContainer>("%PanelContent");
        _tabs = GetNode<HBoxContainer>("%EnforcerTabs");
        _toast = GetNode<Label>("%Toast");
        _panel.Visible = false;

        // Must run after _panel is assigned, because the banner is added to _panel's parent.
        _objective = BuildObjectiveBanner();
        // Hooked after the panel is hidden above, so this handler does not fire for that first
        // change. The banner therefore starts visible.
        _panel.VisibilityChanged += () => _objective.Visible = !_panel.Visible;

        GetNode<Button>("%IntelButton").Pressed += () => Open(StationKind.IntelMatrix);
        GetNode<Button>("%SurgeryButton").Pressed += () => Open(StationKind.SurgeryBay);
        GetNode<Button>("%ArmoryButton").Pressed += () => Open(StationKind.Armory);
        GetNode<Button>("%LaunchButton").Pressed += () => Open(StationKind.MissionLaunch);
        GetNode<Button>("%ClosePanelButton").Pressed += () => { _panel.Visible = false; AudioManager.Instance.Play("ui_close", -3.0f, 0.03f, 0.05f); };
        GetNode<Button>("%MainMenuButton").Pressed += () => GameManager.Instance.GoToMainMenu();

        // The router is optional. If no node is in the group, or that node is another type,
        // targeting and pause are simply not wired.
        if (GetTree().GetFirstNodeInGroup("input_router") is UnifiedInputRouter router)
        {
            router.EntityTargeted += OnEntityTargeted;
            // A pause request hides the station panel without playing the close sound.
            router.PauseRequested += () => _panel.Visible = false;
        }

        RefreshCredits();
        AudioManager.Instance.PlayMusic("tears_of_oil,tb_dark_atmosphere_to_synth,tb_empty_streets,tb_the_story_continues,tb_mystery_unsolved");
        AudioManager.Instance.SetAmbience("dreamscape", "matrix_flow", -10f);
        // Deferred, so Greet's lines go out after _Ready and the current frame's setup have
        // finished.
        CallDeferred(MethodName.Greet);
    }

    private void Greet()
    {
        var gm = GameManager.Instance;
        // LastResult can be null; both branches below handle that case.
        var result = gm.LastResult;
        // After a failed run with at least one completed mission, neither welcome line is sent.
        // Only the next-step line below may appear.
        if (result != null && result.Success)
            EventBus.Lyra($"Welcome home. ¢{result.CreditsEarned} is in the Sanctuary account - the Surgery Bay and Armory are open.");
        else if (gm.State.CompletedMissions.Count == 0)
            EventBus.Lyra("This is the Sanctuary. Not much yet - a dead mainframe, a surgery rig and my records. Mine, now. Ours.");
        var next = gm.NextStoryMission();
        if (next != null)
            EventBus.Lyra($"Next: {next.Title}. {next.Briefing.Split('\n')[0]} Gear up, then deploy when you're ready.");
        else if (gm.NextStoryChapter() is { } chapter)
            EventBus.Lyra($"That's every operation I can route you to for now. {chapter.Title} is still being decrypted.");
    }

    /// <summary>
    /// The banner prefers the next story mission and falls back to the next chapter. When both are
    /// null, placeholder text is shown instead. The deploy button appears only when there is a real
    /// next mission.
    /// </summary>
    private Control BuildObjectiveBanner()
    {
        var gm = GameManager.Instance;
        var next = gm.NextStoryMission();
        var showcase = next ?? gm.NextStoryChapter();
        // Anchored to bottom centre with GrowVertical Begin. Equal top and bottom offsets leave it
        // zero-height at 96px above the bottom, so it grows upward to fit its content.
        var card = new PanelContainer
        {
            Name = "ObjectiveBanner",
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            AnchorTop = 1, AnchorBottom = 1,
            GrowHorizontal = Control.GrowDirection.Both, GrowVertical = Control.GrowDirection.Begin,
            OffsetTop = -96f,
            OffsetBottom = -96f,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // Duplicated so the margin changes below do not alter the panel stylebox shared through
        // the theme. The cast assumes that stylebox is a StyleBoxFlat.
        var style = (StyleBoxFlat)GD.Load<Theme>("res://resources/ui/cortex_theme.tres").GetStylebox("panel", "PanelContainer").Duplicate();
        style.ContentMarginLeft = style.ContentMarginRight = 36f;
        style.ContentMarginTop = style.ContentMarginBottom = 30f;
        card.AddThemeStyleboxOverride("panel", style);
        var safeArea = _panel.GetParent<Control>();
        safeArea.AddChild(card);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 24);
        card.AddChild(row);

        // Dossier art is used only for a playable showcase. Otherwise the locked placeholder is
        // shown.
        var artwork = HubUi.Image(showcase != null && gm.IsMissionPlayable(showcase) ? CortexZero.UI.ArtLibrary.Dossier(showcase) : CortexZero.UI.ArtLibrary.Art("dossier_locked"),
            new Vector2(192, 120), cover: false);
        artwork.Name = "ObjectiveArt";
        artwork.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(artwork);

        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        text.AddThemeConstantOverride("separation", 6);
        row.AddChild(text);

        // Both the kicker and the deploy button depend on next, not on showcase. A chapter
        // fallback therefore shows "TO BE CONTINUED" and has no deploy button.
        var kicker = HubUi.Header(next != null ? "CURRENT OBJECTIVE" : "TO BE CONTINUED", new Color("#FF9E00"));
        kicker.ThemeTypeVariation = "MonoLabel";
        kicker.AddThemeFontSizeOverride("font_size", 16);
        text.AddChild(kicker);

        var title = HubUi.Header(showcase != null ? $"{showcase.Code} · {showcase.Title.ToUpperInvariant()}" : "THE CAMPAIGN CONTINUES",
            new Color("#E8F1F5"));
        title.Name = "ObjectiveTitle";
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.AddThemeFontSizeOverride("font_size", 30);
        text.AddChild(title);

        if (showcase != null)
        {
            var place = HubUi.Body(showcase.Location);
            place.ThemeTypeVariation = "MonoLabel";
            place.AddThemeFontSizeOverride("font_size", 15);
            place.AddThemeColorOverride("font_color", new Color("#8FA3B8"));
            text.AddChild(place);
        }

        var briefing = HubUi.Body(showcase?.Briefing ?? "The campaign continues in a future build.");
        briefing.Name = "ObjectiveBriefing";
        briefing.AddThemeFontSizeOverride("font_size", 18);
        briefing.AddThemeColorOverride("font_color", new Color("#B8C7D6"));
        text.AddChild(briefing);

        if (next == null)
        {
            var locked = HubUi.Body("Further operations are not yet available in this build.");
            locked.AddThemeFontSizeOverride("font_size", 14);
            locked.AddThemeColorOverride("font_color", new Color("#8FA3B8"));
            text.AddChild(locked);
        }

        if (next != null)
        {
            var deploy = HubUi.Button("DEPLOY · " + next.Code + "  ▸", () => Launch(next), UiImportance.High);
            deploy.Name = "DeployNextButton";
            deploy.CustomMinimumSize = new Vector2(210, 56);
            deploy.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            deploy.AddThemeFontSizeOverride("font_size", 18);
            row.AddChild(deploy);
        }

        // Width is capped at 1180 and otherwise keeps 32px of margin. For example, a 1920px safe
        // area gives 1180, so the offsets are ±590. A 1100px area gives 1068, and the art shows. A
        // 900px area gives 868, and the art is hidden because the width is under 1000.
        var placeBanner = () =>
        {
            var width = Mathf.Min(1180f, safeArea.Size.X - 32f);
            card.OffsetLeft = -width / 2;
            card.OffsetRight = width / 2;
            artwork.Visible = width >= 1000;
        };
        // Runs again on each resize, and once right away so the first layout is correct.
        safeArea.Resized += placeBanner;
        placeBanner();
        return card;
    }

    private void OnEntityTargeted(Node3D entity)
    {
        // Only HubStation targets open a panel; other targeted entities are ignored.
        if (entity is HubStation station)
            Open(station.Kind);
    }

    private void Open(StationKind kind)
    {
        // Re-selecting the station already shown plays the toggle sound. The panel still stays
        // open and is rebuilt either way.
        AudioManager.Instance.Play(_panel.Visible && _openStation == kind ? "ui_toggle" : "ui_open", -3.0f, 0.03f, 0.05f);
        _openStation = kind;
        _panel.Visible = true;
        Rebuild();
    }

    private void Rebuild()
    {
        // QueueFree frees the old children at the end of the frame. The new children are added
        // alongside them in the meantime.
        foreach (var child in _content.GetChildren()) child.QueueFree();
        foreach (var child in _tabs.GetChildren()) child.QueueFree();
        RefreshCredits();

        // Enforcer tabs are shown only for the two stations that work on one enforcer at a time.
        var needsEnforcer = _openStation is StationKind.SurgeryBay or StationKind.Armory;
        _tabs.Visible = needsEnforcer;
        if (needsEnforcer)
        {
            foreach (var enforcer in EnforcerProfiles.All)
            {
                // Each lambda captures its own loop variable, so a tab press selects that tab's
                // callsign and redraws the whole panel.
                var tab = HubUi.Button(enforcer.Callsign.ToUpperInvariant(), () => { _selectedEnforcer = enforcer.Callsign; Rebuild(); }, UiImportance.Normal);
                tab.Icon = CortexZero.UI.ArtLibrary.Portrait(enforcer.Callsign);
                tab.ExpandIcon = true;
                tab.CustomMinimumSize = new Vector2(160, 56);
                tab.AddThemeConstantOverride("icon_max_width", 40);
                // The sound importance is lowered after HubUi.Button created the tab with Normal.
                AudioManager.SetUiImportance(tab, UiImportance.Low);
                tab.ToggleMode = true;
                tab.ButtonPressed = enforcer.Callsign == _selectedEnforcer;
                tab.AddThemeColorOverride("font_color", enforcer.Accent);
                _tabs.AddChild(tab);
            }
        }

        // No default case: any other kind leaves the title as it was and the content empty.
        switch (_openStation)
        {
            case StationKind.IntelMatrix:
                _panelTitle.Text = "◈ INTEL MATRIX";
                IntelMatrixManager.Build(_content, Launch);
                break;
            case StationKind.SurgeryBay:
                _panelTitle.Text = "◈ CYBERWARE SURGERY BAY";
                SurgeryBay.Build(_content, _selectedEnforcer, ShowToast, Rebuild);
                break;
            case StationKind.Armory:
                _panelTitle.Text = "◈ ARMORY";
                ArmoryPanel.Build(_content, _selectedEnforcer, ShowToast, Rebuild);
                break;
            case StationKind.MissionLaunch:
                _panelTitle.Text = "◈ MISSION LAUNCH TERMINAL";
                BuildLaunch();
                break;
        }
    }

    private void BuildLaunch()
    {
        var gm = GameManager.Instance;
        var next = gm.NextStoryMission();
        // Only playable missions are listed, ordered by act and then by number. For example, act 1
        // missions 1–3 come before act 2 mission 1.
        var missions = gm.Missions.Where(gm.IsMissionPlayable).OrderBy(m => m.Act).ThenBy(m => m.Number).ToList();

        if (next != null)
        {
            _content.AddChild(HubUi.Header("◆ NEXT IN THE STORY", new Color("#FF9E00")));
            var featureArt = HubUi.Image(CortexZero.UI.ArtLibrary.Dossier(next), new Vector2(0, 200), cover: false);
            featureArt.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _content.AddChild(featureArt);
            _content.AddChild(HubUi.Header($"{next.Code} · {next.Title.ToUpperInvariant()}", new Color("#00F0FF")));
            _content.AddChild(HubUi.Body($"{next.Location}\nSquad: {string.Join(", ", next.Squad)}  ·  Reward ¢{next.CreditsReward}\n{next.Briefing}"));
            var deploy = HubUi.Button("DEPLOY · " + next.Code + "  ▸", () => Launch(next), UiImportance.High);
            deploy.CustomMinimumSize = new Vector2(280, 56);
            deploy.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            _content.AddChild(deploy);
        }
        else
        {
            _content.AddChild(HubUi.Body("Every operation Lyra can route you to is complete. The next chapter is still being decrypted."));
        }

        var done = missions.Where(m => gm.IsMissionCompleted(m.Id)).ToList();
        // The header is added only when at least one completed mission exists.
        if (done.Count > 0) _content.AddChild(HubUi.Header("✓ COMPLETED · REPLAY ANYTIME", new Color("#5C7085")));
        foreach (var m in done) _content.AddChild(MissionRow(m, "✓ COMPLETED", new Color("#5C7085"), "REPLAY", () => Launch(m)));

        // Everything playable that is neither completed nor the next mission is shown as locked.
        // When next is null, the hint that names a mission to finish first is dropped.
        var locked = missions.Where(m => !gm.IsMissionCompleted(m.Id) && m != next).ToList();
        if (locked.Count > 0) _content.AddChild(HubUi.Header("LOCKED", new Color("#5C7085")));
        foreach (var m in locked)
            _content.AddChild(MissionRow(m, next != null ? $"LOCKED · complete {next.Code} first" : "LOCKED", new Color("#5C7085"), null, null));
    }

    /// <summary>
    /// Builds a dimmed thumbnail beside a two-line label. An action button is added only when both
    /// action and onPressed are non-null, which is how locked rows end up without one.
    /// </summary>
    private static HBoxContainer MissionRow(MissionResource m, string status, Color color, string action, Action onPressed)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 16);
        var thumb = HubUi.Image(CortexZero.UI.ArtLibrary.Dossier(m), new Vector2(160, 90), cover: false);
        thumb.Modulate = new Color(0.55f, 0.6f, 0.7f);
        row.AddChild(thumb);
        var label = HubUi.Body($"{m.Code} · {m.Title.ToUpperInvariant()}\n{status}");
        label.AddThemeColorOverride("font_color", color);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        if (action != null && onPressed != null)
        {
            var button = HubUi.Button(action, onPressed, UiImportance.High);
            button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(button);
        }
        return row;
    }

    /// <summary>
    /// Announces the move and plays the transition and power-on sounds before handing off to
    /// StartMission.
    /// </summary>
    private void Launch(MissionResource m)
    {
        EventBus.Lyra($"Deploying to {m.Location}. Coats buttoned, Commander.");
        AudioManager.Instance.Play("transition", -2.0f, 0.03f, 0.05f);
        AudioManager.Instance.Play("ui_power_on", -4.0f, 0.03f, 0.05f);
        GameManager.Instance.StartMission(m);
    }

    /// <summary>
    /// Shows the message for three seconds and also sends it through Lyra. A new toast restarts the
    /// countdown.
    /// </summary>
    private void ShowToast(string message)
    {
        _toast.Text = message;
        _toastTimer = 3.0f;
        EventBus.Lyra(message);
    }

    private void RefreshCredits()
    {
        // Called from _Ready and from each Rebuild, so the label stays current after purchases
        // made inside a station.
        _credits.Text = $"¢ {GameManager.Instance.State.Credits}";
    }

    public override void _Process(double delta)
    {
        if (_toastTimer > 0)
        {
            // At 60 frames per second, a 3-second toast lasts about 180 frames. The label is
            // cleared once, on the frame the timer crosses zero.
            _toastTimer -= (float)delta;
            if (_toastTimer <= 0) _toast.Text = "";
        }
    }
}
