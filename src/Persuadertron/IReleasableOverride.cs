namespace CortexZero.Persuadertron;

/// <summary>An overridden body the Persuadertron can let go again.</summary>
public interface IReleasableOverride
{
    void ReleaseNeuralOverride();
}
