/*
 * Drives a guard character through a state machine run from _PhysicsProcess. Each tick clears the
 * desired velocity and facing, then dispatches to one per-state update or to the post-holding
 * branch. ApplyVelocity then passes the result either to the navigation agent's avoidance or
 * straight to OnSafeVelocityComputed, which moves, applies gravity and turns the body. Handlers
 * for noise, alarms, sightings and damage push the guard into Investigate or Combat through
 * SetState, while stuns, neural override and neutralization switch its faction, collision layer
 * and sensor. A static per-target shooter list caps how many guards fire at the player's agents at
 * once, and a tow interaction lets agents carry fallen guards away on a stretcher.
 */
using System.Collections.Generic;
using Godot;
using CortexZero.Combat;
using CortexZero.Stealth;
using CortexZero.World;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.Core;
using CortexZero.Vfx;

namespace CortexZero.AI;

/// <summary>State-machine-driven Concordance guard.</summary>
public partial class GuardBrain : CharacterBody3D, ICombatant, ITargetable, IReleasableOverride, IOverridable, ITakedownable, IInteractable, IBossTarget, ICoverUser
{
    /// <summary>
    /// Raised by SetState with the new GuardState cast to int, whenever the state changes or a
    /// timed state is re-entered.
    /// </summary>
    [Signal] public delegate void StateChangedEventHandler(int state);

    /// <summary>
    /// Compared against this default text in _Ready, where walker and heavy variants replace it
    /// with their own names; it also feeds BossName, spotting notices and the mission-failure
    /// message.
    /// </summary>
    [Export] public string DisplayName { get; set; } = "Concordance Guard";
    /// <summary>
    /// Resolved once in _Ready; only a PatrolRoute node contributes points to _route, otherwise the
    /// guard keeps a fixed post.
    /// </summary>
    [Export] public NodePath RoutePath { get; set; } = new();
    /// <summary>
    /// Looked up through GameManager in _Ready; walkers and heavies overwrite it there, and the
    /// siege phase swaps it during combat.
    /// </summary>
    [Export] public string WeaponId { get; set; } = "service_pistol";
    [Export] public string EncounterId { get; set; } = "";
    [Export] public GuardDuty Duty { get; set; } = GuardDuty.Patrol;
    /// <summary>
    /// Zero disables the leash; when positive, non-assault guards stop chasing or searching once
    /// the last known or searched position lies farther than this from their post.
    /// </summary>
    [Export] public float PursuitLeash { get; set; }
    /// <summary>
    /// Seconds of uninterrupted firing opportunity needed before each volley; zero turns the
    /// aimed-shot wind-up off entirely.
    /// </summary>
    [Export] public float AimedShotSeconds { get; set; }
    /// <summary>
    /// Shots per aimed volley; clamped to at least one when a volley starts.
    /// </summary>
    [Export] public int VolleyRounds { get; set; } = 1;
    /// <summary>
    /// Enables a one-time weapon and armor switch in UpdateCombat when health falls to half or
    /// less.
    /// </summary>
    [Export] public bool SiegeBossPhases { get; set; }
    /// <summary>Snap this guard onto the navigation map once navigation is ready. Used for units
    /// whose post may sit inside a collider.</summary>
    [Export] public bool SnapToNavigation { get; set; }
    [Export] public float WalkSpeed { get; set; } = 2.1f;
    [Export] public float RunSpeed { get; set; } = 4.4f;
    /// <summary>
    /// Pause at each route point; _Ready seeds the first wait with a random value between zero and
    /// this.
    /// </summary>
    [Export] public float WaitAtWaypoint { get; set; } = 2f;
    /// <summary>
    /// Only alarms within this distance of the guard trigger a response.
    /// </summary>
    [Export] public float AlarmResponseRadius { get; set; } = 16f;
    /// <summary>
    /// Scales the radius of heard noises: a noise of radius 10 with a multiplier of 1.5 reaches 15
    /// units.
    /// </summary>
    [Export] public float HearingMultiplier { get; set; } = 1.0f;
    /// <summary>
    /// Multiplied by the mission's accuracy multiplier in _Ready and halved while suppressed
    /// through AccuracyMultiplier.
    /// </summary>
    [Export] public float Accuracy { get; set; } = 0.62f;
    /// <summary>
    /// Delay after picking a new target before the first shot; walkers raise it to at least 1.1
    /// seconds.
    /// </summary>
    [Export] public float ReactionSeconds { get; set; } = 0.7f;
    /// <summary>
    /// Harmonizers use the empathy-scanner sensor kind, resist takedowns unless stunned, and send a
    /// scanner notice when they spot an agent outside a restricted zone.
    /// </summary>
    [Export] public bool IsHarmonizer { get; set; }
    /// <summary>
    /// Technicians, once converted, lead toward gates near their operator and only target guards
    /// already hostile to the player; their override teaches a different message.
    /// </summary>
    [Export] public bool IsTechnician { get; set; }
    [Export] public bool IsHeavy { get; set; }
    /// <summary>
    /// Walkers get the minigun, heavy health, a 2.1 scale, capped speeds, slow acceleration and
    /// turning, and can never be taken down or brawled.
    /// </summary>
    [Export] public bool IsWalker { get; set; }
    [Export] public string ObjectiveOnNeutralized { get; set; } = "";
    [Export] public string ObjectiveOnOverride { get; set; } = "";
    /// <summary>
    /// Passed to CompletePart with the node name as the part id; 0 or 1 completes the whole
    /// objective at once.
    /// </summary>
    [Export] public int ObjectiveParts { get; set; }  // >1 requires this many distinct parts
    /// <summary>Stay at guard post until Neural Override.</summary>
    [Export] public bool HoldPositionUntilOverride { get; set; }
    /// <summary>Neutralizing this guard before the override fails the mission.</summary>
    [Export] public bool MustOverrideAlive { get; set; }
    /// <summary>
    /// Post holders ignore noise, alarms and investigate orders and stay at _postPosition; only
    /// Concordance-faction guards count, so a converted guard is freed from holding.
    /// </summary>
    public bool IsHoldingPost => (HoldPositionUntilOverride || _hasNonKillMissionTask) && Faction == Faction.Concordance;
    /// <summary>
    /// A defender comes from the mission-task flag rather than the exported one: it keeps its
    /// sensor on and may shoot back from its post, while a HoldPositionUntilOverride guard stays
    /// blind and passive.
    /// </summary>
    public bool DefendsPost => IsHoldingPost && !HoldPositionUntilOverride;
    /// <summary>
    /// Set only by ProtectForNonKillMissionTask and never cleared.
    /// </summary>
    bool _hasNonKillMissionTask;

    /// <summary>Mission-runtime watch rule: preserve a guard whose duty is not the mission kill.
    /// Safe to call while a suspicious or combat state is already active; such contacts disarm
    /// and the guard returns to its assigned post.</summary>
    public void ProtectForNonKillMissionTask()
    {
        // Set before the early return, so the flag still applies if the guard later returns to the
        // Concordance side.
        _hasNonKillMissionTask = true;
        if (Faction != Faction.Concordance || !IsAlive)
            return;
        // ReturnToPatrol drops target, cover and suspicion, which disarms any live contact; the
        // sensor then stays on because DefendsPost is true here unless HoldPositionUntilOverride
        // is also set.
        ReturnToPatrol();
        Sensor.SensorEnabled = DefendsPost;
    }
    [Export] public bool IsBoss { get; set; }
    /// <summary>
    /// Used only when positive; zero keeps the health already configured on the HealthAndArmor
    /// node, or the walker default.
    /// </summary>
    [Export] public float BossHealth { get; set; }
    [Export] public float BossArmor { get; set; } = 0.5f;
    [Export] public string BossRoleText { get; set; } = "";
    [Export] public string BossStatusText { get; set; } = "ENGAGE · bring him down";
    /// <summary>
    /// When true the boss bar stays hidden until ShowBossBar first sees combat, damage or death.
    /// </summary>
    [Export] public bool BossBarOnEngage { get; set; }
    /// <summary>When false, a boss's HP/armor stay at the authored values instead of being scaled
    /// by the mission's threat level.</summary>
    [Export] public bool ThreatScalesHealth { get; set; } = true;

    /// <summary>
    /// Switched to Player by override or JoinAsAlly and back by ReleaseNeuralOverride; almost every
    /// hostile behavior checks it.
    /// </summary>
    public Faction Faction { get; private set; } = Faction.Concordance;
    public GuardState State { get; private set; } = GuardState.Patrol;
    public HealthAndArmor Health { get; private set; } = null!;
    public VisionConeSensor Sensor { get; private set; } = null!;
    public WeaponController Weapons { get; private set; } = null!;
    public NavigationAgent3D NavAgent { get; private set; } = null!;
    public GuardMedevac? Medevac { get; private set; }
    public CoverPoint? CurrentCover { get; private set; }

    /// <summary>
    /// Reuses the per-state timer, which only counts down stun time while Stunned; in other states
    /// it holds other values, such as 1 for an urgent investigation.
    /// </summary>
    public float StunRemaining => _stateTimer;
    /// <summary>Steam and flashes blind a guard by stunning it (sensor off).</summary>
    public bool IsBlinded => State == GuardState.Stunned;
    public bool IsSubdued => Health.IsSubdued;
    /// <summary>Stun seconds left, e.g. from a breach charge; 0 when not stunned.</summary>
    public float BreachStun => State == GuardState.Stunned ? StunRemaining : 0f;
    public bool IsOverridden => State == GuardState.Converted;
    public bool TakedownIgnoresStance => State == GuardState.Stunned;
    public bool IsAlive => Health.IsAlive;

