/*
 * Runs a boss enemy as a Godot physics body that cycles through four states: it relocates cloaked
 * between perches, aims a visible laser at the closest visible enforcer, fires, and then stays
 * revealed for a timed window. Each physics frame, _PhysicsProcess counts down the timers and
 * dispatches on State. Every regular transition goes through SetState, which switches the laser on
 * or off, sets the model's transparency and emits StateChanged. Damage and terminal signals from
 * outside force her into the revealed state. Once HealthAndArmor neutralizes her, the AI stops: a
 * kill completes or fails the mission depending on MustCaptureAlive, while a non-lethal subdue
 * spawns a stretcher that one enforcer tows into the extraction zone through the IInteractable
 * members and UpdateEvac. All movement flows through Apply into OnSafeVelocityComputed, which adds
 * gravity, moves the body and turns it.
 */
using System.Collections.Generic;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using CortexZero.World;
using Godot;

namespace CortexZero.AI;

/// <summary>
/// Vesper - the Harmonizer Hound sniper.
/// She cloaks while relocating between perches, paints an Enforcer with a red
/// laser sight, then fires and is revealed. The squad has to reveal her, subdue
/// her with the Stun-Tether and tow her to the dropship.
/// </summary>
public partial class VesperBossAi : CharacterBody3D, ITargetable, ITakedownable, ITerminalSignalReceiver, IBossTarget, IInteractable
{
    public const string GroupName = "bosses";
    [Export] public NodePath PerchesPath { get; set; } = new();
    [Export] public string LinkGroup { get; set; } = "vesper";
    [Export] public float MoveSpeed { get; set; } = 6.0f;
    [Export] public float SniperRange { get; set; } = 42.0f;
    [Export] public float AimSeconds { get; set; } = 2.4f;
    [Export] public float ShotDamage { get; set; } = 32.0f;
    [Export] public float RevealSeconds { get; set; } = 4.0f;
    [Export] public float FlushStaggerSeconds { get; set; } = 6.0f;
    [Export] public float HeatBloomRadius { get; set; } = 4.5f;
    [Export] public string BossDisplayName { get; set; } = "VESPER";
    [Export] public string BossRoleText { get; set; } = "HARMONIZER HOUND · LEASHED";
    [Export] public Color BossAccent { get; set; } = new("#B48CFF");
    [Export] public bool MustCaptureAlive { get; set; } = true;
    /// <summary>When set, Vesper hunts the squad from her perches instead of holding a capture post.</summary>
    [Export] public bool HuntsBeforeCapture { get; set; }
    [Export] public string DefeatObjectiveId { get; set; } = "subdue";
    [Export(PropertyHint.MultilineText)] public string RevealLine { get; set; } =
        "That's Vesper - the cloaked sniper, decloaked! Stun-Tether her to fill the SUBDUE bar. Don't kill her.";
    [Export(PropertyHint.MultilineText)] public string DefeatLine { get; set; } = "";

    /// <summary>
    /// Carries the VesperState cast to int. It is emitted on each SetState, on neutralization, and
    /// once more when she is evacuated so listeners re-read BossStatus.
    /// </summary>
    [Signal] public delegate void StateChangedEventHandler(int state);
    /// <summary>
    /// Makes RevealLine play at most once per instance, on the first switch into Revealed while she
    /// is alive.
    /// </summary>
    private bool _announcedReveal;

