using Godot;

namespace CortexZero.World;

/// <summary>
/// One objective on the mission's checklist.
///
/// Plain data, NOT a Godot class.
/// </summary>
public sealed class MissionObjective
{
    public MissionObjective(string id, string text, bool optional)
    {
        Id = id;
        Text = text;
        Optional = optional;
        // Starts empty so the suffix can be appended to Text without a null check.
        Progress = "";
    }

    /// <summary>Stable id of the objective.</summary>
    public string Id { get; }

    /// <summary>Shown text.</summary>
    public string Text { get; }

    /// <summary>Whether the objective is optional.</summary>
    public bool Optional { get; }

    /// <summary>
    /// Set from outside; nothing here ties it to Progress.
    /// </summary>
    public bool Completed { get; set; }

    /// <summary>Running suffix, eg "(3/5)".</summary>
    public string Progress { get; set; }
}