    /// <summary>True only while physically occupying a designated cover point.</summary>
    public bool IsInCover =>
        CurrentCover is { IsIntact: true } && !IsMoving &&
        GlobalPosition.DistanceTo(CurrentCover.GlobalPosition) < 1.0f && !Weapons.IsRaisedToFire;
    /// <summary>
    /// Height shooters aim at: walkers scale 1.3 by their Y scale (1.3 × 2.1 ≈ 2.73), a guard in
    /// cover exposes 0.8, everyone else 1.3.
    /// </summary>
    public Vector3 AimPoint => GlobalPosition + Vector3.Up * (IsWalker ? 1.3f * Scale.Y : IsInCover ? 0.8f : 1.3f);
    public Node3D Body => this;
    /// <summary>
    /// Horizontal speed above 0.5 (0.25 squared) counts as moving; vertical speed is ignored, so
    /// falling alone does not count.
    /// </summary>
    public bool IsMoving => new Vector2(Velocity.X, Velocity.Z).LengthSquared() > 0.25f;
    /// <summary>
    /// Suppression halves accuracy: a base of 0.62 becomes 0.31 while _suppressed is positive.
    /// </summary>
    public float AccuracyMultiplier => Accuracy * (_suppressed > 0f ? 0.5f : 1f);

    /// <summary>
    /// Assault duty also exempts the guard from pursuit leashes, and _PhysicsProcess sends it back
    /// toward this destination whenever it drops to Patrol more than 3 units away.
    /// </summary>
    public void IssueAssault(Vector3 destination)
    {
        Duty = GuardDuty.Assault;
        _assaultDestination = destination;
        Investigate(destination, urgent: true);
    }
    /// <summary>
    /// Kept after arrival; null means no assault order.
    /// </summary>
    Vector3? _assaultDestination;

    // Shot discipline: only a few guards fire at the same target at once.
    static readonly Dictionary<ulong, List<GuardBrain>> Shooters = new();
    /// <summary>
    /// A fourth guard gets no token until one of the three holders expires or leaves the list.
    /// </summary>
    public const int MaxShootersPerTarget = 3;
    /// <summary>
    /// _tokenTime counts down the current hold of 3.5 s; _tokenCooldown of 1.6 s blocks
    /// re-acquiring right after giving a slot up; the combat and post-defense updates decrement
    /// both.
    /// </summary>
    float _tokenTime, _tokenCooldown;
    /// <summary>
    /// Target the reaction delay was last started for; a change restarts ReactionSeconds.
    /// </summary>
    ITargetable? _reactingTo;

    /// <summary>
    /// Grants or renews a fire slot against a player agent. With three guards already listed a
    /// fourth gets false; when a holder's 3.5 s runs out it is removed and cooled for 1.6 s,
    /// letting the waiting guard in on its next call.
    /// </summary>
    bool HoldsFireToken(ITargetable target)
    {
        if (target.Body is not EnforcerAgent)
            return true;  // No cap on self-defense against non-player.
        // The dictionary is keyed by instance id and shared by all guards; a target's entry is
        // only pruned, never removed.
        ulong id = target.Body.GetInstanceId();
        if (!Shooters.TryGetValue(id, out var list))
            Shooters[id] = list = new List<GuardBrain>();
        // Stale entries are pruned on every call: freed or dead guards, those out of combat, and
        // those now aiming at someone else, so a slot frees as soon as its holder stops fighting
        // this target.
        list.RemoveAll(g => !GodotObject.IsInstanceValid(g) || !g.IsAlive || g.State != GuardState.Combat ||
                            g._target?.Body.GetInstanceId() != id);
        if (list.Contains(this))
        {
            // Still within its 3.5 s hold, so it keeps firing.
            if (_tokenTime > 0f)
                return true;
            // Hold expired: the slot is given up and the 1.6 s cooldown lets other guards rotate
            // in.
            list.Remove(this);
            _tokenCooldown = 1.6f;
            return false;
        }
        if (_tokenCooldown > 0f || list.Count >= MaxShootersPerTarget)
            return false;
        list.Add(this);
        _tokenTime = 3.5f;
        return true;
    }

    /// <summary>
    /// Keeps the longer of the current and the new suppression, so a shorter call never cuts it.
    /// </summary>
    public void Suppress(float seconds) => _suppressed = Mathf.Max(_suppressed, seconds);

    public float CritChance => 0.04f;
    /// <summary>
    /// Post holders never count as hostile, even in combat; converted technicians also use this to
    /// choose targets.
    /// </summary>
    public bool IsHostileToPlayer => !IsHoldingPost && Faction == Faction.Concordance && IsAlive &&
                                     State is GuardState.Combat or GuardState.Search;
    public bool TakedownImmune => IsHeavy || IsHarmonizer || IsWalker;
    /// <summary>
    /// Takedowns need an unaware guard (patrolling, suspicious or investigating with suspicion
    /// under 0.95) or a stunned one; heavies and harmonizers qualify only while stunned, walkers
    /// never.
    /// </summary>
    public bool CanBeTakenDown => IsAlive && Faction == Faction.Concordance && !IsWalker &&
        (!TakedownImmune || State == GuardState.Stunned) &&
        (State == GuardState.Stunned ||
         (State is GuardState.Patrol or GuardState.Suspicious or GuardState.Investigate && Sensor.Suspicion < 0.95f));
    /// <summary>
    /// Brawling drops the awareness condition: any living non-walker Concordance guard that is not
    /// converted, with immune types again needing a stun.
    /// </summary>
    public bool CanBeBrawled => IsAlive && Faction == Faction.Concordance && !IsWalker &&
        (!TakedownImmune || State == GuardState.Stunned) && State != GuardState.Converted;
    public System.Collections.Generic.IReadOnlyList<Godot.Vector3> RoutePoints => _route;
    public Vector3 PostPosition => _postPosition;
    /// <summary>
    /// Resolved once in _Ready; a living, patrolling buddy overrides route and post in
    /// UpdatePatrol.
    /// </summary>
    [Export] public NodePath BuddyPath { get; set; } = new();

    readonly List<Vector3> _route = new();
    int _routeIndex;
    /// <summary>
    /// Per-state timer: stun length while Stunned, and 1 or 0 in Investigate to mark urgency.
    /// </summary>
    float _stateTimer;
    float _reaction;
    /// <summary>
    /// _aimTime accumulates toward AimedShotSeconds; _aimPulse spaces the wind-up beams 0.35 s
    /// apart.
    /// </summary>
    float _suppressed, _aimTime, _aimPulse;
    /// <summary>
    /// Shots left in the current aimed volley; zero means still winding up.
    /// </summary>
    int _volleyRemaining;
    /// <summary>
    /// Set by memory flash and by release from override: when the stun ends the guard drops its
    /// alert and patrols instead of searching.
    /// </summary>
    bool _forgetOnRecover;
    float _waitTimer;
    /// <summary>
    /// Throttle shared by UpdateCombat, UpdateConverted and CheckForBodies, which run in different
    /// states.
    /// </summary>
    float _scanTimer;
    /// <summary>
    /// Re-evaluates cover every 4 s; EngageTarget resets it to 0 so the first combat tick chooses
    /// cover.
    /// </summary>
    float _coverTimer;
    /// <summary>
    /// Seconds without a firing solution; past 5 the guard switches to Search.
    /// </summary>
    float _lostTimer;
    /// <summary>
    /// Seconds left before Sensor.IsAlerted is cleared; it is only cleared while patrolling.
    /// </summary>
    float _alertDecay;
    /// <summary>
    /// Latches once the siege switch has run so it happens only once.
    /// </summary>
    bool _siegePhase;
    Vector3 _investigatePos;
    /// <summary>
    /// Last place the target was seen or fired at; pursuit, search, leash and cover choice all
    /// measure from here.
    /// </summary>
    Vector3 _lastKnownPos;
    ITargetable? _target;
    EnforcerAgent? _operator;
    /// <summary>
    /// Rebuilt each physics tick: zeroed at the start, set by Steer, consumed by ApplyVelocity.
    /// </summary>
    Vector3 _desiredVelocity;
    /// <summary>
    /// Point to turn toward this tick; null means face along the movement direction.
    /// </summary>
    Vector3? _faceTarget;
    Node3D? _model;
    CharacterVisualRig? _visualRig;
    GuardBrain? _buddy;
    /// <summary>
    /// Ensures the navigation snap runs at most once.
    /// </summary>
    bool _navigationSnapped;
    /// <summary>
    /// Spawn position, possibly moved by the navigation snap; garrison, leash and post logic
    /// measure from here.
    /// </summary>
    Vector3 _postPosition;
    /// <summary>
    /// Spawn facing taken from -Z, which is forward in Godot; used when standing idle at the post.
    /// </summary>
    Vector3 _postForward;
    /// <summary>
    /// Accumulated angle for LookAround; never reset, so each sweep continues from where the last
    /// one stopped.
    /// </summary>
    float _lookTimer;

