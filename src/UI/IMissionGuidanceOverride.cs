namespace CortexZero.UI;

/// <summary>
/// A mission node that replaces the authored field orders ("objective::Recipient::Text");
/// null means no override, an empty array clears the orders.
/// </summary>
public interface IMissionGuidanceOverride
{
    string[] CurrentFieldOrders { get; }
}
