/*
 * Runs a timed defense around shared per-frame state. _Process waits for one of three arm
 * triggers, then ArmAllies spawns allies from the trooper scene, starts the countdown and sets the
 * first wave attempt six seconds out. After that, each frame may pick a landing pad in rotation
 * and telegraph it for ArrivalWarningSeconds, and LandWave places troopers there unless the pad
 * has left LandingGroup. _pendingPad links scheduling to landing, and a new wave is scheduled only
 * while it is null, so at most one wave waits at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;

namespace CortexZero.World;

/// <summary>
/// A timed hold-out. Completing the arm objective, a terminal signal or an
/// immediate start spawns allied fighters and starts the countdown. Every few
/// seconds one gunship landing announces itself, then troopers land there and
/// assault. Sealing a landing cancels its team. When the countdown runs out
/// the hold objective is complete.
/// </summary>
public partial class HoldOutDirector : Node, ITerminalSignalReceiver
{
    [Export] public bool StartImmediately { get; set; }
    [Export] public string LinkGroup { get; set; } = "";
    [Export] public string ArmObjectiveId { get; set; } = "arm";
    [Export] public string HoldObjectiveId { get; set; } = "hold";
    [Export] public string DefenseLabel { get; set; } = "";
    // Point the landed troopers assault when AssaultDefensePosition is set;
    // the move target sits here plus DefenseMarkerOffset.
    [Export] public Vector3 DefensePosition { get; set; }
    [Export] public Vector3 DefenseMarkerOffset { get; set; }
    // Send landed troopers at the defense position instead of their landing.
    [Export] public bool AssaultDefensePosition { get; set; }
    [Export] public Vector3 AlternateDefensePosition { get; set; }
    [Export] public bool AlternateFronts { get; set; }
    /// <summary>
    /// A new wave is scheduled only while fewer than this minus two attackers live; the default 12
    /// stops scheduling at 10.
    /// </summary>
    [Export] public int MaxActiveTroopers { get; set; } = 12;
    /// <summary>
    /// Caps TroopersDeployed over the whole hold; the wave that reaches the cap is cut to whatever
    /// remains.
    /// </summary>
    [Export] public int TotalTrooperBudget { get; set; } = 30;
    /// <summary>
    /// Splits the hold into thirds by Remaining: the last third lands WaveSize + 1, and from the
    /// middle third on the second trooper carries the suppressor.
    /// </summary>
    [Export] public bool PhasedAssault { get; set; }
    /// <summary>
    /// Keeps waves coming after the countdown ends, and also past the last eight seconds.
    /// </summary>
    [Export] public bool ContinueUntilLandingsSealed { get; set; }
    // Telegraph window before a wave lands (seconds).
    [Export] public float ArrivalWarningSeconds { get; set; } = 5f;
    /// <summary>
    /// Counts only troopers placed by LandWave, not allies.
    /// </summary>
    public int TroopersDeployed { get; private set; }

    /// <summary>
    /// Read-only view of the pending wave: its pad and the seconds left before it lands.
    /// </summary>
    public bool WavePending => _pendingPad is not null;
    public Marker3D? PendingEntry => _pendingPad;
    public float ArrivalSeconds => _arrival;
    private Marker3D? _pendingPad;
    private float _arrival;
    /// <summary>
    /// Living attackers from landed waves; compared against MaxActiveTroopers when scheduling.
    /// </summary>
    private readonly List<GuardBrain> _attackers = new();
    [Export] public float HoldSeconds { get; set; } = 90f;
    [Export] public float WaveInterval { get; set; } = 20f;
    [Export] public int WaveSize { get; set; } = 4;
    [Export] public int AllyCount { get; set; } = 10;
    [Export] public string AllyName { get; set; } = "Unbound Fighter";
    [Export] public string AllyWeaponId { get; set; } = "pkd_blaster";
    // Spawned allies hold their marks instead of assaulting.
    [Export] public bool AlliesHoldPositions { get; set; }
    [Export] public string AllySpawnGroup { get; set; } = "ally_spawn";
    [Export] public string LandingGroup { get; set; } = "gunship_landing";
    // Lines spoken when the allies are armed, when the hold starts and when
    // it is done.
    [Export(PropertyHint.MultilineText)] public string ArmLine { get; set; } = "";
    [Export(PropertyHint.MultilineText)] public string HoldLine { get; set; } = "";
    [Export(PropertyHint.MultilineText)] public string DoneLine { get; set; } = "";

    public bool AlliesArmed { get; private set; }
    public bool Holding { get; private set; }
    public float Remaining { get; private set; }
    public int WavesLanded { get; private set; }
    /// <summary>
    /// Scales only the hold countdown; wave intervals and arrival warnings run on unscaled delta.
    /// </summary>
    public float TimeScale { get; set; } = 1f;
    /// <summary>
    /// _nextWave counts down to the next scheduling attempt; _tick limits objective progress
    /// updates to once per second.
    /// </summary>
    float _nextWave, _tick;
    PackedScene? _trooper;
    bool _signalled;

    public override void _Ready()
    {
        // One scene serves allies and attackers; if it fails to load, no allies spawn and LandWave
        // returns without landing.
        _trooper = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        // The move target is added to the parent deferred, after the parent
        // has finished setting up its children.
        if (!string.IsNullOrEmpty(DefenseLabel))
            GetParent().CallDeferred(Node.MethodName.AddChild, new MissionMoveTarget
            {
                Name = "DefenseTarget",
                DisplayName = DefenseLabel,
                Position = DefensePosition + DefenseMarkerOffset,
                Available = () => Holding && MissionController.Current?.IsObjectiveComplete(HoldObjectiveId) != true,
                Hint = () => $"defend this position · hold for {Mathf.CeilToInt(Remaining)}s",
            });
    }

    /// <summary>
    /// Only latches a flag; arming happens on the next _Process while the mission is running.
    /// </summary>
    public void OnTerminalSignal(HackableTerminal terminal) => _signalled = true;

    public override void _Process(double delta)
    {
        var mc = MissionController.Current;
        if (mc is null || mc.IsFinished) return;
        if (!AlliesArmed && (mc.IsObjectiveComplete(ArmObjectiveId) || _signalled
                || (StartImmediately && MissionController.IsNavigationReady)))
            ArmAllies(mc);
        // After the countdown ends, processing stops unless allies were armed and
        // ContinueUntilLandingsSealed is set.
        if (!Holding && !(AlliesArmed && ContinueUntilLandingsSealed)) return;
        float dt = (float)delta;
        if (Holding) Remaining -= dt * TimeScale;

        // Drops freed, dead or converted attackers, so the count reflects live opposition.
        _attackers.RemoveAll(g => !GodotObject.IsInstanceValid(g) || !g.IsAlive || g.Faction != Faction.Concordance);

        if (_pendingPad is not null)
        {
            // A freed pad drops the wave without any notice.
            if (!GodotObject.IsInstanceValid(_pendingPad)) _pendingPad = null;
            else if (!_pendingPad.IsInGroup(LandingGroup))
            {
                // A pad counts as sealed once it leaves LandingGroup; WavesLanded is unchanged, so
                // this key carries the same number as the matching inbound notice.
                EventBus.Notify("boarding", $"{_pendingPad.Name.ToString().Replace('_', ' ')} sealed. Incoming boarding team canceled.", _pendingPad.Name, $"canceled:{WavesLanded}", LyraPriority.Tactical, 20f, "");
                _pendingPad = null;
            }
            else if ((_arrival -= dt) <= 0f)
            {
                // The arrival countdown advances only while the pad is still valid and still a
                // landing.
                LandWave(mc);
            }
        }

        _nextWave -= dt;
        // With Remaining at 8 or less and ContinueUntilLandingsSealed off, no new wave is
        // scheduled, though a pending one still lands.
        if (_nextWave <= 0f && _pendingPad is null && (Remaining > 8f || ContinueUntilLandingsSealed)
            && TroopersDeployed < TotalTrooperBudget && _attackers.Count < MaxActiveTroopers - 2)
        {
            var pads = GetTree().GetNodesInGroup(LandingGroup).OfType<Marker3D>().ToList();
            if (pads.Count > 0)
            {
                // Tries the pads starting at WavesLanded modulo the pad count; with 3 pads and 4
                // waves landed it tries pads 1, 2, 0 and keeps the first that CanArrive accepts,
                // or null if none does.
                _pendingPad = Enumerable.Range(0, pads.Count)
                    .Select(i => pads[(WavesLanded + i) % pads.Count])
                    .FirstOrDefault(p => EnemyDeployment.CanArrive(mc, p.GlobalPosition, _attackers.Count, WaveSize, MaxActiveTroopers));
                if (_pendingPad is not null)
                {
                    _arrival = ArrivalWarningSeconds;
                    EventBus.Notify("boarding",
                        $"Boarders approaching {_pendingPad.Name.ToString().Replace('_', ' ')}. {ArrivalWarningSeconds:0}s - cover that lane or seal the entry!",
                        _pendingPad.Name, $"inbound:{WavesLanded}", LyraPriority.Tactical, 20f, "");
                    VfxFactory.NeuralPulse(GetTree().CurrentScene, _pendingPad.GlobalPosition,
                        new Color("#FF9E00"), 3f, 1f);
                }
            }
            // Resets even when no pad qualified, so the next try waits a full WaveInterval.
            _nextWave = WaveInterval;
        }

        if ((_tick -= dt) <= 0f)
        {
            _tick = 1f;
            var o = mc.Objectives.FirstOrDefault(o => o.Id == HoldObjectiveId);
            if (o is not null)
            {
                // Rounds up and clamps at zero, so 0.2 seconds left shows as 1s.
                o.Progress = $"{Mathf.CeilToInt(Mathf.Max(Remaining, 0f))}s";
                EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged);
            }
        }

        // Holding goes false here, so the objective completes only once.
        if (Holding && Remaining <= 0f)
        {
            Holding = false;
            mc.CompleteObjective(HoldObjectiveId);
            if (!string.IsNullOrWhiteSpace(DoneLine)) EventBus.Lyra(DoneLine);
        }
    }

    void ArmAllies(MissionController mc)
    {
        AlliesArmed = true;
        var living = mc.Squad?.LivingAgents.ToList() ?? new List<EnforcerAgent>();
        var beds = GetTree().GetNodesInGroup(AllySpawnGroup).OfType<Marker3D>().ToList();
        mc.FindChild("EnemyRoot", true, false);
        // Without a spawn marker or a living squad agent no ally spawns, but the hold still
        // starts.
        for (int i = 0; i < AllyCount && beds.Count > 0 && living.Count > 0 && _trooper is not null; i++)
        {
            if (_trooper.Instantiate() is not GuardBrain ally) continue;
            ally.Name = $"Unbound{i}";
            ally.DisplayName = AllyName;
            ally.WeaponId = AllyWeaponId;
            ally.SpawnAsAlly = true;
            ally.Duty = AlliesHoldPositions ? GuardDuty.Hold : GuardDuty.Assault;
            EnemyDeployment.Place(mc, ally,
                beds[i % beds.Count].GlobalPosition + new Vector3((i / beds.Count) * 1.2f, 0, 0));
            // Allies are bound to living agents round-robin.
            ally.JoinAsAlly(living[i % living.Count]);
        }
        if (!string.IsNullOrWhiteSpace(ArmLine)) EventBus.Lyra(ArmLine);
        Holding = true;
        Remaining = HoldSeconds;
        // The first wave attempt comes six seconds after arming, whatever WaveInterval is.
        _nextWave = 6f;
        if (!string.IsNullOrWhiteSpace(HoldLine)) EventBus.Lyra(HoldLine);
        // The alarm sounds at the first living agent, or at the origin if there is none.
        EventBus.RaiseAlarm(mc.Squad?.LivingAgents.FirstOrDefault()?.GlobalPosition ?? Vector3.Zero);
    }

    void LandWave(MissionController mc)
    {
        var pad = _pendingPad;
        if (pad is null || _trooper is null) return;
        // With HoldSeconds 90, Remaining 50 gives phase 1 and Remaining 20 gives phase 2; once the
        // countdown has run out, every wave is phase 2.
        int phase = PhasedAssault ? (Remaining < HoldSeconds / 3f ? 2 : Remaining < HoldSeconds * 2f / 3f ? 1 : 0) : 0;
        int desired = phase == 2 ? WaveSize + 1 : WaveSize;
        // With 2 troopers left in the budget and WaveSize 4, the wave is 2.
        int n = Mathf.Min(desired, TotalTrooperBudget - TroopersDeployed);
        if (n <= 0)
        {
            _pendingPad = null;
            return;
        }
        // Rechecks with the real wave size; on refusal _nextWave is zeroed so scheduling retries
        // on the next frame.
        if (!EnemyDeployment.CanArrive(mc, pad.GlobalPosition, _attackers.Count, n, MaxActiveTroopers))
        {
            _pendingPad = null;
            _nextWave = 0f;
            return;
        }
        _pendingPad = null;
        // Incremented before use, so the first wave is 1 and the heavy trooper appears from the
        // second wave on.
        WavesLanded++;
        // With AlternateFronts, even-numbered waves assault the alternate position.
        var contested = (AlternateFronts && WavesLanded % 2 == 0) ? AlternateDefensePosition : DefensePosition;
        for (int i = 0; i < n; i++)
        {
            if (_trooper.Instantiate() is not GuardBrain g) continue;
            g.Name = $"Gunship{WavesLanded}_{i}";
            g.DisplayName = "Gunship Trooper";
            g.IsHeavy = i == 0 && WavesLanded >= 2;
            g.WeaponId = (i == 1 && phase > 0) ? "concordance_suppressor" : "concordance_rifle";
            g.Duty = GuardDuty.Assault;
            // Centers the troopers along X at 1.4 spacing and steps odd ones 1.2 along Z; n = 4
            // gives X of -2.1, -0.7, 0.7 and 2.1.
            var land = pad.GlobalPosition + new Vector3((i - (n - 1) * 0.5f) * 1.4f, 0, (i % 2) * 1.2f);
            EnemyDeployment.Place(mc, g, land);
            g.IssueAssault(AssaultDefensePosition ? contested : pad.GlobalPosition);
            _attackers.Add(g);
            TroopersDeployed++;
        }
        VfxFactory.NeuralPulse(GetTree().CurrentScene, pad.GlobalPosition + Vector3.Up * 0.2f,
            new Color("#FF1E42"), 4f, 0.8f);
        AudioManager.Instance?.Play("alarm", -6f, 0f, 3f);
        EventBus.Notify("boarding", $"Gunship down on the {pad.Name.ToString().Replace('_', ' ')} - {n} troopers{(WavesLanded >= 2 ? ", one heavy" : "")}!", pad.Name, $"arrived:{WavesLanded}", LyraPriority.Tactical, 20f, "");
        // Raises the alarm where this wave was sent: the contested position or its own pad.
        EventBus.RaiseAlarm(AssaultDefensePosition ? contested : pad.GlobalPosition, null);
    }
}
