/*
 * Applies a paint shader to the PaintPanels mesh of the container model and keeps the shader's
 * paint colour and weathering seed in step with two exported properties, also in the editor, since
 * the class is a tool script. Values set before _Ready are kept in fields and pushed to the new
 * material there, while later sets go straight to the material.
 */
using Godot;

namespace CortexZero.World
{
    /// <summary>
    /// Shipping container whose paint panels take a shader material with an
    /// editable paint colour and weathering seed.
    /// </summary>
    [Tool]
    public partial class ShippingContainer : StaticBody3D
    {
        private Color _paintColor = new Color("#1C3A44");
        private float _weatherSeed;
        private ShaderMaterial _paint;

        [Export] public Color PaintColor
        {
            get => _paintColor;
            set { _paintColor = value; _paint?.SetShaderParameter("paint_color", value); }
        }

        [Export] public float WeatherSeed
        {
            get => _weatherSeed;
            set { _weatherSeed = value; _paint?.SetShaderParameter("weather_seed", value); }
        }

        public override void _Ready()
        {
            _paint = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/container_paint.gdshader") };
            _paint.SetShaderParameter("paint_color", _paintColor);
            _paint.SetShaderParameter("weather_seed", _weatherSeed);
            // The search is recursive and also matches nodes not owned by this scene, such as
            // children inside an instanced model.
            if (GetNode<Node3D>("Visual").FindChild("PaintPanels", true, false) is MeshInstance3D panels)
                panels.MaterialOverride = _paint;
            else
                GD.PushError("Shipping container model is missing PaintPanels.");
        }
    }
}
