/*
 * Builds a box-shaped static body whose visual mesh, material and collision shape are regenerated
 * from exported settings, and it also runs inside the editor. Each setter of the backed properties
 * calls Rebuild, which does nothing until the node is in the tree, and _Ready then performs the
 * first build. Rebuild creates the mesh and collision children lazily and replaces their mesh,
 * shape and material on each call. The material is either a plain standard material or a cutaway
 * shader material fed with values from the nearest CutawayBuilding ancestor. When a model asset is
 * named, an imported visual replaces the box visually and is scaled to the box size.
 */
using Godot;

namespace CortexZero.World;

[Tool]
public partial class BlockoutBox : StaticBody3D
{
    /// <summary>
    /// Static, so after the first load every instance reuses the same shader resource.
    /// </summary>
    private static Shader _cutawayShader;
    private static Shader CutawayShader =>
        _cutawayShader ??= GD.Load<Shader>("res://shaders/building_cutaway.gdshader");

    private Vector3 _size = new(2, 2, 2);
    private Color _albedo = new("#151922");
    private Color _emission = Colors.Black;
    private float _emissionStrength = 0;
    private float _windowDensity = 0;
    private int _floorIndex = -1;
    private bool _useCutaway = true;
    private MeshInstance3D _mesh;
    private CollisionShape3D _shape;
    private Node3D _blenderVisual;

    /// <summary>
    /// These setters rebuild at once, so edits show immediately; the auto-properties below change
    /// nothing until the next Rebuild.
    /// </summary>
    [Export] public Vector3 Size { get => _size; set { _size = value; Rebuild(); } }
    [Export] public Color AlbedoColor { get => _albedo; set { _albedo = value; Rebuild(); } }
    [Export] public Color EmissionColor { get => _emission; set { _emission = value; Rebuild(); } }
    [Export] public float EmissionStrength { get => _emissionStrength; set { _emissionStrength = value; Rebuild(); } }
    [Export] public float WindowDensity { get => _windowDensity; set { _windowDensity = value; Rebuild(); } }
    [Export] public int FloorIndex { get => _floorIndex; set { _floorIndex = value; Rebuild(); } }
    [Export] public bool UseCutawayShader { get => _useCutaway; set { _useCutaway = value; Rebuild(); } }
    [Export] public Material CustomMaterial { get; set; }
    [Export] public bool HasCollision { get; set; } = true;
    [Export] public bool ShowMesh { get; set; } = true;
    [Export] public string ModelAsset { get; set; } = "";
    [Export] public Vector3 ModelDimensions { get; set; } = Vector3.One;  // [width, height, depth] of the source mesh, so we can size to fit
    [Export] public float Roughness { get; set; } = 0.55f;

    public override void _Ready()
    {
        if (!Engine.IsEditorHint() && CollisionLayer == 1)
        {
            CollisionLayer = 1;
        }

        Rebuild();
    }

    public void Rebuild()
    {
        // Setters can run while a scene is loading, before the node joins the tree; those calls
        // return early and _Ready performs the build.
        if (!IsInsideTree())
        {
            return;
        }

        if (_mesh == null)
        {
            _mesh = new MeshInstance3D { Name = "Mesh" };
            AddChild(_mesh);
        }

        _mesh.Mesh = new BoxMesh { Size = _size };
        _mesh.Visible = ShowMesh && string.IsNullOrEmpty(ModelAsset);
        // A custom material takes precedence, so the colour, emission, window and cutaway settings
        // only apply when it is null.
        _mesh.MaterialOverride = CustomMaterial ?? BuildMaterial();

        // Overlay a hand-made Blender mesh. The box mesh is hidden while a model asset is set,
        // so the Blender asset stands in for it visually while the box keeps providing collision.
        if (!string.IsNullOrEmpty(ModelAsset))
        {
            if (_blenderVisual == null)
            {
                _blenderVisual = Vfx.BlenderAssets.Add(this, ModelAsset);
            }

            // Bottom sits on the floor; the model is scaled to fill the collision box.
            _blenderVisual.Position = new Vector3(0, -_size.Y * 0.5f, 0);
            // Per-axis scale maps the source mesh onto the box, e.g. a Size of (4, 6, 2) with
            // ModelDimensions (2, 3, 1) gives a scale of (2, 2, 2).
            _blenderVisual.Scale = _size / ModelDimensions;
        }

        if (HasCollision)
        {
            if (_shape == null)
            {
                _shape = new CollisionShape3D { Name = "Shape" };
                AddChild(_shape);
            }

            _shape.Shape = new BoxShape3D { Size = _size };
        }
    }

    private Material BuildMaterial()
    {
        if (!_useCutaway)
        {
            return new StandardMaterial3D
            {
                AlbedoColor = _albedo,
                Roughness = Roughness,
                EmissionEnabled = _emissionStrength > 0,
                Emission = _emission,
                EmissionEnergyMultiplier = _emissionStrength
            };
        }

        var material = new ShaderMaterial { Shader = CutawayShader };
        material.SetShaderParameter("albedo_color", _albedo);
        material.SetShaderParameter("floor_height", (float)_floorIndex);
        material.SetShaderParameter("emission_color", _emission);
        material.SetShaderParameter("emission_strength", _emissionStrength);
        material.SetShaderParameter("window_density", _windowDensity);
        material.SetShaderParameter("roughness", Roughness);

        var building = FindBuilding();
        // Bounds are only sent for boxes with a floor index of zero or more, so with the default
        // of -1 the shader keeps its own value for building_bounds.
        if (building != null && _floorIndex >= 0)
        {
            material.SetShaderParameter("building_bounds", building.WorldBoundsXZ);
        }

        // Without a building ancestor the cutoff becomes one million, far above ordinary scene
        // heights.
        material.SetShaderParameter("tactical_cutoff_y", building?.TacticalCutoffY ?? 1_000_000f);
        return material;
    }

    private CutawayBuilding FindBuilding()
    {
        Node current = GetParent();
        // Walks up through every ancestor, not just the direct parent, and ends with null when the
        // root is passed without finding a CutawayBuilding.
        while (current != null && current is not CutawayBuilding)
        {
            current = current.GetParent();
        }

        return current as CutawayBuilding;
    }
}