    public VesperState State { get; private set; }
    public HealthAndArmor Health { get; private set; } = null!;
    public Faction Faction => Faction.Concordance;
    public bool IsAlive => Health.IsAlive;
    public Vector3 AimPoint => GlobalPosition + Vector3.Up * 1.3f;
    public Node3D Body => this;
    /// <summary>
    /// Cloak depends only on state, so leaving Relocating or Aiming for any reason decloaks her at
    /// once.
    /// </summary>
    public bool IsCloaked => State is VesperState.Relocating or VesperState.Aiming;
    /// <summary>
    /// Only OnTerminalSignal sets the stagger timer, and it counts down in _PhysicsProcess.
    /// </summary>
    public bool IsStaggered => _staggerTimer > 0f;
    public bool CanBeTakenDown => IsAlive && IsStaggered;
    public bool TakedownIgnoresStance => true;
    public string BossName => BossDisplayName;
    public string BossRole => BossRoleText;
    public Color BossColor => BossAccent;
    public bool CaptureAlive => MustCaptureAlive;
    public float HealthFraction => Health.HealthFraction;
    /// <summary>The subdue bar, 0→1: the stun pool measured against remaining health. Reads full once she is subdued.</summary>
    public float SubdueFraction => State == VesperState.Subdued ? 1f :
        (Health.Health > 0f ? Mathf.Clamp(Health.StunPool / Health.Health, 0f, 1f) : 0f);
    public bool IsExposed => IsAlive && !IsCloaked;
    public bool IsDefeated => !IsAlive;
    /// <summary>
    /// The arms are tested in order. The first arm matches only on capture missions, so a death
    /// there reads as a failure. The stagger arm outranks the Aiming and Revealed texts.
    /// </summary>
    public string BossStatus => State switch
    {
        VesperState.Subdued or VesperState.Dead when MustCaptureAlive => State == VesperState.Subdued
            ? (IsEvacuated ? "ABOARD THE DROPSHIP ✓ · now extract"
               : (_stretcher?.Carrier != null ? "ON THE STRETCHER · tow her to the dropship" : "SUBDUED ✓ · click her to tow her to the dropship"))
            : "KILLED · mission failed",
        VesperState.Subdued or VesperState.Dead => "DEFEATED ✓",
        _ when IsStaggered => "STAGGERED · tether or takedown NOW",
        VesperState.Aiming => "CLOAKED · aiming - follow the red laser",
        VesperState.Revealed or VesperState.Recovering => "REVEALED · hit her with the Stun-Tether",
        _ => "CLOAKED · moving between perches"
    };

    /// <summary>
    /// Filled once in _Ready from a PatrolRoute. _perchIndex indexes into this list.
    /// </summary>
    private readonly List<Vector3> _perches = new();
    private readonly RandomNumberGenerator _rng = new();
    private NavigationAgent3D _nav = null!;
    private Node3D? _model;
    private MeshInstance3D _laser = null!;
    private MeshInstance3D _laserDot = null!;
    private StandardMaterial3D _laserMat = null!;
    private EnforcerAgent? _target;
    /// <summary>
    /// Countdown for the current state, set by SetState. It means the aim time left in Aiming and
    /// the exposure time left in Revealed or Recovering. Relocating sets it to 0 and ignores it.
    /// </summary>
    private float _timer;
    private float _staggerTimer;
    private int _perchIndex;
    private bool _warnedLethal;
    private Vector3? _capturePost;
    /// <summary>
    /// Reset to zero at the start of every physics frame and set only by UpdateRelocating, so in
    /// every other state she has no steered horizontal velocity.
    /// </summary>
    private Vector3 _desired;

    public const string EvacObjectiveId = "evac"; // "ON THE DROPSHIP" objective
    private HoverStretcher? _stretcher;
    /// <summary>
    /// Rises from 0 to 1 over 1.2 seconds of continuous interaction.
    /// </summary>
    private float _towProgress;
    /// <summary>
    /// The carrier seen last frame, kept so UpdateEvac can restore that agent's speed once the
    /// carrier changes.
    /// </summary>
    private EnforcerAgent? _lastCarrier;
    public bool IsEvacuated { get; private set; }
    public HoverStretcher? Stretcher => _stretcher;

