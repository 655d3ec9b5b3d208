namespace CortexZero.Squad;

/// <summary>Weapon stance. 0 is the concealed stance agents deploy in.</summary>
public enum AgentStance
{
    Holstered,
    CombatDrawn,
    // Directors and contacts name the holstered stance by its HUD label.
    LowProfileConcealed = Holstered,
}
