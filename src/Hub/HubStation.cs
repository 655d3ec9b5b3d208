/*
 * Hub station prop: a static collision body that spawns a billboard title label and a coloured
 * point light in its own colour when ready. Each frame it makes the label bob slowly above the
 * station.
 */
using CortexZero.Core;
using Godot;

namespace CortexZero.Hub;

public partial class HubStation : StaticBody3D
{
    private Label3D _label;
    private float _t;

    [Export] public StationKind Kind { get; set; }
    [Export] public string Title { get; set; } = "STATION";
    [Export] public Color GlowColor { get; set; } = new("#00F0FF");
    [Export] public float LabelHeight { get; set; } = 3.2f;

    public override void _Ready()
    {
        // Collision layer is a bitmask, so 17 puts the body on layers 1 and 5.
        CollisionLayer = 17;
        _label = new Label3D
        {
            Text = Title,
            FontSize = 64,
            PixelSize = 0.01f,
            Modulate = GlowColor,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Shaded = false,
            NoDepthTest = true,
            OutlineSize = 14,
            OutlineModulate = new Color(0, 0, 0, 0.85f),
        };
        _label.Position = new Vector3(0, LabelHeight, 0);
        AddChild(_label);

        var light = new OmniLight3D { LightColor = GlowColor, LightEnergy = 1.6f, OmniRange = 5f };
        light.Position = new Vector3(0, 2f, 0.8f);
        AddChild(light);
        // A random phase from 0 to 5 seconds keeps neighbouring stations from bobbing in step.
        _t = GD.Randf() * 5;
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // Sways ±0.08 around LabelHeight; at 1.4 rad/s one cycle takes about 4.5 seconds.
        _label.Position = new Vector3(0, LabelHeight + Mathf.Sin(_t * 1.4f) * 0.08f, 0);
    }
}
