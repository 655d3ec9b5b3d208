using CortexZero.Squad;

namespace CortexZero.Persuadertron;

/// <summary>A body the Persuadertron can take over (the parent of a NeuralOverrideTarget).</summary>
public interface IOverridable
{
    bool IsOverridden { get; }
    void OnNeuralOverride(EnforcerAgent operatorAgent);
    void ApplyMemoryFlash(float seconds);
}
