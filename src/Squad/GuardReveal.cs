/*
 * Shows a timed, through-walls view of one guard. Attach frees any earlier reveal for that guard,
 * puts a new one under the scene root and tags it with the group, then Build adds a ring, a name
 * label, an empty wedge mesh and a fixed route line. Each frame, _Process counts down the timer
 * and frees the node once time runs out or the guard is gone or dead. Otherwise it moves to the
 * guard, rebuilds the wedge from the sensor and fades the ring and wedge during the last second.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Stealth;
using Godot;

namespace CortexZero.Squad;

/// <summary>
/// Temporary guard intel shown through walls: a halo and name tag, a live
/// wedge matching the guard's vision cone, and the guard's route polyline.
/// </summary>
public partial class GuardReveal : Node3D
{
    /// <summary>
    /// Attach uses this group to find earlier reveals for the same guard.
    /// </summary>
    public const string GroupName = "guard_reveals";

    private GuardBrain _guard = null!;
    /// <summary>
    /// Seconds left, counted down in _Process; it sets both expiry and the fade.
    /// </summary>
    private float _remaining;
    private MeshInstance3D _ring = null!;
    private MeshInstance3D _wedge = null!;
    private ImmediateMesh _wedgeMesh = null!;

    public static void Attach(GuardBrain guard, float seconds)
    {
        // Freeing earlier reveals for this guard keeps a single live display per guard, even when
        // Attach is called again before the timer ends.
        foreach (var old in guard.GetTree().GetNodesInGroup(GroupName)
            .OfType<GuardReveal>().Where(r => r._guard == guard))
            old.QueueFree();
        var r = new GuardReveal
        {
            Name = $"{guard.Name}Reveal", _guard = guard, _remaining = seconds,
        };
        // Scene root, not the guard: don't inherit its visibility/air-clear.
        guard.GetTree().CurrentScene.AddChild(r);
        r.AddToGroup(GroupName);
        r.Build();
    }

    /// <summary>
    /// Depth testing is off, so these meshes draw over walls; the alpha argument replaces the
    /// color's own alpha.
    /// </summary>
    private static StandardMaterial3D XRay(Color c, float alpha)
    {
        StandardMaterial3D m = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            NoDepthTest = true,
            AlbedoColor = c with { A = alpha },
        };
        // Culling is off so the flat wedge and the lines show from either side.
        m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        m.VertexColorUseAsAlbedo = false;
        return m;
    }

    private void Build()
    {
        Color hot = new("#FF1E42");
        _ring = new MeshInstance3D
        {
            Mesh = new TorusMesh
            {
                InnerRadius = 0.55f, OuterRadius = 0.68f,
                Rings = 32, RingSegments = 4,
            },
            MaterialOverride = XRay(hot, 0.95f),
            Scale = new Vector3(1f, 0.3f, 1f),
        };
        AddChild(_ring);

        AddChild(new Label3D
        {
            Text = _guard.DisplayName.ToUpperInvariant(),
            FontSize = 32, PixelSize = 0.01f, OutlineSize = 8,
            Modulate = hot, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, Shaded = false,
            Position = new Vector3(0, 2.4f, 0),
        });

        _wedgeMesh = new ImmediateMesh();
        _wedge = new MeshInstance3D
        {
            Mesh = _wedgeMesh,
            MaterialOverride = XRay(hot, 0.22f),
            TopLevel = true,
        };
        AddChild(_wedge);

        // Guard's route as a closed polyline (a single segment for two points).
        IReadOnlyList<Vector3> route = _guard.RoutePoints;
        // A route with fewer than two points draws no line.
        if (route.Count > 1)
        {
            ImmediateMesh im = new();
            im.SurfaceBegin(Mesh.PrimitiveType.Lines);
            for (int i = 0; i < route.Count; i++)
            {
                Vector3 a = route[i] + Vector3.Up * 0.15f;
                Vector3 b = route[(i + 1) % route.Count] + Vector3.Up * 0.15f;
                // With two points, the wrap-around pair would redraw the same segment backwards.
                // For example, three points give 0-1, 1-2 and 2-0, while two points give only 0-1.
                if (i == route.Count - 1 && route.Count == 2) break;
                im.SurfaceAddVertex(a);
                im.SurfaceAddVertex(b);
            }
            im.SurfaceEnd();
            AddChild(new MeshInstance3D
            {
                Mesh = im,
                MaterialOverride = XRay(new Color("#FF9E00"), 0.85f),
                TopLevel = true,
            });
        }
    }

    public override void _Process(double delta)
    {
        _remaining -= (float)delta;
        // IsInstanceValid runs first so IsAlive is never read on a freed guard.
        if (_remaining <= 0f || !GodotObject.IsInstanceValid(_guard)
            || !_guard.IsAlive)
        {
            QueueFree();
            return;
        }

        // Sibling-under-scene-root: follow the guard, don't orbit it.
        GlobalPosition = _guard.GlobalPosition + Vector3.Up * 0.08f;

        // Live vision wedge rebuilt each frame from the guard's sensor.
        VisionConeSensor sensor = _guard.Sensor;
        _wedgeMesh.ClearSurfaces();
        _wedgeMesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        Vector3 origin = _guard.GlobalPosition + Vector3.Up * 0.1f;
        Vector3 f = sensor.Forward;
        float half = Mathf.DegToRad(sensor.HalfAngleDegrees);
        const int steps = 10;
        // Fans 10 triangles from the origin across the full cone; with a 30° half angle, the edges
        // fall at -30°, -24° and so on up to 30°.
        for (int i = 0; i < steps; i++)
        {
            Vector3 a = f.Normalized().Rotated(
                Vector3.Up, Mathf.Lerp(-half, half, i / (float)steps)) * sensor.Range;
            Vector3 b = f.Normalized().Rotated(
                Vector3.Up, Mathf.Lerp(-half, half, (i + 1) / (float)steps)) * sensor.Range;
            _wedgeMesh.SurfaceAddVertex(origin);
            _wedgeMesh.SurfaceAddVertex(origin + a);
            _wedgeMesh.SurfaceAddVertex(origin + b);
        }
        _wedgeMesh.SurfaceEnd();

        // Fade out over the last second.
        float opacity = Mathf.Clamp(_remaining, 0f, 1f);
        _ring.Transparency = _wedge.Transparency = 1f - opacity;
    }
}