    public override void _Ready()
    {
        // Membership in "guards" makes this guard visible to other guards' body checks,
        // converted-guard targeting and FindVisibleHostile.
        AddToGroup("guards");
        CollisionLayer = 1u << 2;  // characters
        CollisionMask = 1u << 0;   // world geometry only
        // These children are required, since GetNode throws if one is missing; only Model is
        // optional.
        Health = GetNode<HealthAndArmor>("HealthAndArmor");
        Sensor = GetNode<VisionConeSensor>("VisionConeSensor");
        // Close-range awareness for any armed target, so stealth kills connect in practice.
        Sensor.ArmedAwarenessRange = 8f;
        Weapons = GetNode<WeaponController>("WeaponController");
        NavAgent = GetNode<NavigationAgent3D>("NavigationAgent3D");
        _model = GetNodeOrNull<Node3D>("Model");

        // Boss units use their authored HP/armor and join the "bosses" group for the HUD.
        if (IsBoss)
        {
            // A BossHealth of zero leaves the node's configured health and armor untouched.
            AddToGroup("bosses");
            if (BossHealth > 0f)
                Health.Configure(BossHealth, BossArmor);
        }

        if (IsWalker)
        {
            // Walker setup replaces the weapon and stats; for a boss walker the authored boss
            // values take precedence over 900 HP and 0.85 armor.
            WeaponId = "rotary_minigun";
            // Boss walkers keep their authored HP/armor; other walkers use generic defaults.
            Health.Configure(IsBoss && BossHealth > 0f ? BossHealth : 900f,
                IsBoss && BossHealth > 0f ? BossArmor : 0.85f);
            Health.ImmuneToNonLethal = true;
            if (DisplayName == "Concordance Guard")
                DisplayName = "Ares Heavy Walker";
            Scale = Vector3.One * 2.1f;
            // The caps only lower speeds: a walker authored with 0.5 walk keeps 0.5, while the
            // default 2.1 becomes 0.85.
            WalkSpeed = Mathf.Min(WalkSpeed, 0.85f);
            RunSpeed = Mathf.Min(RunSpeed, 1.15f);
            // Keeps the agent's avoidance speed in line with the capped run speed.
            NavAgent.MaxSpeed = RunSpeed;
            ReactionSeconds = Mathf.Max(ReactionSeconds, 1.1f);
        }
        else if (IsHeavy)
        {
            WeaponId = "rotary_minigun";
            Health.Configure(240f, 0.45f);
            if (DisplayName == "Concordance Guard")
                DisplayName = "Heavy Trooper";
            Scale = Vector3.One * 1.18f;
        }
        // Null when there is no GameManager instance or the id is not found.
        Weapons.Weapon = GameManager.Instance?.GetWeapon(WeaponId);
        // Encounter threat level: higher difficulty = tougher, deadlier Concordance guards.
        // (Disabled for allied guards, which are not combatants.)
        if (!SpawnAsAlly)
        {
            // Prefers the running mission controller's mission and falls back to the game
            // manager's active mission.
            var mission = CortexZero.World.MissionController.Current?.Mission ?? GameManager.Instance?.ActiveMission;
            if (mission is not null)
            {
                    // Scales whatever max health the earlier steps set, leaving armor unchanged: a
                    // heavy's 240 with a multiplier of 1.5 becomes 360.
                    if (ThreatScalesHealth)
                        Health.Configure(Health.MaxHealth * mission.GuardHealthMultiplier, Health.Armor);
                    Weapons.DamageMultiplier = mission.GuardDamageMultiplier;
                    Accuracy *= mission.GuardAccuracyMultiplier;
            }
        }
        // Applied after the mission multiplier, so the two compound: 1.2 × 1.6 = 1.92.
        if (IsWalker)
            Weapons.DamageMultiplier *= 1.6f;
        // Godot only calls back for VelocityComputed when an agent opts in to receive it.
        NavAgent.VelocityComputed += OnSafeVelocityComputed;
        Health.Neutralized += OnNeutralized;
        Health.Damaged += OnDamaged;
        Sensor.TargetSpotted += OnTargetSpotted;

        if (IsHarmonizer)
            Sensor.Kind = SensorKind.EmpathyScanner;

        // A node of any other type at this path leaves the route empty, so the guard holds its
        // post.
        if (!RoutePath.IsEmpty)
        {
            var routeNode = GetNodeOrNull(RoutePath) as PatrolRoute;
            if (routeNode is not null)
                _route.AddRange(routeNode.Points);
        }
        if (!BuddyPath.IsEmpty)
            _buddy = GetNodeOrNull<GuardBrain>(BuddyPath);

        // Recorded after the type setup but before the optional navigation snap, which may still
        // move it.
        _postPosition = GlobalPosition;
        // Allies are not registered as alert posts.
        if (!SpawnAsAlly)
            MissionController.Current?.RegisterAlertPost(_postPosition);
        _postForward = -GlobalBasis.Z;

        // A guard whose override is a separate mission objective holds his post until converted.
        if (!string.IsNullOrEmpty(ObjectiveOnOverride) && ObjectiveOnOverride != ObjectiveOnNeutralized)
            ProtectForNonKillMissionTask();

        // Re-applied here because ProtectForNonKillMissionTask does not run when only
        // HoldPositionUntilOverride is set, and such holders must start with the sensor off.
        if (IsHoldingPost)
            Sensor.SensorEnabled = DefendsPost;

        _waitTimer = GD.Randf() * WaitAtWaypoint;

        if (_model is not null)
        {
            // Tint chosen by role in the order walker, harmonizer, technician, default;
            // ReleaseNeuralOverride restores the visor in the same order.
            Color bodyTint = IsWalker ? new Color("#30BFFF") : IsHarmonizer ? new Color("#E8F1F5") :
                             IsTechnician ? new Color("#FF9E00") : new Color("#FF1E42");
            _visualRig = CharacterVisualRig.Attach(this, _model, bodyTint);
        }

        // These global subscriptions are undone in _ExitTree; the child-node events subscribed
        // above are not.
        EventBus.Instance.NoiseEmitted += OnNoise;
        EventBus.Instance.AlarmRaised += OnAlarm;
        Medevac = GetNodeOrNull<GuardMedevac>("Medevac");
        Medevac?.Initialize(this);
    }

    public override void _ExitTree()
    {
        EventBus.Instance.NoiseEmitted -= OnNoise;
        EventBus.Instance.AlarmRaised -= OnAlarm;
    }

    /// <summary>
    /// Re-entering the same state is ignored unless a positive timer is passed, which restarts it
    /// and re-emits StateChanged: stunning an already stunned guard for 4 s resets the stun to 4 s.
    /// Entering Combat or Search forces the sensor into alert mode.
    /// </summary>
    void SetState(GuardState state, float timer = 0f)
    {
        if (State == state && timer <= 0f)
            return;
        State = state;
        _stateTimer = timer;
        if (state is GuardState.Combat or GuardState.Search)
            Sensor.IsAlerted = true;
        EmitSignal(SignalName.StateChanged, (int)state);
    }

    /// <summary>
    /// Post holders react only when defending and the contact is a valid, visible player-side
    /// target within sensor range of the post; every guard ignores sightings while dead, converted
    /// or stunned.
    /// </summary>
    void OnTargetSpotted(Node3D target)
    {
        if (IsHoldingPost)
        {
            if (!DefendsPost || target is not ITargetable contact || !CanDefendAgainst(contact, requireFacing: true))
                return;
        }
        if (!IsAlive || Faction != Faction.Concordance || State == GuardState.Stunned)
            return;
        // Captured before EngageTarget changes the state, so the sound, alarm and notice fire only
        // on first contact, not when a target is re-acquired mid-combat.
        bool alreadyAlerted = State is GuardState.Combat or GuardState.Search;
        EngageTarget(target as ITargetable);
        if (target is EnforcerAgent spottedAgent)
            spottedAgent.NotifySpotted();
        if (!alreadyAlerted)
        {
            AudioManager.Instance?.Play("spotted", -2f, 0.02f, 1f);
            EventBus.RaiseAlarm(target.GlobalPosition, target);
            if (target is EnforcerAgent enforcer)
            {
                bool scanned = IsHarmonizer && !enforcer.IsInRestrictedZone;
                EventBus.Notify(scanned ? "scanner" : "contact",
                    scanned
                        ? "Empathy scanner flagged " + enforcer.Callsign + "'s implant scar. Harmonizer is calling it in!"
                        : enforcer.Callsign + " spotted: " + (MissionController.Current?.EncounterAt(PostPosition)?.DisplayName ?? DisplayName) + ". Alarm's up.",
                    EventBus.IncidentAt(PostPosition), "spotted", LyraPriority.Tactical, 20f, "");
            }
        }
    }

    /// <summary>
    /// Resets the lost-sight and cover timers, so the next combat tick picks cover right away;
    /// non-defending post holders and null targets are ignored.
    /// </summary>
    void EngageTarget(ITargetable? target)
    {
        if (IsHoldingPost && !DefendsPost)
            return;
        if (target is null)
            return;
        _target = target;
        _lastKnownPos = target.Body.GlobalPosition;
        _lostTimer = 0f;
        _coverTimer = 0f;
        SetState(GuardState.Combat);
    }

