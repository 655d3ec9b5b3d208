namespace CortexZero.Squad;

/// <summary>IPA stimulant; order of the router's StimRequested(int kind), keys 5/6/7.</summary>
public enum StimKind
{
    Focus,
    Aim,
    Rush,
}
