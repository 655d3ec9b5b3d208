using Godot;

namespace CortexZero.World;

/// <summary>Mission-wide light tint a director sets (Protocol Zero: plain white to Lyra's cyan).</summary>
public static class MissionLighting
{
    public static Color GlitchingOver { get; set; } = Colors.White;
}
