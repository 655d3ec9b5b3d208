using System.Collections.Generic;
using System;
using System.Linq;
using Godot;

namespace CortexZero.UI;

public partial class BossBar : PanelContainer
{
    /// <summary>
    /// The `_pulse` field accumulates elapsed seconds and drives the border pulse in _Process; it
    /// is never reset.
    /// </summary>
    private Label _name, _role, _status, _hint;
    private ProgressBar _subdue, _health;
    private Control _subdueRow;
    /// <summary>
    /// This StyleBoxFlat instance is the panel override set in _Ready, so changing its BorderColor
    /// each frame recolors the visible frame without re-applying the override.
    /// </summary>
    private StyleBoxFlat _frame;
    private float _pulse;

    /// <summary>
    /// When this is null, a freed Godot object, or reports ShowBossBar false, the bar hides itself
    /// every frame.
    /// </summary>
    public CortexZero.Combat.IBossTarget Boss { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Both horizontal anchors are pinned to 0 so the Position and Size written by
        // FitBetweenTopCards place the bar directly in parent coordinates.
        AnchorLeft = AnchorRight = 0; GrowHorizontal = GrowDirection.End;
        _frame = new StyleBoxFlat
        {
            BgColor = new Color(0.03f, 0.04f, 0.07f, 0.9f), BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 8, ContentMarginBottom = 8
        };
        AddThemeStyleboxOverride("panel", _frame);
        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 4);
        AddChild(box, false, InternalMode.Disabled);
        _name = Text(18, "HeaderLabel"); _role = Text(12, "MonoLabel", "#B8C7D6");
        box.AddChild(_name); box.AddChild(_role);
        _status = Text(14, ""); box.AddChild(_status);
        (_subdueRow, _subdue) = Meter("SUBDUE", new Color("#00F0FF"), "full = captured alive");
        box.AddChild(_subdueRow);
        var (healthRow, health) = Meter("HEALTH", new Color("#FF1E42"), "empty = mission failed");
        _health = health;
        box.AddChild(healthRow);
        _hint = Text(12, "MonoLabel", "#FFD08A"); box.AddChild(_hint);
        // An initial placement runs here so the bar is positioned before the first _Process call.
        FitBetweenTopCards();
    }

    public override void _Process(double delta)
    {
        // The pattern check only applies when Boss is a GodotObject, and IsInstanceValid stops the
        // bar from reading a node that has been freed while still referenced.
        if (Boss is null || (Boss is Godot.GodotObject node && !GodotObject.IsInstanceValid(node)) || !Boss.ShowBossBar) { Visible = false; return; }
        Visible = true;
        // Placement is recomputed every frame so the bar follows the neighbouring cards if they
        // move or resize.
        FitBetweenTopCards();
        _pulse += (float)delta;
        var color = Boss.BossColor;
        _name.Text = Boss.BossName; _name.AddThemeColorOverride("font_color", color);
        _role.Text = Boss.BossRole; _status.Text = Boss.BossStatus;
        // Fractions are scaled to the ProgressBar's default 0–100 range, so a SubdueFraction of
        // 0.37 shows as 37.
        _subdue.Value = Boss.SubdueFraction * 100f; _health.Value = Boss.HealthFraction * 100f;
        _subdueRow.Visible = Boss.CaptureAlive;
        // The hint is empty once the boss is defeated or when it cannot be captured alive;
        // otherwise the name is recased, so "VEX" appears as "Vex".
        _hint.Text = Boss.IsDefeated ? "" : Boss.CaptureAlive
            ? "Use the STUN-TETHER [X to switch] - lethal rounds will kill " + Capitalize(Boss.BossName) : "";
        // An empty hint is hidden so it does not take up a row in the VBox.
        _hint.Visible = _hint.Text.Length > 0;
        // While exposed and not defeated, alpha oscillates between 0.3 and 1.0 (0.65 ± 0.35) about
        // once per second (6 rad/s); otherwise it holds at 0.55.
        float pulse = Boss.IsExposed && !Boss.IsDefeated ? 0.65f + 0.35f * Mathf.Sin(_pulse * 6.0f) : 0.55f;
        // This Color constructor keeps the boss colour's RGB and replaces only its alpha.
        _frame.BorderColor = new Color(color, pulse);
    }

    /// Static title card: sit exactly between SECTOR and TACTICAL RADAR, never below them
    private void FitBetweenTopCards()
    {
        var parent = GetParent();
        // The bar expects sibling nodes with these exact names; if either is missing, the current
        // position is left unchanged.
        var left = parent.GetNodeOrNull<Control>("StatusPanel");
        var right = parent.GetNodeOrNull<Control>("TacticalRadar");
        if (left is null || right is null) return;
        float gap = 12, floorX = left.Position.X + left.Size.X + gap, ceilingX = right.Position.X - gap;
        // Example: with a left card at x=20 and width 300, plus a radar at x=1000, floorX is 332
        // and ceilingX is 988; the 656-pixel span is capped at width 480, giving x = 332 + 88 =
        // 420. If the cards overlap, the width clamps to 0.
        float width = Mathf.Min(480, Mathf.Max(0, ceilingX - floorX));
        Position = new Vector2(floorX + (((ceilingX - floorX) - width) * 0.5f), left.Position.Y);
        // A height of 0 lets the container grow to its content's minimum height, while the top
        // edge aligns with the left card.
        Size = new Vector2(width, 0);
    }

    /// <summary>
    /// An empty name is returned unchanged; otherwise only the first character is uppercased and
    /// the rest lowercased.
    /// </summary>
    private static string Capitalize(string name) => name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..].ToLowerInvariant();

    private static Label Text(int size, string variation, string color = "#E8F1F5")
    {
        var label = new Label { ThemeTypeVariation = variation, MouseFilter = MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", new Color(color));
        return label;
    }

    /// <summary>
    /// Builds a title label, an expanding bar and a caption label in one row, and returns the bar
    /// separately so callers can set its value.
    /// </summary>
    private static (Control, ProgressBar) Meter(string title, Color color, string caption)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        var label = Text(12, "MonoLabel", "#B8C7D6"); label.Text = title; label.CustomMinimumSize = new Vector2(56, 0); row.AddChild(label);
        var bar = new ProgressBar
        {
            ShowPercentage = false, CustomMinimumSize = new Vector2(40, 8), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore
        };
        bar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color("#16262C"), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = color, CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        row.AddChild(bar);
        var value = Text(12, "MonoLabel", "#8FA3B8"); value.Text = caption; value.SizeFlagsHorizontal = SizeFlags.ExpandFill; row.AddChild(value);
        return (row, bar);
    }
}

