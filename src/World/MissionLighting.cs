using Godot;

namespace CortexZero.World;

/// <summary>Mission-wide light tint a director sets (Protocol Zero: plain white to Lyra's cyan).</summary>
public static class MissionLighting
{
    private static Color _glitchingOver = Colors.White;
    // The light is looked up once per mission: the director sets the tint every frame.
    private static MissionController _mission;
    private static DirectionalLight3D _moon;

    /// <summary>The tint reaches the mission scene's Moonlight, the key light WeatherController also finds by name.</summary>
    public static Color GlitchingOver
    {
        get => _glitchingOver;
        set
        {
            _glitchingOver = value;
            if (_mission != MissionController.Current)
            {
                _mission = MissionController.Current;
                _moon = _mission?.FindChild("Moonlight", true, false) as DirectionalLight3D;
            }
            if (_moon != null) _moon.LightColor = value;
        }
    }
}
