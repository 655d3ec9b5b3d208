namespace CortexZero.Hub;

/// <summary>Hub station; in the order of the hub's station buttons.</summary>
public enum StationKind
{
    IntelMatrix,
    SurgeryBay,
    Armory,
    MissionLaunch,
}