    // IInteractable — a Vesper ALIVE is towed on the hover-stretcher to the dropship by
    // any ONE enforcer. Proximity to the stretcher is the only requirement.
    public string Prompt => $"TOW · {BossDisplayName}";
    public Vector3 InteractionPoint => _stretcher is { } s && GodotObject.IsInstanceValid(s) ? s.GlobalPosition : GlobalPosition;
    public float InteractionRange => 1.8f;   // just enforcer proximity to the stretcher
    public float Progress => _towProgress;
    /// <summary>
    /// Requiring a stretcher with no carrier means only one agent can hold her at a time, and
    /// nobody can tow her before the stretcher exists.
    /// </summary>
    public bool CanInteract(EnforcerAgent agent) => State == VesperState.Subdued && !IsEvacuated && _stretcher is { Carrier: null };
    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        // Returning true here ends the interaction, for example when another agent already took
        // the stretcher.
        if (!CanInteract(agent)) return true;
        // Example: at 60 frames per second each call adds about 0.0139, so the grab completes
        // after about 72 frames.
        _towProgress += delta / 1.2f;
        if (_towProgress < 1f) return false;
        _towProgress = 0f;
        // The null-forgiving access relies on CanInteract having just confirmed the stretcher
        // exists.
        _stretcher!.Carrier = agent;
        agent.CarrySpeedMultiplier = 0.70f; // she's dead weight; you can steer, not sprint
        CortexZero.Core.AudioManager.Instance?.PlayAt("gadget", GlobalPosition, -2f, 0.06f, 0.04f);
        EventBus.Lyra($"{agent.Callsign} has her. Get her to the dropship - and watch the rooftops.");
        return true;
    }

    /// <summary>Can a squad runner actually reach this point from the extraction pad? With no extraction
    /// zone, everything counts as reachable. We ask for the path END, not whether the query succeeded: Godot
    /// can return a PARTIAL path toward an unreachable point, which a success-only test wrongly reads as reachable.</summary>
    private bool ReachableFromPad(Vector3 point)
    {
        var ext = MissionController.Current?.Extraction;
        if (ext == null) return true;
        var path = NavigationServer3D.MapGetPath(GetWorld3D().NavigationMap, ext.GlobalPosition, point, true);
        // Reachable means the path's last point lands within 2 m of the asked point. An empty path
        // counts as unreachable.
        return path.Length > 0 && path[^1].DistanceTo(point) < 2.0f;
    }

    /// <summary>The nearest perch that can be reached from the extraction pad, snapped onto the nav map.</summary>
    private Vector3? NearestReachablePerch()
    {
        // Each perch is snapped to the nav map first. Among the snapped points that pass the
        // reachability test, the one closest to her current position wins. The result is null when
        // none pass or there are no perches.
        Vector3? best = null; float bestDist = float.MaxValue;
        foreach (var p in _perches)
        {
            var q = NavigationServer3D.MapGetClosestPoint(GetWorld3D().NavigationMap, p);
            float d = q.DistanceTo(GlobalPosition);
            if (d < bestDist && ReachableFromPad(q)) { bestDist = d; best = q; }
        }
        return best;
    }

    /// <summary>
    /// Called every physics frame while she is subdued, until IsEvacuated latches true.
    /// </summary>
    private void UpdateEvac()
    {
        if (_stretcher == null || IsEvacuated) return;
        var carrier = _stretcher.Carrier;
        // The second an agent releases her, that agent drops back to full speed.
        if (_lastCarrier != null && carrier != _lastCarrier && GodotObject.IsInstanceValid(_lastCarrier)) _lastCarrier.CarrySpeedMultiplier = 1f;
        _lastCarrier = carrier;
        // An untowed stretcher just stays where it was dropped.
        if (carrier == null) return;
        var ext = MissionController.Current?.Extraction;
        if (ext == null || !ext.ContainsPayload(_stretcher.GlobalPosition)) return; // still snatchable
        // Inside the extraction zone counts.
        IsEvacuated = true;
        carrier.CarrySpeedMultiplier = 1f;
        _stretcher.Carrier = null;
        // The carrier is released and the stretcher is parked at the pad's centre, so it no longer
        // follows anyone.
        _stretcher.GlobalPosition = ext.GlobalPosition;
        _stretcher.Caption = $"{BossDisplayName} · ALIVE · ABOARD ✓";
        CortexZero.Core.AudioManager.Instance?.PlayAt("hack_done", ext.GlobalPosition);
        // State is still Subdued, but IsEvacuated changes BossStatus, so listeners are notified
        // again.
        EmitSignal(SignalName.StateChanged, (int)State);
        MissionController.Current?.CompleteObjective(EvacObjectiveId);
        EventBus.Lyra("Vesper's aboard. Now get yourselves on that dropship.");
    }

    public override void _Ready()
    {
        AddToGroup(GroupName);
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        // She sits on physics layer 3 and collides only with layer 1.
        CollisionLayer = 1u << 2;
        CollisionMask = 1u << 0;
        Health = GetNode<HealthAndArmor>("HealthAndArmor");
        _nav = GetNode<NavigationAgent3D>("NavigationAgent3D");
        if (MustCaptureAlive) _nav.AvoidanceEnabled = false; // flying hover-lift - don't bump or pile onto the squad
        _model = GetNodeOrNull<Node3D>("Model");
        // These handlers are wired before the SetState call below, which needs _laser and
        // _laserMat to already exist.
        _nav.VelocityComputed += OnSafeVelocityComputed;
        Health.Damaged += OnDamaged;
        Health.Neutralized += OnNeutralized;
        _rng.Randomize();
        // Perches load only when the path is set and points at a PatrolRoute. Otherwise the list
        // stays empty and BeginRelocate aims from where she stands.
        if (!PerchesPath.IsEmpty && GetNodeOrNull(PerchesPath) is PatrolRoute route)
            _perches.AddRange(route.Points);
        _laserMat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color("#FF1E42"), EmissionEnabled = true, Emission = new Color("#FF1E42"), EmissionEnergyMultiplier = 6.0f };
        // A unit-height cylinder set TopLevel so it ignores her own transform. UpdateAiming
        // stretches its Y scale to the shot distance and places it in world space.
        _laser = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.06f, Height = 1f, RadialSegments = 6, Rings = 1 }, MaterialOverride = _laserMat, TopLevel = true, Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_laser);
        _laserDot = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.22f, Height = 0.44f }, MaterialOverride = _laserMat, TopLevel = true, Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_laserDot);
        if (_model != null) CharacterVisualRig.Attach(this, _model, new Color("#FF1E42"));
        // She opens exposed for 2 seconds before the first relocation in hunting mode.
        SetState(VesperState.Recovering, 2.0f);
    }

    /// <summary>
    /// Every transition except neutralization goes through here. OnNeutralized writes State
    /// directly instead, so this announcement and the timer reset are skipped there.
    /// </summary>
    private void SetState(VesperState state, float timer = 0f)
    {
        if (state == VesperState.Revealed && !_announcedReveal && IsAlive)
        {
            _announcedReveal = true;
            if (!string.IsNullOrWhiteSpace(RevealLine))
                EventBus.Lyra(RevealLine);
        }
        State = state; _timer = timer;
        // The laser beam and its end dot are visible only while aiming.
        _laser.Visible = _laserDot.Visible = state == VesperState.Aiming;
        ApplyCloakVisual();
        EmitSignal(SignalName.StateChanged, (int)state);
    }

    /// <summary>
    /// Invisibility is the mechanic. The whole form goes transparent while she's cloaked
    /// (relocating or aiming), fully solid otherwise.
    /// </summary>
    private void ApplyCloakVisual()
    {
        if (_model == null) return;
        // Godot transparency runs from 0 (opaque) to 1 (invisible).
        float transparency = State switch
        {
            VesperState.Relocating => 0.93f, // gone - a shimmer at most
            VesperState.Aiming => 0.82f,     // nearly gone, but the laser gives her away
            _ => 0f                          // exposed - fully solid and readable
        };
        // owned: false also catches geometry added at runtime, which has no scene owner.
        foreach (Node child in _model.FindChildren("*", "GeometryInstance3D", recursive: true, owned: false))
            if (child is GeometryInstance3D g) g.Transparency = transparency;
    }

    /// <summary>A linked terminal fired: she decloaks and is staggered for
    /// FlushStaggerSeconds - the window to tether or take her down.</summary>
    public void OnTerminalSignal(HackableTerminal terminal)
    {
        if (!IsAlive) return;
        // The stagger and the Revealed timer both get the same length. The Revealed branch in
        // _PhysicsProcess waits for both to run out.
        _staggerTimer = FlushStaggerSeconds;
        VfxFactory.NeuralPulse(GetTree().CurrentScene, AimPoint, new Color("#B48CFF"), 3.0f, 0.7f);
        AudioManager.Instance?.PlayAt("lyra_glitch", AimPoint, 4.0f, 0.06f, 0.04f);
        EventBus.Lyra("The decoy screamed right in her audio implant - she's decloaked and reeling! Tether her NOW.");
        SetState(VesperState.Revealed, FlushStaggerSeconds);
    }

    private void OnDamaged(float amount, Node3D? source)
    {
        if (!IsAlive) return;
        // A one-time warning, given the first time damage leaves her under 45% health.
        if (Health.HealthFraction < 0.45f && !_warnedLethal)
        {
            _warnedLethal = true;
            EventBus.Lyra("Commander, she's bleeding out! Lethal rounds will kill her - switch to the Stun-Tether!");
        }
        // Damage while cloaked or recovering exposes her for RevealSeconds. Damage while already
        // Revealed does not extend the timer.
        if (State is not VesperState.Revealed) SetState(VesperState.Revealed, RevealSeconds);
    }

    public void ReceiveTakedown(EnforcerAgent attacker)
    {
        // A takedown is possible only during a terminal-caused stagger window.
        if (!CanBeTakenDown) return;
        VfxFactory.NeuralPulse(GetTree().CurrentScene, AimPoint, attacker.AccentColor, 1.4f, 0.4f);
        Health.Subdue();
    }

    private void OnNeutralized(bool lethal)
    {
        _laser.Visible = _laserDot.Visible = false;
        // After this, _PhysicsProcess returns early: in tow mode when subdued, and through the
        // dead-body path otherwise.
        CollisionLayer = 0u; _nav.AvoidanceEnabled = false; Velocity = Vector3.Zero;
        State = lethal ? VesperState.Dead : VesperState.Subdued;
        ApplyCloakVisual();
        if (_model != null)
        {
            var t = CreateTween();
            t.TweenProperty(_model, "rotation_degrees:x", -90f, 0.5f);
            t.Parallel().TweenProperty(_model, "position:y", 0.25f, 0.5f);
        }
        EmitSignal(SignalName.StateChanged, (int)State);
        EventBus.Neutralized(this, Faction.Concordance, lethal);
        // Without the capture rule, any neutralization, lethal or not, completes the defeat
        // objective.
        if (!MustCaptureAlive)
        {
            if (!string.IsNullOrWhiteSpace(DefeatLine))
                EventBus.Lyra(DefeatLine);
            MissionController.Current?.CompleteObjective(DefeatObjectiveId);
            return;
        }
        // On capture missions, a kill ends the mission as a failure.
        if (lethal) { EventBus.Lyra("...She's gone. We came to bring her home, Commander."); MissionController.Current?.EndMission(false, "Vesper was killed. Lethal force failed the mission."); return; }
        CollisionLayer = 1u << 4; // the stretcher body is the shootable target once she drops
        _stretcher = HoverStretcher.Create(this, new Color("#00F0FF"), $"{BossDisplayName} · TOW TO DROPSHIP");
        // NAV-SAFE FALLBACK: if she went down somewhere the squad can't reach, put her on the stretcher
        // on the nearest REACHABLE PERCH instead. Checked against the PATH END (not just query success).
        if (!ReachableFromPad(_stretcher.GlobalPosition))
        {
            if (NearestReachablePerch() is { } p)
            {
                _stretcher.GlobalPosition = p;
                VfxFactory.NeuralPulse(GetTree().CurrentScene, p + Vector3.Up * 0.6f, new Color("#00F0FF"), 2.5f, 0.8f);
                EventBus.Lyra("She's down - alive, but she fell to the street. I've winched her stretcher up to the nearest roof. Tow her to the dropship.");
            }
            else EventBus.Lyra("She's down - alive. I've put her on a med-stretcher. Click her and tow her to the dropship.");
        }
        else EventBus.Lyra("She's down - alive. I've put her on a med-stretcher. Click her and tow her to the dropship.");
        // This objective marks the subdue. The evac objective completes later, in UpdateEvac.
        MissionController.Current?.CompleteObjective(DefeatObjectiveId);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Zeroing _desired first means any state that does not steer leaves her horizontally
        // still.
        float dt = (float)delta; _desired = Vector3.Zero;
        // TOW MODE: once subdued, Vesper rides the stretcher to the dropship - no cloak AI, no snap-back.
        if (State == VesperState.Subdued) { UpdateEvac(); return; }
        // While she is alive but navigation is not ready, Apply still runs so gravity keeps
        // working.
        if (!IsAlive || !MissionController.IsNavigationReady) { Apply(); return; }
        // Both timers count down even in capture-post mode, though that mode never reads _timer.
        if (_staggerTimer > 0f) _staggerTimer -= dt;
        _timer -= dt;

        if (MustCaptureAlive && !HuntsBeforeCapture)
        {
            if (!_capturePost.HasValue)
            {
                // An iteration id of 0 means the nav map has not synced yet, so she waits and
                // tries again next frame.
                if (NavigationServer3D.MapGetIterationId(GetWorld3D().NavigationMap) == 0u) { Apply(); return; }
                var post = NavigationServer3D.MapGetClosestPoint(GetWorld3D().NavigationMap, GlobalPosition);
                // When she is more than 3 m off the nav mesh, the post is not fixed. Gravity from
                // Apply can bring her close enough on a later frame.
                if (post.DistanceTo(GlobalPosition) > 3f) { Apply(); return; }
                _capturePost = post;
                GlobalPosition = _capturePost.Value;
            }
            _target = null;
            // In post mode she is forced to Revealed with no timer. This branch returns before the
            // switch below, so she never relocates.
            if (IsCloaked || State == VesperState.Recovering) SetState(VesperState.Revealed, 0);
            Apply();
            return;
        }

        // Heat bloom: any living enforcer within HeatBloomRadius exposes her for half of
        // RevealSeconds, which is 2 seconds with the defaults.
        if (IsCloaked && NearestEnforcerDistance() < HeatBloomRadius) SetState(VesperState.Revealed, RevealSeconds * 0.5f);
        switch (State)
        {
            case VesperState.Relocating: UpdateRelocating(); break;
            case VesperState.Aiming: UpdateAiming(); break;
            case VesperState.Recovering:
            case VesperState.Revealed:
                // She moves on only when the state timer has run out and no stagger remains.
                if (_timer <= 0f && !IsStaggered) BeginRelocate();
                break;
        }
        Apply();
    }

    private void BeginRelocate()
    {
        // With no perches she skips moving and starts aiming from her current spot.
        if (_perches.Count == 0) { SetState(VesperState.Aiming, AimSeconds); return; }
        // Prefer a perch away from any squad; otherwise the one farthest away.
        var candidates = new List<int>();
        // Example: with 3 perches and the current index 0, perches 1 and 2 at 10 m and 20 m from
        // their nearest enforcer give candidates {2}. If both were under 14 m, the farthest one
        // would win. The current perch is skipped unless it is the only one.
        int farthest = _perchIndex; float farthestDist = -1f;
        for (int i = 0; i < _perches.Count; i++)
        {
            if (i == _perchIndex && _perches.Count > 1) continue;
            float d = NearestEnforcerDistance(_perches[i]);
            // With no enforcers alive, every distance reads float.MaxValue, so every perch becomes
            // a candidate.
            if (d >= 14f) candidates.Add(i);
            if (d > farthestDist) { farthestDist = d; farthest = i; }
        }
        int chosen = candidates.Count > 0 ? candidates[_rng.RandiRange(0, candidates.Count - 1)] : farthest;
        _perchIndex = chosen;
        _nav.TargetPosition = _perches[chosen];
        SetState(VesperState.Relocating);
    }

    private void UpdateRelocating()
    {
        // Arrival is either the agent reporting the path finished or her being within 1.2 m of the
        // chosen perch.
        bool arrived = _nav.IsNavigationFinished() || GlobalPosition.DistanceTo(_perches[_perchIndex]) < 1.2f;
        if (!arrived)
        {
            var next = _nav.GetNextPathPosition();
            var toward = next - GlobalPosition; toward.Y = 0f;
            // The direction is flattened to the horizontal, adjusted by Steering.SlideAlongWalls,
            // then scaled by MoveSpeed. A near-zero vector is skipped to avoid normalizing it.
            if (toward.LengthSquared() > 0.0001f) _desired = Steering.SlideAlongWalls(this, toward.Normalized(), next) * MoveSpeed;
            return;
        }
        _target = FindTarget();
        // With no one to shoot, she stays exposed for 2.5 seconds and then picks another perch.
        if (_target == null) { SetState(VesperState.Recovering, 2.5f); return; }
        SetState(VesperState.Aiming, AimSeconds);
        AudioManager.Instance?.Play("laser_lock", -2f, 0f, 0.5f);
        EventBus.Notify("boss_target", $"Laser sight on {_target.Callsign}! Break line of sight or close the distance!", GetInstanceId().ToString(), _target.Callsign, LyraPriority.Tactical, 10f);
    }

    private void UpdateAiming()
    {
        // If the target dies, is freed or breaks line of sight, she picks a new one. The aim timer
        // is not reset, so the shot still fires on the original countdown.
        if (_target == null || !GodotObject.IsInstanceValid(_target) || !_target.IsAlive || !CanSee(_target))
        {
            _target = FindTarget();
            if (_target == null) { SetState(VesperState.Recovering, 1.5f); return; }
        }
        var originPoint = AimPoint + Vector3.Up * 0.1f;
        var targetPoint = _target.AimPoint;
        Face(targetPoint);
        float distance = originPoint.DistanceTo(targetPoint);
        // The quaternion turns the cylinder's Y axis onto the aim direction. Centring it at the
        // midpoint and scaling Y by the distance makes the unit-height mesh span origin to target.
        _laser.GlobalTransform = new Transform3D(new Basis(new Quaternion(Vector3.Up, (targetPoint - originPoint) / distance)), (originPoint + targetPoint) * 0.5f);
        _laser.Scale = new Vector3(1, distance, 1); _laserDot.GlobalPosition = targetPoint;
        // Emission ramps from 3 at lock-on to 11 as the timer reaches zero. Example: halfway
        // through 2.4 seconds it is 3 + 0.5 × 8 = 7.
        _laserMat.EmissionEnergyMultiplier = 3.0f + (1.0f - _timer / AimSeconds) * 8.0f;
        if (_timer > 0f) return;
        // Hit chance is 25% against a cloaked target, 55% against a target in cover, and 85%
        // otherwise. The beam, sound and noise below fire whether the shot hits or misses.
        float hitChance = _target.IsCloaked ? 0.25f : (_target.CurrentCover != null ? 0.55f : 0.85f);
        if (_rng.Randf() < hitChance) _target.Health.ApplyDamage(ShotDamage, 0.7f, source: this);
        VfxFactory.Beam(GetTree().CurrentScene, originPoint, targetPoint, new Color("#B48CFF"), 0.06f, 0.35f);
        AudioManager.Instance?.PlayAt("rail", originPoint, 2f);   // sniper shot, separate from 'laser_lock'
        EventBus.EmitNoise(GlobalPosition, 10f, Faction.Concordance);
        // Every shot ends in a reveal, after which the Revealed branch starts a new relocation.
        SetState(VesperState.Revealed, RevealSeconds);
    }

    private EnforcerAgent? FindTarget()
    {
        // Starting bestDist at SniperRange limits the search to enforcers inside range. The
        // closest visible, uncloaked one wins. The distance test comes before CanSee so farther
        // agents skip the raycast.
        EnforcerAgent? best = null; float bestDist = SniperRange;
        foreach (Node node in GetTree().GetNodesInGroup("enforcers"))
        {
            if (node is not EnforcerAgent a || !a.IsAlive || a.IsCloaked) continue;
            float dist = GlobalPosition.DistanceTo(a.GlobalPosition);
            if (dist >= bestDist || !CanSee(a)) continue;
            bestDist = dist; best = a;
        }
        return best;
    }

    private bool CanSee(EnforcerAgent a)
    {
        // Visibility needs both range and a clear line between the two aim points.
        return GlobalPosition.DistanceTo(a.GlobalPosition) <= SniperRange
            && PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, AimPoint, a.AimPoint);
    }

    private float NearestEnforcerDistance() => NearestEnforcerDistance(GlobalPosition);
    private float NearestEnforcerDistance(Vector3 from)
    {
        float best = float.MaxValue;
        foreach (Node node in GetTree().GetNodesInGroup("enforcers"))
            if (node is EnforcerAgent a && a.IsAlive) best = Mathf.Min(best, a.GlobalPosition.DistanceTo(from));
        return best;
    }

    /// <summary>
    /// A one-shot facing override set while aiming. OnSafeVelocityComputed consumes it and clears
    /// it.
    /// </summary>
    private Vector3? _face;
    private void Face(Vector3 p) => _face = p;
    private void Apply()
    {
        // With avoidance on, the nav agent works out a safe velocity and delivers it later through
        // VelocityComputed.
        if (_nav.AvoidanceEnabled) { _nav.Velocity = _desired; return; }
        // Without avoidance there is no VelocityComputed callback, so apply the desired velocity directly.
        OnSafeVelocityComputed(_desired);
    }

    private void OnSafeVelocityComputed(Vector3 safeVelocity)
    {
        if (!IsAlive) return;
        float dt = (float)GetPhysicsProcessDeltaTime();
        // On the floor, a small constant downward speed keeps contact. In the air, she gains 18
        // units per second of downward speed each second.
        float y = IsOnFloor() ? -0.5f : Velocity.Y - 18f * dt;
        Velocity = new Vector3(safeVelocity.X, y, safeVelocity.Z);
        MoveAndSlide();
        // She faces the aim point if one was set this frame, and otherwise her horizontal travel
        // direction.
        var dir = _face is { } f ? f - GlobalPosition : new Vector3(Velocity.X, 0f, Velocity.Z); dir.Y = 0f; _face = null;
        // A squared length of 0.04, or 0.2 m/s of speed, keeps her from spinning on tiny
        // velocities.
        if (dir.LengthSquared() > 0.04f)
        {
            var b = Basis.Orthonormalized();
            // Her drawn grey-box nose sits on the model's -Z. The model is a child at identity
            // transform, so turning the root toward the face point or velocity turns her gun with it.
            Basis = b.Slerp(Basis.LookingAt(dir.Normalized()), Mathf.Clamp(dt * 10f, 0f, 1f));
        }
    }
}
