using CortexZero.Squad;
using Godot;

namespace CortexZero.World;

/// <summary>Something an Enforcer walks to and channels (hack, revive, tow, calm...).</summary>
public interface IInteractable
{
    string Prompt { get; }
    Vector3 InteractionPoint { get; }
    float InteractionRange { get; }
    /// <summary>0..1, drawn as a bar.</summary>
    float Progress { get; }
    bool CanInteract(EnforcerAgent agent);
    /// <summary>Advances the interaction; true when it is over (done or no longer possible).</summary>
    bool ProgressInteraction(EnforcerAgent agent, float delta);
}