    /// <summary>
    /// Gunfire from Concordance, or gunfire the mission says this guard may not answer, is ignored;
    /// anything else must lie within radius × HearingMultiplier. Garrison guards only become alert;
    /// others investigate, running for gunfire and walking for other noise.
    /// </summary>
    void OnNoise(Vector3 position, float radius, int faction, bool isGunfire)
    {
        if (IsHoldingPost)
            return;
        if (!IsAlive || Faction != Faction.Concordance || State is GuardState.Combat or GuardState.Stunned)
            return;
        if (isGunfire)
        {
            if (faction == (int)Faction.Concordance ||
                MissionController.Current?.CanRespond(this, position) == false)
                return;
        }
        if (GlobalPosition.DistanceTo(position) > radius * HearingMultiplier)
            return;
        if (!isGunfire && faction == (int)Faction.Concordance)
            return;

        // Garrison guards stay put: they raise alertness for 35 s but never leave to investigate.
        if (Duty == GuardDuty.Garrison)
        {
            Sensor.IsAlerted = true;
            _alertDecay = 35f;
            return;
        }

        // Only gunfire extends alertness; any other noise that gets this far just starts a
        // walk-speed investigation.
        if (isGunfire)
        {
            Sensor.IsAlerted = true;
            _alertDecay = 40f;
        }
        else if (faction == (int)Faction.Concordance)
            return;
        Investigate(position, urgent: isGunfire);
    }

    /// <summary>
    /// Uses the same exclusions as noises. When the mission forbids a response, the guard may still
    /// get a radio warning that only raises alertness for 45 s.
    /// </summary>
    void OnAlarm(Vector3 position, Node3D? suspect)
    {
        if (IsHoldingPost)
            return;
        if (!IsAlive || Faction != Faction.Concordance || State is GuardState.Combat or GuardState.Stunned)
            return;
        // Guards that may not respond can still receive a radio warning.
        var mission = MissionController.Current;
        if (mission is not null && !mission.CanRespond(this, position))
        {
            if (mission.ReceivesRadioWarning(this, position))
            {
                Sensor.IsAlerted = true;
                _alertDecay = 45f;
            }
            return;
        }
        // Responders must also lie within AlarmResponseRadius of the alarm.
        if (GlobalPosition.DistanceTo(position) > AlarmResponseRadius ||
            MissionController.Current?.CanRespond(this, position) == false)
            return;
        Sensor.IsAlerted = true;
        _alertDecay = 45f;
        // Garrison guards become alert but stay at their post.
        if (Duty == GuardDuty.Garrison)
            return;
        Investigate(position, urgent: true);
    }

    /// <summary>
    /// Sets the destination and the wait (6 s urgent, 3.5 s otherwise); the state timer of 1 or 0
    /// is how UpdateInvestigate later tells urgent from routine. Post holders refuse.
    /// </summary>
    public void Investigate(Vector3 position, bool urgent)
    {
        if (IsHoldingPost)
            return;
        _investigatePos = position;
        _waitTimer = urgent ? 6f : 3.5f;
        NavAgent.TargetPosition = position;
        SetState(GuardState.Investigate, urgent ? 1f : 0f);
    }

    /// <summary>
    /// Damage from a targetable source engages it and raises an alarm at the guard's own position
    /// unless it is already fighting or stunned; post holders answer only hits from a valid
    /// player-side source they have weapon line of sight to, with no facing needed.
    /// </summary>
    void OnDamaged(float amount, Node3D? source)
    {
        if (IsHoldingPost)
        {
            if (!DefendsPost || source is not ITargetable contact || !CanDefendAgainst(contact, requireFacing: false))
                return;
        }
        if (!IsAlive || Faction != Faction.Concordance)
            return;
        if (source is ITargetable t && State is not (GuardState.Combat or GuardState.Stunned))
        {
            EngageTarget(t);
            EventBus.RaiseAlarm(GlobalPosition, source);
        }
    }

    /// <summary>Ends an active stun on the next physics tick.</summary>
    public void EndStun()
    {
        // Zeroing the timer lets UpdateStunned run its recovery on the next tick.
        if (State == GuardState.Stunned)
            _stateTimer = 0f;
    }

    /// <summary>
    /// Boss walkers, dead guards and converted guards are immune; the sensor stays off for the stun
    /// and UpdateStunned turns it back on.
    /// </summary>
    public void ApplyStun(float seconds)
    {
        if (IsWalker && IsBoss)
            return;
        if (!IsAlive || State == GuardState.Converted)
            return;
        Sensor.SensorEnabled = false;
        SetState(GuardState.Stunned, seconds);
    }

    /// <summary>
    /// Strips armor for twice the stun time (a 3 s flash gives 6 s) and flags the guard to forget
    /// its alert on recovery.
    /// </summary>
    public void ApplyMemoryFlash(float seconds)
    {
        if (IsWalker && IsBoss)
            return;
        Health.StripArmor(seconds * 2f);
        ApplyStun(seconds);
        _forgetOnRecover = true;
    }

    /// <summary>
    /// Non-lethal takedown: emits a radius-3 player-faction noise through EventBus, then subdues
    /// the guard through HealthAndArmor.
    /// </summary>
    public void ReceiveTakedown(EnforcerAgent attacker)
    {
        if (!CanBeBrawled)
            return;
        VfxFactory.NeuralPulse(GetTree().CurrentScene, AimPoint, attacker.AccentColor, 1.2f, 0.35f);
        EventBus.EmitNoise(GlobalPosition, 3f, Core.Faction.Player, false);
        Health.Subdue();
    }

    /// <summary>
    /// Read in _Ready, so it must be set before that runs to skip threat scaling and alert-post
    /// registration.
    /// </summary>
    public bool SpawnAsAlly { get; set; }

    /// <summary>
    /// Makes the guard a follower of the given agent with the same switches as a neural override,
    /// but without objective credit or lesson text and with its own visor colour.
    /// </summary>
    public void JoinAsAlly(EnforcerAgent leader)
    {
        if (!IsAlive)
            return;
        _operator = leader;
        Faction = Core.Faction.Player;
        _target = null;
        Sensor.SensorEnabled = false;
        Sensor.Visible = false;
        // Collision moves to bit 1, away from bit 2 used for hostile guards in _Ready.
        CollisionLayer = 1u << 1;
        SetState(GuardState.Converted);
        SetVisorColor(new Color("#7CFFB2"));
    }

    /// <summary>
    /// Boss walkers and dead guards refuse; otherwise the target is cleared, the sensor disabled
    /// and hidden, and the guard turned player-side before the override objective part named after
    /// this node is completed.
    /// </summary>
    public void OnNeuralOverride(EnforcerAgent operatorAgent)
    {
        if (IsWalker && IsBoss)
            return;
        if (!IsAlive)
            return;
        _operator = operatorAgent;
        Faction = Core.Faction.Player;
        _target = null;
        Sensor.SensorEnabled = false;
        Sensor.Visible = false;
        CollisionLayer = 1u << 1;
        SetState(GuardState.Converted);
        SetVisorColor(new Color("#00F0FF"));
        CompletePart(ObjectiveOnOverride, (string)Name, ObjectiveParts);
        if (IsTechnician)
            EventBus.TeachOnce("technician_clearance", "Technician's Chime is ours. His biometric clearance will open Concordance gates.");
        else
            EventBus.TeachOnce("guard_override", "Baseline break complete. The converted guard will fight for you; CONTROL shows bandwidth in use.");
    }

    /// <summary>
    /// Returns the guard to Concordance with fresh suspicion and no alert, then stuns it for 3 s;
    /// because _forgetOnRecover is set, recovery sends it to patrol rather than searching. Pointing
    /// navigation at its own position stops it walking on toward the old follow point.
    /// </summary>
    public void ReleaseNeuralOverride()
    {
        if (!IsAlive || !IsOverridden)
            return;
        _operator = null;
        _target = null;
        ReleaseCover();
        Faction = Core.Faction.Concordance;
        CollisionLayer = 1u << 2;
        NavAgent.TargetPosition = GlobalPosition;
        _desiredVelocity = Vector3.Zero;
        Sensor.ResetSuspicion();
        Sensor.IsAlerted = false;
        Sensor.Visible = true;
        Sensor.SensorEnabled = false;
        _forgetOnRecover = true;
        SetState(GuardState.Stunned, 3f);
        SetVisorColor(IsWalker ? new Color("#30BFFF") : IsHarmonizer ? new Color("#E8F1F5") : IsTechnician ? new Color("#FF9E00") : new Color("#FF1E42"));
    }

