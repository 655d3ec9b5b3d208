namespace CortexZero.World;

/// <summary>Reacts when a HackableTerminal in signal mode with its LinkGroup is hacked.</summary>
public interface ITerminalSignalReceiver
{
    void OnTerminalSignal(HackableTerminal terminal);
}
