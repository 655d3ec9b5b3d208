namespace CortexZero.Core;

/// <summary>The top-level screen GameManager last changed to (CampaignState.CurrentScreen).</summary>
public enum CampaignScreen { Other, Hub }
