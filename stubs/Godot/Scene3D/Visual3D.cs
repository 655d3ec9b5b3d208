// Stand-in for the Godot engine, written from the game's callers: visual 3D nodes keep their values and render
// nothing; the camera does plain perspective math.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class VisualInstance3D : Node3D
{
    /// <summary>
    /// An empty box here for every type but MeshInstance3D, so lights, labels and particles have no
    /// bounds; in Godot each reports local bounds from its own settings.
    /// </summary>
    public virtual Aabb GetAabb() => new();
}

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1 }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
    public float Transparency { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    private readonly Dictionary<int, Material> _overrides = new();

    public Mesh Mesh { get; set; }
    public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrides[surface] = material;
    public Material GetActiveMaterial(int surface) =>
        MaterialOverride ?? (_overrides.TryGetValue(surface, out var m) && m != null ? m : Mesh?.SurfaceMaterial(surface));
    public override Aabb GetAabb() => Mesh?.Bounds ?? new();
}

public partial class Camera3D : Node3D
{
    private bool _current;

    // The current camera of the one viewport; the first camera asked about becomes current when none is set.
    internal static Camera3D CurrentCamera;
    internal static void Reset() => CurrentCamera = null;

    public bool Current
    {
        get => _current;
        set
        {
            if (value && CurrentCamera != null && CurrentCamera != this) CurrentCamera._current = false;
            _current = value;
            if (value) CurrentCamera = this;
            else if (CurrentCamera == this) CurrentCamera = null;
        }
    }

    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;
    public CameraAttributes Attributes { get; set; }

    private Vector2 ViewSize => GetViewport()?.GetVisibleRect().Size ?? new Vector2(1152, 648);
    private float Focal => 1f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f);

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var size = ViewSize;
        var local = GlobalTransform.AffineInverse() * worldPoint;
        float depth = -local.Z, aspect = size.X / size.Y;
        float nx = local.X * Focal / aspect / depth, ny = local.Y * Focal / depth;
        return new Vector2((nx + 1f) * 0.5f * size.X, (1f - ny) * 0.5f * size.Y);
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalPosition;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        var size = ViewSize;
        float aspect = size.X / size.Y;
        float nx = screenPoint.X / size.X * 2f - 1f, ny = 1f - screenPoint.Y / size.Y * 2f;
        var b = GlobalBasis.Orthonormalized();
        return (b * new Vector3(nx * aspect / Focal, ny / Focal, -1f)).Normalized();
    }

    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var t = GlobalTransform;
        return (-t.Basis.Z.Normalized()).Dot(worldPoint - t.Origin) < Near;
    }
}

public partial class CameraAttributes : Resource { }

public partial class CameraAttributesPractical : CameraAttributes
{
    public float DofBlurAmount { get; set; } = 0.1f;
    public float DofBlurFarDistance { get; set; } = 10f;
    public bool DofBlurFarEnabled { get; set; }
    public float DofBlurFarTransition { get; set; } = 5f;
    public float DofBlurNearDistance { get; set; } = 2f;
    public bool DofBlurNearEnabled { get; set; }
    public float DofBlurNearTransition { get; set; } = 1f;
}

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new Color(1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public float LightVolumetricFogEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public partial class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5f;
}

public partial class SpotLight3D : Light3D
{
    public float SpotAngle { get; set; } = 45f;
    public float SpotRange { get; set; } = 5f;
}

public partial class DirectionalLight3D : Light3D { }

public partial class Label3D : GeometryInstance3D
{
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool DoubleSided { get; set; } = true;
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = new Color(1, 1, 1);
    public bool NoDepthTest { get; set; }
    public Color OutlineModulate { get; set; } = new Color(0, 0, 0);
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public bool Shaded { get; set; }
    public string Text { get; set; } = "";
}

public partial class CpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public bool Emitting { get; set; } = true;
    public float Explosiveness { get; set; }
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMax { get; set; }
    public float InitialVelocityMin { get; set; }
    public double Lifetime { get; set; } = 1;
    public Mesh Mesh { get; set; }
    public bool OneShot { get; set; }
    public float ScaleAmountMax { get; set; } = 1f;
    public float ScaleAmountMin { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public Mesh DrawPass1 { get; set; }
    public bool Emitting { get; set; } = true;
    public double Lifetime { get; set; } = 1;
    public Material ProcessMaterial { get; set; }
    public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
}

public partial class FogVolume : VisualInstance3D
{
    public Material Material { get; set; }
    public Vector3 Size { get; set; } = new Vector3(2, 2, 2);
}
