namespace CortexZero.World;

/// <summary>What a hacked terminal does besides its objective; Signal calls its LinkGroup's receivers.</summary>
public enum TerminalAction
{
    None,
    Signal,
}