    /// <summary>
    /// Prefers the visual rig; otherwise replaces the Model/Visor mesh material with an unshaded,
    /// emissive one in the given colour.
    /// </summary>
    void SetVisorColor(Color c)
    {
        if (_visualRig is not null)
            _visualRig.SetVisorColor(c);
        else if (GetNodeOrNull<Node3D>("Model/Visor") is MeshInstance3D visor)
        {
            visor.MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = c,
                EmissionEnabled = true,
                Emission = c,
                EmissionEnergyMultiplier = 4.0f
            };
        }
    }

    /// <summary>
    /// Per-tick order: reset velocity and facing, tick alert decay, wait for navigation, snap once,
    /// then either the post-holder branch or the state switch, then assault and body checks, and
    /// movement last. Dead guards skip all of it; body towing runs in _Process.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        if (!IsAlive)
            return;

        _desiredVelocity = Vector3.Zero;
        _faceTarget = null;
        if (_alertDecay > 0f)
            _alertDecay -= dt;
        // Alertness lapses only while patrolling, so a guard mid-investigation stays alert past
        // the timer.
        if (_alertDecay <= 0f && State == GuardState.Patrol)
            Sensor.IsAlerted = false;

        if (!MissionController.IsNavigationReady)
        {
            // Until navigation is ready, snapping units stay frozen; others only apply gravity.
            if (SnapToNavigation)
            {
                Velocity = Vector3.Zero;
                return;
            }
            // Non-snapping units still fall, because the zero desired velocity goes through the
            // normal movement path with gravity.
            ApplyVelocity();
            return;
        }

        // Place snapping posts onto the navigation surface once, so their collider does not
        // start inside geometry.
        if (SnapToNavigation && !_navigationSnapped)
        {
            _navigationSnapped = true;
            var snapped = NavigationServer3D.MapGetClosestPoint(GetWorld3D().NavigationMap, GlobalPosition);
            // Snaps only when the nearest nav point is within 5 units and within 1.8 vertically;
            // otherwise guard and post keep their place.
            if (snapped.DistanceTo(GlobalPosition) < 5f && Mathf.Abs(snapped.Y - GlobalPosition.Y) < 1.8f)
            {
                // Lifted 0.05 so the collider starts just above the surface.
                GlobalPosition = snapped + Vector3.Up * 0.05f;
                _postPosition = GlobalPosition;
            }
        }

        // A post holder keeps to its assigned place regardless of which ordinary branch last ran.
        if (IsHoldingPost && State != GuardState.Stunned)
        {
            Sensor.SensorEnabled = DefendsPost;
            // Post defense runs only in Combat; any other non-stun state is reset to Patrol every
            // tick.
            if (DefendsPost && State == GuardState.Combat)
                UpdatePostDefense(dt);
            else if (State != GuardState.Patrol)
                ReturnToPatrol();
            // Walks back to within 0.6 of the post after being pushed away.
            if (GlobalPosition.DistanceTo(_postPosition) > 0.6f)
            {
                NavAgent.TargetPosition = _postPosition;
                Steer(WalkSpeed);
            }
            else if (State != GuardState.Combat)
            {
                // A defender at its post watches an uncloaked stimulus it can see; otherwise it
                // looks along its spawn facing.
                if (DefendsPost && Sensor.Stimulus is { IsCloaked: false } stimulus &&
                    Sensor.CanSee(stimulus.AimPoint, out _))
                    Face(stimulus.GlobalPosition);
                else
                    Face(GlobalPosition + _postForward);
            }
            ApplyVelocity();
            return;
        }

        switch (State)
        {
            case GuardState.Patrol: UpdatePatrol(dt); break;
            case GuardState.Suspicious: UpdateSuspicious(); break;
            case GuardState.Investigate: UpdateInvestigate(dt); break;
            case GuardState.Combat: UpdateCombat(dt); break;
            case GuardState.Search: UpdateSearch(dt); break;
            case GuardState.Stunned: UpdateStunned(dt); break;
            case GuardState.Converted: UpdateConverted(dt); break;
        }
        // Keeps an assault guard heading back to its destination whenever a state ends in Patrol
        // more than 3 units away.
        if (Duty == GuardDuty.Assault && _assaultDestination is Vector3 assaultPoint && State == GuardState.Patrol
            && GlobalPosition.DistanceTo(assaultPoint) > 3f)
            Investigate(assaultPoint, urgent: true);

        // Only Concordance guards that are patrolling, suspicious or investigating scan for
        // bodies.
        if (Faction == Faction.Concordance && State is GuardState.Patrol or GuardState.Suspicious or GuardState.Investigate)
            CheckForBodies(dt);

        ApplyVelocity();
    }

    /// <summary>
    /// With avoidance on, the agent computes a safe velocity and later calls OnSafeVelocityComputed
    /// through its signal; otherwise the desired velocity is applied directly this tick.
    /// </summary>
    void ApplyVelocity()
    {
        if (NavAgent.AvoidanceEnabled)
            NavAgent.Velocity = _desiredVelocity;
        else
            OnSafeVelocityComputed(_desiredVelocity);
    }

    /// <summary>
    /// A contact counts only if it is alive, uncloaked, player-side and within sensor range of the
    /// post rather than of the guard. Hits need only weapon line of sight; sightings also need the
    /// sensor to perceive an agent or see another target's aim point.
    /// </summary>
    bool CanDefendAgainst(ITargetable target, bool requireFacing)
    {
        if (!GodotObject.IsInstanceValid(target.Body) || !target.IsAlive || target.IsCloaked ||
            target.Faction != Faction.Player || _postPosition.DistanceTo(target.Body.GlobalPosition) > Sensor.Range)
            return false;
        if (!requireFacing)
            return Weapons.HasLineOfSight(target);
        return target is EnforcerAgent contact ? Sensor.CanPerceive(contact, out _)
            : Sensor.CanSee(target.AimPoint, out _);
    }

    /// <summary>
    /// Keeps the current target while weapon line of sight holds; otherwise it looks for a new
    /// visible hostile that must pass the stricter facing check, or stands down. It fires once the
    /// reaction delay has passed, the target is in range and a fire token is held.
    /// </summary>
    void UpdatePostDefense(float dt)
    {
        if (_target is null || !CanDefendAgainst(_target, requireFacing: false))
        {
            _target = FindVisibleHostile();
            if (_target is null || !CanDefendAgainst(_target, requireFacing: true))
            {
                ReturnToPatrol();
                _reactingTo = null;
                Sensor.IsAlerted = false;
                return;
            }
        }

        Face(_target.Body.GlobalPosition);
        if (!ReferenceEquals(_target, _reactingTo))
        {
            _reactingTo = _target;
            _reaction = ReactionSeconds;
        }
        _reaction -= dt;
        // Token timers run here too, since UpdateCombat does not run for post holders.
        _tokenTime -= dt;
        _tokenCooldown -= dt;
        _suppressed = Mathf.Max(0f, _suppressed - dt);
        if (_reaction <= 0f && Weapons.InRange(_target) && HoldsFireToken(_target))
            Weapons.TryFire(_target, true);
    }

    /// <summary>
    /// Order of precedence: suspicion above 0.2 with a stimulus turns into Suspicious; a living,
    /// patrolling buddy takes priority over route and post; an empty route means holding the post;
    /// otherwise wait, then walk waypoints.
    /// </summary>
    void UpdatePatrol(float dt)
    {
        if (Sensor.Suspicion > 0.2f && Sensor.Stimulus is not null)
        {
            SetState(GuardState.Suspicious);
            return;
        }

        // Paired posts: take station level with a neighbour and watch opposite lanes.
        if (_buddy is { IsAlive: true, State: GuardState.Patrol } && GodotObject.IsInstanceValid(_buddy))
        {
            // Station point 1.3 along the buddy's X axis and 0.6 along its Z axis; once within 0.9
            // of it, the guard faces a point 4 units along the buddy's -Z axis.
            var target = _buddy.GlobalPosition + _buddy.GlobalBasis.X * 1.3f + _buddy.GlobalBasis.Z * 0.6f;
            if (GlobalPosition.DistanceTo(target) > 0.9f)
            {
                NavAgent.TargetPosition = target;
                Steer(WalkSpeed * 1.1f);
            }
            else
                Face(_buddy.GlobalPosition - _buddy.GlobalBasis.Z * 4f);
            return;
        }

        if (_route.Count == 0)
        {
            // Post-holder: drift back to post, then hold facing down the assigned lane.
            Vector3 toPost = _postPosition - GlobalPosition;
            toPost.Y = 0f;
            // 0.36 is 0.6 squared, so the post counts as reached within 0.6 horizontally.
            if (toPost.LengthSquared() > 0.36f)
            {
                // Reassigned only when the target has actually changed, since each assignment
                // makes the agent repath.
                if (NavAgent.TargetPosition.DistanceTo(_postPosition) > 0.1f)
                    NavAgent.TargetPosition = _postPosition;
                Steer(WalkSpeed);
            }
            else
                Face(GlobalPosition + _postForward);
            return;
        }

        if (_waitTimer > 0f)
        {
            _waitTimer -= dt;
            return;
        }

        Vector3 waypoint = _route[_routeIndex];
        if (NavAgent.TargetPosition.DistanceTo(waypoint) > 0.5f)
            NavAgent.TargetPosition = waypoint;
        // Advances to the next waypoint, wrapping after the last (index 2 of 3 becomes 0), and
        // waits there.
        if (NavAgent.IsNavigationFinished() || GlobalPosition.DistanceTo(waypoint) < 0.8f)
        {
            _routeIndex = (_routeIndex + 1) % _route.Count;
            _waitTimer = WaitAtWaypoint;
            return;
        }
        Steer(WalkSpeed);
    }

    /// <summary>
    /// Watches the stimulus until suspicion has decayed to near zero, then walks to where it was
    /// last sensed.
    /// </summary>
    void UpdateSuspicious()
    {
        if (Sensor.Stimulus is { } s)
            Face(s.GlobalPosition);
        if (Sensor.Suspicion <= 0.01f)
            Investigate(Sensor.LastStimulusPosition, urgent: false);
    }

    /// <summary>
    /// A fresh stimulus above 0.2 suspicion makes the guard stop and face it. Otherwise it moves to
    /// the spot faster when urgent or alerted (4.4 × 0.85 ≈ 3.74 against 2.1 × 1.2 = 2.52), then
    /// looks around until _waitTimer runs out and patrols again.
    /// </summary>
    void UpdateInvestigate(float dt)
    {
        if (Sensor.Suspicion > 0.2f && Sensor.Stimulus is { } contact)
        {
            Face(contact.GlobalPosition);
            return;
        }
        bool urgent = _stateTimer > 0f;
        if (!NavAgent.IsNavigationFinished() && GlobalPosition.DistanceTo(_investigatePos) > 1.5f)
        {
            Steer(urgent || Sensor.IsAlerted ? RunSpeed * 0.85f : WalkSpeed * 1.2f);
        }
        else
        {
            LookAround(dt);
            _waitTimer -= dt;
            if (_waitTimer <= 0f)
                ReturnToPatrol();
        }
    }

    /// <summary>
    /// Rescans for targets every 0.4 s, works out line of fire, applies the reaction, token and
    /// aimed-shot gates, gives up into Search after 5 s without a shot, manages cover, and then
    /// fires, holds, falls back to post or pursues.
    /// </summary>
    void UpdateCombat(float dt)
    {
        // One-time switch at half health: siege weapon, 2.2 s aimed single shots, volley reset,
        // and armor stripped for 10 s.
        if (SiegeBossPhases && !_siegePhase && Health.HealthFraction <= 0.5f)
        {
            _siegePhase = true;
            Weapons.Weapon = GameManager.Instance!.GetWeapon("apex_siege_lance");
            WeaponId = "apex_siege_lance";
            AimedShotSeconds = 2.2f;
            VolleyRounds = 1;
            _aimTime = 0f;
            _volleyRemaining = 0;
            Health.StripArmor(10f);
            BossStatusText = "SIEGE MODE · cover can break · exposed core for 10s";
            EventBus.Lyra("The Apex is charging its siege lance! It can break those barricades, but its core is exposed. Hit it now!");
            Vfx.VfxFactory.NeuralPulse(GetTree().CurrentScene, AimPoint, new Color("#FF9E00"), 4f, 1f);
        }
        // Once armor is back the status text drops the exposed-core notice.
        if (SiegeBossPhases && _siegePhase && !Health.IsArmorStripped)
            BossStatusText = "SIEGE MODE · marked cover-breaking shots";
        if (_suppressed > 0f)
            _suppressed -= dt;
        _scanTimer -= dt;
        if (_scanTimer <= 0f)
        {
            _scanTimer = 0.4f;
            var visible = FindVisibleHostile();
            if (visible is not null)
            {
                // Notifies only when the target switches to a different enforcer.
                if (!ReferenceEquals(visible, _target) && visible is EnforcerAgent spottedEnforcer)
                    spottedEnforcer.NotifySpotted();
                _target = visible;
                _lostTimer = 0f;
                _lastKnownPos = visible.Body.GlobalPosition;
            }
        }

        // Cloaked targets count as gone, so the lost timer starts running.
        bool haveTarget = _target is not null && GodotObject.IsInstanceValid(_target.Body) && _target.IsAlive && !_target.IsCloaked;
        bool canSee = haveTarget && Weapons.InRange(_target!) && Weapons.HasLineOfSight(_target!);
        if (!ReferenceEquals(_target, _reactingTo))
        {
            _reactingTo = _target;
            _reaction = ReactionSeconds;
            _aimTime = 0f;
            _volleyRemaining = 0;
        }
        if (_reaction > 0f) _reaction -= dt;
        if (_tokenTime > 0f) _tokenTime -= dt;
        if (_tokenCooldown > 0f) _tokenCooldown -= dt;
        bool canFire = canSee && _reaction <= 0f;
        // The token is requested only when a shot is possible, so a guard without one does not
        // occupy a slot.
        bool holdsFire = canFire && HoldsFireToken(_target!);
        // Aimed shots: a visible wind-up beam precedes each volley.
        if (AimedShotSeconds > 0f)
        {
            _aimPulse -= dt;
            // Aim time builds only over uninterrupted ticks with a shot; any break resets it and
            // cancels the volley. With 2.2 s and 3 rounds, the guard fires three shots after 2.2 s
            // of clear aim, then winds up again.
            _aimTime = canFire ? _aimTime + dt : 0f;
            if (!canFire)
                _volleyRemaining = 0;
            if (canFire && _volleyRemaining == 0 && _aimPulse <= 0f)
            {
                _aimPulse = 0.35f;
                Vfx.VfxFactory.Beam(GetTree().CurrentScene, Weapons.MuzzlePosition, _target!.AimPoint,
                    new Color("#FF1E42"), width: 0.025f, duration: 0.35f);
            }
            if (_aimTime >= AimedShotSeconds && _volleyRemaining == 0)
                _volleyRemaining = Mathf.Max(1, VolleyRounds);
            // While still winding up, fire is held even with a token.
            holdsFire &= _volleyRemaining > 0;
        }

        if (canFire)
        {
            _lastKnownPos = _target!.Body.GlobalPosition;
            _lostTimer = 0f;
        }
        else
            _lostTimer += dt;

        // After 5 s without a shot, the guard searches from the last known position.
        if (_lostTimer > 5f)
        {
            _investigatePos = _lastKnownPos;
            NavAgent.TargetPosition = _lastKnownPos;
            _waitTimer = 6f;
            SetState(GuardState.Search);
            return;
        }

        // Designate a real cover point for the fire-exchange and move toward / take cover.
        _coverTimer -= dt;
        // Walkers never take cover. Current cover stays valid while intact and within 1.2;
        // otherwise it is released and the nearest free point within 7 is requested with the
        // threat position.
        if (_coverTimer <= 0f && !IsWalker)
        {
            _coverTimer = 4f;
            bool currentValid = CurrentCover is not null && CurrentCover.IsIntact &&
                GlobalPosition.DistanceTo(CurrentCover.GlobalPosition) <= 1.2f;
            if (!currentValid)
            {
                ReleaseCover();
                var chosen = CoverSystem.FindNearestFree(GetTree(), GlobalPosition, 7f, this, _lastKnownPos);
                if (chosen is not null)
                {
                    chosen.Occupant = this;
                    CurrentCover = chosen;
                }
            }
        }
        // Running to cover takes priority over the rest of the combat logic this tick.
        if (CurrentCover is not null && GlobalPosition.DistanceTo(CurrentCover.GlobalPosition) > 0.6f)
        {
            NavAgent.TargetPosition = CurrentCover.GlobalPosition;
            Steer(RunSpeed);
            // Firing while moving to cover is suppression fire.
            if (holdsFire) Weapons.TryFire(_target!, true);
            return;
        }

        if (holdsFire)
        {
            Face(_target!.Body.GlobalPosition);
            // Only a shot that TryFire reports as fired uses up a volley round; the last one
            // resets aim time for the next wind-up.
            if (Weapons.TryFire(_target!, true) && AimedShotSeconds > 0f)
            {
                _volleyRemaining--;
                if (_volleyRemaining <= 0)
                    _aimTime = 0f;
            }
        }
        else if (canSee)
            Face(_target!.Body.GlobalPosition);
        else if (Duty == GuardDuty.Garrison || (Duty != GuardDuty.Assault && PursuitLeash > 0f && _lastKnownPos.DistanceTo(_postPosition) > PursuitLeash))
        {
            if (GlobalPosition.DistanceTo(_postPosition) > 1f)
            {
                NavAgent.TargetPosition = _postPosition;
                Steer(RunSpeed);
            }
        }
        else
        {
            ReleaseCover();
            Vector3 destination = _lastKnownPos;
            if (Duty == GuardDuty.Flanker)
            {
                // Flankers head 6 units to the side of the last known position, perpendicular to
                // the line from their post, snapped to the nav map: post at origin and target at
                // (10,0,0) give cross (0,0,10), scaled to (0,0,6), so the goal is (10,0,6).
                Vector3 flank = (_lastKnownPos - _postPosition).Cross(Vector3.Up).Normalized() * 6f;
                destination = NavigationServer3D.MapGetClosestPoint(GetWorld3D().NavigationMap, _lastKnownPos + flank);
            }
            if (NavAgent.TargetPosition.DistanceTo(destination) > 1f)
                NavAgent.TargetPosition = destination;
            // Reaching the end of the path near the last known position turns pursuit into a
            // search; if the path ends farther away, nothing changes this tick.
            if (!NavAgent.IsNavigationFinished())
                Steer(RunSpeed);
            else if (GlobalPosition.DistanceTo(_lastKnownPos) < 1.8f)
            {
                _investigatePos = _lastKnownPos;
                _waitTimer = 6f;
                SetState(GuardState.Search);
            }
        }
    }

    /// <summary>
    /// Any visible hostile resumes combat. Garrison or leashed guards abandon the search at once;
    /// others move to the point at 70% run speed, look around for the wait time, then patrol with
    /// 30 s of lingering alertness.
    /// </summary>
    void UpdateSearch(float dt)
    {
        if (FindVisibleHostile() is { } target)
        {
            EngageTarget(target);
            return;
        }
        if (Duty == GuardDuty.Garrison || (Duty != GuardDuty.Assault && PursuitLeash > 0f && _investigatePos.DistanceTo(_postPosition) > PursuitLeash))
        {
            ReturnToPatrol();
            return;
        }
        if (!NavAgent.IsNavigationFinished() && GlobalPosition.DistanceTo(_investigatePos) > 1.5f)
        {
            Steer(RunSpeed * 0.7f);
        }
        else
        {
            LookAround(dt);
            _waitTimer -= dt;
            if (_waitTimer <= 0f)
            {
                _alertDecay = 30f;
                ReturnToPatrol();
            }
        }
    }

    /// <summary>
    /// When the stun ends the sensor comes back unless the guard is a passive post holder. A
    /// forgetting guard patrols unalerted; otherwise an alerted guard searches its current spot.
    /// </summary>
    void UpdateStunned(float dt)
    {
        _stateTimer -= dt;
        if (_stateTimer > 0f)
            return;
        Sensor.SensorEnabled = !IsHoldingPost || DefendsPost;
        if (_forgetOnRecover)
        {
            _forgetOnRecover = false;
            Sensor.IsAlerted = false;
            _alertDecay = 0f;
            ReturnToPatrol();
            return;
        }
        if (Sensor.IsAlerted)
            SetState(GuardState.Search);
        else
            ReturnToPatrol();
        // Set after the state change; for a guard now patrolling, the 5 s wait replaces the 1 s
        // set by ReturnToPatrol.
        _investigatePos = GlobalPosition;
        _waitTimer = 5f;
    }

    /// <summary>
    /// Every 0.5 s picks the nearest eligible Concordance guard within weapon range and shoots it
    /// when in range and in sight, never firing on post holders. Otherwise garrison allies hold
    /// post, technicians head for a gate near the operator, and others follow the operator.
    /// </summary>
    void UpdateConverted(float dt)
    {
        _scanTimer -= dt;
        if (_scanTimer <= 0f)
        {
            _scanTimer = 0.5f;
            _target = FindNearestConcordance();
        }
        if (_target is not null && _target.IsAlive)
        {
            if (_target is not GuardBrain guard || !guard.IsHoldingPost)
            {
            if (Weapons.InRange(_target) && Weapons.HasLineOfSight(_target))
            {
                Face(_target.Body.GlobalPosition);
                Weapons.TryFire(_target, true);
                return;
            }
            }
        }
        if (SpawnAsAlly && Duty == GuardDuty.Garrison)
        {
            if (GlobalPosition.DistanceTo(_postPosition) > 1f)
            {
                NavAgent.TargetPosition = _postPosition;
                Steer(WalkSpeed);
            }
            return;
        }
        if (IsTechnician && FindGateNear(_operator) is SecurityGate reachableGate)
        {
            if (NavAgent.TargetPosition.DistanceTo(reachableGate.GlobalPosition) > 0.5f)
                NavAgent.TargetPosition = reachableGate.GlobalPosition;
            Steer(WalkSpeed * 1.6f);
            return;
        }
        if (_operator is not null && GodotObject.IsInstanceValid(_operator) && _operator.IsAlive)
        {
            float d = GlobalPosition.DistanceTo(_operator.GlobalPosition);
            if (d > 3.5f)
            {
                // Follow point is 2.2 units along the operator's +Z axis; the guard moves only
                // when farther than 3.5 and runs beyond 8.
                NavAgent.TargetPosition = _operator.GlobalPosition - _operator.GlobalBasis.Z * -2.2f;
                Steer(d > 8f ? RunSpeed : WalkSpeed * 1.6f);
            }
        }
    }

    /// <summary>
    /// Returns the first closed gate in "security_gates" that opens for converted technicians and
    /// lies within 10 of the operator; group order decides between several.
    /// </summary>
    SecurityGate? FindGateNear(EnforcerAgent? operatorAgent)
    {
        if (operatorAgent is null || !GodotObject.IsInstanceValid(operatorAgent))
            return null;
        foreach (var node in GetTree().GetNodesInGroup("security_gates"))
            if (node is SecurityGate gate && !gate.IsOpen && gate.OpensForConvertedTechnician &&
                gate.GlobalPosition.DistanceTo(operatorAgent.GlobalPosition) < 10f)
                return gate;
        return null;
    }

    /// <summary>
    /// Shared reset used by many paths: frees cover, drops the target, waits 1 s before moving on,
    /// and clears suspicion so Patrol does not flip straight back to Suspicious.
    /// </summary>
    void ReturnToPatrol()
    {
        ReleaseCover();
        _target = null;
        _waitTimer = 1f;
        Sensor.ResetSuspicion();
        SetState(GuardState.Patrol);
    }

    /// <summary>
    /// Sweeps the facing around at 1.1 radians per second.
    /// </summary>
    void LookAround(float dt)
    {
        _lookTimer += dt;
        Vector3 look = Vector3.Forward.Rotated(Vector3.Up, _lookTimer * 1.1f);
        Face(GlobalPosition + look);
    }

    // ---- Bodies: guards that spot a fallen comrade investigate and sound the alarm. ----
    readonly HashSet<Node> _discoveredBodies = new();

    /// <summary>
    /// Every 0.5 s, the first dead Concordance guard that is not yet reported, not being towed and
    /// visible at 0.8 range scale triggers alertness, a notice unless an incident is already active
    /// there, an alarm and an urgent investigation; _discoveredBodies keeps each body from being
    /// reported twice and the scan stops after one find.
    /// </summary>
    void CheckForBodies(float dt)
    {
        _scanTimer -= dt;
        if (_scanTimer > 0f)
            return;
        _scanTimer = 0.5f;
        foreach (var node in GetTree().GetNodesInGroup("guards"))
        {
            if (node == this || node is not GuardBrain other || other.IsAlive || other.Faction != Faction.Concordance)
                continue;
            if (_discoveredBodies.Contains(other) || other.DraggedBy is not null)
                continue;
            if (Sensor.CanSee(other.GlobalPosition + Vector3.Up * 0.3f, out _, 0.8f))
            {
                _discoveredBodies.Add(other);
                Sensor.IsAlerted = true;
                _alertDecay = 45f;
                var incidentActive = MissionController.Current?.IsIncidentActive(other.GlobalPosition) == true;
                if (!incidentActive)
                    EventBus.Notify("contact",
                        "Body discovered: " + (MissionController.Current?.EncounterAt(other.GlobalPosition)?.DisplayName ?? DisplayName) +
                        ". They're on alert.", EventBus.IncidentAt(other.GlobalPosition), "body", LyraPriority.Tactical, 20f, "");
                EventBus.RaiseAlarm(other.GlobalPosition, null);
                Investigate(other.GlobalPosition, urgent: true);
                break;
            }
        }
    }

    /// <summary>
    /// Nearest visible player-side target among agents, guards and civilians, with sensor range
    /// ×1.4 and angle ×1.5 while in combat; null when none is visible.
    /// </summary>
    ITargetable? FindVisibleHostile()
    {
        ITargetable? best = null;
        float bestDist = float.MaxValue;
        // Guards in combat perceive farther and wider.
        float rangeMul = State == GuardState.Combat ? 1.4f : 1f;
        float angleMul = State == GuardState.Combat ? 1.5f : 1f;
        foreach (var group in new[] { "enforcers", "guards", "civilians" })
        {
            foreach (var node in GetTree().GetNodesInGroup(group))
            {
                if (node is not ITargetable t || ReferenceEquals(node, this) || !t.IsAlive || t.IsCloaked)
                    continue;
                if (t.Faction != Faction.Player)
                    continue;
                if (Sensor.CanSee(t.AimPoint, out float d, rangeMul, angleMul) && d < bestDist)
                {
                    best = t;
                    bestDist = d;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Weapon range is the starting bound, so only guards inside it can be chosen; converted
    /// technicians pick only guards already hostile to the player.
    /// </summary>
    ITargetable? FindNearestConcordance()
    {
        ITargetable? best = null;
        float bestDist = Weapons.Range;
        foreach (var node in GetTree().GetNodesInGroup("guards"))
        {
            if (node is not GuardBrain g || !g.IsAlive || g.IsHoldingPost || g.Faction != Faction.Concordance)
                continue;
            if (IsTechnician && !g.IsHostileToPlayer)
                continue;
            float d = GlobalPosition.DistanceTo(g.GlobalPosition);
            if (d < bestDist)
            {
                bestDist = d;
                best = g;
            }
        }
        return best;
    }

    /// <summary>
    /// Clears occupancy only if this guard still holds the point, so another occupant is not
    /// evicted.
    /// </summary>
    void ReleaseCover()
    {
        if (CurrentCover is not null && CurrentCover.Occupant == this)
            CurrentCover.Occupant = null;
        CurrentCover = null;
    }

    /// <summary>
    /// Turns the next path point into a horizontal desired velocity slid along walls; when
    /// navigation is finished or the point is under 0.01 away, the velocity stays zero.
    /// </summary>
    void Steer(float speed)
    {
        if (IsWalker)
            speed = Mathf.Min(speed, RunSpeed);
        if (NavAgent.IsNavigationFinished())
            return;
        Vector3 next = NavAgent.GetNextPathPosition();
        Vector3 dir = next - GlobalPosition;
        dir.Y = 0f;
        if (dir.LengthSquared() > 0.0001f)
            _desiredVelocity = Steering.SlideAlongWalls(this, dir.Normalized(), next) * speed;
    }

    void Face(Vector3 p) => _faceTarget = p;

    /// <summary>
    /// Walkers ease toward their capped speed; gravity of 18 applies in the air, and a small
    /// downward 0.5 on the floor keeps contact. The body then turns toward the face target or its
    /// travel direction, but only when that vector is longer than 0.2.
    /// </summary>
    void OnSafeVelocityComputed(Vector3 safeVelocity)
    {
        if (!IsAlive)
            return;
        float dt = (float)GetPhysicsProcessDeltaTime();
        if (IsWalker)
        {
            // Walkers accelerate slowly towards their capped target speed.
            Vector3 limited = new Vector3(safeVelocity.X, 0f, safeVelocity.Z).LimitLength(RunSpeed);
            // Acceleration is 0.9 per second squared: at 60 ticks a walker gains 0.015 per tick
            // and needs about 77 ticks to reach 1.15.
            safeVelocity = new Vector3(Velocity.X, 0f, Velocity.Z).MoveToward(limited, 0.9f * dt);
        }
        float verticalSpeed = IsOnFloor() ? -0.5f : Velocity.Y - 18f * dt;
        Velocity = new Vector3(safeVelocity.X, verticalSpeed, safeVelocity.Z);
        MoveAndSlide();

        Vector3 facing;
        if (_faceTarget is Vector3 faceTarget)
        {
            facing = faceTarget - GlobalPosition;
            facing.Y = 0f;
        }
        else
            facing = new Vector3(Velocity.X, 0f, Velocity.Z);
        if (facing.LengthSquared() > 0.04f)
        {
            // Scale is saved and reapplied because the slerp works on the orthonormalized basis,
            // which drops scale such as a walker's 2.1.
            Vector3 scale = Scale;
            Basis turned = Basis.Orthonormalized().Slerp(Basis.LookingAt(facing.Normalized(), Vector3.Up),
                Mathf.Clamp(dt * (IsWalker ? 1.8f : 8f), 0f, 1f));
            Basis = turned.Scaled(scale);
        }
    }

    /// <summary>
    /// Agent currently towing this body; cleared by DropBody.
    /// </summary>
    public EnforcerAgent? DraggedBy { get; private set; }
    ulong _neutralizedMsec;
    /// <summary>
    /// True for 1.5 s after neutralization, measured in engine milliseconds.
    /// </summary>
    public bool RecentlyNeutralized => !IsAlive && Godot.Time.GetTicksMsec() - _neutralizedMsec < 1500;

    /// <summary>
    /// Interaction members defer to the medevac child when present; otherwise they drive body
    /// towing.
    /// </summary>
    public string Prompt => Medevac?.Prompt ?? "MOVE BODY";
    public Vector3 InteractionPoint => Medevac?.InteractionPoint ?? GlobalPosition;
    public float InteractionRange => 1.5f;
    float _bodyProgress;
    public float Progress
    {
        get => Medevac?.Progress ?? _bodyProgress;
        private set => _bodyProgress = value;
    }

    /// <summary>
    /// Towing needs a dead non-walker not already towed, a mission alarm that is not red, and an
    /// agent undamaged for over 5 s.
    /// </summary>
    public bool CanInteract(EnforcerAgent agent)
    {
        if (Medevac is not null)
            return Medevac.CanInteract(agent);
        return !IsWalker && !IsAlive && DraggedBy is null && State is GuardState.Neutralized or GuardState.Killed &&
               MissionController.Current?.AlarmLevel != MissionController.AlarmState.Red && agent.Health.SecondsSinceDamage > 5f;
    }

    /// <summary>
    /// Returning true ends the interaction, either as invalid or as finished. Holding for 0.6 s
    /// fills progress to 1 (about 0.028 per call at 60 fps), after which the agent tows at 65%
    /// speed.
    /// </summary>
    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        if (Medevac is not null)
            return Medevac.ProgressInteraction(agent, delta);
        if (!CanInteract(agent))
            return true;
        Progress += delta / 0.6f;
        if (Progress < 1f)
            return false;
        Progress = 0f;
        DraggedBy = agent;
        agent.CarrySpeedMultiplier = 0.65f;
        _dragMoved = false;
        _dragIdle = 0f;
        EventBus.TeachOnce("body_towing", "Body's on a hover-stretcher. Move somewhere out of sight - it sets down where you stop.");
        return true;
    }

    /// <summary>
    /// Runs while towed, even though the guard is dead, since _Process is not gated on IsAlive. It
    /// drops the body if the carrier is gone, dead or ordered to attack, and creates the stretcher
    /// lazily.
    /// </summary>
    public override void _Process(double delta)
    {
        if (DraggedBy is null)
            return;
        float dt = (float)delta;
        var carrier = DraggedBy;
        if (!GodotObject.IsInstanceValid(carrier) || !carrier.IsAlive || carrier.CurrentOrder == AgentOrder.Attack)
        {
            DropBody();
            return;
        }
        _stretcher ??= HoverStretcher.Create(this, carrier.AccentColor);
        _stretcher.Carrier = carrier;

        // The body is set down once the carrier stops after having moved.
        if (new Vector2(carrier.Velocity.X, carrier.Velocity.Z).LengthSquared() > 0.25f)
        {
            _dragMoved = true;
            _dragIdle = 0f;
        }
        else if (_dragMoved && (_dragIdle += dt) > 0.5f)
            DropBody();
    }

    /// <summary>Hover-stretcher state: whether the carrier has moved since pickup, and idle time since.</summary>
    bool _dragMoved;
    float _dragIdle;
    /// <summary>Floating stretcher rig while a body is in tow.</summary>
    HoverStretcher? _stretcher;

    /// <summary>
    /// Restores the carrier's speed and releases the stretcher.
    /// </summary>
    void DropBody()
    {
        if (DraggedBy is not null && GodotObject.IsInstanceValid(DraggedBy))
            DraggedBy.CarrySpeedMultiplier = 1f;
        DraggedBy = null;
        _stretcher?.Release();
        _stretcher = null;
    }

    public string BossName => DisplayName.ToUpperInvariant();
    public string BossRole => BossRoleText;
    public Color BossColor => new Color("#FF1E42");
    public bool CaptureAlive => false;
    public float HealthFraction => Health.HealthFraction;
    public float SubdueFraction => 0f;
    public bool IsExposed => IsAlive;
    public bool IsDefeated => !IsAlive;
    public string BossStatus => (!IsAlive && Medevac is null) ? "DOWN ✓" : BossStatusText;
    /// <summary>
    /// The getter latches _bossEngaged on the first combat, damage or death; with BossBarOnEngage
    /// off the bar always shows.
    /// </summary>
    public bool ShowBossBar
    {
        get
        {
            if (State == GuardState.Combat || Health.Health < Health.MaxHealth || !IsAlive)
                _bossEngaged = true;
            return !BossBarOnEngage || _bossEngaged;
        }
    }
    bool _bossEngaged;

    /// <summary>
    /// A MustOverrideAlive failure ends the mission before objective credit is given. Then cover is
    /// freed, the timestamp is stored for RecentlyNeutralized, the state is set, the sensor turned
    /// off, collision moved to a props bit and avoidance disabled, the model tipped over in 0.4 s,
    /// and the event broadcast with the faction held at death.
    /// </summary>
    void OnNeutralized(bool lethal)
    {
        if (MustOverrideAlive && !IsOverridden && !string.IsNullOrEmpty(ObjectiveOnOverride) &&
            MissionController.Current is { } mission && !mission.IsFinished && !mission.IsObjectiveComplete(ObjectiveOnOverride))
            mission.EndMission(false, DisplayName + " was " + (lethal ? "killed" : "incapacitated") +
                " before persuasion. The convoy cordon must be turned alive.");
        CompletePart(ObjectiveOnNeutralized, (string)Name, ObjectiveParts);
        ReleaseCover();
        _neutralizedMsec = Godot.Time.GetTicksMsec();
        SetState(lethal ? GuardState.Killed : GuardState.Neutralized);
        Sensor.SensorEnabled = false;
        Sensor.Visible = false;
        CollisionLayer = 1u << 4;  // props layer: out of the way of living bodies
        NavAgent.AvoidanceEnabled = false;
        Velocity = Vector3.Zero;
        if (_model is not null)
        {
            var tween = CreateTween();
            tween.TweenProperty(_model, "rotation_degrees:x", -90f, 0.4);
            tween.Parallel().TweenProperty(_model, "position:y", 0.25f, 0.4);
        }
        SetVisorColor(lethal ? new Color("#3A0A10") : new Color("#555C66"));
        EventBus.Neutralized(this, Faction, lethal);
    }

    /// <summary>
    /// The node name serves as the part id: with parts above 1 each guard completes one part (three
    /// guards naming three parts), otherwise the objective completes outright. An empty id or no
    /// mission does nothing.
    /// </summary>
    static void CompletePart(string id, string part, int parts)
    {
        if (string.IsNullOrEmpty(id) || MissionController.Current is not { } mission)
            return;
        if (parts > 1)
            mission.CompleteObjectivePart(id, part, parts);
        else
            mission.CompleteObjective(id);
    }
}
