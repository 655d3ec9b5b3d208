/*
 * Builds a weapon's 3D visual from a weapon id. The id is mapped to a model id, and the model from
 * BlenderAssets.Add is attached under a fresh root node. Its phosphor materials are recoloured
 * with the accent colour. The result also carries the model's spinning barrel node and the
 * hand-pose flags.
 */
using CortexZero.Core;
using Godot;
using System.Collections.Generic;

namespace CortexZero.Vfx;

public static class WeaponVisualBuilder
{
    /// <summary>
    /// SpinningBarrelGroup is null when the model has no node named SpinningBarrels.
    /// </summary>
    public readonly record struct BuiltWeapon(
        Node3D Root,
        Node3D SpinningBarrelGroup,
        bool IsTwoHanded,
        bool IsUnderslungHeavy);

    public static BuiltWeapon Build(string weaponId, Color accentColor)
    {
        // Suite weapons reuse a hero model; unknown ids fall back to the blaster.
        string modelId = weaponId switch
        {
            "concordance_rifle" or "concordance_marksman" => "rail_rifle",
            "concordance_breacher"                        => "stun_tether",
            "concordance_suppressor"                      => "rotary_minigun",
            "apex_siege_lance"                            => "gauss_cannon",
            "service_pistol" or "rotary_minigun"
          or "gauss_cannon" or "rail_rifle"
          or "stun_tether" or "persuadertron_array"       => weaponId,
            _                                             => "pkd_blaster"
        };

        Node3D root = new() { Name = "WeaponMesh_" + weaponId };
        Node3D model = BlenderAssets.Add(root, $"weapons/{modelId}");

        // Each unique phosphor source material on the model gets ONE tinted
        // duplicate that is shared by every surface using it.
        Dictionary<Material, StandardMaterial3D> tinted = new();
        // Every MeshInstance3D under the model is searched, not only direct children.
        foreach (Node node in model.FindChildren("*", nameof(MeshInstance3D)))
        {
            if (node is not MeshInstance3D mesh || mesh.Mesh is null) continue;
            for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                // Only surfaces whose active material is a StandardMaterial3D named with the
                // "06_Phosphor" prefix are recoloured; all others keep their material.
                if (mesh.GetActiveMaterial(surface) is not StandardMaterial3D original
                    || !original.ResourceName.StartsWith("06_Phosphor"))
                    continue;
                // The cache is keyed by the source material, so three surfaces sharing one
                // phosphor material get one duplicate, not three.
                if (!tinted.TryGetValue(original, out StandardMaterial3D replacement))
                {
                    // Tinting a duplicate leaves the source material itself unchanged.
                    replacement = (StandardMaterial3D)original.Duplicate();
                    replacement.AlbedoColor = accentColor;
                    replacement.Emission = accentColor;
                    replacement.EmissionEnergyMultiplier = 1.5f;
                    tinted[original] = replacement;
                }
                // The override is set per mesh instance, so the mesh resource is not edited.
                mesh.SetSurfaceOverrideMaterial(surface, replacement);
            }
        }

        // Spin group, if the model has one.
        Node3D barrels = model.FindChild("SpinningBarrels", true, false) as Node3D;
        // Both flags come from the model id, not the weapon id, so "concordance_suppressor" counts
        // as underslung and two-handed, and "concordance_breacher" as two-handed.
        bool underslung = modelId == "rotary_minigun";
        bool twoHanded = underslung || modelId is "gauss_cannon" or "rail_rifle" or "stun_tether";
        return new BuiltWeapon(root, barrels, twoHanded, underslung);
    }
}
