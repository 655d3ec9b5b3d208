/*
 * Builds a card for one squad agent in _Ready, and Bind later attaches the agent and fills in the
 * parts that do not change: portrait, hotkey number, name and role. _Process then polls the bound
 * agent every frame and restyles the card to match: frame highlight, shield, health and stim bars,
 * status badge, weapon label, and stim button states. Left clicks select the agent through the
 * node in the "squad_manager" group, and a double click also moves the camera rig. Stim buttons
 * call Agent.Stim with the kind at the same index in Stims. RefreshControlIndicator is driven from
 * outside with bandwidth numbers. Until Bind runs, Agent is null, so input handling and frame
 * updates return early.
 */
using CortexZero.Squad;
using Godot;

namespace CortexZero.UI;

/// <summary>
/// Selection-card for one controlled operative: portrait, status bars, per-stimulant
/// tray with charge readouts. Click to select or (with shift) add to the selection.
/// </summary>
public partial class IpaPortraitWidget : PanelContainer
{
    /// <summary>
    /// Only sets the card's minimum width in _Ready; the height is left at 0 so the contents decide
    /// it.
    /// </summary>
    public const float CardWidth = 232;

    /// <summary>
    /// The order here fixes the button order in the tray and the index into StimHelp and
    /// _stimButtons.
    /// </summary>
    private static readonly StimKind[] Stims = { StimKind.Focus, StimKind.Aim, StimKind.Rush };
    private static readonly string[] StimKeys = { "5", "6", "7" };
    /// <summary>
    /// Entry i becomes the tooltip of button i, so this must stay in the same order as Stims.
    /// </summary>
    private static readonly string[] StimHelp =
    {
        "FOCUS [5] · 12s: faster hacking, double Persuadertron bandwidth",
        "AIM [6] · 12s: sharper accuracy and critical hits",
        "RUSH [7] · 12s: +45% speed, +25% damage resistance",
    };

    /// <summary>
    /// Assigned only by Bind and null before it; every use of it guards against null.
    /// </summary>
    public EnforcerAgent Agent { get; private set; }
    public Control StimArea { get; private set; }
    public Control StimMeterArea { get; private set; }
    public Label ControlIndicator { get; private set; }

    private TextureRect _portrait;
    private Label _hotkey, _name, _role, _badge, _weapon;
    private ProgressBar _health, _stim, _shield;
    private PanelContainer _badgePanel;
    /// <summary>
    /// These instances are kept so _Process can change border, shadow and fill colour in place each
    /// frame without setting the overrides again.
    /// </summary>
    private StyleBoxFlat _frame, _healthFill;
    /// <summary>
    /// A placeholder colour until Bind replaces it with the agent's AccentColor.
    /// </summary>
    private Color _accent = new("#00F0FF");
    /// <summary>
    /// One button per entry in Stims.
    /// </summary>
    private readonly Button[] _stimButtons = new Button[Stims.Length];

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(CardWidth, 0);
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkEnd;
        // Stop lets the card itself receive clicks in _GuiInput; the child controls are set to
        // Ignore so clicks on them are not taken before reaching the card.
        MouseFilter = MouseFilterEnum.Stop;

