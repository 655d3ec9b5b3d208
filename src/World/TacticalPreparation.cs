/*
 * On a terminal signal, seals one landing entry by removing the node at LandingPath from
 * LandingGroup and marking it with a pulse and a floating label, unless too few entries would stay
 * open.
 */
using CortexZero.Vfx;
using Godot;
using MC = CortexZero.World.MissionController;
namespace CortexZero.World;

/// <summary>A terminal can seal a landing entry, as long as enough other entries stay open.</summary>
public partial class TacticalPreparation : Node, ITerminalSignalReceiver
{
    [Export] public string LinkGroup { get; set; } = "";
    [Export] public string LandingGroup { get; set; } = "";
    [Export] public NodePath LandingPath { get; set; } = new();
    [Export] public int MinimumOpenEntries { get; set; } = 1;

    public override void _Ready() => AddToGroup(LinkGroup);
    public void OnTerminalSignal(HackableTerminal terminal)
    {
        // With the default of 1, the group needs at least two members before one may be sealed.
        if (GetTree().GetNodesInGroup(LandingGroup).Count <= MinimumOpenEntries) return;
        Node3D? entry = GetNodeOrNull<Node3D>(LandingPath);
        // An entry already removed from the group returns here, so a repeated signal adds no
        // second label.
        if (entry is null || !entry.IsInGroup(LandingGroup)) return;
        entry.RemoveFromGroup(LandingGroup);
        VfxFactory.NeuralPulse(GetTree().CurrentScene, entry.GlobalPosition, new Color("#00F0FF"), 4f, 1f);
        entry.AddChild(new Label3D { Text = "ENTRY SEALED", Position = Vector3.Up*2, FontSize=36, PixelSize=0.01f, Billboard=BaseMaterial3D.BillboardModeEnum.Enabled, Modulate=new Color("#00F0FF") });
    }
}
