/*
 * Builds a briefing panel that shows each squad member's mission orders, with one toggle-button
 * portrait card per member in a separate row. Configure rebuilds the cards from the mission's
 * parsed orders, an optional list of current orders and a completion predicate, then selects a
 * tab. ShowTab filters the orders by the active recipient and marks each line as done, new or
 * plain. An optional introduction steps through the tabs in order: _Process types out each tab's
 * text, pauses, then moves to the next, and any manual tab selection ends it. _Ready must run
 * before Configure or ShowTab, because both use the labels it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using Godot;

namespace CortexZero.UI;

// Encounter-start instruction relay. Each squad portrait owns a personal exchange with
// LYRA: tapping that portrait shows only its own orders and flags new orders with "!".
public partial class BriefingOrders : VBoxContainer
{
    Label? _heading;
    Label? _text;
    ScrollContainer? _scroll;
    readonly List<Button> _tabs = [];
    readonly List<string> _names = [];
    FieldOrder[] _orders = [];
    FieldOrder[] _current = [];
    /// <summary>
    /// Until Configure supplies a predicate, every objective counts as incomplete, so no line gets
    /// a check mark.
    /// </summary>
    Func<string, bool> _complete = _ => false;
    /// <summary>
    /// Seconds spent on a fully typed tab during the introduction; ShowTab resets it to zero.
    /// </summary>
    float _hold;
    /// <summary>
    /// Indexes both _tabs and _names, which Configure fills together so the two lists stay aligned.
    /// </summary>
    int _active;

    public string ActiveRecipient => _names.Count > 0 ? _names[_active] : "";
    public bool Introducing { get; private set; }
    /// <summary>
    /// True only while the introduction runs and the current text is not yet fully revealed.
    /// </summary>
    public bool IsTyping => Introducing && _text!.VisibleRatio < 1f;
    public IReadOnlyList<Button> Tabs => _tabs;
    public Label? Instructions => _text;

    public override void _Ready()
    {
        // Always lets the typing animation keep running while the tree is paused; _Process
        // advances it with unscaled time.
        ProcessMode = ProcessModeEnum.Always;
        CustomMinimumSize = new Vector2(600, 0);
        SizeFlagsVertical = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 8);
        _heading = new Label();
        _heading.AddThemeFontSizeOverride("font_size", 18);
        _heading.AddThemeColorOverride("font_color", new Color("#00F0FF"));
        AddChild(_heading);
        _scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(600, 180),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(_scroll);
        _text = new Label
        {
            Name = "EnforcerInstructions", AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore,
            VisibleCharactersBehavior = TextServer.VisibleCharactersBehavior.CharsAfterShaping
        };
        _text.AddThemeFontSizeOverride("font_size", 19);
        _text.AddThemeColorOverride("font_color", new Color("#D4E6EC"));
        _text.AddThemeConstantOverride("line_spacing", 5);
        _scroll.AddChild(_text);
    }

    // Each squad member is tappable; the active tab gets a full solid frame.
    public void Configure(MissionResource mission, HBoxContainer squadRow, IEnumerable<(string Name, Color Color)> squad, bool introduce,
        Func<string, bool>? complete = null, IEnumerable<FieldOrder>? current = null)
    {
        // Captured before _names is cleared so the same member stays selected after reconfiguring.
        // IndexOf returns -1 for an unknown name, and the Mathf.Max(0, ...) in the SelectTab call below turns that into the first tab.
        string preferred = ActiveRecipient;
        Introducing = false;
        // RemoveChild takes old cards out of the row at once, since QueueFree only deletes them
        // later.
        foreach (Node child in squadRow.GetChildren()) { squadRow.RemoveChild(child); child.QueueFree(); }
        _tabs.Clear(); _names.Clear();
        _orders = mission.FieldOrders.Select(FieldOrder.Parse).ToArray();
        // Any current order that does not equal a parsed mission order is treated as a change and
        // marked with "!" in ShowTab.
        _current = current?.ToArray() ?? [];
        _complete = complete ?? (_ => false);
        // Vertical cards keep every teammate visible even when the portrait is tall.
        foreach (var (name, color) in squad)
        {
            // Each card's Pressed handler captures its own index, so tapping it selects the
            // matching name.
            int index = _names.Count;
            _names.Add(name);
            var tab = new Button
            {
                Name = name + "OrdersTab", ToggleMode = true, FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(138, 190), TooltipText = "LYRA's mission instructions for " + name
            };
            tab.AddThemeStyleboxOverride("normal", Frame(new Color("#14232B"), new Color("#29414B"), 1));
            tab.AddThemeStyleboxOverride("pressed", Frame(new Color("#12333D"), color, 3));
            tab.AddThemeStyleboxOverride("hover", Frame(new Color("#1A3540"), color, 1));
            tab.AddThemeStyleboxOverride("hover_pressed", Frame(new Color("#12333D"), color, 3));
            var body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            tab.AddChild(body);
            body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            body.OffsetLeft = body.OffsetTop = 5; body.OffsetRight = body.OffsetBottom = -5;
            body.AddThemeConstantOverride("separation", 2);
            body.AddChild(new TextureRect
            {
                Texture = ArtLibrary.Portrait(name), CustomMinimumSize = new Vector2(128, 128),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore
            });
            var label = new Label { Text = name.ToUpperInvariant(), HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
            label.AddThemeColorOverride("font_color", color);
            label.AddThemeFontSizeOverride("font_size", 18);
            body.AddChild(label);
            // Shows the first " / "-separated segment of the profile's archetype, or nothing if
            // the name has no profile.
            var title = new Label { Text = EnforcerProfiles.Get(name)?.Archetype.Split(" / ")[0] ?? "", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
            title.AddThemeFontSizeOverride("font_size", 13);
            body.AddChild(title);
            tab.Pressed += () => SelectTab(index);
            squadRow.AddChild(tab);
            _tabs.Add(tab);
        }

        // With an empty squad the panel hides, and no tab is selected or introduced.
        if (_tabs.Count == 0) { Visible = false; return; }
        Visible = true;
        SelectTab(Mathf.Max(0, _names.IndexOf(preferred)));
        if (introduce) BeginIntroduction();
    }

    static StyleBoxFlat Frame(Color background, Color border, int width) => new()
    {
        BgColor = background, BorderColor = border,
        BorderWidthLeft = width, BorderWidthTop = width, BorderWidthRight = width, BorderWidthBottom = width,
        CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10
    };

    // User navigation is intentionally non-destructive: typed text remains behind and
    // returning to a card reveals that character's personal exchange instantly.
    public void SelectTab(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        // A manual selection cancels any running introduction and shows the full text at once.
        Introducing = false;
        ShowTab(index, false);
    }

    void ShowTab(int index, bool type)
    {
        _active = index;
        for (int i = 0; i < _tabs.Count; i++)
        {
            // Sets the toggle state without emitting signals, so redrawing the tabs does not
            // trigger their handlers.
            _tabs[i].SetPressedNoSignal(i == index);
            // Child 0 is the card body added in Configure; inactive cards are dimmed.
            _tabs[i].GetChild<Control>(0).Modulate = i == index ? Colors.White : new Color(0.6f, 0.7f, 0.75f);
        }
        _heading!.Text = "LYRA → " + ActiveRecipient.ToUpperInvariant() + "  //  MISSION ORDERS";
        var orders = _orders.Where(o => o.Recipient == ActiveRecipient).ToArray();
        var changes = _current.Where(o => o.Recipient == ActiveRecipient && !_orders.Contains(o)).ToArray();
        var lines = new List<string>();
        // Changed orders are listed before the mission's own orders.
        foreach (FieldOrder order in changes.Concat(orders))
        {
            // Completion takes priority over "!", so a changed order whose objective is done shows
            // "✓ ".
            string prefix = _complete(order.ObjectiveId) ? "✓ " : changes.Contains(order) ? "! " : "• ";
            // A '|' inside an order's text splits it into several lines, each with the same
            // prefix; blank segments are dropped.
            foreach (string line in order.Text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                lines.Add(prefix + line);
        }
        _text!.Text = lines.Count > 0 ? string.Join("\n", lines) : "• Support the squad and regroup for extraction.";
        // When type is true the text starts hidden, so _Process can reveal it character by
        // character.
        _text.VisibleRatio = type ? 0f : 1f;
        _scroll!.ScrollVertical = 0;
        _hold = 0f;
    }

    public void BeginIntroduction()
    {
        // With no tabs there is nothing to introduce, so Introducing stays false.
        if (_tabs.Count == 0) return;
        Introducing = true;
        ShowTab(0, true);
    }

    public void FinishIntroduction()
    {
        // Reveals the current tab in full and stops auto-advancing, leaving that tab selected.
        Introducing = false;
        _text!.VisibleRatio = 1f;
    }

    public override void _Process(double delta)
    {
        if (!Introducing || !IsVisibleInTree()) return;
        float step = TimeScaleController.UnscaledDelta;
        if (_text!.VisibleRatio < 1f)
        {
            // The reveal rate is about 100 characters per second whatever the length; a
            // 250-character text grows 0.4 of its ratio per second and is fully shown after 2.5 s.
            // Max(..., 1) guards against dividing by zero on empty text.
            _text.VisibleRatio = Mathf.Min(1f, _text.VisibleRatio + step * 100f / Mathf.Max(_text.Text.Length, 1));
            // Scrolls so the revealed part stays in view with a 30-pixel margin; for a 400-pixel
            // text at ratio 0.5 in a 180-pixel viewport, the offset is 200 - 180 + 30 = 50.
            _scroll!.ScrollVertical = (int)Mathf.Max(0, _text.Size.Y * _text.VisibleRatio - _scroll.Size.Y + 30);
            return;
        }
        // Waits 2 seconds after a tab is fully typed before moving on.
        if ((_hold += step) < 2f) return;
        // After the last tab the introduction ends and the text scrolls back to the top.
        if (_active + 1 < _tabs.Count) ShowTab(_active + 1, true);
        else { Introducing = false; _scroll!.ScrollVertical = 0; }
    }
}