        _frame = new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.07f, 0.085f, 0.94f),
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
            AntiAliasing = true
        };
        _frame.ContentMarginLeft = 8;
        _frame.ContentMarginRight = 8;
        _frame.ContentMarginTop = 8;
        _frame.ContentMarginBottom = 8;
        AddThemeStyleboxOverride("panel", _frame);

        var root = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        // Portrait
        var viewport = new Control
        {
            CustomMinimumSize = new Vector2(0, 118),
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore
        };
        root.AddChild(viewport);
        _portrait = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // KeepAspectCovered can overflow the 118 px viewport, and the viewport's ClipContents
        // crops that overflow.
        Fill(viewport, _portrait);
        // Added after the portrait so it draws on top: fully transparent for the upper 45 percent,
        // then darkening toward the bottom so the name strip stays legible.
        var scan = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = new Gradient
                {
                    Offsets = new[] { 0.45f, 1f },
                    Colors = new[] { new Color(0, 0, 0, 0), new Color(0.01f, 0.03f, 0.04f, 0.92f) }
                },
                FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1)
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        Fill(viewport, scan);
        _hotkey = Text("1", 15, "HeaderLabel");
        var hotBadge = Badge(_hotkey, new Color(0, 0, 0, 0.7f));
        viewport.AddChild(hotBadge);
        hotBadge.Position = new Vector2(6, 6);
        _badge = Text("", 11, "MonoLabel");
        _badgePanel = Badge(_badge, new Color(0, 0, 0, 0.7f));
        viewport.AddChild(_badgePanel);
        // Anchored to the right edge and growing toward the start, so a longer badge text extends
        // leftward from 6 px inside the right edge.
        _badgePanel.AnchorLeft = _badgePanel.AnchorRight = 1;
        _badgePanel.GrowHorizontal = GrowDirection.Begin;
        _badgePanel.OffsetLeft = _badgePanel.OffsetRight = -6;
        _badgePanel.OffsetTop = 6;
        _badgePanel.OffsetBottom = 6;
        // Identity overlaid at the bottom edge of the portrait
        var nameStrip = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The negative spacing pulls the role line up tight under the name.
        nameStrip.AddThemeConstantOverride("separation", -3);
        viewport.AddChild(nameStrip);
        // Anchored to the bottom and growing upward, so the strip sits 6 px above the portrait's
        // lower edge whatever its height.
        nameStrip.AnchorTop = nameStrip.AnchorBottom = 1;
        nameStrip.GrowVertical = GrowDirection.Begin;
        nameStrip.OffsetLeft = 8;
        nameStrip.OffsetRight = 8;
        nameStrip.OffsetBottom = -6;
        nameStrip.OffsetTop = -6;
        _name = Text("", 21, "HeaderLabel");
        _role = Text("", 11, "MonoLabel", "#B8C7D6");
        nameStrip.AddChild(_name);
        nameStrip.AddChild(_role);

        _healthFill = new StyleBoxFlat { BgColor = new Color("#3DDC97"), CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2 };

        // Shield and health bars
        var statsRow = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        statsRow.AddThemeConstantOverride("separation", 2);
        root.AddChild(statsRow);
        _shield = Bar(3, new Color("#10242A"), new StyleBoxFlat { BgColor = new Color("#7FE9FF") });
        _shield.TooltipText = "Armour plating - absorbs damage first, recharges out of fire";
        statsRow.AddChild(_shield);
        // _healthFill is passed in so _Process can recolour the fill by health level.
        _health = Bar(8, new Color("#16262C"), _healthFill);
        statsRow.AddChild(_health);

        // Weapon readout
        var weaponRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        weaponRow.AddThemeConstantOverride("separation", 6);
        root.AddChild(weaponRow);
        _weapon = Text("", 14, "MonoLabel");
        _weapon.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // A zero minimum width, with clipping and ellipsis, lets a long weapon name be trimmed
        // instead of widening the card.
        _weapon.CustomMinimumSize = Vector2.Zero;
        _weapon.ClipText = true;
        _weapon.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        weaponRow.AddChild(_weapon);
        ControlIndicator = Text("", 11, "MonoLabel", "#00F0FF");
        ControlIndicator.Visible = false;
        // Stop rather than Ignore, so its tooltip can show; clicks on it therefore do not select
        // the agent.
        ControlIndicator.MouseFilter = MouseFilterEnum.Stop;
        ControlIndicator.TooltipText = "Persuadertron bandwidth used / capacity. Civilians cost 1, guards 2, heavies 4. FOCUS temporarily doubles capacity.";
        weaponRow.AddChild(ControlIndicator);

        // Stim tray
        var tray = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        tray.AddThemeConstantOverride("separation", 5);
        root.AddChild(tray);
        StimArea = tray;
        for (var i = 0; i < Stims.Length; i++)
        {
            // A fresh local on each pass gives each button's lambda its own kind rather than a
            // shared loop variable.
            var kind = Stims[i];
            var b = new Button
            {
                Text = kind.ToString().ToUpperInvariant(),
                TooltipText = $"{StimHelp[i]} · costs 40 STIM",
                FocusMode = FocusModeEnum.None,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, 34),
                ToggleMode = true, // pressed button = stim active
                ClipText = true
            };
            StyleStimButton(b, EnforcerAgent.StimColor(kind));
            // The click toggles the button's pressed state, but _Process overwrites ButtonPressed
            // every frame from the agent's ActiveStim, so the displayed state follows the agent.
            b.Pressed += () => Agent?.Stim(kind);
            tray.AddChild(b);
            _stimButtons[i] = b;
        }

        // Meter under the buttons: fills with stim charge.
        var meterRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        meterRow.AddThemeConstantOverride("separation", 6);
        root.AddChild(meterRow);
        StimMeterArea = meterRow;
        meterRow.AddChild(Text("STIM", 11, "MonoLabel", "#8FA3B8"));
        _stim = Bar(6, new Color("#16262C"), new StyleBoxFlat { BgColor = new Color("#00F0FF"), CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2 });
        _stim.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _stim.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The maximum matches the component's scale, so _Process can assign StimCharge unscaled.
        _stim.MaxValue = IpaStimulantComponent.MaxStim;
        meterRow.AddChild(_stim);
    }

    public void Bind(EnforcerAgent agent, int index)
    {
        Agent = agent;
        _accent = agent.AccentColor;
        _portrait.Texture = ArtLibrary.Portrait(agent.Callsign);
        // The index is zero based: index 0 shows "1".
        _hotkey.Text = (index + 1).ToString();
        _hotkey.Visible = !TouchUiTranslation.IsTouch;
        _hotkey.AddThemeColorOverride("font_color", _accent);
        _name.Text = agent.Callsign.ToUpperInvariant();
        _name.AddThemeColorOverride("font_color", _accent);
        // Keeps the archetype text before the first " / ", uppercased; for example "Recon /
        // Sniper" becomes "RECON". With no profile the role is empty.
        _role.Text = Data.EnforcerProfiles.Get(agent.Callsign)?.Archetype.Split(" / ")[0].ToUpperInvariant() ?? "";
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Cards of dead agents ignore clicks.
        if (Agent == null || !Agent.IsAlive) return;
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // If no squad manager is found, selection is skipped, but the camera focus and
            // AcceptEvent still run.
            if (GetTree().GetFirstNodeInGroup("squad_manager") is SquadManager squad)
                squad.Select(Agent, mb.ShiftPressed);
            // The first press of a double click already selected the agent; the second press
            // selects again and centres the camera.
            if (mb.DoubleClick && GetTree().GetFirstNodeInGroup("camera_rig") is Camera.TacticalCameraRig rig)
                rig.FocusOn(Agent.GlobalPosition);
            // Marks the click handled so it does not propagate further.
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        // IsInstanceValid covers an agent that has been freed while the card still holds it.
        if (Agent == null || !GodotObject.IsInstanceValid(Agent)) return;
        var alive = Agent.IsAlive;
        // A dead agent never shows the selected highlight.
        var selected = alive && Agent.IsSelected;
        var ipa = Agent.Ipa;

        _frame.BorderWidthLeft = _frame.BorderWidthTop = _frame.BorderWidthRight = _frame.BorderWidthBottom = selected ? 3 : 2;
        _frame.BorderColor = new Color(_accent, selected ? 1f : 0.4f);
        _frame.ShadowColor = new Color(_accent, selected ? 0.35f : 0f);
        _frame.ShadowSize = selected ? 10 : 0;

        // Read as a 0–1 fraction and scaled onto the bar's 0–100 range.
        var hp = Agent.Health.HealthFraction;
        _health.Value = hp * 100f;
        // Above 0.6 is green and above 0.3 is orange; exactly 0.3 fails both tests and is red.
        _healthFill.BgColor = hp > 0.6f ? new Color("#3DDC97")
            : hp > 0.3f ? new Color("#FF9E00") : new Color("#FF1E42");
        _stim.Value = ipa.StimCharge;
        _shield.Value = Agent.Health.ShieldFraction * 100f;
        _shield.Visible = Agent.Health.MaxShield > 0;
        var drawn = Agent.CurrentStance == AgentStance.CombatDrawn;
        var down = Agent.IsDowned;
        // Checked in priority order, with downed first. For example, 4.2 s of bleed-out left shows
        // "DOWN · 5s" because the count rounds up.
        _badge.Text = down ? $"DOWN · {Mathf.CeilToInt(Agent.Health.BleedOutRemaining)}s"
            : !alive ? "FLATLINE"
            : Agent.IsCloaked ? "CLOAKED"
            : Agent.SuppressionRemaining > 0f ? "PINNED"
            : drawn ? "▲ DRAWN" : "▽ CONCEALED";
        // Integer division by 300 flips the parity every 300 ms, so a downed badge alternates
        // between white and its normal colour.
        var blink = down && Time.GetTicksMsec() / 300 % 2 == 0;
        _badge.AddThemeColorOverride("font_color", blink ? Colors.White
            : !alive ? new Color("#FF1E42") : drawn ? new Color("#FF9E00") : new Color("#B8C7D6"));

        _weapon.Text = Agent.EquippedWeapon?.DisplayName ?? "UNARMED · takedowns only";
        _weapon.AddThemeColorOverride("font_color", drawn ? new Color("#FFD08A") : new Color("#9FB3C6"));

        for (var i = 0; i < Stims.Length; i++)
        {
            var b = _stimButtons[i];
            // An active stim shows its remaining seconds rounded up, so 7.2 s reads "AIM 8".
            var active = ipa.ActiveStim == Stims[i];
            b.Text = active
                ? $"{Stims[i].ToString().ToUpperInvariant()} {Mathf.CeilToInt(ipa.StimRemaining)}"
                : Stims[i].ToString().ToUpperInvariant();
            b.ButtonPressed = active;
            // The active stim's button stays enabled even when the charge cannot cover a new stim;
            // all buttons are disabled once the agent is dead.
            b.Disabled = !alive || (!active && !ipa.CanAfford);
        }

        // A dead agent's portrait is tinted red and the whole card drops to 55 percent opacity.
        _portrait.SelfModulate = alive ? Colors.White : new Color(0.6f, 0.15f, 0.2f, 1f);
        Modulate = alive ? Colors.White : new Color(1f, 1f, 1f, 0.55f);
    }

    public void RefreshControlIndicator(bool isOperator, int used, int capacity)
    {
        // Shown only to the operator, for a living agent that is selected or holds at least one
        // unit of bandwidth. The text and colour below are still updated while it is hidden.
        ControlIndicator.Visible = isOperator && Agent != null && Agent.IsAlive && (Agent.IsSelected || used > 0);
        ControlIndicator.Text = $"CONTROL {used}/{capacity}";
        // Orange once usage reaches capacity, for example 4/4 or 5/4.
        ControlIndicator.AddThemeColorOverride("font_color", used >= capacity ? new Color("#FF9E00") : new Color("#00F0FF"));
    }

    // ----- small UI helpers -----

    private static void Fill(Control parent, Control child)
    {
        parent.AddChild(child);
        // The preset is applied after AddChild so the anchors resolve against the parent.
        child.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>
    /// The default colour applies unless a caller passes a hex string; the size and colour are
    /// overrides on top of the theme variation.
    /// </summary>
    private static Label Text(string text, int size, string variation, string color = "#E8F1F5")
    {
        var l = new Label { Text = text, ThemeTypeVariation = variation, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", new Color(color));
        return l;
    }

    private static PanelContainer Badge(Label label, Color bg)
    {
        var p = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        p.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = bg, CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
            ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 1, ContentMarginBottom = 1
        });
        p.AddChild(label);
        return p;
    }

    private static ProgressBar Bar(int height, Color bg, StyleBoxFlat fill)
    {
        // The height is only a minimum, and the bar keeps the default 0–100 range unless the
        // caller changes MaxValue.
        var b = new ProgressBar { CustomMinimumSize = new Vector2(0, height), ShowPercentage = false, MouseFilter = MouseFilterEnum.Ignore };
        b.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = bg, CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2 });
        b.AddThemeStyleboxOverride("fill", fill);
        return b;
    }

    private static void StyleStimButton(Button b, Color c)
    {
        // Builds one box in the stim colour c; the states below differ only in background and
        // border opacity.
        StyleBoxFlat Box(float bgAlpha, float borderAlpha)
        {
            var sb = new StyleBoxFlat
            {
                BgColor = new Color(c, bgAlpha),
                BorderColor = new Color(c, borderAlpha),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 2,
                CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5
            };
            sb.ContentMarginLeft = 2;
            sb.ContentMarginRight = 2;
            return sb;
        }
        b.AddThemeStyleboxOverride("normal", Box(0.10f, 0.55f));
        b.AddThemeStyleboxOverride("hover", Box(0.22f, 0.90f));
        b.AddThemeStyleboxOverride("pressed", Box(0.45f, 1f));
        b.AddThemeStyleboxOverride("hover_pressed", Box(0.50f, 1f));
        // Unlike the other states, the disabled look is a fixed grey that ignores the stim colour.
        b.AddThemeStyleboxOverride("disabled", new StyleBoxFlat
        {
            BgColor = new Color(0.1f, 0.13f, 0.15f, 0.6f),
            BorderColor = new Color(0.30f, 0.36f, 0.40f, 0.5f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5
        });
        b.AddThemeFontSizeOverride("font_size", 13);
        b.AddThemeColorOverride("font_color", c);
        b.AddThemeColorOverride("font_hover_color", Colors.White);
        b.AddThemeColorOverride("font_pressed_color", Colors.White);
        b.AddThemeColorOverride("font_hover_pressed_color", Colors.White);
        b.AddThemeColorOverride("font_disabled_color", new Color(0.45f, 0.52f, 0.58f, 1f));
    }
}
