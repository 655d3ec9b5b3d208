using System;
using System.Linq;

namespace CortexZero.UI;

/// <summary>
/// An authored person task from MissionResource.PersonTasks: "objective::Path::Kind::Name::Instruction",
/// Path relative to the MissionController.
/// </summary>
public sealed record PersonTaskOrder(string Objective, string Path, PersonTaskKind Kind, string Name, string Instruction)
{
    public static PersonTaskOrder Parse(string raw)
    {
        // Split limits to five parts, so "::" inside the instruction stays part of it.
        var p = raw.Split("::", 5);
        return p.Length != 5 || p.Any(string.IsNullOrWhiteSpace) || !Enum.TryParse(p[2], true, out PersonTaskKind kind)
            ? throw new ArgumentException($"Invalid person task: {raw}") : new PersonTaskOrder(p[0], p[1], kind, p[3], p[4]);
    }
}
