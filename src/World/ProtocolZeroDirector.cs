using System.Linq;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Squad;
using Godot;

namespace CortexZero.World;

/// <summary>
/// SNS_04 Protocol Zero finale — a director node at the core terminal.
/// "Commander, protect me while I take the wheel": Vance walks to the JACK command
/// node and takes it, and the upload hold starts running. A Concordance guard standing
/// on the core contests it and slows the clock. If Vance falls at the jack, the mission
/// is lost. Once the hold completes, ARCHON sends its APEX GUARD (a SiegeMech boss)
/// at the node, and neutralizing it completes the guard objective.
/// </summary>
public partial class ProtocolZeroDirector : Node3D
{
    [Export] public string JackObjectiveId  { get; set; } = "jack";
    [Export] public string HoldObjectiveId  { get; set; } = "hold";
    [Export] public string GuardObjectiveId { get; set; } = "guard";
    [Export] public string AnchorCallsign   { get; set; } = "Vance";
    [Export] public NodePath JackPath { get; set; } = new();
    [Export] public NodePath ApexSpawnPath { get; set; } = new();
    [Export] public NodePath HoldPath { get; set; } = new();
    [Export] public float ContestRadius { get; set; } = 10f;
    [Export] public float ContestedTimeScale { get; set; } = 0.35f;
    [Export] public float ApexHealth { get; set; } = 3000f;

    public bool Anchored { get; private set; }
    public bool Contested { get; private set; }
    public GuardBrain? Apex { get; private set; }

    private Node3D? _jack;
    private HoldOutDirector? _hold;
    private EnforcerAgent? _anchor;
    /// <summary>
    /// Starts at 0.5 so the scene opens half tinted, matching the not-anchored target.
    /// </summary>
    private float _shift = 0.5f;                       // 0 = plain light, 1 = Lyra's cyan
    private float _poll, _contestLine;

    private static readonly Color LyraCyan   = new("#00F0FF");
    private static readonly Color ArchonCrimson = new("#FF1E42");

    public override void _Ready()
    {
        _jack = GetNodeOrNull<Node3D>(JackPath);
        _hold = GetNodeOrNull<HoldOutDirector>(HoldPath);
        ApplyLight();
    }

    public override void _Process(double delta)
    {
        var mc = MissionController.Current;
        if (mc == null || mc.IsFinished || _jack == null || _hold == null) return;
        float dt = (float)delta;

        if (!mc.IsObjectiveComplete(JackObjectiveId)) return;     // nothing running until the jack is taken

        // lazy anchor resolution — the squad is spawned after our _Ready
        _anchor ??= mc.Squad?.Agents.FirstOrDefault(a => a.Callsign == AnchorCallsign);

        if (_anchor == null || !GodotObject.IsInstanceValid(_anchor)) return;

        // Only checked once the anchor has taken the jack; a death on the walk in does not end the
        // mission here, since the early returns above only skip the frame.
        if (Anchored && _anchor.Health.IsDead)
        {
            mc.EndMission(false, AnchorCallsign + " fell at the jack. The link broke - and ARCHON burned Lyra out of the Spire.");
            return;
        }

        if (!Anchored) TakeTheJack(mc);

        // contest — is a Concordance guard standing on the core?
        if ((_poll -= dt) <= 0f)
        {
            // Guard proximity is sampled four times a second rather than every frame, so Contested
            // can lag a guard's arrival or departure by up to 0.25 s.
            _poll = 0.25f;
            bool was = Contested;
            Contested = GetTree().GetNodesInGroup("guards").OfType<GuardBrain>()
                .Any(g => g.IsAlive && g.Faction == Core.Faction.Concordance
                       && g.GlobalPosition.DistanceTo(_jack.GlobalPosition) <= ContestRadius);
            // Zeroing the timer on a fresh contest makes the first radio line fire on the next
            // frame, then at most every 24 s while the contest lasts.
            if (Contested && !was) _contestLine = 0f;
        }
        // The hold clock is frozen until the anchor reaches the jack, runs at ContestedTimeScale
        // (0.35 by default, so a 10 s stretch advances 3.5 s) while a guard is in range, and runs
        // at full speed otherwise.
        _hold.TimeScale = !Anchored ? 0f : (Contested ? ContestedTimeScale : 1f);

        // Lyra radios when they make it back on the core mid-hold
        if (_hold.Holding && Anchored && Contested)
        {
            if ((_contestLine -= dt) <= 0f)
            {
                _contestLine = 24f;
                EventBus.Notify("core_contested", "They're on my core - the upload is slowing! Push them back!");
            }
        }

        // glitch shift — Lyra's cyan builds while the hold runs clean, drains while contested or while the Apex Guard lives
        float target = !_hold.Holding && mc.IsObjectiveComplete(HoldObjectiveId) ? (Apex?.IsAlive == true ? 0.2f : 1f)
            : !Anchored ? 0.5f
            : Contested ? 0.1f
            : 0.9f;
        // At 0.6 per second, a full swing from 0.1 to 0.9 takes about 1.3 s, so lighting eases
        // rather than snapping.
        _shift = Mathf.MoveToward(_shift, target, dt * 0.6f);
        ApplyLight();

        // the upload completed - ARCHON's last card
        if (Apex == null && mc.IsObjectiveComplete(HoldObjectiveId)) SpawnApex(mc);
    }

