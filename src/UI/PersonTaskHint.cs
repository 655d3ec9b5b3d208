using Godot;

namespace CortexZero.UI;

/// <summary>The task plate drawn over one person: name, task caption and instruction.</summary>
public sealed class PersonTaskHint(Node3D person, PersonTaskKind kind, string name, string instruction, bool keepAlive)
{
    public Node3D Person { get; } = person;
    public PersonTaskKind Kind { get; } = kind;
    public string Name { get; } = name;
    public string Instruction { get; } = instruction;
    /// <summary>The person must survive the task (lethal force fails it).</summary>
    public bool KeepAlive { get; } = keepAlive;
    public string Caption => Kind.ToString().ToUpperInvariant() + (KeepAlive ? " · KEEP ALIVE" : "");
}
