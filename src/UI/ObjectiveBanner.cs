using CortexZero.Core;
using Godot;

namespace CortexZero.UI;

/// <summary>One line above the play area that flashes "OBJECTIVE COMPLETE" when an objective is done.</summary>
public partial class ObjectiveBanner : Label
{
    private Tween? _tween;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        HorizontalAlignment = HorizontalAlignment.Center;
        // Full width, below the top cards.
        AnchorRight = 1f;
        OffsetTop = 120f;
        AddThemeFontSizeOverride("font_size", 24);
        AddThemeColorOverride("font_color", new Color("#00F0FF"));
        Modulate = Colors.Transparent;
        EventBus.Instance.ObjectiveCompleted += OnObjectiveCompleted;
    }

    public override void _ExitTree() => EventBus.Instance.ObjectiveCompleted -= OnObjectiveCompleted;

    private void OnObjectiveCompleted(string id, string text)
    {
        Text = "OBJECTIVE COMPLETE · " + text.ToUpperInvariant();
        _tween?.Kill();
        Modulate = Colors.White;
        // Holds 3 s, then fades out over 1 s.
        _tween = CreateTween();
        _tween.TweenInterval(3.0);
        _tween.TweenProperty(this, "modulate:a", 0f, 1.0);
    }
}