    private void TakeTheJack(MissionController mc)
    {
        var p = _jack!.GlobalPosition;
        // The 2.2 unit arrival radius is the only gate; a move order is reissued whenever the
        // anchor drops out of Move, so a player's order is overridden.
        if (_anchor!.GlobalPosition.DistanceTo(p) > 2.2f)
        {
            if (_anchor.CurrentOrder != AgentOrder.Move && _anchor.IsAlive) _anchor.IssueMoveOrder(p);
            return;
        }
        Anchored = true;
        _anchor.AnchorPoint = p;
        global::CortexZero.Vfx.VfxFactory.NeuralPulse(GetTree().CurrentScene, p + Vector3.Up * 0.5f, LyraCyan, 6f);
        EventBus.Lyra(AnchorCallsign + "'s hand is on the jack - I'm in. Don't let go, Commander. Everyone else: keep them off us.", "LYRA");
    }

    private void SpawnApex(MissionController mc)
    {
        var spawn = GetNodeOrNull<Node3D>(ApexSpawnPath);
        if (spawn == null) return;
        var scene = GD.Load<PackedScene>("res://scenes/entities/enemies/AresSiegeMech.tscn");
        if (scene?.Instantiate() is not GuardBrain boss) return;
        boss.Name = "ApexGuard";
        boss.DisplayName = "ARCHON Apex Guard";
        boss.BossHealth = ApexHealth;
        boss.ThreatScalesHealth = false;
        boss.BossRoleText = "ARCHON'S LAST LINE · APEX CYBORG GUARD";
        boss.BossStatusText = "IT WANTS THE JACK · stop it before it reaches Vance";
        // outcome objective - completed when the boss is neutralized
        boss.ObjectiveOnNeutralized = GuardObjectiveId;
        boss.AlarmResponseRadius = 400f;
        boss.AimedShotSeconds = 1.4f;
        boss.VolleyRounds = 5;
        boss.SiegeBossPhases = true;
        EnemyDeployment.Place(mc, boss, spawn.GlobalPosition);
        boss.IssueAssault(_jack!.GlobalPosition);
        Apex = boss;

        var overlay = GetTree().CurrentScene?.FindChild("SafeArea", true, false) as Control;
        // The BossBar name check keeps a second bar from being added if one already exists under
        // SafeArea.
        if (overlay?.GetNodeOrNull("BossBar") == null) overlay?.AddChild(new UI.BossBar { Name = "BossBar", Boss = boss });
        global::CortexZero.Vfx.VfxFactory.Explosion(GetTree().CurrentScene, spawn.GlobalPosition, 2f);
        AudioManager.Instance?.Play("alarm", -2f, 0.03f, 0.05f);
        EventBus.Lyra("ARCHON's last card - an Apex Guard, straight out of the core vault. It's coming for the jack. Bring it down!", "LYRA");
    }

    private void ApplyLight()
        => MissionLighting.GlitchingOver = (Colors.White * (1f - _shift) + LyraCyan * _shift);
}
