using Godot;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.World;

namespace CortexZero.AI;

/// <summary>
/// A civilian crowd member. It wanders between points the crowd manager picks, and panics from nearby gunfire,
/// damage or a drawn weapon close by. It can be Persuadertron-hijacked into following its operator, and when
/// released it goes back to being an idle civilian.
/// </summary>
public partial class CivilianCrowdAgent : CharacterBody3D, ITargetable, IOverridable, IReleasableOverride
{
    [Export] public float WalkSpeed { get; set; } = 1.5f;
    [Export] public float RunSpeed { get; set; } = 5.2f;
    [Export] public float PanicSeconds { get; set; } = 9f;
    /// <summary>A drawn weapon within this radius sends a civilian running.</summary>
    [Export] public float DrawnWeaponPanicRadius { get; set; } = 7f;

    /// <summary>A small umbrella palette so a drifting crowd matches the world's colour tone.</summary>
    static readonly Color[] UmbrellaPalette = new[]
    {
        new Color("#00F0FF"), new Color("#FF9E00"), new Color("#FF2E88"),
        new Color("#E8F1F5"), new Color("#7CFFB2"), new Color("#151922"), new Color("#B48CFF"),
    };

    public CivilianState State { get; private set; } = CivilianState.Idle;
    public HealthAndArmor Health { get; private set; }
    public NavigationAgent3D NavAgent { get; private set; }
    public CrowdSimulationManager Crowd { get; set; }
    public int CrowdDistrict { get; set; } = -1;
    public Faction Faction { get; private set; } = Faction.Civilian;
    public bool IsAlive => Health.IsAlive;

    public Vector3 AimPoint => GlobalPosition + Vector3.Up * 1.2f;
    public Node3D Body => this;

    /// <summary>Spot and facing a held civilian settles into.</summary>
    Vector3 _holdAt;
    Vector3 _holdFacing;
    float _timer;
    float _checkTimer;
    Vector3 _desired;
    EnforcerAgent _operator;
    Node3D _model;
    CortexZero.Vfx.CharacterVisualRig _visualRig = null;

    public bool IsOverridden => State == CivilianState.Converted;

    /// <summary>
    /// Set once this civilian is released from a lockstep hold; nothing in this class resets it.
    /// </summary>
    public bool Awakened { get; private set; }

    public override void _Ready()
    {
        AddToGroup("civilians");
        // The civilian sits on layer 8 and only collides with layer 1.
        CollisionLayer = 8;
        // Deliberately NOT colliding with Enforcer bodies: sharing a layer would make MoveAndSlide() treat every
        // overlap as a wall and shove the Enforcer out.
        CollisionMask = 1;
        Health = GetNode<HealthAndArmor>("HealthAndArmor");
        NavAgent = GetNode<NavigationAgent3D>("NavigationAgent3D");
        _model = GetNodeOrNull<Node3D>("Model");
        NavAgent.VelocityComputed += OnSafeVelocityComputed;
        Health.Neutralized += OnNeutralized;
        // Damage panics from the civilian's own spot, which sends it in a random direction.
        Health.Damaged += (_, _) => Panic(GlobalPosition);

        var rng = new RandomNumberGenerator();
        rng.Randomize();
        // Each civilian's walk speed is spread ±20% and its first wander is staggered 0.2 to 3 s,
        // so the crowd does not move in step.
        WalkSpeed *= rng.RandfRange(0.8f, 1.2f);
        _timer = rng.RandfRange(0.2f, 3f);

        // A little individual variety: each picks an umbrella colour from the palette, and a quarter
        // put the umbrella away entirely.
        var canopy = GetNodeOrNull<MeshInstance3D>("Model/Umbrella/Canopy");
        if (canopy != null)
        {
            Color hue = UmbrellaPalette[rng.RandiRange(0, UmbrellaPalette.Length - 1)];
            canopy.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(hue.R, hue.G, hue.B, 0.85f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                EmissionEnabled = true,
                Emission = hue,
                EmissionEnergyMultiplier = 0.9f,
                Roughness = 0.15f,
            };
            if (rng.Randf() < 0.25f)
                GetNode<Node3D>("Model/Umbrella").Visible = false;
        }

        // a muted, randomly tinted coat so the crowd doesn't read as one block of concrete
        var coat = GetNodeOrNull<MeshInstance3D>("Model/Coat");
        if (coat != null)
            coat.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = Color.FromHsv(rng.Randf(), rng.RandfRange(0.1f, 0.4f), rng.RandfRange(0.12f, 0.35f)),
                Roughness = 0.6f,
            };

