using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Squad;

namespace CortexZero.World;

/// <summary>
/// Root of every mission scene: the objective checklist, the navmesh bake, the district alarm with
/// its camera responses and lockdown waves, the clock, extraction, and the result the campaign banks.
/// </summary>
public partial class MissionController : Node3D
{
    /// <summary>Alarm levels as the ints AlarmLevel reports (the HUD's cyan, amber and red).</summary>
    public static class AlarmState { public const int Green = 0, Amber = 1, Red = 2; }

    /// <summary>Grenade support a scripted run may lend Vesper; no mission provides one, so it stays null.</summary>
    public interface IGrenadeSupport { void ThrowGrenade(Vector3 target); }

    [Signal] public delegate void MissionFinishedEventHandler(bool success);
    [Signal] public delegate void NavigationReadyEventHandler();

    private const string GuardScenePath = "res://scenes/entities/enemies/ConcordanceGuard.tscn";
    private const float AlarmPenaltySeconds = 45f;
    // An alarm holds the district red this long even when no guard is fighting or searching.
    private const float AlarmHoldSeconds = 20f;
    // A body found in a sector that raised an alarm this recently is part of the same incident.
    private const float IncidentSeconds = 45f;
    private const float WaveInterval = 60f;
    private const int MaxReinforcements = 12;
    private const int MaxCameraSquads = 2;
    // Missions without an extraction zone end a moment after the final objective, so it is seen.
    private const float SuccessDelay = 3f;

    public static MissionController Current { get; private set; }
    public static bool IsNavigationReady { get; private set; }

    /// <summary>Set in the scene only for levels launched directly; otherwise GameManager's active mission.</summary>
    [Export] public MissionResource Mission { get; set; }
    [Export] public string ExtractionObjectiveId { get; set; } = "extract";
    /// <summary>Comma-separated callsigns that stay behind: not needed inside the extraction zone.</summary>
    [Export] public string ExtractionExcludes { get; set; } = "";
    /// <summary>When set, any civilian death fails the mission with this reason.</summary>
    [Export] public string CivilianDeathFailReason { get; set; } = "";
    [Export] public int ReinforcementWaves { get; set; } = 2;
    [Export] public float FirstWaveDelay { get; set; } = 60f;
    [Export] public int WaveSize { get; set; } = 4;
    [Export] public float CameraDispatchDelay { get; set; } = 12f;
    [Export] public float CameraDispatchCooldown { get; set; } = 30f;

    public IReadOnlyList<MissionObjective> Objectives => _objectives;
    public ExtractionZone Extraction { get; private set; }
    public SquadManager Squad => _squad ??= this.Descendants<SquadManager>().FirstOrDefault();
    public IGrenadeSupport VesperEquipment => null;
    public bool IsFinished { get; private set; }
    public MissionResult Result { get; private set; }
    public int AlarmLevel { get; private set; }
    public int AlarmsRaised { get; private set; }
    public float Elapsed { get; private set; }
    public float? TimeRemaining => Mission is { TimeLimitSeconds: > 0f } m
        ? Mathf.Max(0f, m.TimeLimitSeconds - Elapsed - AlarmsRaised * AlarmPenaltySeconds) : null;
    /// <summary>The mission opened paused on its briefing and has not run a moment yet.</summary>
    public bool IsOperationWaiting => !IsFinished && GetTree().Paused && Elapsed == 0f;
    public bool RequiredObjectivesComplete =>
        _objectives.Where(o => !o.Optional && o.Id != ExtractionObjectiveId).All(o => o.Completed);
    public int WavesSent { get; private set; }
    public int CameraSquadsSent { get; private set; }
    /// <summary>Gate of the camera response squad on its way, or null.</summary>
    public Node3D CameraResponseEntry { get; private set; }
    public float CameraResponseSeconds => Mathf.Max(0f, _cameraTicket);

