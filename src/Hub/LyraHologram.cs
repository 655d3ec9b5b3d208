/*
 * Animates a hologram every frame: it turns the face toward the active camera with a slow sway,
 * flickers the transparency of all descendant geometry, pulses the glow light and bobs the node
 * around its starting height.
 */
using System.Linq;
using Godot;
namespace CortexZero.Hub;
public partial class LyraHologram : Node3D
{
    [Export]
    public ShaderMaterial ProjectionMaterial { get; set; } = null!;
    private float _t;
    private GeometryInstance3D[] _parts = System.Array.Empty<GeometryInstance3D>();
    private OmniLight3D _light = null!;
    private Node3D _face = null!;
    private float _baseHeight;
    public override void _Ready()
    {
        _parts = FindChildren("*", "GeometryInstance3D", true, false)
            .OfType<GeometryInstance3D>()
            .ToArray();
        // Glow and Face may be missing; the null checks in _Process then skip the light pulse or
        // the face turn.
        _light = GetNodeOrNull<OmniLight3D>("Glow")!;
        _face = GetNodeOrNull<Node3D>("Face")!;
        var relief = _face?.GetNodeOrNull<MeshInstance3D>("LyraPortraitRelief/PortraitFace");
        if (relief != null)
        { relief.MaterialOverride = ProjectionMaterial; relief.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off; }
        // Stores the starting height so the bob swings around it instead of adding up over frames.
        _baseHeight = Position.Y;
    }
    public override void _Process(double delta)
    {
        _t += (float)delta;
        if (_face != null)
        {
            var camera = GetViewport().GetCamera3D();
            if (camera != null)
            {
                _face.LookAt(camera.GlobalPosition, Vector3.Up);
                _face.RotateObjectLocal(Vector3.Up, Mathf.Sin(_t * 0.45f) * 0.12f);
            }
        }
        // About 3% of frames jump to 0.6 transparency as a glitch; other frames stay between 0.08
        // and 0.16.
        var alpha = GD.Randf() < 0.03f ? 0.6f : 0.12f + Mathf.Sin(_t * 9.0f) * 0.04f;
        foreach (var part in _parts) part.Transparency = alpha;
        if (_light != null) _light.LightEnergy = 2.2f + Mathf.Sin(_t * 2.0f) * 0.4f;
        // The offset is at most 0.05 above or below the starting height.
        var p = Position; p.Y = _baseHeight + Mathf.Sin(_t * 0.8f) * 0.05f; Position = p;
    }
}
