/*
 * Builds the holographic city on the intel table from the share of completed missions. That ratio,
 * from 0 to 1, is fed as the liberated parameter into every shader material made here. A baked
 * city model is loaded, and its three named meshes get their own shader pass. An optical surface
 * plane is added beneath it, sized from Radius. The parent's station art has its phosphor mesh
 * dimmed through a copied material. Two flat legends and a red fill light finish the table;
 * everything is built once in _Ready.
 */
using System;
using CortexZero.Core;
using Godot;

namespace CortexZero.Hub;

/// <summary>
/// Projected city on the intel table. Shader passes and the table surface are driven
/// by the share of completed missions.
/// </summary>
public partial class IntelMatrixHolo : Node3D
{
    [Export] public float Radius { get; set; } = 1.6f;

    public override void _Ready()
    {
        var gm = GameManager.Instance;
        // Example: 6 of 24 missions done gives 0.25. Without a game manager the count is 0 over a
        // fallback of 24, and Math.Max keeps an empty mission list from dividing by zero.
        float progress = Mathf.Clamp((float)(gm?.State.CompletedMissions.Count ?? 0) / Math.Max(1, gm?.Missions.Count ?? 24), 0f, 1f);

        // Baked city projection; structures, outlines and broadcast links are three passes of one shared shader.
        var holo = Vfx.BlenderAssets.Add(this, "hub/city_hologram", default, Vector3.One * (Radius / 1.6f));
        var shader = GD.Load<Shader>("res://shaders/city_hologram.gdshader");
        foreach (Node node in holo.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (node is not MeshInstance3D mesh) continue;
            // Shadows are turned off on every mesh in the model, including ones the switch below
            // skips.
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            int pass = node.Name.ToString() switch { "CityStructures" => 0, "CityOutlines" => 1, "BroadcastLinks" => 2, _ => -1 };
            // Meshes with other names keep their own material.
            if (pass < 0) continue;
            var material = new ShaderMaterial { Shader = shader };
            material.SetShaderParameter("projection_pass", pass);
            material.SetShaderParameter("liberated", progress);
            mesh.MaterialOverride = material;
        }

        // Optical table surface under the projection.
        var surface = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/holotable_surface.gdshader") };
        // Radius plus 0.1 sizes both the shader's radius and the plane. At the default 1.6 that is
        // a 3.4 m square reaching just past the city.
        surface.SetShaderParameter("radius", Radius + 0.1f);
        surface.SetShaderParameter("liberated", progress);
        var table = new MeshInstance3D
        {
            Name = "OpticalMapSurface",
            Position = new Vector3(0f, 0.006f, 0f),
            Mesh = new PlaneMesh { Size = Vector2.One * (Radius + 0.1f) * 2f },
            MaterialOverride = surface,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(table);

        // Only set the emission energy of the station's phosphor print while keeping
        // the rest of its material intact.
        Node3D stationArt = GetParent().GetNodeOrNull<Node3D>("StationArt");
        if (stationArt != null)
            foreach (Node node in stationArt.FindChildren("*", "MeshInstance3D", true, false))
            {
                if (node is not MeshInstance3D mesh) continue;
                if (node.Name == "LyraPhosphor" && mesh.GetActiveMaterial(0) is StandardMaterial3D source)
                {
                    // Materials are shared resources, so editing a duplicate changes only this
                    // mesh and leaves every other user of the source material as it was.
                    var material = (StandardMaterial3D)source.Duplicate();
                    material.EmissionEnergyMultiplier = 0.65f;
                    mesh.MaterialOverride = material;
                }
            }
        // Legend positions use a fixed 1.6 m, not Radius; the far one is turned 180° to face the
        // opposite side.
        AddLegend("NEW MERIDIAN / 2124", new Vector3(0f, 0.035f, 1.6f), 0f);
        AddLegend("CONCORDANCE // LIVE UPLINK", new Vector3(0f, 0.035f, -1.6f), 180f);
        var spill = new OmniLight3D
        {
            Name = "CityProjectionSpill",
            Position = new Vector3(0f, 0.4f, 0f),
            LightColor = new Color("#FF1E42"),
            LightEnergy = 0.35f,
            OmniRange = 3f,
            ShadowEnabled = false,
        };
        AddChild(spill);
    }

    private void AddLegend(string text, Vector3 position, float yaw)
    {
        AddChild(new Label3D
        {
            Name = "MapLegend",
            Text = text,
            Position = position,
            RotationDegrees = new Vector3(-90f, yaw, 0f),
            FontSize = 48,
            PixelSize = 0.0014f,
            OutlineSize = 0,
            Modulate = new Color("#75ADB5"),
            Shaded = false,
            DoubleSided = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }
}
