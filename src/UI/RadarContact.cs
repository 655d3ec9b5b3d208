/*
 * Wraps a scene node as a radar entry whose position is read from the node on each access.
 */
using CortexZero.Core;
using Godot;

namespace CortexZero.UI;

public sealed record RadarContact(Node3D Source, string Label, string Objective, RadarKind Kind, bool Active = false)
{
    /// <summary>
    /// False once the node is freed or queued for deletion, so check before reading Position.
    /// </summary>
    public bool IsValid => GodotObject.IsInstanceValid(Source) && !Source.IsQueuedForDeletion();
    public Vector3 Position => Source.GlobalPosition;
}
