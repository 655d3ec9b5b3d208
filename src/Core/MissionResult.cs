namespace CortexZero.Core;

/// <summary>
/// Graded mission outcome: whether the mission succeeded and why, how long it
/// took, and the tallies of kills, subdued targets, civilians lost, overrides,
/// alarms and credits earned.
/// </summary>
public sealed record MissionResult(
    string MissionId,
    bool Success,
    string Reason,
    float ElapsedSeconds,
    int Kills,
    int Subdued,
    int CiviliansLost,
    int Overrides,
    int Alarms,
    int CreditsEarned
);
