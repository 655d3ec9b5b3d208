using System.Collections.Generic;
using System.Linq;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World
{
    /// <summary>
    /// The captured VIP. She wanders a route guarded by <see cref="Bodyguards"/>. With none of
    /// them within range she is isolated and can be taken down; a lure sends her to her
    /// <see cref="LurePoint"/> for a while. A takedown leaves her <b>subdued</b> on a
    /// hover-stretcher that a squad member tows to the extraction zone. She cannot fire.
    /// </summary>
    public partial class CaptiveVip : CharacterBody3D, ITargetable, ITakedownable, IInteractable, IBossTarget, ITerminalSignalReceiver
    {
        [Export] public string DisplayName { get; set; } = "DIRECTOR THORNE";
        [Export] public string Role { get; set; } = "CHIEF ARCHITECT · THE CONCORDANCE";
        [Export] public NodePath RoutePath { get; set; } = new();
        [Export] public NodePath LurePoint { get; set; } = new();

        /// <summary>Optional NPC waiter carrying a Neural Override Chip; once it is converted, it leads the VIP away.</summary>
        [Export] public NodePath WaiterPath { get; set; } = new();

        [Export] public Godot.Collections.Array<NodePath> Bodyguards { get; set; } = new();
        [Export] public string LinkGroup { get; set; } = "vip_lure";
        [Export] public string IsolateObjectiveId { get; set; } = "isolate";
        [Export] public string EvacObjectiveId { get; set; } = "aboard";
        [Export] public float IsolationDistance { get; set; } = 12f;
        [Export] public float WalkSpeed { get; set; } = 1.3f;

        /// <summary>How long she stays at the lure point before heading back on her own.</summary>
        [Export] public float LureWaitSeconds { get; set; } = 45f;

        [Export(PropertyHint.MultilineText)] public string LureLine { get; set; } = "";

        public HealthAndArmor Health { get; private set; }
        public Faction Faction => Faction.Concordance;
        public bool IsAlive => Health.IsAlive;
        public Vector3 AimPoint => GlobalPosition + Vector3.Up * 1.3f;
        public Node3D Body => this;
        public bool IsCloaked => false;
        public bool IsIsolated { get; private set; }
        public bool IsLured { get; private set; }
        public bool IsEvacuated { get; private set; }

        private readonly List<Vector3> _route = new();
        private readonly List<GuardBrain> _guards = new();
        private int _routeIndex;
        private float _wait;
        private float _poll;
        private float _lureTimer;
        private float _towProgress;
        private NavigationAgent3D _nav;
        private Label3D _label;
        private HoverStretcher _stretcher;
        /// <summary>Carrier at last tick - to clear their drag factor when they let go.</summary>
        private EnforcerAgent _lastCarrier;

        /// <summary>The floating med-stretcher - present once subdued.</summary>
        public HoverStretcher Stretcher => _stretcher;

        public override void _Ready()
        {
            AddToGroup("bosses");
            AddToGroup("interactables");
            if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);

            CollisionLayer = 4u;
            CollisionMask = 1u;
            AddChild(new CollisionShape3D
            {
                Shape = new CapsuleShape3D { Radius = 0.35f, Height = 1.8f },
                Position = Vector3.Up * 0.9f,
            });

            // CanBeDowned is false, so damage either subdues her or kills her outright.
            Health = new HealthAndArmor { Name = "HealthAndArmor", MaxHealth = 120f, CanBeDowned = false };
            AddChild(Health);
            Health.Neutralized += OnNeutralized;

            var model = new Node3D { Name = "Model" };
            model.AddChild(new Node3D { Name = "Umbrella", Visible = false });
            AddChild(model);
            CharacterVisualRig.Attach(this, model, new Color("#E8F1F5"));

            _nav = new NavigationAgent3D { PathDesiredDistance = 1f, TargetDesiredDistance = 0.7f };
            AddChild(_nav);

            _label = new Label3D
            {
                Text = DisplayName, FontSize = 40, PixelSize = 0.01f, OutlineSize = 10,
                Modulate = new Color("#FF1E42"),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                NoDepthTest = true, Shaded = false,
                Position = new Vector3(0f, 2.6f, 0f),
            };
            AddChild(_label);

            // The route is copied once at startup; a missing or mistyped route node leaves it
            // empty, and she then only moves when lured.
            if (!RoutePath.IsEmpty && GetNodeOrNull(RoutePath) is PatrolRoute route)
                _route.AddRange(route.Points);

            // Bodyguard paths that do not resolve to a GuardBrain are skipped.
            foreach (var path in Bodyguards)
                if (GetNodeOrNull<GuardBrain>(path) is { } guard) _guards.Add(guard);
        }

        /// <summary>A linked terminal being hacked lures her off.</summary>
        public void OnTerminalSignal(HackableTerminal terminal) => Lure();

        public void Lure()
        {
            // The lure is ignored while she is already lured, once she is dead, or when the lure
            // point does not resolve to a Node3D, so repeated terminal signals do not reset her
            // timer.
            if (IsLured || !IsAlive || GetNodeOrNull<Node3D>(LurePoint) is not { } point) return;
            IsLured = true;
            _lureTimer = LureWaitSeconds;   // she lingers here for a while before heading back herself
            _nav.TargetPosition = point.GlobalPosition;
            if (!string.IsNullOrWhiteSpace(LureLine)) EventBus.Lyra(LureLine);
        }

        private bool GuardsNearby =>
            _guards.Any(g => GodotObject.IsInstanceValid(g) && g.IsAlive
                             && g.GlobalPosition.DistanceTo(GlobalPosition) < IsolationDistance);

        // ---- ITakedownable ---------------------------------------------------

        public bool CanBeTakenDown => IsAlive && !GuardsNearby;
        /// <summary>
        /// The takedown is allowed whatever her stance, as long as no guard is within range.
        /// </summary>
        public bool TakedownIgnoresStance => true;   // grab a civilian/VIP no matter how fast they're going

        public void ReceiveTakedown(EnforcerAgent attacker)
        {
            if (!IsAlive) return;
            VfxFactory.NeuralPulse(GetTree().CurrentScene, AimPoint, attacker.AccentColor, 1.4f, 0.4f);
            Health.Subdue();
        }

        private void OnNeutralized(bool lethal)
        {
            Velocity = Vector3.Zero;
            _label.Visible = false;
            if (GetNodeOrNull<Node3D>("Model") is { } model)
            {
                var tween = CreateTween();
                tween.TweenProperty(model, "rotation_degrees:x", -90f, 0.5f);
                tween.Parallel().TweenProperty(model, "position:y", 0.25f, 0.5f);
            }
            EventBus.Neutralized(this, Faction.Concordance, lethal);

            // A lethal neutralization ends the mission as failed and returns before a stretcher is
            // created, so a dead VIP can never be towed.
            if (lethal)
            {
                // The whole point was to take her alive - a kill fails the mission.
                EventBus.Lyra($"{Capitalized} is dead. Everything she knew died with her, Commander.");
                MissionController.Current?.EndMission(success: false, $"{Capitalized} was killed. The interrogation failed.");
                return;
            }

            // Alive: a squad member tows her out on the hover-stretcher.
            CollisionLayer = 16u;
            // Collision moves to layer 16 once she is subdued, so whatever scans layer 4 no longer
            // treats her as a target.
            _stretcher = HoverStretcher.Create(
                this,
                new Color("#00F0FF"),                   // HUD accent, not a faction color
                $"{DisplayName} · TOW TO EXTRACTION");
            EventBus.Lyra($"{Capitalized} is out - alive. She's on a med-stretcher: click her and tow her to the extraction.");
        }

        /// <summary>"DIRECTOR THORNE" → "Director Thorne".</summary>
        private string Capitalized => string.Join(' ', DisplayName.Split(' ')
            .Select(w => w.Length > 1 ? w[0] + w[1..].ToLowerInvariant() : w));

        // ---- IInteractable: get on the stretcher, then she evacuates ---------

        public string Prompt => $"TOW · {DisplayName}";

        /// <summary>The toil happens at the stretcher - that's where the squad drags it to.</summary>
        public Vector3 InteractionPoint => _stretcher != null && GodotObject.IsInstanceValid(_stretcher)
            ? _stretcher.GlobalPosition
            : GlobalPosition;

        public float InteractionRange => 1.8f;   // they work the stretcher's handles, not from across the room
        public float Progress => _towProgress;

        /// <summary>
        /// Only an untaken stretcher can be grabbed, which keeps a second agent from taking over
        /// from the current carrier.
        /// </summary>
        public bool CanInteract(EnforcerAgent agent)
            => Health.IsSubdued && !IsEvacuated && _stretcher is { Carrier: null };

        /// <summary>Taking hold of the stretcher takes 1.2 seconds; the agent then carries it.</summary>
        public bool ProgressInteraction(EnforcerAgent agent, float delta)
        {
            // If the stretcher becomes unavailable mid-interaction, returning true ends the
            // interaction; the progress made so far is kept.
            if (!CanInteract(agent)) return true;
            _towProgress += delta / 1.2f;
            if (_towProgress < 1f) return false;

            _towProgress = 0f;
            _stretcher.Carrier = agent;
            // The drag factor is applied here and restored to 1 either in UpdateEvac when the
            // carrier changes or on arrival at the extraction zone.
            agent.CarrySpeedMultiplier = 0.7f;   // dragging even hovering on its tether is slow…

            CortexZero.Core.AudioManager.Instance?.PlayAt("gadget", GlobalPosition, -2f);
            return true;
        }

        /// <summary>Aboard = inside the extraction zone while someone's towing her.</summary>
        private void UpdateEvac()
        {
            if (_stretcher == null || IsEvacuated) return;

            // A carrier who let go gets their normal speed back.
            var carrier = _stretcher.Carrier;
            // Compares against the previous tick's carrier so a drop or hand-over restores the old
            // carrier's speed; the validity check skips a carrier whose node has been freed.
            if (_lastCarrier != null && carrier != _lastCarrier && GodotObject.IsInstanceValid(_lastCarrier))
                _lastCarrier.CarrySpeedMultiplier = 1f;
            _lastCarrier = carrier;

            // Evacuation needs both a current carrier and the stretcher inside the extraction
            // zone; a stretcher left lying in the zone does not count.
            if (carrier == null
                || MissionController.Current?.Extraction is not { } extraction
                || !extraction.ContainsPayload(_stretcher.GlobalPosition)) return;

            // IsEvacuated latches first, so the early return at the top stops this block from
            // running twice and completing the objective again.
            IsEvacuated = true;
            carrier.CarrySpeedMultiplier = 1f;
            _stretcher.Carrier = null;
            _stretcher.GlobalPosition = extraction.GlobalPosition;
            _stretcher.Caption = $"{DisplayName} · ALIVE · ABOARD ✓";
            CortexZero.Core.AudioManager.Instance?.PlayAt("hack_done", extraction.GlobalPosition);
            MissionController.Current?.CompleteObjective(EvacObjectiveId);
            EventBus.Lyra($"{Capitalized} is aboard. Now get yourselves on it.");
        }

        public override void _PhysicsProcess(double delta)
        {
            var dt = (float)delta;
            // A subdued VIP never walks again; only the tow and evacuation logic runs, which keeps
            // her movement code from fighting the stretcher.
            if (Health.IsSubdued)
            {
                UpdateEvac();
                return;
            }
            // Movement waits for navigation to be ready and stops once the mission is finished, so
            // she freezes in place after a win or a loss.
            if (!IsAlive || !MissionController.IsNavigationReady || MissionController.Current is not { IsFinished: false })
                return;

            // Guard proximity and the waiter check are polled every 0.4 s rather than every frame;
            // isolation can therefore latch or clear up to 0.4 s after a guard crosses
            // IsolationDistance.
            if ((_poll -= dt) <= 0f)
            {
                _poll = 0.4f;
                // The isolate objective completes the first time she is found alone; if a guard
                // returns and she is isolated again later, CompleteObjective is called again with
                // the same id.
                if (!IsIsolated && !GuardsNearby)
                {
                    IsIsolated = true;   // latch
                    MissionController.Current.CompleteObjective(IsolateObjectiveId);
                    EventBus.Lyra($"{Capitalized} is alone. Take her - quietly, and alive.");
                }
                else if (IsIsolated && GuardsNearby) IsIsolated = false;   // a guard responded - must re-isolate

                // Lure: once the waiter has been converted, they lead her off.
                if (!IsLured && GetNodeOrNull(WaiterPath) is { } waiter &&
                    waiter.GetNodeOrNull<NeuralOverrideTarget>("NeuralOverrideTarget") is { IsConverted: true })
                    Lure();
            }

            Vector3 goal;
            if (IsLured)
            {
                // She heads for the lure point and lingers there until the timer runs out,
                // then walks back to her route.
                _lureTimer -= dt;
                // When the lure timer runs out, the nav target goes back to the waypoint she was
                // heading for when lured; with no route she just stays where she is.
                if (_lureTimer <= 0f)
                {
                    IsLured = false;   // un-latch - she can be lured again
                    _nav.TargetPosition = _route.Count > 0 ? _route[_routeIndex] : GlobalPosition;
                }
                // While lured, the goal is whatever target the agent already holds, so the shared
                // retarget check below leaves it unchanged.
                goal = _nav.TargetPosition;
            }
            else if (_route.Count > 0)
            {
                // The 4 s pause at each waypoint zeroes velocity and skips the move entirely.
                if (_wait > 0f) { _wait -= dt; Velocity = Vector3.Zero; return; }
                goal = _route[_routeIndex];
                if (GlobalPosition.DistanceTo(goal) < 0.9f)
                {
                    // The index wraps around, so the route loops; for example, with 3 points it
                    // runs 0, 1, 2, 0.
                    _routeIndex = (_routeIndex + 1) % _route.Count;
                    _wait = 4f;
                    return;
                }
            }
            else return;

            // The agent is only retargeted when the goal moves more than 0.5 m, which avoids
            // recomputing the path every frame.
            if (_nav.TargetPosition.DistanceTo(goal) > 0.5f) _nav.TargetPosition = goal;
            if (_nav.IsNavigationFinished()) { Velocity = Vector3.Zero; return; }

            var dir = _nav.GetNextPathPosition() - GlobalPosition;
            dir.Y = 0f;
            // Below 1 cm of horizontal offset the direction is too small to normalize reliably, so
            // this frame is skipped and the last velocity is kept.
            if (dir.LengthSquared() < 1e-4f) return;
            dir = dir.Normalized();
            Velocity = new Vector3(dir.X * WalkSpeed,
                IsOnFloor() ? -0.5f : Velocity.Y - 18f * dt, dir.Z * WalkSpeed);
            MoveAndSlide();
            // The turn eases by 1 - e^(-8·dt) each frame, which at 60 fps is about 12.5% of the
            // remaining angle; the -X/-Z terms face her along -Z toward the direction of travel.
            Rotation = new Vector3(0f, Mathf.LerpAngle(Rotation.Y, Mathf.Atan2(-dir.X, -dir.Z),
                1f - Mathf.Exp(-8f * dt)), 0f);
        }

        // ---- IBossTarget (for the boss health bar) ---------------------------
        public string BossName => DisplayName;
        public string BossRole => Role;
        public Color BossColor => new("#FF1E42");
        public bool CaptureAlive => true;
        public float HealthFraction => Health.HealthFraction;
        /// <summary>
        /// Subdue progress is the stun pool over current health, clamped to 0–1; for example, a
        /// stun pool of 30 against 60 health gives 0.5. A subdued VIP always reads 1, and zero
        /// health reads 0 so there is no division by zero.
        /// </summary>
        public float SubdueFraction => Health.IsSubdued ? 1f : Health.Health > 0f ? Mathf.Clamp(Health.StunPool / Health.Health, 0f, 1f) : 0f;
        public bool IsExposed => IsAlive && IsIsolated;
        public bool IsDefeated => !IsAlive;

        public string BossStatus =>
            IsEvacuated ? "ABOARD ✓ · now extract"
            : Health.IsSubdued ? (_stretcher?.Carrier == null ? "SUBDUED ✓ · click her to tow her out" : "ON THE STRETCHER · tow her to the extraction")
            : IsAlive ? (!IsIsolated ? (!IsLured ? "SURROUNDED BY BODYGUARDS · lure her away first"
                                                : "LURED AWAY · reach her before she heads back")
                         : "ISOLATED · take her down now - alive")
            : "KILLED · mission failed";
    }
}
