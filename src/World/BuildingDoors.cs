namespace CortexZero.World;

/// <summary>Walls of a cutaway building that have a door; exported, so scenes store the bits.</summary>
[System.Flags]
public enum BuildingDoors
{
    Front = 1,
    Back = 2,
    Left = 4,
    Right = 8,
}