public static class BriefingContent
{
    public readonly record struct ObjectiveLine(string Text, bool Optional, bool Completed);

    /// <summary>
    /// Looks up briefing nodes by unique name under scope, rebuilds the objective and notes lists,
    /// and then configures a single BriefingOrders node beside the squad row, which it returns.
    /// </summary>
    public static BriefingOrders Populate(Node scope, Data.MissionResource m, IEnumerable<ObjectiveLine> objectives,
        IEnumerable<(string name, Color color)> squad, bool introduceOrders = false, Func<string, bool> complete = null,
        IEnumerable<FieldOrder> current = null)
    {
        scope.GetNode<Label>("%BriefTitle").Text = m.Code + " · " + m.Title.ToUpperInvariant();
        // A limit of 300 seconds displays as "5 MIN"; a non-positive limit adds no second line.
        scope.GetNode<Label>("%BriefLocation").Text = m.Location + (m.TimeLimitSeconds > 0 ? $"\nREINFORCEMENTS IN {m.TimeLimitSeconds / 60f:0} MIN" : "");
        scope.GetNode<TextureRect>("%BriefArt").Texture = ArtLibrary.Dossier(m);
        scope.GetNode<TextureRect>("%BriefLyra").Texture = ArtLibrary.Portrait("lyra");
        var brief = scope.GetNode<Label>("%BriefText");
        brief.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        brief.Text = m.Briefing;
        brief.VisibleCharactersBehavior = TextServer.VisibleCharactersBehavior.CharsAfterShaping; // typewriter reveal
        // Size the panel to the actual line count so the character reveal
        // never grows the text beneath the dossier art.
        int startLines = Mathf.Max(2, m.Briefing.Split('\n').Length);
        brief.CustomMinimumSize = brief.CustomMinimumSize with { Y = brief.GetLineHeight() * startLines };

        var objectiveBox = scope.GetNode<VBoxContainer>("%BriefObjectives");
        // QueueFree defers deletion, so the old rows stay in the tree until the end of the frame.
        foreach (var old in objectiveBox.GetChildren(false)) old.QueueFree();
        // OrderBy on a bool puts required objectives (false) before optional ones, and because it
        // is stable, the input order is kept within each group.
        foreach (var o in objectives.OrderBy(o => o.Optional))
        {
            var row = new Label { Text = o.Text };
            row.AddThemeFontSizeOverride("font_size", 25);
            // Completed objectives are shown in cyan, pending optional ones in grey, and pending
            // required ones in amber.
            row.AddThemeColorOverride("font_color", o.Completed ? new Color("#00F0FF") : (o.Optional ? new Color("#B8C7D6") : new Color("#FFD08A")));
            objectiveBox.AddChild(row);
        }

        var notes = scope.GetNode<GridContainer>("%BriefNotes");
        foreach (var old in notes.GetChildren(false)) old.QueueFree();
        foreach (var tip in m.BriefingTips)
        {
            // A tip such as "SGT::Hold the line" splits at the first "::" into rank "SGT" and body
            // "Hold the line"; a tip without the separator gets the "◈" marker and the whole
            // string as its body.
            var parts = tip.Split("::", 2);
            var rank = new Label { Text = parts.Length > 1 ? parts[0] : "◈", ThemeTypeVariation = "HeaderLabel" };
            rank.AddThemeFontSizeOverride("font_size", 21);
            rank.AddThemeColorOverride("font_color", new Color("#00F0FF"));
            var body = new Label { Text = parts[^1], AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(600, 0), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            body.AddThemeFontSizeOverride("font_size", 22);
            body.AddThemeColorOverride("font_color", new Color("#D4E6EC"));
            // Labels are added in rank/body pairs, so each tip fills two consecutive grid cells.
            notes.AddChild(rank); notes.AddChild(body);
        }
        notes.Visible = m.BriefingTips.Length > 0;
        // The NotesTitle sibling is shown or hidden together with the grid.
        notes.GetParent().GetNode<Control>("NotesTitle").Visible = notes.Visible;

        var squadRow = scope.GetNode<HBoxContainer>("%BriefSquad");
        var parent = squadRow.GetParent();
        // An existing BriefingOrders node is reused, so repeated Populate calls reconfigure it
        // instead of adding duplicates.
        var orders = parent.GetNodeOrNull<BriefingOrders>("BriefingOrders");
        if (orders is null)
        {
            orders = new BriefingOrders { Name = "BriefingOrders" };
            parent.AddChild(orders);
        }
        orders.Configure(m, squadRow, squad, introduceOrders, complete, current);
        return orders;
    }

    /// <summary>
    /// For "?::Find intel", the text is "Find intel" and the entry is optional. Without "::", the
    /// whole string is both the prefix and the text, so a leading '?' marks it optional and stays
    /// in the text. Completed is always false.
    /// </summary>
    public static IEnumerable<ObjectiveLine> FromResource(Data.MissionResource m) =>
        m.Objectives.Select(o => o.Split("::", 2)).Select(p => new ObjectiveLine(p[^1], p[0].StartsWith('?'), false));
}
