// Stand-in for the Godot engine, written from the game's callers: materials and shaders keep their values.
using System.Collections.Generic;

namespace Godot;

public partial class Material : Resource { }

public partial class BaseMaterial3D : Material
{
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, Particles = 3 }
    public enum BlendModeEnum : long { Mix = 0, Add = 1 }
    public enum CullModeEnum : long { Back = 0, Disabled = 2 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1 }
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1 }

    public Color AlbedoColor { get; set; } = new Color(1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public bool DisableFog { get; set; }
    public float DistanceFadeMaxDistance { get; set; } = 10f;
    public float DistanceFadeMinDistance { get; set; }
    public Color Emission { get; set; } = new Color(0, 0, 0);
    public bool EmissionEnabled { get; set; }
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public float Metallic { get; set; }
    public bool NoDepthTest { get; set; }
    public float Roughness { get; set; } = 1f;
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D { }

public partial class Shader : Resource
{
    /// <summary>
    /// The code is only stored. Nothing compiles or checks it, while Godot compiles shader code
    /// when it is set and reports errors.
    /// </summary>
    public string Code { get; set; } = "";
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _params = new();

    public Shader Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
    public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;
}

public partial class FogMaterial : Material
{
    public Color Albedo { get; set; } = new Color(1, 1, 1);
    public float Density { get; set; } = 1f;
    public float EdgeFade { get; set; } = 0.1f;
    public Color Emission { get; set; } = new Color(0, 0, 0);
}

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, Box = 3 }

    public float AngularVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public Color Color { get; set; } = new Color(1, 1, 1);
    public Texture2D ColorRamp { get; set; }
    public float DampingMax { get; set; }
    public float DampingMin { get; set; }
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public Vector3 EmissionBoxExtents { get; set; } = new Vector3(1, 1, 1);
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMax { get; set; }
    public float InitialVelocityMin { get; set; }
    public Texture2D ScaleCurve { get; set; }
    public float ScaleMax { get; set; } = 1f;
    public float ScaleMin { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
}
