/*
 * Drives one player-controlled squad agent as a Godot physics body. The Issue* methods set
 * CurrentOrder and its target; each physics tick dispatches to UpdateMove, UpdateAttack or
 * UpdateInteract, then auto-engage, and these only write a desired velocity and a facing point.
 * That velocity goes through the NavigationAgent3D avoidance callback, or straight to
 * OnSafeVelocityComputed when avoidance is off, where edge guarding, gravity, stuck hops,
 * MoveAndSlide and turning happen. Installed cyberware is folded into private fields once in
 * _Ready and read by the speed, accuracy, crit and hack properties. Health events switch
 * collision, visuals and orders, and a downed agent is itself an interactable that teammates
 * revive.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Persuadertron;
using CortexZero.UI;
using CortexZero.Vfx;
using CortexZero.World;
using static CortexZero.Core.PhysicsUtil;

namespace CortexZero.Squad
{
  public partial class EnforcerAgent : CharacterBody3D, ICombatant, ITargetable, ICoverUser, IInteractable
  {
    /// <summary>
    /// StanceChanged carries the stance as its int value, which is how SetStance emits it.
    /// </summary>
    [Signal] public delegate void StanceChangedEventHandler(int stance);
    [Signal] public delegate void WeaponChangedEventHandler();
    /// <summary>
    /// Emitted both when the agent is downed and when it is neutralized, so this signal alone does
    /// not tell the two apart.
    /// </summary>
    [Signal] public delegate void DiedEventHandler();
    [Signal] public delegate void RevivedEventHandler();

    [Export] public string Callsign { get; set; } = "Vance";
    [Export] public bool IsUnchipped { get; set; } = false;
    [Export] public float BaseMoveSpeed { get; set; } = 5f;
    [Export] public Color AccentColor { get; set; } = new Color("#FF9E00");
    /// <summary>
    /// Together with the cyberware flag, this skips the weapon's MoveSpeedPenalty in
    /// CurrentMoveSpeed.
    /// </summary>
    [Export] public bool IgnoresHeavyPenalty { get; set; } = false;
    /// <summary>
    /// Cloak length without cyberware. CloakDuration takes the larger of this and the cyberware
    /// value, so the two never add up.
    /// </summary>
    [Export] public float InnateCloakSeconds { get; set; } = 0f;
    [Export] public SignatureAbility Signature { get; set; } = SignatureAbility.None;
    /// <summary>
    /// Read by LoadLoadout only when there is no mission override and no GameManager instance.
    /// </summary>
    [Export] public string[] DefaultLoadoutIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Any of these left unassigned in the scene are looked up by child path in _Ready.
    /// </summary>
    [Export] public NavigationAgent3D NavAgent { get; set; }
    [Export] public HealthAndArmor Health { get; set; }
    [Export] public WeaponController Weapons { get; set; }
    [Export] public IpaStimulantComponent Ipa { get; set; }
    [Export] public Node3D Model { get; set; }
    [Export] public Node3D WeaponModel { get; set; }
    [Export] public Node3D SelectionRing { get; set; }

    public AgentStance CurrentStance { get; private set; }
    public AgentOrder CurrentOrder { get; private set; }
    public List<WeaponResource> Loadout { get; } = new();
    /// <summary>
    /// -1 means nothing is equipped, and Weapons.Weapon is null in that case.
    /// </summary>
    public int ActiveWeaponIndex { get; private set; } = -1;
    public WeaponResource EquippedWeapon => Weapons.Weapon;
    public bool IsSelected { get; private set; }
    /// <summary>
    /// Set from outside; while true, UpdateAutoEngage drops its target and does nothing.
    /// </summary>
    public bool IsScoped { get; set; }
    /// <summary>
    /// This is a count rather than a flag. If each zone adds one on enter and subtracts one on
    /// exit, an agent inside two overlapping zones that leaves one still reads as inside.
    /// </summary>
    public int RestrictedZoneCount { get; set; }
    public bool IsInRestrictedZone => RestrictedZoneCount > 0;
    public CoverPoint CurrentCover { get; private set; }

    public ITargetable AttackTarget => _attackTarget;

    public IInteractable InteractTarget => _interactTarget;

    public float AbilityCooldown { get; private set; }
    public float CloakRemaining { get; private set; }
    private float _cwSpeed = 1f;
    private float _cwHack = 1f;
    private bool HasCyberwareAbility => _cwCloak > 0 || _cwBlink > 0;
    public bool HasAbility => HasCyberwareAbility || Signature != SignatureAbility.None || CloakDuration > 0;
    /// <summary>
    /// Uses the same precedence ActivateAbility applies: cyberware cloak, then blink, then the
    /// signature ability, then the innate cloak. With none of these it yields an empty name.
    /// </summary>
    public string AbilityName => _cwCloak > 0 ? "THERMO-OPTIC CAMO" : _cwBlink > 0 ? "BLINK THRUSTERS" : Signature != SignatureAbility.None ? SignatureAbilities.Name(Signature) : (CloakDuration > 0 ? "THERMO-OPTIC CAMO" : "");

    public Faction Faction => Faction.Player;
    public bool IsAlive => Health.IsAlive;
    /// <summary>
    /// To count as in cover, the agent must be standing still within 1 m of an intact cover point
    /// it holds, with its weapon not raised to fire. Firing therefore exposes the agent, and
    /// AimPoint rises from 0.8 m to 1.3 m.
    /// </summary>
    public bool IsInCover => CurrentCover is not null && CurrentCover.IsIntact && !IsMoving && GlobalPosition.DistanceTo(CurrentCover.GlobalPosition) < 1.0f && !Weapons.IsRaisedToFire;
    public Vector3 AimPoint => GlobalPosition + Vector3.Up * (IsInCover ? 0.8f : 1.3f);
    public Node3D Body => this;
    public bool IsCloaked => CloakRemaining > 0 || GhostMode;
    /// <summary>
    /// This is static, so turning it on makes every agent read as cloaked, regardless of its own
    /// CloakRemaining.
    /// </summary>
    public static bool GhostMode { get; set; } = false;

    /// <summary>
    /// A squared horizontal speed above 0.25 means moving faster than 0.5 m/s. Vertical motion such
    /// as falling is ignored.
    /// </summary>
    public bool IsMoving => new Vector2(Velocity.X, Velocity.Z).LengthSquared() > 0.25f;
    /// <summary>
    /// Worked example: a stimulant multiplier of 1.0 with +0.1 from cyberware gives 1.1. While
    /// suppressed, that is scaled by 0.65, giving 0.715.
    /// </summary>
    public float AccuracyMultiplier => Ipa.AccuracyMultiplier * (1f + _cwAccuracy) * (SuppressionRemaining > 0f ? 0.65f : 1f);
    public float SuppressionRemaining { get; private set; }
    public void Suppress(float seconds)
    {
      // A fresh suppression first tries the one-time teaching message. When that call returns
      // false, the shorter tactical notice goes out instead. Extending a suppression that is
      // already running raises neither message.
      if (SuppressionRemaining <= 0f && !EventBus.TeachOnce("suppression", Callsign + " is pinned by support fire. Break the firing lane or flank the suppressor.", ""))
      {
        EventBus.Notify("suppression", Callsign + " pinned. Break the firing lane.", Callsign, "", LyraPriority.Tactical, 20f, Callsign);
      }
      // Taking the maximum means a shorter pin never cuts a longer one short, and overlapping pins
      // do not add together.
      SuppressionRemaining = Mathf.Max(SuppressionRemaining, seconds);
    }

    /// <summary>
    /// The 5% base plus the stimulant and cyberware bonuses is capped at 60%. Example: 0.05 + 0.10
    /// + 0.20 gives 0.35; 0.05 + 0.3 + 0.4 is clamped to 0.6.
    /// </summary>
    public float CritChance => Mathf.Clamp(0.05f + Ipa.CritBonus + _cwCrit, 0f, 0.6f);
    public float HackSpeedMultiplier => Ipa.HackSpeedMultiplier * _cwHack;
    public float ScannerMasking => _cwMask;
    public float CloakDuration => Mathf.Max(InnateCloakSeconds, _cwCloak);
    public Vector3? AnchorPoint { get; set; }
    public const float AnchorRadius = 2.2f;
    private bool LeavesAnchor(Vector3 p)
    {
      // With no anchor set, no move is ever refused.
      if (AnchorPoint is not Vector3 a) return false;
      // The anchor's height is copied onto the point so the test is purely horizontal. Example:
      // anchor (0,0,0) and target (2,5,1) give a distance of √5 ≈ 2.24, which is beyond 2.2, so
      // the move is refused.
      p.Y = a.Y;
      return p.DistanceTo(a) > AnchorRadius;
    }

    /// <summary>
    /// Besides reporting CannotMove, this clears the attack target and drops the agent to Idle.
    /// </summary>
    private void RefuseToLeaveAnchor() => HoldInstead(OrderFeedback.CannotMove);

    /// <summary>The latest order this agent refused, and why.</summary>
    public OrderFeedback Feedback { get; private set; }
    /// <summary>
    /// Only records the reason and raises the rejection event. Callers decide themselves whether
    /// the current order ends.
    /// </summary>
    private void Reject(OrderFeedback why)
    {
      Feedback = why;
      EventBus.CommandRejected();
    }

    /// <summary>
    /// Set from outside. Both multiply into CurrentMoveSpeed alongside the stimulant and cyberware
    /// factors.
    /// </summary>
    public float CarrySpeedMultiplier { get; set; } = 1f;
    public float EnvironmentSpeedMultiplier { get; set; } = 1f;

    public float CurrentMoveSpeed
    {
      get
      {
        // Worked example: base 5 with all multipliers at 1 gives 5. A weapon with MoveSpeedPenalty
        // 0.3 then cuts this to 5 × 0.7 = 3.5, unless the agent or its cyberware ignores heavy
        // penalties.
        var speed = BaseMoveSpeed * Ipa.MoveSpeedMultiplier * _cwSpeed * CarrySpeedMultiplier * EnvironmentSpeedMultiplier;
        var w = EquippedWeapon;
        if (w != null && w.MoveSpeedPenalty > 0f && !IgnoresHeavyPenalty && !_cwIgnoreHeavy)
        {
          speed *= 1f - w.MoveSpeedPenalty;
        }
        return speed;
      }
    }

    /// <summary>
    /// Non-null only while an interact order targets a terminal. Reviving a teammate, for instance,
    /// yields null.
    /// </summary>
    public HackableTerminal AssignedTerminal => CurrentOrder == AgentOrder.Interact ? _interactTarget as HackableTerminal : null;

    /// <summary>
    /// Holds moves queued with queueWaypoint. UpdateMove takes the next one each time a path
    /// finishes, and any non-queued order clears the queue.
    /// </summary>
    private readonly Queue<Vector3> _waypoints = new();
    private ITargetable _attackTarget;
    private IInteractable _interactTarget;
    /// <summary>
    /// When set, UpdateAttack skips the takedown and brawl branch and goes straight to weapon fire.
    /// </summary>
    private bool _forceFire;
    private ITargetable _autoTarget;
    private float _autoScanTimer;
    private float _repathTimer;
    /// <summary>
    /// Seconds spent channeling the persuadertron on the current target. It is reset by a new
    /// attack order and whenever the target is out of range or sight.
    /// </summary>
    private float _overrideChannel;
    private Vector3 _facingTarget;
    private bool _hasFacingTarget;
    /// <summary>
    /// Zeroed at the start of every physics tick. Only the active order's steering writes it, so an
    /// order that does not steer leaves the agent standing.
    /// </summary>
    private Vector3 _desiredVelocity;
    private float _stuckTimer;
    /// <summary>
    /// Set when a stuck hop is launched. It makes the next movement callback apply gravity instead
    /// of snapping to the floor, so the upward 5 m/s survives one frame.
    /// </summary>
    private bool _hopPending;

    /// <summary>
    /// Filled once by ApplyCyberware. Accuracy, crit and damage resistance add up across implants,
    /// while masking, cloak and blink keep the best single value.
    /// </summary>
    private float _cwAccuracy;
    private float _cwCrit;
    private float _cwDr;
    private float _cwMask;
    private float _cwCloak;
    private float _cwBlink;
    private bool _cwIgnoreHeavy;

    /// <summary>
    /// The revive ring, countdown label and pulse clock are driven by _Process while the agent is
    /// downed.
    /// </summary>
    private MeshInstance3D _reviveRing;
    private Label3D _reviveCountdown;
    private float _revivePulseTime;

    public override void _Ready()
    {
      AddToGroup("enforcers");
      // Layer bit 2 while standing, colliding only with layer 1. OnDowned moves the body to 16,
      // OnNeutralized to 0, and OnRevived restores 2.
      CollisionLayer = 2;
      CollisionMask = 1;
      NavAgent ??= GetNode<NavigationAgent3D>("NavigationAgent3D");
      Health ??= GetNode<HealthAndArmor>("HealthAndArmor");
      Weapons ??= GetNode<WeaponController>("WeaponController");
      Ipa ??= GetNode<IpaStimulantComponent>("IpaStimulantComponent");
      Model ??= GetNodeOrNull<Node3D>("Model");
      WeaponModel ??= GetNodeOrNull<Node3D>("Model/WeaponModel");
      SelectionRing ??= GetNodeOrNull<Node3D>("SelectionRing");
      // With avoidance on, movement is applied only when this callback fires with the adjusted
      // velocity.
      NavAgent.VelocityComputed += OnSafeVelocityComputed;
      // Doubling the base speed keeps avoidance from clamping speeds that stimulants or cyberware
      // push above BaseMoveSpeed, up to twice that value.
      NavAgent.MaxSpeed = BaseMoveSpeed * 2f;
      Health.Neutralized += OnNeutralized;
      Health.Downed += OnDowned;
      Health.Revived += OnRevived;
      Health.Damaged += OnDamaged;

      // Must run after the component lookups above, because it writes Ipa.RecoveryMultiplier.
      ApplyCyberware();
      var gm = GameManager.Instance;
      // A mission that starts unarmed yields an empty loadout. Otherwise a mission override for
      // this callsign replaces the saved loadout.
      LoadLoadout(gm?.ActiveMission?.StartUnarmed == true, gm?.ActiveMission?.GetLoadoutOverride(Callsign));
      if (Model != null)
      {
        CharacterVisualRig.Attach(this, Model, AccentColor);
      }
      BuildSelectionRing();
      BuildReviveIndicator();
      BuildFocusMarker();
      // The ring is built first and then hidden through SetSelected, so every agent starts
      // deselected.
      SetSelected(false);
      ApplyStanceVisuals();
    }

    /// <summary>
    /// Intended to run once. The fields only accumulate, so a second call would apply every implant
    /// twice.
    /// </summary>
    private void ApplyCyberware()
    {
      if (GameManager.Instance == null) return;
      foreach (var cw in GameManager.Instance.GetInstalledCyberware(Callsign))
      {
        _cwAccuracy += cw.AccuracyBonus;
        _cwCrit += cw.CritBonus;
        // Speed and hack multipliers compound. Example: two implants at 1.1 and 1.2 give 1.32.
        _cwSpeed *= cw.MoveSpeedMultiplier;
        _cwDr += cw.DamageResistance;
        _cwHack *= cw.HackSpeedMultiplier;
        _cwMask = Mathf.Max(_cwMask, cw.ScannerMasking);
        _cwIgnoreHeavy |= cw.RemovesHeavyWeaponPenalty;
        _cwCloak = Mathf.Max(_cwCloak, cw.CloakDurationSeconds);
        _cwBlink = Mathf.Max(_cwBlink, cw.BlinkDistance);
        Ipa.RecoveryMultiplier *= cw.IpaRecoveryMultiplier;
      }
    }

    private void LoadLoadout(bool unarmed, string[] missionOverride)
    {
      Loadout.Clear();
      if (!unarmed)
      {
        // Unknown ids come back null from GetWeapon and are skipped, so the loadout can be shorter
        // than the id list.
        foreach (var id in missionOverride ?? (GameManager.Instance != null ? GameManager.Instance.GetLoadout(Callsign).ToArray() : DefaultLoadoutIds))
        {
          var weapon = GameManager.Instance?.GetWeapon(id);
          if (weapon != null) Loadout.Add(weapon);
        }
      }
      // Equips the first weapon, or -1 when the loadout is empty, which clears Weapons.Weapon.
      EquipWeapon(Loadout.Count > 0 ? 0 : -1);
    }

    public void GrantWeapon(WeaponResource weapon)
    {
      // A weapon already carried is not added twice; it is just equipped.
      if (!Loadout.Contains(weapon)) Loadout.Add(weapon);
      EquipWeapon(Loadout.IndexOf(weapon));
    }

    public void EquipWeapon(int index)
    {
      // Any out-of-range index, including negatives, equips nothing rather than throwing.
      ActiveWeaponIndex = index >= 0 && index < Loadout.Count ? index : -1;
      Weapons.Weapon = ActiveWeaponIndex >= 0 ? Loadout[ActiveWeaponIndex] : null;
      // A heavy weapon forces the drawn stance, and SetStance refuses to holster while one is
      // equipped.
      if (EquippedWeapon?.IsHeavy == true)
      {
        SetStance(AgentStance.CombatDrawn);
      }
      ApplyStanceVisuals();
      EmitSignal(SignalName.WeaponChanged);
    }

    public void CycleWeapon()
    {
      if (Loadout.Count == 0) return;
      // Wraps around. Example: with 3 weapons, index 2 goes to 0, and from -1 the first step goes
      // to 0.
      EquipWeapon((ActiveWeaponIndex + 1) % Loadout.Count);
    }

    public void SetStance(AgentStance stance)
    {
      // Holstering with a heavy weapon is rejected with feedback, and the stance stays unchanged.
      if (stance == AgentStance.Holstered && EquippedWeapon?.IsHeavy == true)
      {
        Reject(OrderFeedback.NotAllowedInStance);
        return;
      }
      // Setting the current stance again does nothing: no sound, noise or signal.
      if (stance == CurrentStance) return;
      CurrentStance = stance;
      ApplyStanceVisuals();
      if (stance == AgentStance.CombatDrawn)
      {
        // Drawing makes a 7-unit noise for the player faction.
        EventBus.EmitNoise(GlobalPosition, 7f, Faction.Player, false);
      }
      AudioManager.Instance?.PlayAt(stance == AgentStance.CombatDrawn ? "draw" : "ui_equip", GlobalPosition, -4f, 0.05f, 0.15f);
      EmitSignal(SignalName.StanceChanged, (int)stance);
    }

    public void ToggleStance()
    {
      SetStance(CurrentStance == AgentStance.CombatDrawn ? AgentStance.Holstered : AgentStance.CombatDrawn);
    }

    private void ApplyStanceVisuals()
    {
      if (WeaponModel != null)
      {
        // The weapon model shows only when drawn and armed, and never for the persuadertron.
        WeaponModel.Visible = CurrentStance == AgentStance.CombatDrawn && EquippedWeapon != null && !EquippedWeapon.IsPersuadertron;
      }
    }

    private void BuildSelectionRing()
    {
      // Builds an unshaded, alpha-blended material that glows in the accent colour at the given
      // opacity and strength.
      StandardMaterial3D Glow(float alpha, float energy)
      {
        var m = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha };
        m.AlbedoColor = new Color(AccentColor, alpha);
        m.EmissionEnabled = true;
        m.Emission = AccentColor;
        m.EmissionEnergyMultiplier = energy;
        return m;
      }
      // Only a MeshInstance3D ring is restyled. Any other node type keeps its own look but is
      // still shown and hidden by SetSelected.
      if (SelectionRing is not MeshInstance3D ring) return;
      ring.Mesh = new TorusMesh { InnerRadius = 0.62f, OuterRadius = 0.70f, Rings = 48, RingSegments = 6 };
      // The Y scale of 0.25 flattens the torus into a thin ground ring. The halo inherits this
      // because it is a child.
      ring.Scale = new Vector3(1, 0.25f, 1);
      ring.MaterialOverride = Glow(0.95f, 2.5f);

      var halo = new MeshInstance3D { Name = "Halo", Mesh = new TorusMesh { InnerRadius = 0.74f, OuterRadius = 0.80f, Rings = 48, RingSegments = 6 }, MaterialOverride = Glow(0.35f, 1.2f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
      ring.AddChild(halo);
      // SetLoops(0) repeats the tween indefinitely, so the halo keeps breathing between scale 1
      // and 1.08 on a 1.4 s cycle.
      var tween = halo.CreateTween().SetLoops(0);
      tween.TweenProperty(halo, "scale", new Vector3(1.08f, 1f, 1.08f), 0.7f).SetTrans(Tween.TransitionType.Sine);
      tween.TweenProperty(halo, "scale", Vector3.One, 0.7f).SetTrans(Tween.TransitionType.Sine);
    }

    private void BuildReviveIndicator()
    {
      var red = new Color("#FF1E42");
      // Drawn without depth test and without fog, so a downed agent's ring stays visible through
      // walls.
      _reviveRing = new MeshInstance3D
      {
        Name = "ReviveRing",
        Visible = false,
        Position = Vector3.Up * 0.09f,
        Mesh = new TorusMesh { InnerRadius = 0.9f, OuterRadius = 1.04f, Rings = 48, RingSegments = 6 },
        Scale = new Vector3(1, 0.20f, 1),
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        MaterialOverride = new StandardMaterial3D
        {
          ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
          NoDepthTest = true,
          DisableFog = true,
          AlbedoColor = red,
          EmissionEnabled = true,
          Emission = red,
          EmissionEnergyMultiplier = 2f,
        },
      };
      AddChild(_reviveRing);
      _reviveCountdown = new Label3D
      {
        Name = "ReviveCountdown",
        Visible = false,
        Position = Vector3.Up * 2.7f,
        FontSize = 48,
        PixelSize = 0.01f,
        OutlineSize = 12,
        Modulate = red,
        OutlineModulate = new Color("#0B101B"),
        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
        NoDepthTest = true,
        Shaded = false,
      };
      AddChild(_reviveCountdown);
    }

    public override void _Process(double delta)
    {
      if (IsDowned)
      {
        // Dividing by the time scale keeps the pulse at real-time pace during slow motion. The
        // 0.01 floor avoids dividing by zero when the time scale is 0.
        _revivePulseTime += (float)delta / Mathf.Max((float)Engine.TimeScale, 0.01f);
      }
      UpdateReviveIndicator();
    }

    private void UpdateReviveIndicator()
    {
      if (_reviveRing == null || _reviveCountdown == null) return;
      // Both indicator parts are toggled together on every frame, so they hide as soon as the
      // agent is no longer downed.
      _reviveRing.Visible = _reviveCountdown.Visible = IsDowned;
      if (!IsDowned) return;
      // Eases from 0 to 1 and back over a 1.2 s period, growing the ring from scale 1 to 1.18.
      var pulse = 0.5f - 0.5f * Mathf.Cos(_revivePulseTime * Mathf.Tau / 1.2f);
      var scale = Mathf.Lerp(1f, 1.18f, pulse);
      _reviveRing.Scale = new Vector3(scale, 0.20f, scale);
      // The countdown rounds up, so 2.1 s left shows as 3s, and it never shows a negative value.
      _reviveCountdown.Text = $"REVIVE · {Callsign.ToUpperInvariant()}\n{Mathf.CeilToInt(Mathf.Max(0f, Health.BleedOutRemaining))}s";
    }

    public ITargetable FocusTarget
    {
      get
      {
        // A focus target exists only during an ordered attack on a live target whose node is still
        // valid.
        if (CurrentOrder != AgentOrder.Attack || _attackTarget is not { } t || !t.IsAlive || !GodotObject.IsInstanceValid(t.Body))
          return null;
        // The pattern also fails when no weapon is equipped, so unarmed agents and agents
        // mid-takedown never show focus.
        if (EquippedWeapon is not { IsPersuadertron: false } || IsTakingDown) return null;
        return t;
      }
    }

    public const int MaxFocusStacks = 5;
    public int FocusStacks { get; private set; }
    public const float FocusPerStack = 0.12f;
    public const float FocusTriggerPull = 0.30f;
    /// <summary>
    /// Called when the same focus target is ordered again. It adds a stack, up to five, and
    /// restarts the idle decay.
    /// </summary>
    private void RegisterFocusClick()
    {
      FocusStacks = Mathf.Min(MaxFocusStacks, FocusStacks + 1);
      _focusIdle = 0f;
      // Each repeated click passes FocusTriggerPull to QuickenCooldown on the weapon controller.
      Weapons.QuickenCooldown(FocusTriggerPull);
    }

    public const float ScopeRangeMultiplier = 1.4f;
    public const float ArmouredHeadshotMultiplier = 2.5f;
    public const float BodyShotMultiplier = 1.3f;
    public const float TakedownSeconds = 1.5f;
    public const float BrawlSeconds = 2.5f;
    public const float BrawlRange = 7f;
    private MeshInstance3D _focusMarker;
    private float _focusIdle;
    private Label3D _focusLabel;
    private StandardMaterial3D _focusMat;
    private void BuildFocusMarker()
    {
      _focusMarker = new MeshInstance3D
      {
        Name = "FocusMarker",
        TopLevel = true,
        Visible = false,
        Mesh = new TorusMesh { InnerRadius = 0.78f, OuterRadius = 0.86f, Rings = 48, RingSegments = 6 },
        Scale = new Vector3(1, 0.25f, 1),
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        MaterialOverride = _focusMat = new StandardMaterial3D
        {
          ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
          Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
          AlbedoColor = new Color(AccentColor, 0.9f),
          EmissionEnabled = true,
          Emission = AccentColor,
          EmissionEnergyMultiplier = 2.5f,
        },
      };
      AddChild(_focusMarker);
      _focusLabel = new Label3D
      {
        Name = "FocusLabel",
        TopLevel = true,
        Visible = false,
        FontSize = 40,
        PixelSize = 0.01f,
        OutlineSize = 10,
        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
        NoDepthTest = true,
        Shaded = false,
      };
      AddChild(_focusLabel);
    }

    /// <summary>
    /// Runs every physics tick, even when the agent is dead. Stacks are wiped whenever there is no
    /// focus target.
    /// </summary>
    private void UpdateFocusMarker()
    {
      if (_focusMarker == null) return;
      var t = IsAlive ? FocusTarget : null;
      _focusMarker.Visible = t != null;
      if (_focusLabel != null) _focusLabel.Visible = t != null && FocusStacks > 0;
      if (t == null)
      {
        FocusStacks = 0;
        return;
      }
      float dt = (float)GetPhysicsProcessDeltaTime();
      _focusIdle += dt;
      // After one idle second a stack drops, and the idle clock restarts at 0.4, so later drops
      // come every 0.6 s. Example: 3 stacks fall to 2 at 1.0 s, 1 at 1.6 s and 0 at 2.2 s.
      if (FocusStacks > 0 && _focusIdle > 1.0f)
      {
        FocusStacks--;
        _focusIdle = 0.4f;
      }
      float heat = FocusStacks / (float)MaxFocusStacks;
      // The sine period quickens as the stacks rise: the millisecond divisor falls from 120 to 60.
      // The ring also grows by up to FocusPerStack.
      float pulse = 1f + 0.08f * Mathf.Sin(Time.GetTicksMsec() / (120f - 60f * heat)) + FocusPerStack * heat;
      _focusMarker.GlobalPosition = t.Body.GlobalPosition + Vector3.Up * 0.06f;
      _focusMarker.Scale = new Vector3(pulse, 0.25f, pulse);
      if (_focusMat != null)
      {
        var col = AccentColor.Lerp(Colors.White, heat * 0.7f);
        _focusMat.AlbedoColor = col with { A = 0.9f };
        _focusMat.Emission = col;
        _focusMat.EmissionEnergyMultiplier = 2.5f + 3.0f * heat;
      }
      if (_focusLabel != null)
      {
        _focusLabel.GlobalPosition = t.Body.GlobalPosition + Vector3.Up * 2.5f;
        // Example: 3 stacks give +36%, the same bonus UpdateAttack passes to TryFire as 0.36.
        _focusLabel.Text = $"FOCUS ×{FocusStacks}  +{Mathf.RoundToInt(FocusStacks * FocusPerStack * 100f)}%";
        _focusLabel.Modulate = AccentColor.Lerp(Colors.White, heat * 0.6f);
      }
    }
    public bool CanScope => IsAlive && !IsTakingDown && EquippedWeapon is { } w && w.HasScope;

    public bool FireScopedShot(ITargetable target, bool headshot, Vector3 aimPoint)
    {
      // Returns false without firing when scoping is not possible or the weapon is not ready. A
      // miss still returns true, because the shot is spent.
      if (!CanScope || !Weapons.IsReady) return false;
      var w = EquippedWeapon;
      // Fires from the holster by drawing first, which also makes the draw noise.
      if (CurrentStance == AgentStance.Holstered) SetStance(AgentStance.CombatDrawn);

      Face(aimPoint);
      Vector3 from = Weapons.MuzzlePosition;

      Vector3 endPoint = aimPoint;
      // A hit needs a live target within 1.4× the weapon's effective range, a wall that this
      // weapon can damage, and line of sight. A null target always misses.
      bool hit = target is not null and { IsAlive: true } && from.DistanceTo(aimPoint) <= w.EffectiveRange * ScopeRangeMultiplier && !(target is DestructibleWall wall && !wall.CanDamageWith(w)) && Weapons.HasLineOfSight(from, aimPoint, w.DestroysWalls, target);
      if (hit)
      {
        // A headshot instantly kills most targets with 99999 damage. Takedown-immune guards and
        // spinners instead take 2.5× weapon damage. A body shot deals 1.3×.
        float dmg = headshot
            ? (target.Body is GuardBrain { TakedownImmune: true } or SpinnerPatrolAi ? w.Damage * ArmouredHeadshotMultiplier : 99999f)
            : w.Damage * BodyShotMultiplier;
        // Headshots use full armour penetration, 1.0, while body shots use the weapon's own value.
        target.Health.ApplyDamage(dmg, headshot ? 1.0f : w.ArmorPenetration, false, this);
        AudioManager.Instance?.PlayAt("hit", aimPoint, headshot ? 0f : -4f, 0.10f, 0.05f);
      }
      else
      {
        // On a miss, the ray is extended 6 m past the aim point. The tracer stops where it strikes
        // the world, or at the aim point if nothing is hit.
        endPoint = from.DirectionTo(aimPoint) is var dir && Weapons.RaycastWorld(from, aimPoint + dir * 6f) is { } miss ? miss.Position : aimPoint;
      }

      Weapons.ConsumeShot(ScopeRangeMultiplier);
      var scene = GetTree().CurrentScene;
      VfxFactory.Beam(scene, from, endPoint, w.TracerColor, w.TracerWidth * ScopeRangeMultiplier, 0.18f);
      VfxFactory.MuzzleFlash(scene, from, w.TracerColor);
      VfxFactory.Sparks(scene, endPoint, w.TracerColor, 10);
      AudioManager.Instance?.PlayAt(w.FireSfx, from, 0f, 0.04f, 0.05f);
      // A scoped shot makes only 60% of the weapon's usual noise radius.
      EventBus.EmitNoise(from, w.NoiseRadius * 0.6f, Faction.Player, true);

      // Any scoped shot, hit or miss, ends an active cloak at once.
      if (CloakRemaining > 0f)
      {
        CloakRemaining = 0;
        SetModelTransparency(0f);
      }

      return true;
    }

    public bool Stim(StimKind kind)
    {
      // A dead agent cannot stim, and a false return from TryStim means no sound or effect plays.
      if (!IsAlive || !Ipa.TryStim(kind)) return false;
      AudioManager.Instance?.PlayAt("gadget", GlobalPosition, -4f, 0.06f, 0.04f);
      VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.1f, StimColor(kind), 1.2f, 0.35f);
      return true;
    }

    public static Color StimColor(StimKind kind) => kind switch
    {
      StimKind.Focus => new Color("#00F0FF"),
      StimKind.Aim => new Color("#FF9E00"),
      _ => new Color("#FF2E88"),
    };

    public void SetSelected(bool selected)
    {
      IsSelected = selected;
      // A dead agent's ring stays hidden even if it is flagged as selected.
      if (SelectionRing != null) SelectionRing.Visible = selected && IsAlive;
    }

    public void IssueMoveOrder(Vector3 targetPosition, bool queueWaypoint = false)
    {
      // The takedown is cleared before the alive and anchor checks, so even a refused move order
      // abandons a grapple.
      _takedownTarget = null;
      if (!IsAlive) return;
      if (LeavesAnchor(targetPosition))
      {
        RefuseToLeaveAnchor();
        return;
      }
      _attackTarget = null;
      _interactTarget = null;
      // Queuing only appends while a move is still under way. Otherwise the new point replaces the
      // queue and starts right away.
      if (queueWaypoint && CurrentOrder == AgentOrder.Move && !NavAgent.IsNavigationFinished())
      {
        _waypoints.Enqueue(targetPosition);
        return;
      }
      _waypoints.Clear();
      BeginMove(targetPosition);
    }

    private void BeginMove(Vector3 target)
    {
      // The previous cover claim is dropped before searching, so the agent can move without
      // holding two cover points.
      ReleaseCover();
      // A free cover point within 1.4 m of the destination becomes the real destination, and it is
      // claimed here, before the agent arrives.
      if (CoverSystem.FindNearestFree(GetTree(), target, 1.4f, this, null) is { } cover)
      {
        target = cover.GlobalPosition;
        cover.Occupant = this;
        CurrentCover = cover;
      }
      CurrentOrder = AgentOrder.Move;
      NavAgent.TargetPosition = target;
    }

    public void IssueAttackOrder(ITargetable target, bool forceFire = false)
    {
      // Orders against dead targets, or against this agent itself, are silently ignored.
      if (!IsAlive || !target.IsAlive || target == (ITargetable)this) return;

      // Targets that must be captured alive force a non-lethal, non-persuadertron weapon. Force
      // fire then skips the takedown branch. Without such a weapon, the agent stops all orders and
      // the order is rejected.
      if (!forceFire && PersonTaskHints.RequiresNonLethalCapture(target.Body))
      {
        int nonLethal = Loadout.FindIndex(w => w.IsNonLethal && !w.IsPersuadertron);
        if (nonLethal < 0)
        {
          StopOrders();
          Reject(OrderFeedback.InvalidTarget);
          return;
        }
        EquipWeapon(nonLethal);
        forceFire = true;
      }

      // Re-issuing the order on the current focus target builds a stack. Any other order resets
      // stacks to zero.
      if (CurrentOrder == AgentOrder.Attack && _attackTarget == target && FocusTarget == target)
        RegisterFocusClick();
      else
        FocusStacks = 0;
      _waypoints.Clear();
      _interactTarget = null;
      _attackTarget = target;
      _forceFire = forceFire;
      _overrideChannel = 0f;
      _repathTimer = 0f;
      CurrentOrder = AgentOrder.Attack;
    }

    /// <summary>
    /// Used when an attack cannot proceed: it reports the reason, drops the target and idles, but
    /// leaves any interact target untouched.
    /// </summary>
    private void HoldInstead(OrderFeedback why = OrderFeedback.InvalidTarget)
    {
      Reject(why);
      _attackTarget = null;
      CurrentOrder = AgentOrder.Idle;
    }

    public void IssueInteractOrder(IInteractable interactable)
    {
      // Like a move order, this cancels a takedown even when it is then refused.
      _takedownTarget = null;
      if (!IsAlive) return;
      // Refused interactions leave the current order running and only report CannotInteract.
      if (!interactable.CanInteract(this))
      {
        Reject(OrderFeedback.CannotInteract);
        return;
      }
      _waypoints.Clear();
      _attackTarget = null;
      _interactTarget = interactable;
      CurrentOrder = AgentOrder.Interact;
      ReleaseCover();
      NavAgent.TargetPosition = interactable.InteractionPoint;
    }

    public void StopOrders()
    {
      _waypoints.Clear();
      _attackTarget = null;
      _interactTarget = null;
      CurrentOrder = AgentOrder.Idle;
      // Setting the navigation target to the current position ends any path in place. The takedown
      // target is not cleared here.
      NavAgent.TargetPosition = GlobalPosition;
    }

    private void ReleaseCover()
    {
      // The claim is cleared only if this agent actually occupies the cover, so another user's
      // claim is never wiped.
      if (CurrentCover is not null && CurrentCover.Occupant == (ICoverUser)this)
        CurrentCover.Occupant = null;
      CurrentCover = null;
    }

    public bool ActivateAbility()
    {
      // Fails while cooling down, dead, or with no ability at all. The gadget sound plays only
      // after these checks pass.
      if (!IsAlive || AbilityCooldown > 0f || !HasAbility) return false;
      AudioManager.Instance?.PlayAt("gadget", GlobalPosition, -4f, 0.06f, 0.04f);

      // A signature ability is used only when no cyberware ability is installed. Each signature
      // call returns its own cooldown.
      if (!HasCyberwareAbility)
      {
        switch (Signature)
        {
          case SignatureAbility.ReadTheRoom:   AbilityCooldown = SignatureAbilities.ReadTheRoom(this);   return true;
          case SignatureAbility.BreachCharge:  AbilityCooldown = SignatureAbilities.BreachCharge(this);  return true;
          case SignatureAbility.NeuralTriage:  AbilityCooldown = SignatureAbilities.NeuralTriage(this);  return true;
        }
      }

      if (CloakDuration > 0f)
      {
        CloakRemaining = CloakDuration;
        // The cooldown counts from activation and includes the cloak itself. Example: a 6 s cloak
        // gives a 20 s cooldown.
        AbilityCooldown = CloakDuration + 14f;
        SetModelTransparency(0.78f);
        AudioManager.Instance?.PlayAt("cloak", GlobalPosition, 0f, 0.06f, 0.04f);
        VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.1f, AccentColor, 1.6f, 0.6f);
        EventBus.Notify("camo", Callsign + ": camo engaged.", Callsign);
        return true;
      }

      if (_cwBlink > 0f)
      {
        // Godot's forward is -Z. Flattening it keeps the blink horizontal, and the landing is
        // snapped to the closest navigation mesh point.
        var dir = -GlobalBasis.Z;
        dir.Y = 0f;
        var landing = NavigationServer3D.MapGetClosestPoint(GetWorld3D().NavigationMap, GlobalPosition + dir.Normalized() * _cwBlink);
        VfxFactory.Beam(GetTree().CurrentScene, AimPoint, landing + Vector3.Up * 1.3f, AccentColor, 0.15f, 0.30f);
        AudioManager.Instance?.PlayAt("blink", GlobalPosition, 0f, 0.06f, 0.04f);
        GlobalPosition = landing;
        AbilityCooldown = 8f;
        // Orders are dropped after a blink, because any path was computed from the old position.
        StopOrders();
      }
      return true;
    }

    private void SetModelTransparency(float t)
    {
      if (Model == null) return;
      // Applies to every geometry node under the model, recursively. A value of 0 makes them fully
      // opaque again.
      foreach (var node in Model.FindChildren("*", "GeometryInstance3D", true))
        if (node is GeometryInstance3D gi) gi.Transparency = t;
    }

    public override void _PhysicsProcess(double delta)
    {
      float dt = (float)delta;
      // The focus marker and suppression update before the alive check, so both still decay and
      // clear after death.
      UpdateFocusMarker();
      SuppressionRemaining = Mathf.Max(0f, SuppressionRemaining - dt);
      if (!IsAlive) return;
      if (AbilityCooldown > 0) AbilityCooldown -= dt;
      if (CloakRemaining > 0)
      {
        CloakRemaining -= dt;
        if (CloakRemaining <= 0) SetModelTransparency(0f);
      }

      // Refreshed every tick, so changes to the stimulant's resistance take effect immediately.
      Health.ExternalDamageResistance = Ipa.DamageResistance + _cwDr;
      _desiredVelocity = Vector3.Zero;
      _hasFacingTarget = false;

      switch (CurrentOrder)
      {
        case AgentOrder.Move: UpdateMove(); break;
        case AgentOrder.Attack: UpdateAttack(dt); break;
        case AgentOrder.Interact: UpdateInteract(dt); break;
      }

      UpdateAutoEngage(dt);

      // A moving agent gets priority 1.0 and a standing one 0.25. Standing agents give way to
      // moving ones in avoidance.
      NavAgent.AvoidancePriority = _desiredVelocity.LengthSquared() > 0.01f ? 1.0f : 0.25f;
      // With avoidance off, the desired velocity is applied directly, so movement does not wait on
      // a callback.
      if (NavAgent.AvoidanceEnabled)
        NavAgent.Velocity = _desiredVelocity;
      else
        OnSafeVelocityComputed(_desiredVelocity);
    }

    private void UpdateMove()
    {
      if (NavAgent.IsNavigationFinished())
      {
        // A finished path pulls the next queued waypoint in the same tick, and idles only when
        // none are left.
        if (_waypoints.Count > 0) { BeginMove(_waypoints.Dequeue()); return; }
        CurrentOrder = AgentOrder.Idle;
        return;
      }
      SteerAlongPath(CurrentMoveSpeed);
    }

    private void SteerAlongPath(float speed)
    {
      var next = NavAgent.GetNextPathPosition();
      var to = (next - GlobalPosition) with { Y = 0f };
      // Skips a next-path point that is nearly under the agent, which avoids normalizing a zero
      // vector.
      if (to.LengthSquared() < 0.0001f) return;
      // The direction is adjusted along walls before scaling to speed, so the agent slides rather
      // than stopping against geometry.
      _desiredVelocity = Steering.SlideAlongWalls(this, to.Normalized(), next) * speed;
    }

    private void MoveToward(Vector3 position, float dt)
    {
      if (LeavesAnchor(position))
      {
        RefuseToLeaveAnchor();
        return;
      }
      ReleaseCover();
      _repathTimer -= dt;
      // Repaths at most every 0.4 s, unless the goal has drifted more than 1.5 m from the current
      // navigation target. This follows moving targets without re-planning every frame.
      if (_repathTimer <= 0f || NavAgent.TargetPosition.DistanceTo(position) > 1.5f)
      {
        NavAgent.TargetPosition = position;
        _repathTimer = 0.4f;
      }
      if (!NavAgent.IsNavigationFinished()) SteerAlongPath(CurrentMoveSpeed);
    }

    private ITakedownable _takedownTarget;
    private float _takedownTimer;

    public bool IsTakingDown => _takedownTarget != null;
    private void UpdateAttack(float dt)
    {
      var t = _attackTarget;
      // Dropped whenever the grapple victim is no longer the attack target's body.
      if (_takedownTarget != null && _takedownTarget != t?.Body as ITakedownable) _takedownTarget = null;

      if (t == null || !GodotObject.IsInstanceValid(t.Body) || !t.IsAlive)
      {
        _takedownTarget = null;
        _attackTarget = null; CurrentOrder = AgentOrder.Idle; return;
      }

      float dist = GlobalPosition.DistanceTo(t.Body.GlobalPosition);
      var w = EquippedWeapon;

      // A grapple starts or continues in three cases: an existing takedown on this target; a
      // takedownable target reached while holstered (or one that ignores stance), unless a
      // persuadertron or non-lethal weapon is held; or an unarmed agent within BrawlRange of a
      // brawlable guard.
      if (!_forceFire && t.Body is ITakedownable grappleable
          && (_takedownTarget == grappleable
           || (grappleable.CanBeTakenDown && (CurrentStance == AgentStance.Holstered || grappleable.TakedownIgnoresStance) && w is not { IsPersuadertron: true } && w is not { IsNonLethal: true })
           || (w is null && dist <= BrawlRange && grappleable is GuardBrain { CanBeBrawled: true })))
      {
        // The grapple needs 1.35 m to begin. Once started, it continues at any distance until the
        // timer runs out.
        if (dist <= 1.35f || _takedownTarget == grappleable)
        {
          if (_takedownTarget != grappleable)
          {
            _takedownTarget = grappleable;
            // Targets that cannot be taken down are brawled instead: 2.5 s rather than 1.5 s. A
            // guard is stunned for 0.3 s longer than the grapple lasts.
            _brawling = !grappleable.CanBeTakenDown;
            _takedownTimer = _brawling ? BrawlSeconds : TakedownSeconds;
            if (grappleable is GuardBrain guard) guard.ApplyStun(_takedownTimer + 0.3f);
            AudioManager.Instance?.PlayAt("attack_ack", GlobalPosition, -6f, 0.06f, 0.04f);
          }
          Face(t.Body.GlobalPosition);
          _takedownTimer -= dt;
          if (_takedownTimer > 0f) return;
          grappleable.ReceiveTakedown(this);
          _takedownTarget = null;
          _attackTarget = null; CurrentOrder = AgentOrder.Idle;
          // A spotting during the grapple is deferred to here, so the agent draws as soon as the
          // victim is down.
          if (_drawAfterGrapple)
          {
            _drawAfterGrapple = false;
            DrawForCombat();
          }
        }
        else
        {
          MoveToward(t.Body.GlobalPosition, dt);
        }
        return;
      }

      // Reached when an unarmed agent's hostile, brawlable guard is beyond BrawlRange, or when
      // force fire skipped the grapple.
      if (w == null && t.Body is GuardBrain g && g.CanBeBrawled && g.IsHostileToPlayer)
      {
        HoldInstead();
        return;
      }

      if (w == null)
      {
        Reject(OrderFeedback.InvalidTarget);
        _attackTarget = null; CurrentOrder = AgentOrder.Idle; return;
      }

      // Against a target immune to non-lethal damage, a lethal non-persuadertron weapon is swapped
      // in. The tick ends there so the next one re-evaluates with the new weapon.
      if (w.IsNonLethal && t.Health.ImmuneToNonLethal)
      {
        int deadly = Loadout.FindIndex(w => !w.IsNonLethal && !w.IsPersuadertron);
        if (deadly >= 0)
        {
          EquipWeapon(deadly);
          return;
        }
      }
      // Still non-lethal here means no lethal weapon exists, so the order is rejected.
      if (w.IsNonLethal && t.Health.ImmuneToNonLethal)
      {
        Reject(OrderFeedback.InvalidTarget);
        _attackTarget = null; CurrentOrder = AgentOrder.Idle; return;
      }

      if (w.IsPersuadertron)
      {
        UpdatePersuadertron(t, dist, dt);
        return;
      }

      if (CurrentStance == AgentStance.Holstered) SetStance(AgentStance.CombatDrawn);

      // Fires only with both range and sight. In range but hidden behind cover, the agent keeps
      // aiming without firing. Otherwise the order ends; the agent does not chase.
      if (Weapons.InRange(t) && Weapons.HasLineOfSight(t))
      {
        Face(t.Body.GlobalPosition);
        // An ordered attack is focus fire; autofire is not.
        Weapons.TryFire(t, focused: true, bonusDamage: FocusStacks * FocusPerStack);
      }
      else if (Weapons.InRange(t) && Weapons.CanPinBehindCover(t)) Face(t.Body.GlobalPosition);
      else HoldInstead();
    }

    private void UpdatePersuadertron(ITargetable target, float dist, float dt)
    {
      // The persuadertron system is found by group. Without it, or with a target lacking an
      // unconverted override node, the order is rejected.
      var ps = GetTree().GetFirstNodeInGroup("persuadertron") as PersuadertronSystem;
      var overrideTarget = target.Body.GetNodeOrNull<NeuralOverrideTarget>("NeuralOverrideTarget");
      if (ps == null || overrideTarget == null || overrideTarget.IsConverted)
      {
        Reject(OrderFeedback.InvalidTarget);
        _attackTarget = null; CurrentOrder = AgentOrder.Idle; return;
      }

      // Needs OverrideRange and a clear line from the muzzle to the target's aim point. Breaking
      // either resets the channel to zero.
      if (dist <= ps.OverrideRange && Weapons.HasLineOfSight(Weapons.MuzzlePosition, target.AimPoint))
      {
        if (_overrideChannel <= 0f) AudioManager.Instance?.PlayAt("gadget", GlobalPosition, -2f, 0.06f, 0.04f);
        Face(target.Body.GlobalPosition);
        _overrideChannel += dt;
        VfxFactory.Link(GetTree().CurrentScene, Weapons.MuzzlePosition, target.AimPoint, AccentColor);
        if (_overrideChannel >= ps.ChannelSeconds)
        {
          // The order ends once the channel completes, whatever TryOverrideTarget reports.
          ps.TryOverrideTarget(overrideTarget, this, out _);
          _attackTarget = null; CurrentOrder = AgentOrder.Idle;
        }
      }
      else
      {
        _overrideChannel = 0f;
        MoveToward(target.Body.GlobalPosition, dt);
      }
    }

    private void UpdateInteract(float dt)
    {
      var interactable = _interactTarget;
      // A freed node, a missing target, or one that no longer accepts this agent ends the order
      // silently, without feedback.
      if (interactable == null || interactable is GodotObject go && !GodotObject.IsInstanceValid(go) || !interactable.CanInteract(this))
      {
        _interactTarget = null; CurrentOrder = AgentOrder.Idle; return;
      }

      var toTarget = (interactable.InteractionPoint - GlobalPosition) with { Y = 0f };
      // Range is checked horizontally, with a separate height check under 1.6 m, so a point
      // directly above or below on another floor does not count.
      if (toTarget.Length() <= interactable.InteractionRange && Mathf.Abs(interactable.InteractionPoint.Y - GlobalPosition.Y) < 1.6f)
      {
        Face(interactable.InteractionPoint);
        // ProgressInteraction returns true when done, which ends the order.
        if (interactable.ProgressInteraction(this, dt))
        {
          _interactTarget = null; CurrentOrder = AgentOrder.Idle;
        }
      }
      else
      {
        MoveToward(interactable.InteractionPoint, dt);
      }
    }

    private void UpdateAutoEngage(float dt)
    {
      if (IsScoped) { _autoTarget = null; return; }

      // Auto-fire happens only while drawn with a real weapon, and only when no attack or interact
      // order is running. It runs alongside move orders and idling.
      if (CurrentStance != AgentStance.CombatDrawn || EquippedWeapon is not { IsPersuadertron: false })
        return;
      if (CurrentOrder == AgentOrder.Attack || CurrentOrder == AgentOrder.Interact) return;

      _autoScanTimer -= dt;
      if (_autoScanTimer <= 0f)
      {
        // Targets are rescanned every 0.25 s. Between scans, the cached target is fired on while
        // it stays valid and alive.
        _autoScanTimer = 0.25f;
        _autoTarget = FindAutoTarget(EquippedWeapon);
      }

      if (_autoTarget == null || !GodotObject.IsInstanceValid(_autoTarget.Body) || !_autoTarget.IsAlive) return;

      // Faces the target only when standing, so a moving agent keeps looking where it walks.
      if (!IsMoving) Face(_autoTarget.Body.GlobalPosition);
      // Auto-fire passes allowNoise: false and no focus bonus, unlike an ordered attack.
      Weapons.TryFire(_autoTarget, allowNoise: false);
    }

    private ITargetable FindAutoTarget(WeaponResource w)
    {
      ITargetable best = null;
      // Starts at the weapon's effective range, so only targets strictly closer than that,
      // measured from the muzzle to their aim point, qualify.
      float bestDist = w.EffectiveRange;
      foreach (var group in new[] { "guards", "spinners" })
      {
        foreach (Node node in GetTree().GetNodesInGroup(group))
        {
          if (node is not ITargetable t || !t.IsAlive || t.Faction != Faction.Concordance) continue;
          if (node is GuardBrain g && !g.IsHostileToPlayer) { continue; }
          // Spinners are skipped unless the weapon destroys walls.
          if (node is SpinnerPatrolAi && !w.DestroysWalls) continue;
          float d = Weapons.MuzzlePosition.DistanceTo(t.AimPoint);
          if (d >= bestDist || !Weapons.HasLineOfSight(t)) continue;
          bestDist = d;
          best = t;
        }
      }
      return best;
    }

    private void Face(Vector3 worldPos)
    {
      // Only records the point. OnSafeVelocityComputed turns toward it, and the flag is cleared at
      // the start of each physics tick.
      _facingTarget = worldPos;
      _hasFacingTarget = true;
    }

    private void OnSafeVelocityComputed(Vector3 safeVelocity)
    {
      if (!IsAlive)
      {
        return;
      }
      float dt = (float)GetPhysicsProcessDeltaTime();
      // Recovery from a fall takes over the whole tick, replacing normal movement.
      if (RecoverLostFooting()) return;
      safeVelocity = KeepSupportedVelocity(safeVelocity, dt);
      // On the floor, a small downward speed keeps the body snapped to it. Otherwise gravity of 18
      // m/s² accumulates onto the current vertical speed.
      float verticalSpeed = IsOnFloor() && !_hopPending ? -0.5f : Velocity.Y - 18f * dt;
      _hopPending = false;
      bool pushing = new Vector2(safeVelocity.X, safeVelocity.Z).LengthSquared() > 1f;
      Vector3 before = GlobalPosition;
      Velocity = new Vector3(safeVelocity.X, verticalSpeed, safeVelocity.Z);
      MoveAndSlide();

      float moved = new Vector2(GlobalPosition.X - before.X, GlobalPosition.Z - before.Z).Length();
      // Counts time spent pushing above 1 m/s horizontally while covering less than a quarter of
      // the expected distance. Example: 4 m/s at dt 1/60 expects 0.067 m, so less than 0.017 m
      // counts as stuck.
      _stuckTimer = pushing && moved < 0.25f * safeVelocity.Length() * dt ? _stuckTimer + dt : 0f;
      if (_stuckTimer > 0.8f && IsOnFloor())
      {
        _stuckTimer = 0f;
        var ahead = GlobalPosition + new Vector3(safeVelocity.X, 0f, safeVelocity.Z).Normalized() * 0.9f;
        // After 0.8 s stuck on the floor, a ray probes 0.9 m ahead, from 1.2 m above to 1.5 m
        // below. If it finds ground, a 5 m/s hop is set for the next move.
        using var floor = Ray(GetWorld3D().DirectSpaceState, ahead + Vector3.Up * 1.2f, ahead + Vector3.Down * 1.5f);
        if (floor.Count > 0)
        {
          Velocity = Velocity with { Y = 5f };
          _hopPending = true;
        }
      }

      // Turns toward the facing point if one was set this tick, else along the horizontal
      // velocity. Below 0.2 m/s, or 0.2 m to the point, the heading is kept.
      Vector3 look = _hasFacingTarget ? (_facingTarget - GlobalPosition) with { Y = 0f } : new Vector3(Velocity.X, 0f, Velocity.Z);
      if (look.LengthSquared() > 0.04f)
      {
        var targetBasis = Basis.LookingAt(look.Normalized(), Vector3.Up);
        // Orthonormalizing first keeps repeated slerps from drifting the basis. At 12 per second
        // the turn covers about a fifth of the gap per tick at 60 Hz.
        Basis = Basis.Orthonormalized().Slerp(targetBasis, Mathf.Clamp(dt * 12f, 0f, 1f));
      }
    }

    private bool _lowHealthWarned;

    private void OnDamaged(float amount, Node3D source)
    {
      // Taking damage makes a 6-unit noise, whatever the source.
      EventBus.EmitNoise(GlobalPosition, 6f, Faction.Player, false);
      // The low-health warning fires once per agent, the first time health drops below 30%. It is
      // never re-armed.
      if (IsAlive && !_lowHealthWarned && Health.HealthFraction < 0.3f)
      {
        _lowHealthWarned = true;
        AudioManager.Instance?.Play("ui_warning", -2f, 0.03f, 0.05f);
        EventBus.Notify("agent_state",
          Callsign + "'s vitals are crashing - get them into cover!",
          Callsign, state: "health", priority: LyraPriority.Critical);
      }
      // Only a live agent hit by a Concordance-faction targetable reacts. Other damage sources end
      // handling here.
      if (!IsAlive || source is not ITargetable { Faction: Faction.Concordance }) return;

      // Damage from anyone but the brawl victim breaks the brawl: the victim's stun ends early and
      // the order is cleared.
      if (_brawling && _takedownTarget is GuardBrain victim && source != victim)
      {
        victim.EndStun();
        _takedownTarget = null;
        _brawling = false;
        _attackTarget = null;
        CurrentOrder = AgentOrder.Idle;
        EventBus.Lyra("Another guard broke " + Callsign + "'s grip - you can't brawl a crowd. Break line of sight!");
      }
      DrawForCombat();
    }

    private void DrawForCombat()
    {
      if (IsTakingDown) return;
      var w = EquippedWeapon;
      // With no weapon or only the persuadertron, a lethal real weapon is preferred, then any
      // non-persuadertron one. With neither, the stance is left alone.
      if (w == null || w.IsPersuadertron)
      {
        int better = Loadout.FindIndex(w => !w.IsPersuadertron && !w.IsNonLethal);
        if (better < 0) better = Loadout.FindIndex(w => !w.IsPersuadertron);
        if (better < 0) return;
        EquipWeapon(better);
      }
      if (CurrentStance == AgentStance.Holstered) SetStance(AgentStance.CombatDrawn);
    }

    public void NotifySpotted()
    {
      if (!IsAlive) return;
      // All returns true for an empty loadout, so an unarmed agent gets the hint too. The hint is
      // shown at most once.
      if (Loadout.All(w => w.IsPersuadertron))
      {
        if (_unarmedHintShown) return;
        _unarmedHintShown = true;
        EventBus.Lyra(Callsign + " has no gun - click the shooter to rush him and wrestle him down, or break line of sight.");
        return;
      }
      // A spotting during a grapple is deferred until the grapple finishes, so the grapple is not
      // interrupted.
      if (IsTakingDown) { _drawAfterGrapple = true; return; }
      if (CurrentStance == AgentStance.Holstered) DrawForCombat();
    }

    private bool _unarmedHintShown;
    private bool _drawAfterGrapple;
    private bool _brawling;
    /// <summary>
    /// Medic status is a fixed callsign comparison. It halves revive time in ProgressInteraction.
    /// </summary>
    public bool IsMedic => Callsign == "Cipher";
    public bool IsDowned => Health.IsDowned;
    public string Prompt => "REVIVE · " + Callsign.ToUpperInvariant();
    public Vector3 InteractionPoint => GlobalPosition;
    public float InteractionRange => 1.6f;
    public float Progress { get; private set; }
    /// <summary>
    /// A teammate can revive only a downed agent, never itself, and only while the teammate is
    /// alive.
    /// </summary>
    public bool CanInteract(EnforcerAgent agent) => IsDowned && agent != this && agent.IsAlive;

    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
      // Returning true when the agent can no longer be revived ends the reviver's interact order.
      if (!CanInteract(agent)) return true;
      // Progress is stored on the downed agent. A medic needs 1.5 s, others 3 s, and two teammates
      // reviving at once each add their own share.
      Progress += delta / (agent.IsMedic ? 1.5f : 3f);
      if (Progress < 1f) return false;
      Progress = 0f;
      // The agent is revived at 0.1, and progress resets for the next time it goes down.
      Health.Revive(0.1f);
      return true;
    }

    private void OnDowned()
    {
      _revivePulseTime = 0f;
      UpdateReviveIndicator();
      ReleaseCover();
      SetSelected(false);
      // A downed body moves to layer value 16, leaving the standing-agent layer.
      CollisionLayer = 16;
      Velocity = Vector3.Zero;
      // With avoidance off, _PhysicsProcess feeds velocity straight to the movement callback.
      NavAgent.AvoidanceEnabled = false;
      // The order in hand ends with its grapple and interaction, so the revived agent takes new ones.
      StopOrders();
      _takedownTarget = null;
      // Any partial revive progress from a previous downing starts over.
      Progress = 0f;
      if (WeaponModel != null)
      {
        WeaponModel.Visible = false;
      }
      AudioManager.Instance?.Play("ui_warning", -2f, 0.03f, 0.05f);
      EventBus.Notify("agent_state",
        $"{Callsign} is down! Get someone to them - {Mathf.RoundToInt(Health.BleedOutSeconds)} seconds before they bleed out.",
        Callsign, priority: LyraPriority.Critical);
      EmitSignal(SignalName.Died);
    }

    private void OnRevived()
    {
      UpdateReviveIndicator();
      // Restores the standing collision layer and avoidance that OnDowned removed.
      CollisionLayer = 2;
      NavAgent.AvoidanceEnabled = true;
      AudioManager.Instance?.PlayAt("success_chime", GlobalPosition, -6f, 0.06f, 0.04f);
      VfxFactory.NeuralPulse(GetTree().CurrentScene, GlobalPosition + Vector3.Up * 0.1f, new Color("#3DDC97"), 1.6f, 0.5f);
      EventBus.Notify("agent_state", Callsign + " is back on their feet.", Callsign,
        priority: LyraPriority.Tactical, state: "revived");
      EmitSignal(SignalName.Revived);
    }

    private void OnNeutralized(bool lethal)
    {
      UpdateReviveIndicator();
      ReleaseCover();
      SetSelected(false);
      // Layer 0 removes the body from all collision layers.
      CollisionLayer = 0;
      Velocity = Vector3.Zero;
      NavAgent.AvoidanceEnabled = false;
      if (Model != null)
      {
        // Tips the model back 90 degrees and lowers it over 0.35 s, both at once.
        var tween = CreateTween();
        tween.TweenProperty(Model, "rotation_degrees:x", -90f, 0.35f);
        tween.Parallel().TweenProperty(Model, "position:y", 0.25f, 0.35f);
      }
      if (WeaponModel != null)
      {
        WeaponModel.Visible = false;
      }
      EventBus.Neutralized(this, Faction.Player, lethal);
      EventBus.Notify("agent_state",
        lethal ? Callsign + " is down. Flatline. ...I'm sorry, Commander." : Callsign + " is incapacitated.",
        Callsign, priority: LyraPriority.Critical);
      EmitSignal(SignalName.Died);
    }

    /// <summary>
    /// The last spot where the agent stood on floor near the navigation mesh. Fall recovery returns
    /// here first.
    /// </summary>
    private Vector3? _lastSupportedPosition;
    public BridgeTraversalPhase BridgeTraversalPhase => IsOnFloor() ? BridgeTraversalPhase.None : BridgeTraversalPhase.Airborne;
    /// <summary>Solid footing under the body, as the edge guard and void recovery test it.</summary>
    public bool OutdoorKinematicSupported => HasFooting(GlobalPosition);
    /// <summary>The 1 m cell of the last supported position (where void recovery returns to).</summary>
    public Vector3I LastKnownVoxelPosition
    {
      get
      {
        var p = _lastSupportedPosition ?? GlobalPosition;
        // Rounds each axis to the nearest metre. Example: (3.6, 0.4, -1.7) becomes (4, 0, -2).
        return new Vector3I(Mathf.RoundToInt(p.X), Mathf.RoundToInt(p.Y), Mathf.RoundToInt(p.Z));
      }
    }

    private bool HasFooting(Vector3 position)
    {
      // Casts from 0.45 m above to 0.65 m below the position.
      using var r = Ray(GetWorld3D().DirectSpaceState, position + Vector3.Up * 0.45f, position + Vector3.Down * 0.65f);
      // A hit counts as footing only if its normal's dot with up exceeds 0.7, a surface flatter
      // than about 45 degrees.
      return r.Count > 0 && ((Vector3)r["normal"]).Dot(Vector3.Up) > 0.7f;
    }

    private Vector3 KeepSupportedVelocity(Vector3 velocity, float dt)
    {
      // Tests the spot one tick ahead plus 0.28 m further in the step's direction. A near-zero
      // step always counts as supported.
      bool Supported(Vector3 step) => step.LengthSquared() < 0.0001f || HasFooting(GlobalPosition + step * dt + step.Normalized() * 0.28f);
      // Skipped until navigation is ready, or when the agent already lacks footing, so a falling
      // body is never held in place.
      if (!MissionController.IsNavigationReady || !HasFooting(GlobalPosition)) return velocity;
      var flat = velocity with { Y = 0f };
      if (flat.LengthSquared() < 0.0001f || Supported(flat)) return velocity;
      var x = new Vector3(flat.X, 0f, 0f);
      var z = new Vector3(0f, 0f, flat.Z);
      // A blocked diagonal is reduced to its larger axis first, then the other. Example: (3,0,1)
      // toward a ledge tries (3,0,0), then (0,0,1), else stops.
      if (Mathf.Abs(flat.X) >= Mathf.Abs(flat.Z))
      {
        if (Supported(x) && x.LengthSquared() > 0.0001f) return x;
        if (Supported(z)) return z;
      }
      else
      {
        if (Supported(z) && z.LengthSquared() > 0.0001f) return z;
        if (Supported(x)) return x;
      }
      return Vector3.Zero;
    }

    private bool RecoverLostFooting()
    {
      // Does nothing until the navigation map is ready.
      if (!MissionController.IsNavigationReady) return false;
      var runtimeFloor = NavigationServer3D.MapGetClosestPoint(GetWorld3D().NavigationMap, GlobalPosition);
      // A supported position is saved only when it is on the floor, has footing, and lies within 1
      // m horizontally of the navigation mesh.
      if (IsOnFloor() && HasFooting(GlobalPosition) && ((runtimeFloor - GlobalPosition) with { Y = 0f }).LengthSquared() < 1.0f)
        _lastSupportedPosition = GlobalPosition;
      // Recovery triggers only when the nearest navigation floor is 3 m or more above the body.
      // Smaller drops are left to normal movement.
      if (runtimeFloor.Y - GlobalPosition.Y < 3.0f) return false;
      var recovered = _lastSupportedPosition ?? runtimeFloor;
      // Falls back to the navigation floor point if the saved spot has lost its footing. If
      // neither has footing, nothing happens.
      if (!HasFooting(recovered)) recovered = runtimeFloor;
      if (!HasFooting(recovered)) return false;
      // Placed 5 cm above the surface with all velocity cleared, and every order and cover claim
      // dropped.
      GlobalPosition = recovered + Vector3.Up * 0.05f;
      Velocity = Vector3.Zero;
      NavAgent.Velocity = Vector3.Zero;
      _stuckTimer = 0f;
      ReleaseCover();
      StopOrders();
      EventBus.Lyra(Callsign + " lost footing. Back on solid ground - reissue the order.");
      return true;
    }
  }
}
