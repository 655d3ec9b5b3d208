/*
 * Runs the courier-tail mission. The courier walks a fixed five-stop route while the squad builds
 * a signature read, forges a case and swaps it at a vendor stop someone has prepared. _Ready
 * builds the market set and subscribes to noise, navigation and objective events. After that,
 * _PhysicsProcess either advances the route and scores surveillance, or, once the courier bolts,
 * runs the escape countdown. Suspicion, StopRemaining, _window and _jamRemaining are written by
 * terminal signals, vendor preparation and the frame loop, and are read by CanSwap and
 * CurrentFieldOrders. Bolt is the only place that sets Fleeing.
 */
using System.Linq;
using Godot;

namespace CortexZero.World;

/// <summary>
/// Paper Ghosts contract: tail the courier through the market, forge a replacement case,
/// then swap it at a prepared vendor stop without getting made.
/// </summary>
public partial class PaperGhostsDirector : Node3D, ITerminalSignalReceiver, CortexZero.UI.IMissionGuidanceOverride
{
    /// <summary>
    /// Cleared for good on the first frame any living agent is in CombatDrawn stance. While it
    /// stays true and WasMade is false, finishing "extract" also completes "quiet".
    /// </summary>
    public bool KeptConcealed { get; private set; } = true;
    /// <summary>
    /// Index 0 is the tea-vendor stop, index 2 the noodle-vendor stop, and index 4 the buyer, where
    /// the wait runs out into failure.
    /// </summary>
    public static readonly Vector3[] Route =
    {
        new(-22, 0, -10), new(0, 0, -10), new(22, 0, -10), new(22, 0, 18), new(6, 0, 18),
    };
    public PaperGhostsCourier? Courier { get; private set; }
    public bool Identified { get; private set; }
    public bool CaseSecured { get; private set; }
    public bool Fleeing { get; private set; }
    public bool WasMade { get; private set; }
    public float Suspicion { get; private set; }
    public float LostContact { get; private set; }
    public float TailProgress { get; private set; }
    public float StopRemaining { get; private set; }
    public int RouteIndex { get; private set; }
    /// <summary>
    /// _arrived means the courier is parked at Route[RouteIndex]. _window means the current stop
    /// allows a swap, either because it was prepared or because of the jammer. The two warned flags
    /// stop repeated Lyra lines until their readings fall back.
    /// </summary>
    private bool _arrived, _window, _warned, _lostWarned;
    /// <summary>
    /// One flag per stop, set by PrepareStop. Sized from Route, so a StopIndex outside 0..4 throws.
    /// </summary>
    private readonly bool[] _prepared = new bool[Route.Length];
    /// <summary>
    /// Needs a swap window with time left, suspicion under 80, and both "tail" and "forge"
    /// complete. With no current MissionController it is false.
    /// </summary>
    public bool CanSwap => Identified && !CaseSecured && StopRemaining > 0f && _window && Suspicion < 80f
        && (MissionController.Current?.IsObjectiveComplete("tail") ?? false)
        && (MissionController.Current?.IsObjectiveComplete("forge") ?? false);
    public bool SurveillanceMasked => _maskRemaining > 0f;
    private bool _teaReady;
    /// <summary>
    /// _lookClock counts walking time toward the next backward glance, and _lookRemaining is how
    /// long that glance lasts. _escapeClock counts only unjammed fleeing time.
    /// </summary>
    private float _lookClock, _lookRemaining, _escapeClock, _jamRemaining;
    public Vector3 EscapePad => new(44, 0, -25);
    /// <summary>
    /// True while the courier is parked at stop 0 and UpdateRoute has not yet released the
    /// tea-house hold.
    /// </summary>
    public bool WaitingAtTea => RouteIndex == 0 && _arrived && !_teaReady && !Fleeing && !CaseSecured;
    /// <summary>
    /// Filled only while fleeing with the case unsecured: the jam order when not jammed, the forge
    /// order while jammed without a forged case, otherwise the swap order. Every other time it
    /// returns null despite the non-null type.
    /// </summary>
    public string[] CurrentFieldOrders =>
        Fleeing && !CaseSecured
            ? _jamRemaining > 0
                ? _mission.IsObjectiveComplete("forge")
                    ? new[] { "recover_swap::Vance::The courier is jammed and the case is forged: conceal your weapon and click the courier.|Approach from behind; finish the 3.5-second swap before the jammer expires." }
                    : new[] { "recover_forge::Vesper::The jammer holds him for 24 seconds and supplies his signature.|Use CASE FORGER in the tea-house back room now; Vance intercepts from behind." }
                : new[] { "recover_jam::Kovacs::The courier is fleeing: use SPINNER JAMMER in the north service lane immediately.|Stay concealed; do not chase with weapons drawn." }
            : null!;
    /// <summary>
    /// Completed by 14 seconds of tail progress, or forced by the jammer while the courier flees.
    /// </summary>
    public bool SignatureRead => _mission.IsObjectiveComplete("tail");
    private float _maskRemaining;
    private static readonly Color Cyan = new("#00F0FF"), Amber = new("#FF9E00"), Pink = new("#FF2E88");
    private Vector3 _travelHeading;
    private MissionController _mission = null!;

