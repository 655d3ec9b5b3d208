using Godot;
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;

namespace CortexZero.World;

/// <summary>
/// Spawns a held crowd once navigation is ready, in rows behind every marker of the block group,
/// and raises an alarm. As a terminal signal receiver (joined to <see cref="LinkGroup"/>) it releases
/// the held civilians within <see cref="BeaconRadius"/> of a hacked terminal towards their nearest
/// refuge marker.
/// </summary>
public partial class DirectiveOmegaDirector : Node3D, ITerminalSignalReceiver
{
    [Export] public string LinkGroup { get; set; } = "omega_beacon"; // target terminals' receiver groups
    /// <summary>The group of the <c>Marker3D</c>s the crowd's rows are laid out behind.</summary>
    [Export] public string BlockGroup { get; set; } = "omega_block";
    [Export] public string RefugeGroup { get; set; } = "omega_refuge";
    [Export] public int Rows { get; set; } = 3;
    [Export] public int Columns { get; set; } = 4;
    [Export] public float Spacing { get; set; } = 1.4f; // meters between slots, in both directions
    [Export] public float BeaconRadius { get; set; } = 11f; // meters around a hacked terminal

    /// <summary>The direction the crowd faces; further rows are laid out behind the markers,
    /// against this direction.</summary>
    [Export] public Vector3 Facing { get; set; } = Vector3.Back;

    [Export] public PackedScene? CivilianScene { get; set; }

    private bool _spawned;
    private readonly List<CivilianCrowdAgent> _crowd = new();

    /// <summary>
    /// Freed or destroyed civilians stay in _crowd, so Total keeps counting them while Held and
    /// Awakened skip freed instances.
    /// </summary>
    public int Held => _crowd.Count(c => Godot.GodotObject.IsInstanceValid(c)
                                          && c.State == CivilianState.Held);

    public int Awakened => _crowd.Count(c => Godot.GodotObject.IsInstanceValid(c) && c.Awakened);

    public int Total => _crowd.Count;

    public override void _Ready()
    {
        if (!string.IsNullOrEmpty(LinkGroup))
            AddToGroup(LinkGroup);
    }

    public override void _Process(double delta)
    {
        // Polled every frame until navigation is ready and a scene is set; the flag is raised
        // before spawning so it happens only once.
        if (_spawned || !MissionController.IsNavigationReady || CivilianScene == null) return;

        // Spawn once. Every slot behind every block marker becomes a held civilian, snapped to the
        // closest point on the navigation map.
        _spawned = true;
        var nav = GetWorld3D().NavigationMap;
        // Facing must not be vertical, or this is zero and every column lands on the same spot.
        Vector3 sideDir = Facing.Cross(Vector3.Up).Normalized();
        var blockMarkers = GetTree().GetNodesInGroup(BlockGroup).OfType<Marker3D>().ToList();
        var container = MissionController.Current?.FindChild("CivilianCrowdRoot", true, false) ?? this;
        foreach (var marker in blockMarkers)
        {
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Columns; c++)
                {
                    // Columns are centred on the marker: 4 columns at 1.4 m sit at -2.1, -0.7, 0.7
                    // and 2.1 m.
                    var pos = marker.GlobalPosition
                            + sideDir * ((c - (Columns - 1) / 2f) * Spacing);
                    // Row r sits r × Spacing behind the marker: row 2 is 2.8 m back.
                    pos -= Facing.Normalized() * (r * Spacing);
                    pos = NavigationServer3D.MapGetClosestPoint(nav, pos);
                    var civ = CivilianScene.Instantiate<CivilianCrowdAgent>();
                    civ.Position = (container as Node3D)?.ToLocal(pos + Vector3.Up * 0.1f)
                                   ?? pos + Vector3.Up * 0.1f; // nudge off the floor
                    container?.AddChild(civ);
                    // The lockstep hold gets the snapped point, not the nudged spawn position.
                    civ.HoldLockstep(pos, Facing);
                    _crowd.Add(civ);
                }
            }
        }

        // Raise the alarm at the first living squad agent, or at the director when there is none.
        EventBus.RaiseAlarm(MissionController.Current?.Squad?.LivingAgents.FirstOrDefault()?.GlobalPosition ?? GlobalPosition);
    }

    public void OnTerminalSignal(HackableTerminal terminal)
    {
        // Every held civilian within BeaconRadius of the hacked terminal is released towards the
        // refuge marker nearest to it; everyone else stays held.
        var refuge = GetTree().GetNodesInGroup(RefugeGroup).OfType<Marker3D>().ToList();
        var tpos = terminal.GlobalPosition;
        int freed = 0;
        foreach (var c in _crowd.Where(c => Godot.GodotObject.IsInstanceValid(c)
                                             && c.State == CivilianState.Held
                                             && c.GlobalPosition.DistanceTo(tpos) <= BeaconRadius))
        {
            // Nearest is measured from each civilian, so one beacon can send people to different
            // refuges.
            var target = refuge.OrderBy(m => m.GlobalPosition.DistanceSquaredTo(c.GlobalPosition))
                               .FirstOrDefault();
            // No refuge marker at all: they at least walk some distance away from the terminal
            // rather than stop dead.
            c.ReleaseLockstep(target?.GlobalPosition
                             ?? c.GlobalPosition + (c.GlobalPosition - tpos).Normalized() * 12f);
            freed++;
        }
        // The pulse and sound play even when nobody was freed.
        VfxFactory.NeuralPulse(GetTree().CurrentScene, tpos + Vector3.Up * 0.5f,
                               new Color("#FFB45A"), BeaconRadius, 1.4f);
        AudioManager.Instance?.PlayAt("memory_flash", tpos, 0f, 0.06f, 0.04f);
        EventBus.Lyra(freed > 0
            ? $"Beacon's singing - {freed} of them just blinked awake. They're walking out of the line of fire."
            : "Beacon's live, but there's nobody left in step around it.", "LYRA", "");
    }
}
