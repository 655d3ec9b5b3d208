using CortexZero.Core;
using CortexZero.Squad;
using Godot;

namespace CortexZero.World;

/// <summary>
/// A plot trigger: walk an Enforcer into the zone and LYRA speaks. Fires its lines through
/// EventBus.Lyra, one after another, and a one-shot trigger stays silent after the first time.
/// </summary>
public partial class LyraTrigger : Area3D
{
    [Export] public string Speaker { get; set; } = "LYRA";
    [Export] public string[] Lines { get; set; } = System.Array.Empty<string>();
    [Export] public bool OneShot { get; set; } = true;

    /// <summary>Beat between lines once the first one lands.</summary>
    [Export] public float LineInterval { get; set; } = 3.2f;

    bool _fired;

    public override void _Ready()
    {
        CollisionLayer = 0;
        // Detects only bodies on physics layer 2; the zone itself is on no layer and cannot be
        // detected.
        CollisionMask = 2;
        Monitorable = false;
        BodyEntered += OnBodyEntered;
    }

    /// <summary>
    /// A repeatable trigger can start overlapping playbacks if entered again mid-sequence.
    /// </summary>
    async void OnBodyEntered(Node3D body)
    {
        if (!(body is EnforcerAgent) || (_fired && OneShot))
        {
            return;
        }
        // Set before the first await, so a second entry during playback is already blocked for
        // one-shot triggers.
        _fired = true;

        foreach (var line in Lines)
        {
            EventBus.Lyra(line, Speaker);
            // The timer keeps running while the tree is paused, so lines keep coming during a
            // pause.
            await ToSignal(GetTree().CreateTimer(LineInterval, true, false, true),
                SceneTreeTimer.SignalName.Timeout);
            // The trigger may have left the tree during the wait; stop rather than speak from a
            // removed node.
            if (!IsInsideTree())
            {
                return;
            }
        }
    }
}