        // Every civilian with a model gets the rigged visual, regardless of coat/umbrella dice.
        if (_model != null)
            _visualRig = CortexZero.Vfx.CharacterVisualRig.Attach(this, _model, new Color("#FF1E42"));

        // EventBus.Instance outlives this node, so the handler is removed in _ExitTree to stop
        // freed civilians receiving noise.
        EventBus.Instance.NoiseEmitted += OnNoise;
    }

    public override void _ExitTree()
    {
        EventBus.Instance.NoiseEmitted -= OnNoise;
    }

    /// <summary>A gunshot close by triggers a panic response.</summary>
    void OnNoise(Vector3 position, float radius, int faction, bool isGunfire)
    {
        // Converted civilians stay with their operator through gunfire, and non-gunfire noise
        // never scares anyone.
        if (!IsAlive || State == CivilianState.Converted || !isGunfire) return;
        // Only 90% of the noise radius counts, so a gunshot heard to 20 m scatters civilians
        // within 18 m.
        if (GlobalPosition.DistanceTo(position) <= radius * 0.9f)
            Panic(position);
    }

    /// <summary>
    /// Holds this civilian, visibly marked red: it walks to the given spot and then turns to face the given direction.
    /// </summary>
    public void HoldLockstep(Vector3 at, Vector3 facing)
    {
        if (!IsAlive) return;
        _holdAt = at;
        // Y is flattened so the later LookingAt keeps the body upright.
        _holdFacing = facing with { Y = 0 };
        State = CivilianState.Held;
        _visualRig?.SetVisorColor(new Color("#FF1E42"));
    }

    /// <summary>
    /// Ends a lockstep hold: marks the civilian as awakened, turns its visor amber and sends it wandering
    /// to a spot near the refuge.
    /// </summary>
    public void ReleaseLockstep(Vector3 refuge)
    {
        // Only a held civilian can be released, so Awakened is set at most once from a hold.
        if (!IsAlive || State != CivilianState.Held) return;
        Awakened = true;
        _visualRig?.SetVisorColor(new Color("#FFB45A"));
        // A scatter of ±2.5 m around the refuge keeps released civilians from piling onto one
        // point.
        NavAgent.TargetPosition = refuge + new Vector3((float)GD.RandRange(-2.5, 2.5), 0, (float)GD.RandRange(-2.5, 2.5));
        State = CivilianState.Wander;
    }

    /// <summary>Sprint away from a point (someone shooting, a panic source, etc.).</summary>
    public void Panic(Vector3 source)
    {
        // Held and Converted civilians ignore every panic source, including damage, so a scripted
        // hold or a hijack is never broken by a scare.
        if (!IsAlive || State == CivilianState.Converted || State == CivilianState.Held) return;
        Vector3 away = (GlobalPosition - source) with { Y = 0 };
        // Damage and memory flashes pass the civilian's own position as the source, so the away
        // vector is near zero; a random flat heading stands in so the run still has a direction.
        if (away.LengthSquared() < 0.01f)
            away = Vector3.Forward.Rotated(Vector3.Up, GD.Randf() * Mathf.Tau);
        // The run target lies 12 to 20 m straight away from the source. Without a crowd manager
        // the raw point is used unclamped.
        Vector3 destination = GlobalPosition + away.Normalized() * (float)GD.RandRange(12.0, 20.0);
        NavAgent.TargetPosition = Crowd?.ClampToPublicNav(destination, GlobalPosition) ?? destination;
        State = CivilianState.Panic;
        _timer = PanicSeconds;
    }

    public void OnNeuralOverride(EnforcerAgent operatorAgent)
    {
        _operator = operatorAgent;
        Faction = Faction.Player;
        State = CivilianState.Converted;
        if (_visualRig != null)
            _visualRig.SetVisorColor(new Color("#00F0FF"));
        else
        {
            var eyes = GetNodeOrNull<MeshInstance3D>("Model/Eyes");
            if (eyes != null)
                eyes.MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = new Color("#00F0FF"),
                    EmissionEnabled = true,
                    Emission = new Color("#00F0FF"),
                    EmissionEnergyMultiplier = 4,
                };
        }
    }

    public void ReleaseNeuralOverride()
    {
        // Only a converted, living civilian can be released. Repeated calls do nothing.
        if (!IsAlive || !IsOverridden) return;
        _operator = null;
        Faction = Faction.Civilian;
        State = CivilianState.Idle;
        // A short idle of 0.5 s before wandering again, with the target reset to its own spot so
        // it stops where it stands.
        _timer = 0.5f;
        _desired = Vector3.Zero;
        NavAgent.TargetPosition = GlobalPosition; // stop where they stand
        _visualRig?.SetVisorColor(new Color("#FF1E42"));
        if (_visualRig == null)
        {
            var eyes = GetNodeOrNull<MeshInstance3D>("Model/Eyes");
            if (eyes != null)
                eyes.MaterialOverride = null;
        }
    }

    public void ApplyMemoryFlash(float seconds)
    {
        Panic(GlobalPosition);
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        if (!IsAlive) return;

        // The desired velocity is cleared every frame, so any state that does not call Steer
        // stands still rather than drifting on last frame's value.
        _desired = Vector3.Zero;

        // Wait until the navigation map is ready; until then only the (zero) velocity is applied.
        if (!MissionController.IsNavigationReady) { Apply(); return; }

        switch (State)
        {
            case CivilianState.Idle:
                _timer -= dt;
                if (_timer <= 0)
                    PickWanderTarget();
                break;

            case CivilianState.Wander:
                if (NavAgent.IsNavigationFinished())
                {
                    State = CivilianState.Idle;
                    // It rests 1 to 5 s at each wander point before picking the next.
                    _timer = (float)GD.RandRange(1.0, 5.0);
                }
                else
                    Steer(WalkSpeed);
                break;

            case CivilianState.Panic:
                _timer -= dt;
                // Panic ends on the timer alone. A civilian that reaches its run target early
                // stands there until PanicSeconds runs out.
                if (_timer <= 0)
                {
                    State = CivilianState.Idle;
                    _timer = 1.0f;
                }
                else if (!NavAgent.IsNavigationFinished())
                    Steer(RunSpeed);
                break;

            case CivilianState.Held:
                Vector3 toHold = _holdAt - GlobalPosition;
                // Within 0.6 m the civilian counts as arrived and only turns to the hold facing. A
                // zero facing leaves it as it stands.
                if (toHold.Length() > 0.6f)
                {
                    NavAgent.TargetPosition = _holdAt;
                    if (!NavAgent.IsNavigationFinished()) Steer(WalkSpeed * 0.8f);
                }
                else if (_holdFacing.LengthSquared() > 0.01f)
                {
                    // The turn rate is dt*4, clamped to 1. At 60 fps that is about 0.067 of the
                    // way per frame.
                    Basis = Basis.Orthonormalized().Slerp(Basis.LookingAt(_holdFacing.Normalized(), Vector3.Up), Mathf.Clamp(dt * 4f, 0f, 1f));
                }
                break;

            case CivilianState.Converted:
                // If the operator is freed or dead, the civilian stays Converted but stops moving.
                if (_operator != null && IsInstanceValid(_operator) && _operator.IsAlive)
                {
                    float toOperator = GlobalPosition.DistanceTo(_operator.GlobalPosition);
                    // Beyond 7 m it runs at 80% of RunSpeed. Between 2.8 and 7 m it walks at 1.5
                    // times WalkSpeed.
                    if (toOperator > 2.8f)          // shoulder to shoulder with whoever's holding the lead
                    {
                        NavAgent.TargetPosition = _operator.GlobalPosition;
                        Steer(toOperator > 7f ? RunSpeed * 0.8f : WalkSpeed * 1.5f);
                    }
                }
                break;
        }

        // A quick periodic scan for a drawn-weapon Enforcer near an idle or wandering civilian: it sends them running.
        switch (State)
        {
            // Only idle or wandering civilians scan, every 0.5 s. Panicked, held, converted and
            // downed civilians never check for drawn weapons.
            case CivilianState.Idle or CivilianState.Wander:
                _checkTimer -= dt;
                if (_checkTimer <= 0)
                {
                    _checkTimer = 0.5f;
                    CheckForDrawnWeapons();
                }
                break;
        }

        Apply();
    }

    void CheckForDrawnWeapons()
    {
        foreach (var node in GetTree().GetNodesInGroup("enforcers"))
        {
            // Cloaked Enforcers never trigger the scan. The first match alone sets the panic
            // source.
            if (node is EnforcerAgent e && e.IsAlive && e.CurrentStance == AgentStance.CombatDrawn && !e.IsCloaked
                && e.GlobalPosition.DistanceTo(GlobalPosition) < DrawnWeaponPanicRadius)
            {
                Panic(e.GlobalPosition);
                return;
            }
        }
    }

    void PickWanderTarget()
    {
        // With no crowd manager it retries every 3 s and stays Idle.
        if (Crowd == null) { _timer = 3f; return; }
        NavAgent.TargetPosition = Crowd.PickWanderPoint(GlobalPosition, this);
        State = CivilianState.Wander;
    }

    void Steer(float speed)
    {
        Vector3 next = NavAgent.GetNextPathPosition();
        Vector3 toNext = (next - GlobalPosition) with { Y = 0 };
        // A next path point almost on top of the civilian is skipped so Normalized is never called
        // on a zero vector.
        if (toNext.LengthSquared() > 0.0001f)
            _desired = Steering.SlideAlongWalls(this, toNext.Normalized(), next) * speed;
    }

    void Apply()
    {
        // With avoidance on, the move happens only when the agent raises VelocityComputed. Without
        // it, the same handler is called directly so both paths share one movement step.
        if (NavAgent.AvoidanceEnabled)
            NavAgent.Velocity = _desired;   // rvo avoidance round-trip; result lands in OnSafeVelocityComputed

        else
            OnSafeVelocityComputed(_desired);
    }

    void OnSafeVelocityComputed(Vector3 safeVelocity)
    {
        if (!IsAlive) return;    // a neutralized body's tween may already own the transform this frame

        float dt = (float)GetPhysicsProcessDeltaTime();
        // Pressing -0.5 down while grounded keeps IsOnFloor true on slopes. In the air, speed
        // falls by 18 m/s each second.
        float v = IsOnFloor() ? -0.5f : Velocity.Y - 18f * dt;
        Velocity = new Vector3(safeVelocity.X, v, safeVelocity.Z);
        MoveAndSlide();

        Vector3 flat = new(Velocity.X, 0, Velocity.Z);
        // The small threshold keeps a civilian that is barely moving from spinning toward jittery
        // velocities.
        if (flat.LengthSquared() > 0.05f)
            Basis = Basis.Orthonormalized().Slerp(Basis.LookingAt(flat.Normalized(), Vector3.Up), Mathf.Clamp(dt * 8f, 0f, 1f));
    }

    void OnNeutralized(bool lethal)
    {
        State = CivilianState.Down;
        // Clearing the layer and avoidance lets others walk through the downed body. After this,
        // IsAlive is false, so physics and velocity callbacks stop.
        CollisionLayer = 0;
        NavAgent.AvoidanceEnabled = false;
        if (_model != null)
        {
            var tween = CreateTween();
            // The model is tipped flat and lowered over 0.4 s. The root node itself is not moved.
            tween.TweenProperty(_model, "rotation_degrees:x", -90f, 0.4);
            tween.Parallel().TweenProperty(_model, "position:y", 0.2f, 0.4);
        }
        var umbrella = GetNodeOrNull<Node3D>("Model/Umbrella");
        if (umbrella != null) umbrella.Visible = false;
        // The event always reports the Civilian faction, even for a civilian converted when it
        // goes down.
        Core.EventBus.Neutralized(this, Faction.Civilian, lethal);
    }
}
