/*
 * Loads imported .glb model scenes by asset path, caches each PackedScene in a static dictionary
 * so repeated Add calls reuse one load, then instantiates, names, places and parents a copy.
 * ApplyCutaway works on an already built visual: it walks every MeshInstance3D below it and swaps
 * each BaseMaterial3D surface for a cutaway ShaderMaterial that copies the source colour,
 * roughness, metallic and emission and adds building bounds, floor and cutoff parameters.
 */
using System.Collections.Generic;
using CortexZero.World;
using Godot;

namespace CortexZero.Vfx;

/// <summary>Shared loader for the imported art kit.</summary>
public static class BlenderAssets
{
    /// <summary>
    /// Keyed by the asset string exactly as passed to Add, and static, so each path is loaded once
    /// for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, PackedScene> Scenes = new();

    public static Node3D Add(Node parent, string asset, Vector3 position = default, Vector3? scale = null)
    {
        if (!Scenes.TryGetValue(asset, out var scene))
        {
            Scenes[asset] = scene = GD.Load<PackedScene>($"res://assets/models/{asset}.glb");
        }

        var model = scene.Instantiate<Node3D>();
        // Keeps only the text after the last slash, so "props/crate" gives "Blender_crate"; with
        // no slash LastIndexOf returns -1, the slice starts at 0 and the whole name is used.
        model.Name = $"Blender_{asset[(asset.LastIndexOf('/') + 1)..]}";
        model.Position = position;
        if (scale.HasValue)
        {
            model.Scale = scale.Value;
        }

        parent.AddChild(model);
        return model;
    }

    /// <summary>
    /// Replace costumed imported materials with X-ray shader copies. The visual
    /// remains readable from every street-facing side while colliders stay tight.
    /// </summary>
    public static void ApplyCutaway(Node3D visual, CutawayBuilding? building = null, int floor = -1)
    {
        // Scoped to one call, so surfaces in this visual that share a source material also share
        // one shader copy, while each call builds its own copies carrying its own building and
        // floor values.
        var cache = new Dictionary<Material, ShaderMaterial>();
        foreach (var node in visual.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (node is not MeshInstance3D mesh || mesh.Mesh == null)
            {
                continue;
            }

            for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                // Surfaces whose active material is not a BaseMaterial3D, such as an existing
                // ShaderMaterial, keep their current material.
                if (mesh.GetActiveMaterial(surface) is not BaseMaterial3D source)
                {
                    continue;
                }

                if (!cache.TryGetValue(source, out var material))
                {
                    material = new ShaderMaterial
                    {
                        Shader = GD.Load<Shader>("res://shaders/building_cutaway.gdshader"),
                    };
                    material.SetShaderParameter("albedo_color", source.AlbedoColor);
                    material.SetShaderParameter("roughness", source.Roughness);
                    material.SetShaderParameter("metallic", source.Metallic);
                    material.SetShaderParameter("texture_mix", 0.0f);
                    material.SetShaderParameter("floor_height", (float)floor);
                    // With no building the bounds become a zero vector and the cutoff is sent as
                    // 1,000,000.
                    material.SetShaderParameter("building_bounds", building?.WorldBoundsXZ ?? Vector4.Zero);
                    material.SetShaderParameter(
                        "tactical_cutoff_y", building?.TacticalCutoffY ?? 1000000.0f);
                    material.SetShaderParameter("emission_color", source.Emission);
                    material.SetShaderParameter(
                        "emission_strength", source.EmissionEnabled ? source.EmissionEnergyMultiplier : 0.0f);
                    cache[source] = material;
                }

                mesh.SetSurfaceOverrideMaterial(surface, material);
            }
        }
    }
}