    public override void _Ready()
    {
        // Same group the signal terminals use as LinkGroup, which is how their hacks reach
        // OnTerminalSignal.
        AddToGroup("paper_ghosts_signals");
        // The parent must be the MissionController, or this cast throws. BuildMarket also expects
        // the parent's "NavigationRegion3D/Market" and "EnemyRoot" children.
        _mission = (MissionController)GetParent();
        BuildMarket();
        Core.EventBus.Instance.NoiseEmitted += OnNoise;
        _mission.NavigationReady += OnNavigationReady;
        Core.EventBus.Instance.ObjectiveCompleted += OnObjectiveCompleted;
    }

    public override void _ExitTree()
    {
        Core.EventBus.Instance.NoiseEmitted -= OnNoise;
        Core.EventBus.Instance.ObjectiveCompleted -= OnObjectiveCompleted;
        // The mission is checked because the parent may already be freed during teardown.
        if (GodotObject.IsInstanceValid(_mission)) _mission.NavigationReady -= OnNavigationReady;
    }
    /// <summary>
    /// Every agent still alive when navigation is ready starts the mission in the concealed
    /// low-profile stance.
    /// </summary>
    private void OnNavigationReady() => _mission.Squad.LivingAgents.ToList().ForEach(a => a.SetStance(Squad.AgentStance.LowProfileConcealed));
    private void OnObjectiveCompleted(string id, string text) { if (id == "extract" && KeptConcealed && !WasMade) _mission.CompleteObjective("quiet"); }
    private void BuildMarket()
    {
        var market = GetParent().GetNode<Node3D>("NavigationRegion3D/Market");
        market.AddChild(GD.Load<PackedScene>("res://scenes/missions/sets/KowloonMarket.tscn").Instantiate());
        // Starts off the route. It stays still, because _PhysicsProcess zeroes its speed, until
        // Identify sends it to Route[0].
        Courier = new PaperGhostsCourier { Name = "Courier", Director = this, Position = new Vector3(-22, .15f, 18) };
        AddChild(Courier);
        AddChild(new PaperGhostsContact { Name = "TeaVendor", Director = this, ContactName = "TEA VENDOR", StopIndex = 0, Position = new Vector3(-27, 0, -11) });
        AddChild(new PaperGhostsContact { Name = "NoodleVendor", Director = this, ContactName = "NOODLE VENDOR", StopIndex = 2, Position = new Vector3(28, 0, -11) });
        var forger = GD.Load<PackedScene>("res://scenes/environment/HackableTerminal.tscn").Instantiate<HackableTerminal>();
        forger.Name = "CaseForger"; forger.Position = new Vector3(-10, 0, 5); forger.DisplayName = "CASE FORGER";
        // Hackable only after "find" and "tail". A 7-second hack completes "forge", which both
        // CanSwap and the tea-house hold need.
        forger.HackSeconds = 7; forger.RequiresObjectives = "find,tail"; forger.ObjectiveId = "forge";
        forger.LyraLineOnHack = "Replacement case ready. Slip out through the tea house, get behind him during a distraction, and make the swap.";
        market.AddChild(forger);
        // Both are signal terminals gated on "find". OnTerminalSignal tells them apart by node
        // name.
        AddTerminal(market, "ArcadeScreens", new Vector3(0, 0, 15), "ARCADE SCREENS", "find");
        AddTerminal(market, "SpinnerJammer", new Vector3(3, 0, -26), "SPINNER JAMMER", "find");
        // A square patrol around the escape pad. The loop below places two guards 7 m apart along
        // x.
        var svc = MakeRoute("ServicePatrol", new Vector3[] { new(36, 0, -28), new(47, 0, -28), new(47, 0, -18), new(36, 0, -18) });
        var scene = GD.Load<PackedScene>("res://scenes/entities/enemies/ConcordanceGuard.tscn");
        for (int i = 0; i < 2; i++)
        {
            var g = scene.Instantiate<AI.GuardBrain>(); g.Name = $"ServiceGuard{i}"; g.RoutePath = svc.GetPath();
            g.Position = new Vector3(37 + i * 7, .2f, -27); GetParent().GetNode("EnemyRoot").AddChild(g);
        }
        var noodle = MakeRoute("NoodleScannerRoute", new Vector3[] { new(25,0,2), new(25,0,12) });
        var scanner = GD.Load<PackedScene>("res://scenes/entities/enemies/HarmonizerAgent.tscn").Instantiate<AI.GuardBrain>();
        scanner.Name = "NoodleScanner"; scanner.DisplayName = "Noodle Row Empathy Sweep"; scanner.RoutePath = noodle.GetPath(); scanner.Position = new Vector3(25, .2f, 6);
        scanner.WaitAtWaypoint = 5;
        GetParent().GetNode("EnemyRoot").AddChild(scanner);
        // A short, narrow cone (7 m, 32° half angle) covering the noodle row.
        scanner.Sensor.Range = 7; scanner.Sensor.HalfAngleDegrees = 32;
        // A 16×4×18 box centred just beside EscapePad, so the landing area is restricted ground.
        var zone = new Stealth.RestrictedZone { Name = "SpinnerSecurity", ZoneName = "SERVICE PIER", Position = new Vector3(43, 2, -25) };
        zone.AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = new BoxShape3D { Size = new Vector3(16, 4, 18) } });
        AddChild(zone);
        var spinner = GD.Load<PackedScene>("res://assets/models/vehicles/police/police_spinner.glb").Instantiate<Node3D>();
        spinner.Position = EscapePad + Vector3.Up * 3; AddChild(spinner);
        WorldLabel(this, "COURIER SPINNER", EscapePad + Vector3.Up * 6, new Color("#FF1E42"));
    }
    private AI.PatrolRoute MakeRoute(string name, Vector3[] points)
    {
        var n = new AI.PatrolRoute { Name = name }; AddChild(n);
        foreach (var v in points) n.AddChild(new Marker3D { Position = v });
        return n;
    }
    /// <summary>
    /// The label is a billboard with depth testing off, so it faces the camera and shows through
    /// geometry.
    /// </summary>
    public static Label3D WorldLabel(Node parent, string text, Vector3 pos, Color color)
    { var l = new Label3D { Text = text }; l.Position = pos; l.Modulate = color; l.FontSize = 40; l.PixelSize = .008f; l.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled; l.NoDepthTest = true; l.OutlineSize = 9; parent.AddChild(l); return l; }
    private static void AddTerminal(Node parent, string name, Vector3 pos, string text, string requires)
    {
        var t = GD.Load<PackedScene>("res://scenes/environment/HackableTerminal.tscn").Instantiate<HackableTerminal>();
        // A 2.5-second hack that raises a signal instead of completing an objective directly.
        t.Name = name; t.Position = pos; t.DisplayName = text; t.HackSeconds = 2.5f; t.Action = TerminalAction.Signal; t.LinkGroup = "paper_ghosts_signals"; t.RequiresObjectives = requires; parent.AddChild(t);
    }
    public void Identify()
    {
        // Runs only once; a repeat call or a finished mission returns at once.
        if (Identified || _mission.IsFinished) return;
        Identified = true; _mission.CompleteObjective("find"); Courier!.TravelTo(Route[0]);
        Core.EventBus.Lyra("Vance, amber case confirmed. Continue following until the signature scan reaches fourteen seconds. Keep your coat buttoned; a move order cancels the tail.", "LYRA", "Vance");
    }
    public void PrepareStop(int index)
    {
        // Each stop is prepared once. A second call changes nothing and sends no Lyra line.
        if (_prepared[index]) return;
        _prepared[index] = true;
        _mission.CompleteObjective("stall");
        // If the courier is already parked here and calm, the 60-second window opens now.
        // Otherwise UpdateRoute opens it when he arrives.
        if (RouteIndex == index && _arrived && !Fleeing) { StopRemaining = 60; _window = true; }
        Core.EventBus.Lyra("Cipher, the vendor is with us. Hold clear of the courier while the case is prepared; the distraction gives Vance a full minute to swap.", "LYRA", "Cipher");
    }
    /// <summary>
    /// Behind means the dot product with the courier's heading is below −0.25, roughly more than
    /// 104° off his facing. An agent straight behind gives −1.
    /// </summary>
    public bool IsBehind(Squad.EnforcerAgent a) { return Courier!.Heading.Dot((a.GlobalPosition - Courier!.GlobalPosition).Normalized()) < -.25f; }
    public void SecureCase()
    {
        // Does nothing unless every CanSwap condition holds at this moment.
        if (!CanSwap || _mission.IsFinished) return;
        CaseSecured = true; _mission.CompleteObjective("swap");
        Core.EventBus.Lyra("Vance, the Ares clearance is ours. Select everyone and move to CANAL SERVICE LIFT. Keep weapons concealed until all four of you are inside the extraction ring.", "LYRA", "Vance");
    }
    private void OnNoise(Vector3 pos, float radius, int faction, bool gunfire)
    { if (gunfire && !CaseSecured && pos.DistanceTo(Courier!.GlobalPosition) < radius + 8) Bolt("Gunfire. He's running for his Spinner!"); }
    public void OnTerminalSignal(HackableTerminal terminal)
    {
        // If the courier is already fleeing, the jam opens a 24-second swap window, forces "tail"
        // and "stall", and resets suspicion to 35 so CanSwap's limit of 80 passes. If he is not
        // fleeing yet, the countdown just runs, and Bolt uses whatever time is left.
        if (terminal.Name == "SpinnerJammer") { _jamRemaining = 24f; if (Fleeing) { _window = true; StopRemaining = 24; _mission.CompleteObjective("stall"); _mission.CompleteObjective("tail"); Suspicion = 35; }
            Core.EventBus.Lyra("Spinner uplink jammed for twenty-four seconds; I can read his clearance through the pilot link. Have a forged case ready, conceal, and approach him from behind.", "LYRA"); return; }
        // Any other signal terminal counts as the arcade. It masks surveillance for 18 seconds and
        // removes 35 suspicion, floored at 0.
        _maskRemaining = 18; Suspicion = Mathf.Max(0, Suspicion - 35); _mission.CompleteObjective("decoy"); Core.EventBus.Lyra("Arcade advert loop hijacked. Eighteen seconds with every eye on the screens. Move.", "LYRA");
    }
    private void Bolt(string reason)
    {
        if (!Identified || Fleeing || CaseSecured || _mission.IsFinished) return;
        // If a jam is still running, the window lasts only for the remaining jam time, and the
        // tail and stall objectives are granted so a swap is possible at once.
        Fleeing = WasMade = true; _window = _jamRemaining > 0f; StopRemaining = _jamRemaining; if (_window) { _mission.CompleteObjective("tail"); _mission.CompleteObjective("stall"); Suspicion = 35; } _escapeClock = 0; Courier!.TravelTo(EscapePad);
        Core.EventBus.Lyra(reason + " Kovacs, click SPINNER JAMMER in the north service lane now. Vance, conceal your weapon and prepare to intercept from behind.", "LYRA", "Kovacs");
    }
    public override void _PhysicsProcess(double delta)
    {
        if (!MissionController.IsNavigationReady || _mission.IsFinished) return;
        float dt = (float)delta; var agents = _mission.Squad.LivingAgents.ToArray();
        // One-way: nothing sets it back to true.
        if (agents.Any(a => a.CurrentStance == Squad.AgentStance.CombatDrawn)) KeptConcealed = false;
        _maskRemaining = Mathf.Max(0f, _maskRemaining - dt);
        _jamRemaining = Mathf.Max(0f, _jamRemaining - dt);
        if (Identified && !CaseSecured)
        {
            if (Fleeing)
            {
                // The escape clock pauses while the jammer holds him.
                _escapeClock += _jamRemaining > 0f ? 0f : dt;
                StopRemaining = _jamRemaining;
                Courier!.Speed = _jamRemaining > 0f ? 0f : 4.2f;
                // && binds tighter than ||, so this fails on reaching the pad while unjammed, or
                // after 26 seconds of unjammed flight, whichever comes first.
                if (_jamRemaining <= 0f && Courier!.Arrived || _escapeClock > 26) { _mission.EndMission(false, "The courier escaped with the Ares clearance. Jam his Spinner before he reaches the north pad."); return; }
            }
            else { UpdateRoute(dt); UpdateSurveillance(agents, dt); }
        }
        else Courier!.Speed = 0f;
    }
    private void UpdateRoute(float dt)
    {
        if (Courier!.Arrived && !_arrived)
        {
            // Stop lengths: 60 s if prepared, otherwise 30 s at the buyer, 9 s at tea or noodle,
            // and 4 s elsewhere. An unprepared stop 1 gives 4 s.
            _arrived = true; _window = _prepared[RouteIndex];
            StopRemaining = _window ? 60 : RouteIndex == 4 ? 30 : RouteIndex is 0 or 2 ? 9 : 4;
            Courier!.Face(RouteIndex is 0 or 2 ? Vector3.Forward : Vector3.Right);
            if (RouteIndex == 4) Core.EventBus.Lyra("He's at the buyer. Thirty seconds to the handover. This is your last chance.", "LYRA");
        }
        if (_arrived)
        {
            Courier!.Speed = 0f;
            // At the tea house the courier holds with no time limit until the signature is read
            // and both "forge" and "stall" are complete.
            if (RouteIndex == 0 && !_teaReady && (!SignatureRead || !(_mission.IsObjectiveComplete("forge") && _mission.IsObjectiveComplete("stall")))) return;
            // The timer restarts on release, so time spent holding is not counted against the
            // stop.
            if (RouteIndex == 0 && !_teaReady) { _teaReady = true; StopRemaining = _window ? 60 : 9; }
            StopRemaining -= dt;
            if (StopRemaining > 0f) return;
            if (RouteIndex == 4) { _mission.EndMission(false, "The buyer took the case. Prepare a vendor before the courier arrives and swap from behind."); return; }
            // Advancing skips the early returns, so the walking speed and the glance logic below
            // apply on the same frame.
            RouteIndex++; _arrived = _window = false; Courier!.TravelTo(Route[RouteIndex]);
        }
        Courier!.Speed = 1.8f;
        _lookClock += dt;
        // After more than 10 seconds on the move, he stops and looks back for 2.5 seconds, then
        // turns back to the heading he had saved.
        if (_lookClock > 10 && _lookRemaining <= 0) { _lookRemaining = 2.5f; _travelHeading = Courier!.Heading; }
        if (_lookRemaining > 0) { Courier!.Speed = 0f; Courier!.Face(-_travelHeading); _lookRemaining -= dt; if (_lookRemaining <= 0) { _lookClock = 0; Courier!.Face(_travelHeading); } }
    }

    private void UpdateSurveillance(Squad.EnforcerAgent[] agents, float dt)
    {
        bool saw = false, armed = false; int close = 0; float suspicionRate = 0;
        foreach (var a in agents)
        {
            float d = a.GlobalPosition.DistanceTo(Courier!.GlobalPosition);
            // An agent can see him within 23 m if the line from its aim point to 1.3 m above the
            // courier is clear.
            bool visible = d < 23 && CortexZero.Core.PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, a.AimPoint, Courier!.GlobalPosition + Vector3.Up * 1.3f);
            if (visible) saw = true;
            // Cloaked agents, and everyone while the arcade mask runs, still keep contact but add
            // no suspicion and cannot count as armed.
            if (!visible || a.IsCloaked || _maskRemaining > 0) continue;
            bool ahead = Courier!.Heading.Dot((a.GlobalPosition - Courier!.GlobalPosition).Normalized()) > .25f;
            if (a.CurrentStance == Squad.AgentStance.CombatDrawn && d < 18) armed = true;
            if (d < 7) close++;
            // Within 3.5 m an agent adds 22/s, unless a swap is possible and it stands behind him.
            // From 3.5 m to 11 m, only agents ahead of him add 14/s.
            if (d < 3.5f) { if (!CanSwap || !IsBehind(a)) suspicionRate += 22; }
            else if (ahead && d < 11) suspicionRate += 14;
        }
        // Crowding: each extra agent within 7 m adds 12/s, so three close agents add 24/s.
        if (close > 1) suspicionRate += (close - 1) * 12;
        // With no pressure, suspicion decays at 9/s, and it is clamped to 0–100.
        Suspicion = Mathf.Clamp(Suspicion + (suspicionRate > 0 ? suspicionRate : -9) * dt, 0, 100);
        // Any sighting drains lost contact at three times real time. Tail progress grows only
        // while some agent watches from 7–23 m.
        if (saw) { LostContact = Mathf.Max(0, LostContact - dt * 3); if (agents.Any(a => { float d = a.GlobalPosition.DistanceTo(Courier!.GlobalPosition); return d >= 7 && d <= 23 && CortexZero.Core.PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, a.AimPoint, Courier!.GlobalPosition + Vector3.Up * 1.3f); })) TailProgress += dt; if (TailProgress >= 14) _mission.CompleteObjective("tail"); }
        else if (!SignatureRead) LostContact += dt;
        // Once the signature is read, losing sight no longer counts.
        if (SignatureRead) LostContact = 0;
        // Warns at 12 seconds; the line's 23 seconds plus these 12 makes the 35-second failure
        // below.
        if (LostContact >= 12 && !_lostWarned) { _lostWarned = true; Core.EventBus.Lyra("Visual contact lost. Twenty-three seconds before I lose the signal. Cover the next lane with another agent.", "LYRA"); }
        if (LostContact < 5) _lostWarned = false;
        if (Suspicion >= 50 && !_warned) { _warned = true; Core.EventBus.Lyra("He's clocking you. Fall back, use the arcade screens, or hand the tail to someone else.", "LYRA"); }
        if (Suspicion < 25) _warned = false;
        if (LostContact >= 35) { _mission.EndMission(false, "Lost the courier in the market. Keep an observer within 23 metres with a clear view; split the squad across corners."); }
        // A drawn weapon within 18 m in open view bolts him, even if suspicion is low.
        if (armed || Suspicion >= 100) Bolt(armed ? "He saw a weapon." : "You've been made.");
    }
}
