namespace CortexZero.Core;

/// <summary>Weight of a UI click sound. Stored as int 0..2 in control meta, so the values are fixed.</summary>
public enum UiImportance
{
    Low = 0,
    Normal = 1,
    High = 2,
}