    private List<MissionObjective> _objectives = new();
    private readonly Dictionary<string, HashSet<string>> _parts = new();
    private SquadManager _squad;
    private NavigationRegion3D _region;
    private EncounterZone[] _zones;
    private bool _baking, _rebake;
    private readonly List<(Vector3 Post, EncounterZone Zone)> _posts = new();
    private readonly Dictionary<string, float> _incidents = new();
    private int _kills, _subdued, _civiliansLost, _overrides;
    private float _alarmHold, _successDelay = SuccessDelay;
    private float? _lockdownAt;
    private Vector3 _lastAlarm;
    private readonly List<GuardBrain> _lockdownGuards = new();
    private readonly List<List<GuardBrain>> _cameraSquads = new();
    private float _cameraTicket, _cameraCooldown;
    private Vector3 _cameraSighting;

    private EncounterZone[] Zones => _zones ??= this.Descendants<EncounterZone>().ToArray();

    public override void _EnterTree()
    {
        // Set before any child's _Ready: guards register their alert posts from there.
        Current = this;
        IsNavigationReady = false;
        Mission ??= GameManager.Instance?.ActiveMission;
        // "?id::Text": a leading '?' marks an optional objective.
        _objectives = (Mission?.Objectives ?? Array.Empty<string>()).Select(s =>
        {
            var p = s.Split("::", 2);
            return new MissionObjective(p[0].TrimStart('?'), p[^1], p[0].StartsWith('?'));
        }).ToList();
        EventBus.Instance.AlarmRaised += OnAlarmRaised;
        EventBus.Instance.EntityNeutralized += OnEntityNeutralized;
        EventBus.Instance.TargetOverridden += OnTargetOverridden;
    }

    public override void _ExitTree()
    {
        EventBus.Instance.AlarmRaised -= OnAlarmRaised;
        EventBus.Instance.EntityNeutralized -= OnEntityNeutralized;
        EventBus.Instance.TargetOverridden -= OnTargetOverridden;
        if (Current != this) return;
        Current = null;
        IsNavigationReady = false;
    }

    public override void _Ready()
    {
        Extraction = this.Descendants<ExtractionZone>().FirstOrDefault();
        _region = this.Descendants<NavigationRegion3D>().FirstOrDefault();
        if (_region != null) _region.BakeFinished += OnBakeFinished;
        if (Mission != null)
        {
            AudioManager.Instance?.SetMissionMusic(Mission.StealthMusic, Mission.CombatMusic);
            AudioManager.Instance?.SetAmbience(Mission.AmbiencePrimary,
                string.IsNullOrEmpty(Mission.AmbienceSecondary) ? null : Mission.AmbienceSecondary);
        }
        // Deferred so the squad has spawned its agents before navigation is reported ready.
        CallDeferred(MethodName.Bake);
    }

    // --- Navigation ---

    /// <summary>Rebake after walkable geometry changed; requests during a bake are merged into one more bake.</summary>
    public static void RequestNavigationRebake() => Current?.CallDeferred(MethodName.Bake);

    private void Bake()
    {
        if (_region == null) { OnBakeFinished(); return; }
        if (_baking) { _rebake = true; return; }
        _baking = true;
        _region.BakeNavigationMesh();
    }

    private void OnBakeFinished()
    {
        _baking = false;
        if (_rebake) { _rebake = false; Bake(); }
        if (IsNavigationReady) return;
        IsNavigationReady = true;
        EmitSignal(SignalName.NavigationReady);
        // The ambient crowd needs the baked streets to pick spawn points from.
        foreach (var crowd in this.Descendants<CrowdSimulationManager>().ToList()) crowd.Spawn();
    }

    // --- Objectives ---

    public bool IsObjectiveComplete(string id) => _objectives.FirstOrDefault(o => o.Id == id)?.Completed ?? false;

