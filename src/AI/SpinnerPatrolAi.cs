/*
 * Drives an airborne patrol unit that flies a looped route at a fixed altitude, sweeps a
 * searchlight over the ground, and builds suspicion against lit agents until it switches to
 * hunting. Each physics frame the current state's update moves the craft and sets BeamGroundPoint.
 * UpdateSearchlight then aims the light and beam at the floor under that point, scores agents
 * inside it, and may raise an alarm. Alarms from the event bus can also start a hunt through
 * OnAlarm. Once Health reports neutralization, the craft falls, and on impact it damages targets
 * in three node groups.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using CortexZero.World;

namespace CortexZero.AI;

/// <summary>
///     Aerial patrol platform. Cruises the district on its route, sweeping a searchlight
///     ahead of it. Operators caught in the beam with weapons drawn, inside a restricted
///     zone or chipped build detection; once it locks on, the spinner HUNTS (faster),
///     orbits the suspect and reraises the district alarm. Cloaked operators and those
///     behind cover are not lit. When shot down it crashes, damaging anything near the
///     impact point. Non-lethal rounds bounce off it (ImmuneToNonLethal).
/// </summary>
public partial class SpinnerPatrolAi : Node3D, ITargetable
{
    [Export] public string ObjectiveId { get; set; } = "";
    [Export] public NodePath RoutePath { get; set; } = new();
    [Export] public float CruiseSpeed { get; set; } = 7f;
    [Export] public float HuntSpeed { get; set; } = 11f;
    [Export] public float Altitude { get; set; } = 16f;
    [Export] public float SearchRadius { get; set; } = 3.6f;
    [Export] public float DetectionRate { get; set; } = 1.1f;
    [Export] public float AlarmResponseRadius { get; set; } = 70f;

    /// <summary>
    /// Waypoints with Y forced to Altitude. It always holds at least one entry after _Ready,
    /// because _route[0] also anchors the alert sector and incident location.
    /// </summary>
    private readonly List<Vector3> _route = new();
    private int _routeIndex;
    public SpinnerState State { get; private set; } = SpinnerState.Patrol;
    public HealthAndArmor? Health { get; private set; }
    public float Suspicion { get; private set; }
    public Vector3 BeamGroundPoint { get; private set; }

    /// <summary>
    /// Counts as alive only while flying (Patrol or Hunt), so it stops responding to alarms and
    /// stops being a valid target as soon as the crash starts.
    /// </summary>
    public Faction Faction => Faction.Concordance; public bool IsAlive => Health != null && Health.IsAlive && State is SpinnerState.Patrol or SpinnerState.Hunt;
    public Vector3 AimPoint => GlobalPosition; public Node3D Body => this;

    private SpotLight3D _light = null!;
    private MeshInstance3D? _beam;
    private ShaderMaterial? _beamMaterial;
    private Node3D _model = null!;
    private Vector3 _huntPos;
    private EnforcerAgent? _huntTarget;
    /// <summary>
    /// _time accumulates frame time and drives the bob, sweep, jitter and orbit waves. _lostTimer
    /// counts seconds in Hunt without lighting the target, and _alarmPulse throttles alarm
    /// re-raises.
    /// </summary>
    private float _lostTimer, _alarmPulse, _time;
    private float _evalTimer;
    private Vector3 _velocity;
    /// <summary>
    /// Best agent from the latest 0.1 s evaluation and its per-second suspicion rate. Both persist
    /// between evaluations, so suspicion keeps climbing every frame.
    /// </summary>
    private EnforcerAgent? _candidate;
    private float _candidateRate;
    private AudioStreamPlayer3D? _engine;

    public override void _Ready()
    {
        AddToGroup("spinners");
        Health = GetNode<HealthAndArmor>("HealthAndArmor");
        Health.ImmuneToNonLethal = true;
        _light = GetNode<SpotLight3D>("Searchlight");
        _model = GetNode<Node3D>("Model");
        _beam = GetNodeOrNull<MeshInstance3D>("BeamCone");
        // TopLevel detaches the beam from the parent transform, so UpdateSearchlight can place it
        // in world space.
        if (_beam != null) { _beam.TopLevel = true; _beamMaterial = _beam.MaterialOverride as ShaderMaterial; }
        Health.Neutralized += _ => BeginCrash();
        if (!RoutePath.IsEmpty && GetNodeOrNull(RoutePath) is PatrolRoute route)
            foreach (var p in route.Points) _route.Add(p with { Y = Altitude });
        // With no usable route, the single waypoint is the start position at altitude, so the
        // craft hovers in place.
        if (_route.Count == 0) _route.Add(GlobalPosition with { Y = Altitude });
        GlobalPosition = _route[0];
        // A random phase of 0 to 10 s keeps several spinners from bobbing and sweeping in
        // lockstep.
        _time = GD.Randf() * 10f;
        EventBus.Instance.AlarmRaised += OnDistrictAlarm;
        _engine = AudioManager.Instance?.AttachLoop(this, "spinner_engine", 2f, 16f);
    }

    /// <summary>
    /// Unsubscribes from the shared bus so a freed spinner no longer receives alarm callbacks.
    /// </summary>
    public override void _ExitTree() => EventBus.Instance.AlarmRaised -= OnDistrictAlarm;

    private void OnDistrictAlarm(Vector3 position, Node3D? suspect)
    {
        // Ignores alarms only when a mission controller exists and says the sector differs. With
        // no current controller the comparison is null, not false, and the alarm is handled.
        if (MissionController.Current?.SharesAlertSector(_route[0], position) == false) return;
        OnAlarm(position, suspect);
    }

    private void OnAlarm(Vector3 position, Node3D? suspect)
    {
        if (!IsAlive || GlobalPosition.DistanceTo(position) > AlarmResponseRadius) return;
        // Announces only on the Patrol-to-Hunt transition. Repeated alarms during a hunt just
        // refresh the position and target silently.
        if (State == SpinnerState.Patrol)
            EventBus.Notify("spinner", "Spinner inbound. It's hunting the squad.", EventBus.IncidentAt(_route[0]), "hunt",
                LyraPriority.Tactical, 20f, "");
        _huntPos = position;
        if (suspect is EnforcerAgent e) _huntTarget = e;
        _lostTimer = 0f;
        State = SpinnerState.Hunt;
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        _time += dt;
        switch (State)
        {
            case SpinnerState.Patrol: UpdatePatrol(dt); break;
            case SpinnerState.Hunt: UpdateHunt(dt); break;
            // Crashing returns before the searchlight update, and Destroyed falls to default, so
            // neither state runs detection.
            case SpinnerState.Crashing: UpdateCrash(dt); return;
            default: return;
        }
        UpdateSearchlight(dt);
    }

    private void FlyToward(Vector3 target, float speed, float dt)
    {
        Vector3 to = target - GlobalPosition;
        // Desired speed drops near the target: at 4 m away it is min(7, 4*1.5) = 6. Within 0.5 m
        // it is zero, so the craft settles instead of oscillating.
        Vector3 want = to.Length() > 0.5f ? to.Normalized() * Mathf.Min(speed, to.Length() * 1.5f) : Vector3.Zero;
        _velocity = _velocity.Lerp(want, Mathf.Clamp(dt * 1.6f, 0f, 1f));
        // Velocity eases toward the desired value at dt*1.6 per frame, about 2.7% at 60 fps, and a
        // small sine bob is added on top.
        GlobalPosition += _velocity * dt + Vector3.Up * Mathf.Sin(_time * 1.3f) * 0.15f * dt;
        Vector3 flat = _velocity; flat.Y = 0f;
        if (flat.LengthSquared() > 0.3f)
        {
            // Yaw is chosen so local -Z, Godot's forward, points along horizontal travel. Below a
            // squared speed of 0.3 the heading is left alone to avoid jitter.
            float yaw = Mathf.Atan2(-flat.X, -flat.Z);
            var r = Rotation; r.Y = Mathf.LerpAngle(Rotation.Y, yaw, Mathf.Clamp(dt * 1.5f, 0f, 1f)); Rotation = r;
        }
        Vector3 localVelocity = GlobalBasis.Inverse() * _velocity;
        // Tilts only the child model: pitch from local forward speed, capped at 0.25 rad, and roll
        // from sideways speed, capped at 0.35 rad.
        _model.Rotation = new Vector3(Mathf.Clamp(localVelocity.Z * 0.03f, -0.25f, 0.25f), 0f, Mathf.Clamp(-localVelocity.X * 0.05f, -0.35f, 0.35f));
    }

    private void UpdatePatrol(float dt)
    {
        Vector3 wp = _route[_routeIndex];
        FlyToward(wp, CruiseSpeed, dt);
        // Advances within 3 m of the waypoint and wraps with modulo, so the route loops.
        if (GlobalPosition.DistanceTo(wp) < 3f) _routeIndex = (_routeIndex + 1) % _route.Count;
        Vector3 fwd = -GlobalBasis.Z; fwd.Y = 0f;
        Vector3 right = fwd.Cross(Vector3.Up);
        // The sweep aims 7 m ahead on the ground and swings up to 6 m side to side, a period of
        // about 7 s at 0.9 rad/s.
        Vector3 sweepTarget = (GlobalPosition with { Y = 0f })
            + fwd.Normalized() * 7f + right * Mathf.Sin(_time * 0.9f) * 6f;
        BeamGroundPoint = BeamGroundPoint.Lerp(sweepTarget, Mathf.Clamp(dt * 3f, 0f, 1f));
    }

    private void UpdateHunt(float dt)
    {
        // Drops a freed or dead target. The hunt then continues on the last known _huntPos until
        // the lost timer expires.
        if (_huntTarget != null && (!GodotObject.IsInstanceValid(_huntTarget) || !_huntTarget.IsAlive)) _huntTarget = null;
        bool lit = _huntTarget != null && InBeam(_huntTarget);
        if (lit) { _huntPos = _huntTarget!.GlobalPosition; _lostTimer = 0f; }
        else _lostTimer += dt;
        Vector3 aim = (lit && _huntTarget is { IsCloaked: false }) ? _huntTarget.GlobalPosition : _huntPos;
        // Orbit above the aim point.
        Vector3 orbit = new Vector3(Mathf.Cos(_time * 0.5f), 0f, Mathf.Sin(_time * 0.5f)) * 6f;
        FlyToward(aim with { Y = Altitude } + orbit, HuntSpeed, dt);
        // When the target isn't lit, the beam wanders up to 5 m around the last known position to
        // imitate searching.
        Vector3 jitter = lit ? Vector3.Zero : new Vector3(Mathf.Sin(_time * 1.7f), 0f, Mathf.Cos(_time * 1.3f)) * 5f;
        BeamGroundPoint = BeamGroundPoint.Lerp(aim with { Y = 0f } + jitter, Mathf.Clamp(dt * 4f, 0f, 1f));
        _alarmPulse -= dt;
        // While the target stays lit, the alarm is re-raised at most every 2.5 s.
        if (lit && _alarmPulse <= 0f) { _alarmPulse = 2.5f; EventBus.RaiseAlarm(_huntPos, _huntTarget); }
        // Gives up after more than 10 s without lighting the target.
        if (_lostTimer > 10f)
        {
            _huntTarget = null; State = SpinnerState.Patrol;
            EventBus.Notify("spinner", "Spinner lost contact. Patrol resumed.", EventBus.IncidentAt(_route[0]),
                "patrol", LyraPriority.Tactical, 20f, "");
        }
    }

    private bool InBeam(EnforcerAgent a)
    {
        // A cloaked agent is never in the beam, whatever its position.
        if (a.IsCloaked) return false;
        // Tests only horizontal distance to the beam's ground point, ignoring height, then
        // requires a clear line on mask 1 from the light to 1.2 m above the agent's origin.
        Vector2 offset = new Vector2(a.GlobalPosition.X - BeamGroundPoint.X, a.GlobalPosition.Z - BeamGroundPoint.Z);
        if (offset.Length() > SearchRadius) return false;
        return PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, _light.GlobalPosition,
            a.GlobalPosition + Vector3.Up * 1.2f, 1u);
    }

    private void UpdateSearchlight(float dt)
    {
        var space = GetWorld3D().DirectSpaceState;
        // Casts from 1 m below the craft straight down 40 m to find the real floor under the beam.
        // On no hit it falls back to ground level Y = 0.
        Vector3 rayEnd = BeamGroundPoint with { Y = GlobalPosition.Y - 1f };
        using var ray = PhysicsUtil.Ray(space, rayEnd, rayEnd + Vector3.Down * 40f,
            1u, exclude: null, collideWithAreas: false);
        Vector3 floor = ray.Count > 0 ? ray["position"].AsVector3() : BeamGroundPoint with { Y = 0f };
        // Live aim every frame at the floor under the beam.
        if (_light.GlobalPosition.DistanceSquaredTo(floor) > 0.01f)
            _light.LookAt(floor, Vector3.Forward);
        _light.SpotRange = _light.GlobalPosition.DistanceTo(floor) + 6f;
        float d = _light.GlobalPosition.DistanceTo(floor);
        // The cone widens so its footprint slightly exceeds SearchRadius. With R = 3.6 and d = 16,
        // the angle is atan(4.14/16), about 14.6 degrees.
        _light.SpotAngle = Mathf.RadToDeg(Mathf.Atan2(SearchRadius * 1.15f, d));

        // Beam volume: a cylinder stretched from the light down to the floor.
        if (_beam != null && _beam.Mesh is CylinderMesh cyl)
        {
            cyl.Height = d;
            cyl.BottomRadius = SearchRadius;
            Vector3 to = floor - _light.GlobalPosition;
            // The rotation maps the cylinder's down axis onto the light-to-floor direction, and
            // the midpoint places it so it spans exactly from light to floor.
            _beam.GlobalTransform = new Transform3D(
                new Basis(new Quaternion(Vector3.Down, to.Normalized())),
                (_light.GlobalPosition + floor) * 0.5f);
        }

        bool locked = State == SpinnerState.Hunt;
        _evalTimer -= dt;
        if (_evalTimer <= 0f)
        {
            // Candidates are re-scored only every 0.1 s to limit group scans and raycasts.
            _evalTimer = 0.1f;
            _candidate = null; _candidateRate = 0f;
            foreach (var n in GetTree().GetNodesInGroup("enforcers"))
            {
                if (n is not EnforcerAgent a || !a.IsAlive || !InBeam(a)) continue;
                // While patrolling, a lit agent counts only if its weapon is drawn, it is in a
                // restricted zone, or IsUnchipped is false. When locked, any lit agent counts.
                if (!locked && a.CurrentStance != AgentStance.CombatDrawn && !a.IsInRestrictedZone && a.IsUnchipped) continue;
                // Example: rate 1.1 with weapon drawn gives 2.75. Masking 0.5 scales that by 0.6
                // to 1.65/s, so suspicion fills in about 0.6 s.
                float rate = DetectionRate
                    * (a.CurrentStance == AgentStance.CombatDrawn || locked ? 2.5f : 1f)
                    * (1f - a.ScannerMasking * 0.8f);
                if (rate > _candidateRate) { _candidateRate = rate; _candidate = a; }
            }
        }
        if (_candidate != null)
        {
            Suspicion = Mathf.Min(1f, Suspicion + _candidateRate * dt);
            // OnAlarm moves the state to Hunt, so this lock-on block runs once per detection.
            if (Suspicion >= 1f && State == SpinnerState.Patrol)
            {
                EventBus.Notify("spinner", $"Searchlight locked on {_candidate.Callsign}! Break line of sight!", EventBus.IncidentAt(_route[0]),
                    "hunt", LyraPriority.Tactical, 20f, "");
                AudioManager.Instance?.Play("spotted", -2f, 0.03f, minInterval: 0.05f);
                OnAlarm(_candidate.GlobalPosition, _candidate);
                EventBus.RaiseAlarm(_candidate.GlobalPosition, _candidate);
            }
        }
        else Suspicion = Mathf.Max(0f, Suspicion - 0.35f * dt);
        // Hunting or full suspicion uses the lock colour. Otherwise the colour blends from the
        // idle tone toward the warning tone as suspicion rises.
        Color lightColor = locked || Suspicion >= 1f ? new Color("#FF1E42")
            : new Color("#E8F1F5").Lerp(new Color("#FF9E00"), Suspicion);
        _light.LightColor = lightColor;
        if (_beamMaterial != null)
        {
            _beamMaterial.SetShaderParameter("beam_color", lightColor);
            _beamMaterial.SetShaderParameter("intensity", locked ? 0.12f : 0.06f);
        }
    }

    private Vector3 _crashVelocity;

    private void BeginCrash()
    {
        // Guards against a second neutralization event restarting the crash.
        if (State is SpinnerState.Crashing or SpinnerState.Destroyed) return;
        State = SpinnerState.Crashing;
        // Keeps the flight momentum plus a 2 m/s downward kick, so the fall starts moving
        // immediately.
        _crashVelocity = _velocity + Vector3.Down * 2f;
        _light.Visible = false;
        if (_beam != null) _beam.Visible = false;
        _engine?.Stop();
        VfxFactory.Explosion(GetTree().CurrentScene, GlobalPosition, 1.2f);
        EventBus.Notify("spinner_crash", "Spinner's going down! Clear the street!", "", "", LyraPriority.Critical, 20f, "");
        EventBus.Neutralized(this, Faction.Concordance, true);
        if (!string.IsNullOrEmpty(ObjectiveId)) MissionController.Current?.CompleteObjective(ObjectiveId);
    }

    private void UpdateCrash(float dt)
    {
        _crashVelocity += Vector3.Down * 14f * dt;
        GlobalPosition += _crashVelocity * dt;
        _model.RotateObjectLocal(Vector3.Forward, dt * 3f);
        if (GD.Randf() < 0.3f) VfxFactory.Sparks(GetTree().CurrentScene, GlobalPosition, new Color("#FF9E00"), 6);
        // Impact is detected by a blocked path covering two frames of travel plus 0.8 m down, or
        // by dropping below Y = 0.5.
        if (!PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, GlobalPosition,
                GlobalPosition + _crashVelocity * dt * 2f + Vector3.Down * 0.8f, 1u)
            || GlobalPosition.Y < 0.5f)
        {
            // Destroyed hits the default branch in _PhysicsProcess, so the wreck stops updating
            // after this frame.
            State = SpinnerState.Destroyed;
            var impact = GlobalPosition;
            VfxFactory.Explosion(GetTree().CurrentScene, impact, 2.4f);
            EventBus.EmitNoise(impact, 45f, Faction.Concordance, true);
            foreach (string group in new[] { "guards", "enforcers", "civilians" })
                foreach (var n in GetTree().GetNodesInGroup(group))
                {
                    if (n is not ITargetable t || !t.IsAlive) continue;
                    if (t.Body.GlobalPosition.DistanceTo(impact) < 5f)
                        t.Health.ApplyDamage(90f * (1f - t.Body.GlobalPosition.DistanceTo(impact) / 5f), 0.5f, false, this);
                }
            _model.Visible = false;
        }
    }
}
