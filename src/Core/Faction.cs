namespace CortexZero.Core;

/// <summary>Side an entity fights for; sent as int in EventBus signals.</summary>
public enum Faction
{
    Player,
    Concordance,
    Civilian,
    PrivateSecurity,
}