    /// <summary>Completes an objective once; unknown ids and repeats do nothing.</summary>
    public void CompleteObjective(string id)
    {
        var objective = _objectives.FirstOrDefault(o => o.Id == id);
        if (objective == null || objective.Completed) return;
        objective.Completed = true;
        // Stolen dispatch codes hold back the lockdown's first wave.
        if (id == "dispatch") FirstWaveDelay += 30f;
        EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectiveCompleted, id, objective.Text);
        EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged);
    }

    /// <summary>Credits one named part of a multi-part objective; a part counts once, all parts complete it.</summary>
    public void CompleteObjectivePart(string id, string part, int parts)
    {
        var objective = _objectives.FirstOrDefault(o => o.Id == id);
        if (objective == null || objective.Completed) return;
        if (!_parts.TryGetValue(id, out var done)) _parts[id] = done = new HashSet<string>();
        if (!done.Add(part)) return;
        objective.Progress = $"{done.Count}/{parts}";
        if (done.Count >= parts) CompleteObjective(id);
        else EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged);
    }

    public int ObjectivePartsDone(string id) => _parts.TryGetValue(id, out var done) ? done.Count : 0;

    // --- The mission clock, alarm and end ---

    public override void _Process(double delta)
    {
        // Nothing runs until the units can move.
        if (IsFinished || !IsNavigationReady) return;
        float dt = (float)delta;
        Elapsed += dt;
        UpdateAlarm(dt);
        UpdateLockdown();
        UpdateCameraDispatch(dt);
        if (TimeRemaining <= 0f) { EndMission(false, "Reinforcements sealed the district."); return; }
        // Downed agents don't count: nobody is left to revive them.
        if (Squad is { } squad && squad.Agents.Count > 0 && !squad.LivingAgents.Any())
        {
            EndMission(false, "The squad was wiped out.");
            return;
        }
        bool ready = RequiredObjectivesComplete;
        if (Extraction == null)
        {
            if (ready && _objectives.Any(o => !o.Optional) && (_successDelay -= dt) <= 0f)
                EndMission(true, "Mission objectives complete.");
            return;
        }
        if (Extraction.IsArmed != ready) Extraction.SetArmed(ready);
        var team = Squad?.LivingAgents.Where(a => !StaysBehind(a)).ToList();
        if (!ready || team is not { Count: > 0 } || !team.All(Extraction.ContainsAgent)) return;
        // Completed first: directors award extraction bonuses from its ObjectiveCompleted.
        CompleteObjective(ExtractionObjectiveId);
        // Leaving with no alarm earns the quiet bonus; Paper Ghosts keeps its own stricter rule for it.
        if (AlarmsRaised == 0 && !this.Descendants<PaperGhostsDirector>().Any()) CompleteObjective("quiet");
        EndMission(true, "The squad extracted.");
    }

    /// <summary>An agent named in ExtractionExcludes: extraction doesn't wait for it.</summary>
    public bool StaysBehind(EnforcerAgent agent) => Lists(ExtractionExcludes, agent.Callsign);

    /// <summary>Ends the mission once: builds the result, banks it and leaves the tree paused on the debrief.</summary>
    public void EndMission(bool success, string reason)
    {
        if (IsFinished) return;
        IsFinished = true;
        // "Civilian casualties: none" is earned by a win without a civilian death.
        if (success && _civiliansLost == 0) CompleteObjective("none");
        int credits = success ? (Mission?.CreditsReward ?? 0) + MissionRating.Bonus(MissionRating.Of(AlarmsRaised, _kills)) : 0;
        Result = new MissionResult(Mission?.Id ?? "", success, reason, Elapsed, _kills, _subdued,
            _civiliansLost, _overrides, AlarmsRaised, credits);
        GameManager.Instance?.CompleteMission(Result);
        GetTree().Paused = true;
        EventBus.Instance.EmitSignal(EventBus.SignalName.MissionEnded, success, reason);
        EmitSignal(SignalName.MissionFinished, success);
    }

    private void OnEntityNeutralized(Node3D entity, int faction, bool lethal)
    {
        if (IsFinished) return;
        switch ((Faction)faction)
        {
            case Faction.Player: break;
            case Faction.Civilian:
                if (!lethal) break;
                _civiliansLost++;
                if (!string.IsNullOrEmpty(CivilianDeathFailReason)) EndMission(false, CivilianDeathFailReason);
                break;
            default:
                if (lethal) _kills++; else _subdued++;
                break;
        }
    }

    private void OnTargetOverridden(Node3D target) => _overrides++;

    private void OnAlarmRaised(Vector3 position, Node3D suspect)
    {
        if (IsFinished) return;
        _incidents[EventBus.IncidentAt(position)] = Elapsed;
        _lastAlarm = position;
        _alarmHold = AlarmHoldSeconds;
        _lockdownAt ??= Elapsed;
        // A repeat while the district is already red is the same alarm.
        if (AlarmLevel < AlarmState.Red) AlarmsRaised++;
        SetAlarmLevel(AlarmState.Red);
    }

    private void UpdateAlarm(float dt)
    {
        _alarmHold -= dt;
        var guards = GetTree().GetNodesInGroup("guards").OfType<GuardBrain>()
            .Where(g => g.IsAlive && g.Faction == Faction.Concordance).ToList();
        // Red until the fight and its search are over; amber while anyone is suspicious.
        SetAlarmLevel(_alarmHold > 0f || guards.Any(g => g.State is GuardState.Combat or GuardState.Search) ? AlarmState.Red
            : guards.Any(g => g.State is GuardState.Suspicious or GuardState.Investigate) ? AlarmState.Amber
            : AlarmState.Green);
    }

    private void SetAlarmLevel(int level)
    {
        if (level == AlarmLevel) return;
        AlarmLevel = level;
        EventBus.Instance.EmitSignal(EventBus.SignalName.AlarmLevelChanged, level);
    }

    public bool IsIncidentActive(Vector3 position) =>
        _incidents.TryGetValue(EventBus.IncidentAt(position), out var at) && Elapsed - at < IncidentSeconds;

    // --- Alert sectors ---

    public EncounterZone EncounterAt(Vector3 position) => Zones.FirstOrDefault(z => z.Contains(position));

    /// <summary>Guards report their spawn posts; a post inside an encounter claims its surroundings for that compound.</summary>
    public void RegisterAlertPost(Vector3 post)
    {
        if (EncounterAt(post) is { } zone) _posts.Add((post, zone));
    }

    /// <summary>
    /// The encounter a point belongs to: the zone holding it, else the zone of the nearest zoned guard post
    /// (the authored watershed). Null in a level without zoned posts: there every alarm reaches everyone.
    /// </summary>
    private EncounterZone SectorAt(Vector3 position) =>
        EncounterAt(position) ?? (_posts.Count == 0 ? null
            : _posts.MinBy(p => new Vector2(p.Post.X - position.X, p.Post.Z - position.Z).LengthSquared()).Zone);

    // Home is where the guard was authored, not where the fight has taken him.
    private string HomeOf(GuardBrain guard) =>
        string.IsNullOrEmpty(guard.EncounterId) ? SectorAt(guard.PostPosition)?.EncounterId ?? "" : guard.EncounterId;

    private static bool Lists(string links, string id) =>
        links.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(id);

    public bool SharesAlertSector(Vector3 home, Vector3 incident)
    {
        EncounterZone a = SectorAt(home), b = SectorAt(incident);
        return a == null || b == null || a == b;
    }

    /// <summary>A guard answers gunfire and alarms in its own compound or one whose response links name it.</summary>
    public bool CanRespond(GuardBrain guard, Vector3 position)
    {
        var zone = SectorAt(position);
        string home = HomeOf(guard);
        return home == "" || zone == null || zone.EncounterId == home || Lists(zone.ResponseLinks, home);
    }

    /// <summary>Linked compounds hear the alarm over the radio (unless its comms are jammed) and stand ready.</summary>
    public bool ReceivesRadioWarning(GuardBrain guard, Vector3 position)
    {
        var zone = SectorAt(position);
        string home = HomeOf(guard);
        if (zone == null || zone.CommsDisabled || home == "") return false;
        return Lists(zone.AwarenessLinks, home)
            || zone.CommsGroup != "" && Zones.Any(z => z.EncounterId == home && z.CommsGroup == zone.CommsGroup);
    }

    // --- Reinforcements ---

    private Marker3D FarthestGate()
    {
        var from = Squad?.LivingAgents.FirstOrDefault()?.GlobalPosition ?? GlobalPosition;
        return GetTree().GetNodesInGroup("reinforcement_spawn").OfType<Marker3D>()
            .OrderByDescending(m => m.GlobalPosition.DistanceSquaredTo(from)).FirstOrDefault();
    }

    /// <summary>Stages WaveSize guards at the gate, or none when EnemyDeployment refuses the arrival.</summary>
    private List<GuardBrain> Deploy(Node3D gate, string prefix, int active)
    {
        if (!EnemyDeployment.CanArrive(this, gate.GlobalPosition, active, WaveSize, MaxReinforcements)) return null;
        var scene = GD.Load<PackedScene>(GuardScenePath);
        var squad = new List<GuardBrain>();
        for (int i = 0; i < WaveSize; i++)
        {
            var guard = scene.Instantiate<GuardBrain>();
            guard.Name = prefix + i;
            // Rows of two, 1.6 m apart: a wave of four stands within 1.2 m of the gate.
            EnemyDeployment.Place(this, guard, gate.GlobalPosition + new Vector3(i % 2 - 0.5f, 0f, i / 2 - 0.5f) * 1.6f);
            squad.Add(guard);
        }
        return squad;
    }

    /// <summary>The first alarm starts the lockdown: waves arrive FirstWaveDelay later, then every WaveInterval.</summary>
    private void UpdateLockdown()
    {
        if (_lockdownAt is not { } start || WavesSent >= ReinforcementWaves
            || Elapsed < start + FirstWaveDelay + WavesSent * WaveInterval || FarthestGate() is not { } gate) return;
        _lockdownGuards.RemoveAll(g => !IsInstanceValid(g) || !g.IsAlive);
        var wave = Deploy(gate, $"Reinforcement{WavesSent + 1}_", _lockdownGuards.Count);
        if (wave == null) return;
        foreach (var guard in wave) guard.IssueAssault(_lastAlarm);
        _lockdownGuards.AddRange(wave);
        WavesSent++;
    }

    /// <summary>
    /// A camera sighting opens a ticket: a squad walks in from the farthest gate after CameraDispatchDelay.
    /// Sightings while it is pending join it; none are taken during the cooldown or with two squads still standing.
    /// </summary>
    public bool RequestCameraDispatch(Vector3 sighting)
    {
        var gate = FarthestGate();
        if (gate == null) return false;
        if (CameraResponseEntry != null) { _cameraSighting = sighting; return true; }
        _cameraSquads.RemoveAll(s => !s.Any(g => IsInstanceValid(g) && g.IsAlive));
        if (_cameraCooldown > 0f || _cameraSquads.Count >= MaxCameraSquads) return false;
        CameraResponseEntry = gate;
        _cameraSighting = sighting;
        _cameraTicket = CameraDispatchDelay;
        _cameraCooldown = CameraDispatchCooldown;
        EventBus.Notify("camera", $"Camera called it in: response squad through {gate.Name.ToString().Replace('_', ' ')} in {Mathf.CeilToInt(CameraDispatchDelay)}s.",
            EventBus.IncidentAt(sighting), "dispatch", LyraPriority.Tactical, 20f);
        return true;
    }

    private void UpdateCameraDispatch(float dt)
    {
        _cameraCooldown -= dt;
        if (CameraResponseEntry == null || (_cameraTicket -= dt) > 0f) return;
        // A gate sealed during the warning cancels the squad.
        if (!CameraResponseEntry.IsInGroup("reinforcement_spawn")) { CameraResponseEntry = null; return; }
        // The ticket stays open until the squad can actually be staged.
        int active = _cameraSquads.Sum(s => s.Count(g => IsInstanceValid(g) && g.IsAlive));
        var squad = Deploy(CameraResponseEntry, $"CameraResponse{CameraSquadsSent + 1}_", active);
        if (squad == null) return;
        foreach (var guard in squad) guard.Investigate(_cameraSighting, urgent: true);
        _cameraSquads.Add(squad);
        CameraSquadsSent++;
        CameraResponseEntry = null;
    }
}
