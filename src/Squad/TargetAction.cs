/*
 * Bundles the label text, color, hint and cursor for one target action into an immutable value.
 */
using Godot;
using CortexZero.Data;

namespace CortexZero.Squad
{
    public readonly record struct TargetAction(string Text, Color Color, string Hint, TargetCursor Cursor);
}
