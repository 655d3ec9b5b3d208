/*
 * Each frame, picks a world position (the primary agent if still valid, else the camera rig's
 * focus point, else a point far below the origin) and finds the first cutaway building whose
 * footprint and height span contain it. That building's floor index becomes the cutoff, which is
 * published through static fields and global shader parameters. Leaving the tree restores the
 * no-cutoff value so all floors show.
 */
using Godot;
using CortexZero.Squad;
using CortexZero.World;

namespace CortexZero.Camera;

/// <summary>
/// Per-frame injection of the active floor cutoff + primary agent
/// position into the shader globals.
/// Fail-closed: if no building overlaps the primary agent, cutoff stays at
/// NoCutoff (all floors visible).
/// </summary>
public partial class BuildingCutawayTracker : Node
{
    /// <summary>
    /// Used when no building contains the position.
    /// </summary>
    public const float NoCutoff = 1000f;
    private SquadManager? _squad;
    private TacticalCameraRig? _rig;

    public override void _Ready()
    {
        _squad = GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager;
        _rig = GetTree().GetFirstNodeInGroup("camera_rig") as TacticalCameraRig;
    }

    public override void _Process(double delta)
    {
        // Retried every frame in case the squad manager was not yet in its group during _Ready.
        if (_squad is null)
            _squad = GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager;

        Vector3 pos;
        if (_squad?.PrimaryAgent is { } agent && GodotObject.IsInstanceValid(agent))
            pos = agent.GlobalPosition;
        else if (_rig is not null)
            pos = _rig.FocusPoint;
        else
            pos = new Vector3(0f, -1000f, 0f);

        CutawayBuilding? active = null;
        float cutoff = NoCutoff;

        foreach (Node node in GetTree().GetNodesInGroup("cutaway_buildings"))
        {
            if (node is not CutawayBuilding cb)
                continue;
            if (!cb.ContainsXZ(pos, 0.1f))
                continue;
            float top = cb.BaseY + cb.Floors * cb.FloorHeight;
            // The half-unit margin below BaseY still counts a position slightly under the
            // building's base as inside.
            if (pos.Y < cb.BaseY - 0.5f || pos.Y > top)
                continue;
            active = cb;
            cutoff = cb.FloorIndexAt(pos);
            // Only the first matching building in group order is used.
            break;
        }

        CutawayBuilding.ActiveBuilding = active;
        CutawayBuilding.ActiveCutoff = cutoff;

        // Publish to the global shader parameters.
        CutawayMath.PrimaryAgentPosition = pos;
        RenderingServer.GlobalShaderParameterSet(
            "primary_agent_pos", pos);
        RenderingServer.GlobalShaderParameterSet(
            "active_floor_cutoff", cutoff);
    }

    public override void _ExitTree()
    {
        RenderingServer.GlobalShaderParameterSet(
            "active_floor_cutoff", NoCutoff);
        CutawayBuilding.ActiveBuilding = null;
    }
}
