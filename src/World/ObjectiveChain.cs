using System;
using System.Linq;
using Godot;
using CortexZero.Core;

namespace CortexZero.World;

// Completes its objective a few seconds after prerequisite ids finish, optionally with a PA line.
// It is a data node: prerequisites and beats are authored per mission scene, not hardcoded.
public partial class ObjectiveChain : Node
{
    [Export] public string ObjectiveId { get; set; } = "";
    [Export] public string RequiresObjectives { get; set; } = "";
    [Export] public float DelaySeconds { get; set; } = 0;
    [Export(PropertyHint.MultilineText)] public string LyraLine { get; set; } = "";

    private float _wait = -1f; // -1 = waiting on the prerequisite; otherwise counting down

    public override void _Process(double delta)
    {
        var mc = MissionController.Current;
        if (mc == null || mc.IsFinished || string.IsNullOrEmpty(ObjectiveId) || mc.IsObjectiveComplete(ObjectiveId))
        {
            return;
        }

        // Prerequisites are checked only until they are met. After that the PA line has played
        // once and only the countdown runs.
        if (_wait < 0f)
        {
            // An empty list means no prerequisites, so the countdown starts on the first frame.
            string[] required = RequiresObjectives.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (required.Any(id => !mc.IsObjectiveComplete(id)))
            {
                return;
            }
            _wait = DelaySeconds;
            if (!string.IsNullOrWhiteSpace(LyraLine))
            {
                EventBus.Lyra(LyraLine);
            }
        }

        // With a delay of zero or less, the objective completes on the same frame its
        // prerequisites are met.
        _wait -= (float)delta;
        if (_wait <= 0f)
        {
            // Once the objective is complete, the early return above stops this node from
            // completing it again.
            mc.CompleteObjective(ObjectiveId);
        }
    }
}
