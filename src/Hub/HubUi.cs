/*
 * Static factory helpers that create pre-styled Godot controls (header and body labels, image
 * rects, an art-plus-column row and buttons) so every station panel shares sizes, spacing and
 * theme overrides. Callers add most returned controls to their own containers; Row alone attaches
 * its row to the given parent.
 */
using System;
using CortexZero.Core;
using Godot;

namespace CortexZero.Hub;

/// <summary>Shared widgets for the station panels.</summary>
public static class HubUi
{
    public static Label Header(string text, Color color)
    {
        var l = new Label { Text = text, ThemeTypeVariation = "HeaderLabel" };
        l.AddThemeColorOverride("font_color", color);
        l.AddThemeFontSizeOverride("font_size", 17);
        return l;
    }

    /// <summary>
    /// The 200 px minimum width keeps a word-wrapped label from collapsing when its container
    /// offers little space.
    /// </summary>
    public static Label Body(string text) => new()
    {
        Text = text,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(200, 0)
    };

    /// <summary>
    /// IgnoreSize lets the requested size, not the texture's pixel size, set the minimum size.
    /// Cover mode fills the box and clips the overflow; otherwise the whole image is fitted and
    /// centred.
    /// </summary>
    public static TextureRect Image(Texture2D texture, Vector2 size, bool cover = true) => new()
    {
        Texture = texture,
        CustomMinimumSize = size,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = cover ? TextureRect.StretchModeEnum.KeepAspectCovered : TextureRect.StretchModeEnum.KeepAspectCentered,
        SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        ClipContents = true
    };

    /// <summary>Art on the left, an empty column on the right for the caller to fill.</summary>
    public static VBoxContainer Row(Container parent, Control art)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 4);
        row.AddChild(art);
        row.AddChild(column);
        // The row is attached here, so callers only fill the returned column.
        parent.AddChild(row);
        return column;
    }

    public static Button Button(string text, Action onPressed, UiImportance importance = UiImportance.Normal)
    {
        // With focus disabled, clicking never leaves keyboard focus on the button.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(120, 36) };
        AudioManager.SetUiImportance(b, importance);
        b.Pressed += onPressed;
        return b;
    }
}
