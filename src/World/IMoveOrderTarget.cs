using Godot;

namespace CortexZero.World;

/// <summary>A place a move order can be aimed at; each squad member gets its own arrival slot.</summary>
public interface IMoveOrderTarget
{
    string MoveLabel { get; }
    string MoveHint { get; }
    Vector3 ArrivalPosition(int index, int count);
}
