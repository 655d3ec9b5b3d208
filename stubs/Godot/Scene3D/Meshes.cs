// Stand-in for the Godot engine, written from the game's callers: meshes keep their values and build no geometry.
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

public partial class Mesh : Resource
{
    [System.Flags]
    public enum ArrayFormat : long { }
    public enum ArrayType : long
    {
        Vertex = 0, Color = 3, TexUV = 4, Max = 13
    }
    public enum PrimitiveType : long { Points = 0, Lines = 1, Triangles = 3 }

    public virtual int GetSurfaceCount() => 0;
    public virtual Array SurfaceGetArrays(int surfIdx) => new();
    internal virtual Material SurfaceMaterial(int surface) => null;
    internal virtual Aabb Bounds => new();
}

public partial class ArrayMesh : Mesh
{
    private readonly List<Array> _surfaces = new();

    /// <summary>
    /// The arrays are kept as given and the primitive, blend shapes, LODs and flags are ignored,
    /// without Godot's check for an array of Max entries holding vertices.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Array arrays, Array<Array> blendShapes = null, Dictionary lods = null, ArrayFormat flags = (ArrayFormat)0)
        => _surfaces.Add(arrays);
    public void ClearSurfaces() => _surfaces.Clear();
    public override int GetSurfaceCount() => _surfaces.Count;
    public override Array SurfaceGetArrays(int surfIdx) => _surfaces[surfIdx];

    internal override Aabb Bounds
    {
        get
        {
            Vector3? min = null, max = null;
            foreach (var surface in _surfaces)
                if (surface.Count > 0 && surface[(int)ArrayType.Vertex].Obj is Vector3[] verts)
                    foreach (var v in verts)
                    {
                        min = min is { } a ? new Vector3(Mathf.Min(a.X, v.X), Mathf.Min(a.Y, v.Y), Mathf.Min(a.Z, v.Z)) : v;
                        max = max is { } b ? new Vector3(Mathf.Max(b.X, v.X), Mathf.Max(b.Y, v.Y), Mathf.Max(b.Z, v.Z)) : v;
                    }
            return min is { } lo ? new Aabb(lo, max.Value - lo) : new Aabb();
        }
    }
}

public partial class ImmediateMesh : Mesh
{
    /// <summary>
    /// These calls do nothing, so GetSurfaceCount stays 0, unlike Godot, where SurfaceEnd adds a
    /// surface from the added vertices.
    /// </summary>
    public void ClearSurfaces() { }
    public void SurfaceBegin(PrimitiveType primitive, Material material = null) { }
    public void SurfaceAddVertex(Vector3 vertex) { }
    public void SurfaceEnd() { }
}

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
    /// <summary>
    /// One surface is reported, but SurfaceGetArrays returns the base's empty Array, whereas Godot
    /// returns generated geometry.
    /// </summary>
    public override int GetSurfaceCount() => 1;
    internal override Material SurfaceMaterial(int surface) => Material;
    // Bounds centred on the origin, from the mesh's own sizes.
    internal static Aabb Centred(Vector3 size) => new(size * -0.5f, size);
}

public partial class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
    internal override Aabb Bounds => Centred(Size);
}

public partial class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new Vector2(2, 2);
    internal override Aabb Bounds => Centred(new Vector3(Size.X, 0, Size.Y));
}

public partial class QuadMesh : PlaneMesh
{
    public QuadMesh() { Size = new Vector2(1, 1); }
    internal override Aabb Bounds => Centred(new Vector3(Size.X, Size.Y, 0));
}

public partial class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    internal override Aabb Bounds => Centred(new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class CylinderMesh : PrimitiveMesh
{
    public float BottomRadius { get; set; } = 0.5f;
    public bool CapBottom { get; set; } = true;
    public bool CapTop { get; set; } = true;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
    public float TopRadius { get; set; } = 0.5f;
    internal override Aabb Bounds { get { float r = Mathf.Max(TopRadius, BottomRadius); return Centred(new Vector3(r * 2, Height, r * 2)); } }
}

public partial class SphereMesh : PrimitiveMesh
{
    public float Height { get; set; } = 1f;
    public float Radius { get; set; } = 0.5f;
    internal override Aabb Bounds => Centred(new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int RingSegments { get; set; } = 32;
    public int Rings { get; set; } = 64;
    internal override Aabb Bounds => Centred(new Vector3(OuterRadius * 2, OuterRadius - InnerRadius, OuterRadius * 2));
}
