namespace CortexZero.Stealth;

/// <summary>How a vision cone judges agents; exported, so scenes store the number.</summary>
public enum SensorKind
{
    Eyes,
    EmpathyScanner,
    BiometricCamera,
}
