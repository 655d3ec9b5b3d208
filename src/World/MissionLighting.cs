using Godot;

namespace CortexZero.World;

/// <summary>Mission-wide light tint a director sets (Protocol Zero: plain white to Lyra's cyan).</summary>
public static class MissionLighting
{
    private static Color _glitchingOver = Colors.White;

    /// <summary>The tint reaches the mission scene's Moonlight, the key light WeatherController also finds by name.</summary>
    public static Color GlitchingOver
    {
        get => _glitchingOver;
        set
        {
            _glitchingOver = value;
            if (MissionController.Current?.FindChild("Moonlight", true, false) is DirectionalLight3D moon) moon.LightColor = value;
        }
    }
}
