/*
 * Draws a top-down tactical radar inside a Godot Control by mapping world X/Z positions into the
 * control's rectangle. _Process advances a sweep angle on unscaled time and rebuilds the contact
 * list every 0.2 s through RefreshContacts, then queues a redraw. RefreshContacts scans the
 * mission once, when navigation first becomes ready, to cache landmarks, buildings and directors
 * and to fit the world area around them. On every refresh it tags landmarks, squad agents, guards,
 * spinners and pending reinforcement entries against the current objective. _Draw renders
 * _contacts and _incoming, and clicks or taps convert radar points back to world positions and ask
 * the input router to focus the camera there.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.World;
namespace CortexZero.UI;
/// <summary>Objective-cued navigation view. Amber means current instruction; red means known contact.</summary>
public partial class TacticalRadar : Control
{
    /// <summary>
    /// Rebuilt from scratch on every refresh; Add skips a source that is already listed, so the
    /// first entry for a node wins.
    /// </summary>
    private readonly List<RadarContact> _contacts = new();
    private MissionController? _mission;
    private TacticalCameraRig? _camera;
    private UnifiedInputRouter? _router;
    /// <summary>
    /// These cached arrays are filled only once, on the first refresh after navigation is ready, so
    /// nodes spawned later are not scanned as landmarks.
    /// </summary>
    private Node3D[] _landmarks = Array.Empty<Node3D>();
    private CutawayBuilding[] _buildings = Array.Empty<CutawayBuilding>();
    private EncounterZone[] _encounters = Array.Empty<EncounterZone>();
    private HoldOutDirector[] _holds = Array.Empty<HoldOutDirector>();
    /// <summary>
    /// Maps each reinforcement entry node to the shortest pending arrival time among all sources
    /// using it; _Draw indexes it for every Incoming contact, so AddIncoming fills both together.
    /// </summary>
    private readonly Dictionary<Node3D, float> _incoming = new();
    private PaperGhostsDirector? _courierDirector;
    private RedParadeDirector? _parade;
    private LyraMissionGuide? _guide;
    private bool _initialized;
    private float _refresh;
    private float _sweep;
    /// <summary>
    /// World X/Z area shown on the radar: 120 by 120 centred on the origin until the first scan
    /// fits it to the points of interest.
    /// </summary>
    private Rect2 _world = new(-60,-60,120,120);
    public string StatusText { get; private set; } = "AMBER: OBJECTIVES  ·  CYAN: SQUAD  ·  RED: CONTACTS";
    /// <summary>
    /// Returns a snapshot array of the contacts whose IsValid is true, so callers never see stale
    /// nodes or mutate _contacts.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<RadarContact> Contacts => _contacts.Where(c=>c.IsValid).ToArray();
    public Rect2 Plot => new(0,0,Size.X,Size.Y);

    private static readonly Color Cyan=new("#00F0FF"),Amber=new("#FF9E00"),Red=new("#FF1E42");
    public override void _Ready()
    {
        CustomMinimumSize=new Vector2(200,200);
        // Stop keeps clicks and taps in _GuiInput instead of letting them pass to controls
        // beneath, and clipping keeps markers inside the box.
        MouseFilter=MouseFilterEnum.Stop; ClipContents=true;
        TooltipText="Click or tap the radar to look there. Amber diamonds are current objectives; cyan arrows are your squad.";
        // Looked up once by group; either can be null, and the input and draw paths check for
        // that.
        _camera=GetTree().GetFirstNodeInGroup("camera_rig") as TacticalCameraRig;
        _router=GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter;
    }
    public override void _Process(double delta)
    {
        // Uses the unscaled delta rather than the delta argument; at 0.6 radians per second, one
        // sweep turn takes about 10.5 s (2π / 0.6).
        _sweep+=TimeScaleController.UnscaledDelta*0.6f;
        // The countdown resets to 0.2 s, so contacts are rebuilt about five times a second while
        // drawing happens every frame.
        if((_refresh-=TimeScaleController.UnscaledDelta)<=0){_refresh=.2f;RefreshContacts();}
        QueueRedraw();
    }
    public void RefreshContacts()
    {
        if(_mission==null)_mission=MissionController.Current;
        // Leaves _contacts untouched until a mission exists and navigation is ready.
        if(_mission==null||!MissionController.IsNavigationReady)return;
        if(!_initialized)
        {
            _encounters=_mission.Descendants<EncounterZone>().ToArray();
            _holds=_mission.Descendants<HoldOutDirector>().ToArray();
            _landmarks=_mission.Descendants<Node3D>().Where(n=>n is HackableTerminal or ObjectiveZone or CarryablePod or Resident or CaptiveVip or PaperGhostsContact or PaperGhostsCourier or DestructibleWall or ExtractionZone or SecurityGate or VesperBossAi or CoreDefenseZone or GuardMedevac).ToArray();
            _buildings=GetTree().GetNodesInGroup("cutaway_buildings").OfType<CutawayBuilding>().ToArray();
            _courierDirector=_landmarks.OfType<PaperGhostsCourier>().FirstOrDefault()?.Director;
            _parade=_mission.FindChild("RedParadeDirector",true,false) as RedParadeDirector;
            _guide=_mission.FindChild("LyraMissionGuide",true,false) as LyraMissionGuide;if(_guide!=null)_guide.SensorTarget=this;
            // Fit points are each landmark and squad agent, plus the (X,Y) and (Z,W) corners of
            // each building's bounds.
            var pois=_landmarks.Select(n=>new Vector2(n.GlobalPosition.X,n.GlobalPosition.Z))
                .Concat((_mission.Squad?.Agents??new List<EnforcerAgent>()).Select(a=>new Vector2(a.GlobalPosition.X,a.GlobalPosition.Z))).ToList();
            foreach(var b in _buildings){var q=b.WorldBoundsXZ;pois.Add(new Vector2(q.X,q.Y));pois.Add(new Vector2(q.Z,q.W));}
            if(pois.Count>0)
            {
                // Pads 8 units on each side and enforces a 20 by 20 minimum; points spanning X
                // -10..30 and Z 0..2 give min (-18,-8), max (38,10) and size (56,18), raised to
                // (56,20).
                var min=new Vector2(pois.Min(p=>p.X)-8,pois.Min(p=>p.Y)-8);
                var max=new Vector2(pois.Max(p=>p.X)+8,pois.Max(p=>p.Y)+8);
                _world=new Rect2(min,(max-min).Max(new Vector2(20,20)));
            }
            _initialized=true;
        }
        // Uses the guide's orders when it has any, otherwise resolves the mission's parsed field
        // orders against completed objectives; the first order's ObjectiveId is current, or empty
        // when there are no orders.
        var active=_guide?.CurrentOrders.Count>0?_guide.CurrentOrders:LyraMissionGuide.Resolve((_mission.Mission?.FieldOrders??Array.Empty<string>()).Select(FieldOrder.Parse),_mission.IsObjectiveComplete);
        string current=active.FirstOrDefault()?.ObjectiveId??"";
        // Padded with spaces so Named matches only whole-word runs.
        string instructions=" "+Normalize(string.Join(" ",active.Select(o=>o.Text)))+" ";
        // True when the label or the spaced node name normalises to at least 6 characters and
        // appears as whole words in the orders; "ServerRack" becomes "SERVER RACK" and matches
        // "... HACK SERVER RACK ...".
        bool Named(Node node,string label)=>new[]{label,NiceName(node.Name)}.Any(name=>Normalize(name).Length>=6&&instructions.Contains(" "+Normalize(name)+" ",StringComparison.Ordinal));
        _contacts.Clear();
        foreach(var n in _landmarks)
        {
            // Freed or hidden landmarks are skipped, and each branch below skips its node once
            // finished (used, delivered, safe, evacuated, destroyed, open or complete).
            if(!GodotObject.IsInstanceValid(n)||!n.IsVisibleInTree())continue;
            string label;string? obj;var kind=RadarKind.PointOfInterest;
            // Some branches also add a related node first (medevac destination, delivery point,
            // flood drain, gala waiter); because Add deduplicates, a node already listed keeps its
            // first label.
            if(n is GuardMedevac med){if(!med.IsReadyForEvac)continue;label="KAEL · ALIVE · TOW TO MEDEVAC";obj=med.ObjectiveId;Add(med.Destination,"CONCORDANCE MEDEVAC",obj,kind,current);}
            else if(n is HackableTerminal t){if(t.IsUsed&&!t.Reusable)continue;label=t.DisplayName;obj=t.ObjectiveId;if(string.IsNullOrEmpty(obj)&&Named(t,label))obj=current;if(_landmarks.OfType<VesperBossAi>().Where(GodotObject.IsInstanceValid).Any(b=>b.DefeatObjectiveId==current&&b.IsCloaked&&b.LinkGroup==t.LinkGroup))obj=current;if(t.Name=="SpinnerJammer")obj="recover_jam";if(t.Name=="CaseForger"&&current=="recover_forge")obj=current;}
            else if(n is PaperGhostsCourier courier){if(courier.Director.CaseSecured)continue;label="AMBER-CASE COURIER";obj=current is "find" or "tail" or "swap" or "recover_swap"?current:"swap";}
            else if(n is PaperGhostsContact contact){if(contact.IsOverridden)continue;label=contact.ContactName;obj=contact.StopIndex==0?"stall":"noodle_alternative";}
            else if(n is ObjectiveZone o){if(_mission.IsObjectiveComplete(o.ObjectiveId))continue;label=NiceName(o.Name);obj=o.ObjectiveId;}
            else if(n is CarryablePod pod){if(pod.IsDelivered)continue;label=pod.DisplayName;obj=pod.DeliverObjective;if(pod.Carrier!=null&&pod.GetNodeOrNull<Node3D>(pod.DeliveryPath) is {} drop){Add(drop,"DELIVERY · "+label,obj,kind,current);}}
            else if(n is Resident r){if(r.State==ResidentState.Safe)continue;label=r.DisplayName;obj=r.State==ResidentState.Escorting&&current==r.CalmObjectiveId?current:r.ObjectiveId;
                // The drain marker appears only while the resident is following and always carries
                // the resident's own ObjectiveId, not the escort-time one.
                if(r.State==ResidentState.Following&&r.GetNodeOrNull<Node3D>(r.DrainPath) is {} d){Add(d,"FLOOD DRAIN",r.ObjectiveId,kind,current);}}
            else if(n is VesperBossAi boss){if(boss.IsEvacuated||(boss.IsCloaked&&boss.State!=VesperState.Subdued))continue;label=boss.BossName;obj=boss.State==VesperState.Subdued?VesperBossAi.EvacObjectiveId:boss.DefeatObjectiveId;}
            else if(n is CaptiveVip vip){if(vip.IsEvacuated)continue;if(!vip.IsLured&&current==vip.IsolateObjectiveId&&vip.GetNodeOrNull<Node3D>(vip.WaiterPath) is {} waiter)Add(waiter,"GALA WAITER",current,kind,current);label=vip.DisplayName;obj=vip.IsIsolated||!vip.IsLured?vip.EvacObjectiveId:vip.IsolateObjectiveId;}
            else if(n is CoreDefenseZone){if(_mission.IsObjectiveComplete(((CoreDefenseZone)n).ObjectiveId))continue;label="LYRA'S CORE CHAMBER";obj=((CoreDefenseZone)n).ObjectiveId;}
            else if(n is DestructibleWall w){if(w.IsDestroyed)continue;if(string.IsNullOrEmpty(w.ObjectiveId)&&(_parade is not {ConvoyRevealed:false}||!n.Name.ToString().StartsWith("DecoyCar",StringComparison.Ordinal)))continue;
                // While a parade exists with the convoy unrevealed, the convoy wall and DecoyCar
                // walls show as the same unknown car with no objective, so none is amber; other
                // walls without an objective are always skipped.
                bool lure=_parade is {ConvoyRevealed:false}&&(w.ObjectiveId=="convoy"||n.Name.ToString().StartsWith("DecoyCar",StringComparison.Ordinal));label=lure?"COMMAND CAR ?":NiceName(n.Name);obj=lure?"":w.ObjectiveId;}
            else if(n is ExtractionZone x){label=x.Label+(x.IsArmed?" · READY":" · LOCKED");obj=_mission.ExtractionObjectiveId;kind=RadarKind.Extraction;}
            else if(n is SecurityGate gate){if(gate.IsOpen)continue;label=NiceName(n.Name);obj=gate.OpensOnObjective;}
            else continue;
            // Reached only by branches that did not skip, with label, objective and kind set.
            Add(n,label,obj,kind,current);
        }
        // Squad agents bypass Add's duplicate check and carry an empty objective, so they are
        // never active and draw as cyan arrows.
        foreach(var a in _mission.Squad?.LivingAgents??Array.Empty<EnforcerAgent>())_contacts.Add(new RadarContact(a,a.Callsign,"",RadarKind.Squad));
        foreach(var g in GetTree().GetNodesInGroup("guards").OfType<GuardBrain>().Where(g=>g.IsAlive))
        {
            // A guard already listed, for example as a landmark, keeps that entry.
            if(_contacts.Any(c=>c.Source==g))continue;
            // The override objective applies only while it is current and the guard is not yet
            // overridden; otherwise the neutralise objective, with a name match in the orders as
            // fallback.
            string? objective=current==g.ObjectiveOnOverride&&!g.IsOverridden?g.ObjectiveOnOverride:g.ObjectiveOnNeutralized;
            if(string.IsNullOrEmpty(objective)&&!g.IsOverridden&&Named(g,g.DisplayName))objective=current;
            bool isCurrent=objective==current&&!string.IsNullOrEmpty(objective);
            // Seen means some living agent is within 30 units and PhysicsUtil.Clear passes between
            // their aim points.
            bool seen=(_mission.Squad?.LivingAgents??Array.Empty<EnforcerAgent>()).Any(a=>a.GlobalPosition.DistanceTo(g.GlobalPosition)<30&&PhysicsUtil.Clear(a.GetWorld3D().DirectSpaceState,a.AimPoint,g.AimPoint,1));
            // A guard is listed only if it is player-side, current or seen; current guards become
            // Vip and draw amber, Concordance guards become Hostile and the rest points of
            // interest.
            if(g.Faction==Faction.Player||isCurrent||seen)_contacts.Add(new RadarContact(g,g.DisplayName,objective,isCurrent?RadarKind.Vip:g.Faction==Faction.Concordance?RadarKind.Hostile:RadarKind.PointOfInterest,isCurrent));
        }
        foreach(var s in GetTree().GetNodesInGroup("spinners").OfType<SpinnerPatrolAi>().Where(s=>s.IsAlive))
        {bool isCurrent=s.ObjectiveId==current&&!string.IsNullOrEmpty(current);
            // Spinners use a wider 40-unit sight radius and are always Hostile; unseen,
            // non-current ones are omitted.
            bool seenBy=(_mission.Squad?.LivingAgents??Array.Empty<EnforcerAgent>()).Any(a=>a.GlobalPosition.DistanceTo(s.GlobalPosition)<40&&PhysicsUtil.Clear(a.GetWorld3D().DirectSpaceState,a.AimPoint,s.AimPoint,1));
            if(isCurrent||seenBy)_contacts.Add(new RadarContact(s,"HARMONIZER SPINNER",s.ObjectiveId,RadarKind.Hostile,isCurrent));}
        _incoming.Clear();
        // Pending reinforcement sources are encounter zones, hold-out directors and the mission's
        // camera response; several may share one entry node.
        foreach(var z in _encounters.Where(z=>GodotObject.IsInstanceValid(z)&&z.Pending))if(z.ResponseEntry is {} entry)AddIncoming(entry,z.DisplayName+" RESPONSE",z.ResponseSeconds);
        foreach(var h in _holds.Where(GodotObject.IsInstanceValid))if(h.PendingEntry is {} entry)AddIncoming(entry,"BOARDERS",h.ArrivalSeconds);
        if(_mission.CameraResponseEntry is {} cameraEntry)AddIncoming(cameraEntry,"CAMERA RESPONSE",_mission.CameraResponseSeconds);
        // Stays the colour legend unless a courier director was found; the tail counter shown is
        // capped at 14 s.
        StatusText=_courierDirector==null?"AMBER: OBJECTIVES  ·  CYAN: SQUAD  ·  RED: CONTACTS":
            _courierDirector.CaseSecured?"CLEARANCE SECURED · REGROUP AT THE CANAL LIFT":_courierDirector.Fleeing?(_courierDirector.StopRemaining>0?$"JAMMED · {_courierDirector.StopRemaining:0}s REMAINING":"COURIER FLEEING · USE SPINNER JAMMER"):$"TAIL {Mathf.Min(_courierDirector.TailProgress,14):0}/14s · SUSPICION {_courierDirector.Suspicion:0}%"+(_courierDirector.LostContact>0?$" · LOST {_courierDirector.LostContact:0}/35s":_courierDirector.CanSwap?$" · SWAP {_courierDirector.StopRemaining:0}s":"");
    }
    private void AddIncoming(Node3D entry,string label,float seconds)
    {
        // Keeps the soonest arrival for a shared entry, so sources at 12 s and 5 s give 5.
        _incoming[entry]=_incoming.TryGetValue(entry,out var old)?Mathf.Min(old,seconds):seconds;
        // Seconds round up, so 4.2 shows as 5s.
        string text=$"{label} · {NiceName(entry.Name)} · {Mathf.CeilToInt(seconds)}s";
        // A second source on the same entry is appended after the existing label with a slash
        // separator.
        int i=_contacts.FindIndex(c=>c.Source==entry&&c.Kind==RadarKind.Incoming);if(i>=0)text=_contacts[i].Label+" / "+text;
        // Replaces the existing Incoming contact in place rather than adding a duplicate marker.
        var contact=new RadarContact(entry,text,"",RadarKind.Incoming);if(i>=0)_contacts[i]=contact;else _contacts.Add(contact);
    }
    /// <summary>
    /// Active only when the objective is non-empty and equals current, so an empty current
    /// objective never marks anything amber.
    /// </summary>
    private void Add(Node3D source,string label,string? objective,RadarKind kind,string current)
    { if(_contacts.Any(c=>c.Source==source))return; bool active=!string.IsNullOrEmpty(objective)&&objective==current; _contacts.Add(new RadarContact(source,label,objective,kind,active)); }
    /// <summary>
    /// Uppercases and collapses runs of characters that are neither letters nor digits into single
    /// spaces: "Server-Rack #2" becomes "SERVER RACK 2".
    /// </summary>
    private static string Normalize(string text)=>Regex.Replace(text.ToUpperInvariant(),@"[^\p{L}\p{N}]+"," ").Trim();
    /// <summary>
    /// Inserts a space at each lowercase-to-uppercase boundary, then uppercases: "CaseForger"
    /// becomes "CASE FORGER".
    /// </summary>
    private static string NiceName(string name)=>Regex.Replace(name,@"([a-z])([A-Z])","$1 $2").ToUpperInvariant();
    /// <summary>
    /// Scales the world uniformly to fit and centres it; a 200 by 200 plot showing a 56 by 20 world
    /// scales by 3.57 to about 200 by 71, starting near y 64.
    /// </summary>
    private Rect2 MapRect{get{float scale=Mathf.Min(Plot.Size.X/_world.Size.X,Plot.Size.Y/_world.Size.Y);var size=_world.Size*scale;return new Rect2(Plot.GetCenter()-size/2,size);}}
    /// <summary>
    /// Drops height and clamps 5 px inside the edges, so off-map contacts stay pinned to the
    /// border.
    /// </summary>
    public Vector2 WorldToRadar(Vector3 world){var r=MapRect;var local=r.Position+(new Vector2(world.X,world.Z)-_world.Position)/_world.Size*r.Size;return local.Clamp(Plot.Position+Vector2.One*5,Plot.End-Vector2.One*5);}
    /// <summary>
    /// Inverse of WorldToRadar, clamped to the world area, always at height 0.
    /// </summary>
    public Vector3 RadarToWorld(Vector2 local){var p=_world.Position+(local-MapRect.Position)/MapRect.Size*_world.Size;p=p.Clamp(_world.Position,_world.End);return new Vector3(p.X,0,p.Y);}
    /// <summary>
    /// Picks a contact within 12 px, active ones first, then the nearest; with none, it focuses the
    /// camera on the clicked ground point.
    /// </summary>
    public void ActivateAt(Vector2 local){if(!Plot.HasPoint(local))return;var c=Contacts.Where(c=>WorldToRadar(c.Position).DistanceTo(local)<=12).OrderByDescending(c=>c.Active).ThenBy(c=>WorldToRadar(c.Position).DistanceSquaredTo(local)).FirstOrDefault();_router?.RequestCameraFocus(c?.Position??RadarToWorld(local));}
    public override void _GuiInput(InputEvent e)
    {
        if(e is InputEventMouseButton b&&b.Pressed&&b.ButtonIndex==MouseButton.Left){ActivateAt(b.Position);AcceptEvent();return;}
        // A touch press activates and is consumed; a release just returns.
        if(e is InputEventScreenTouch touch){if(touch.Pressed){ActivateAt(touch.Position);AcceptEvent();}return;}
        // Only contacts within 12 px count for hover; incoming ones come first, then active ones, then the nearest.
        // A height above 3 becomes a floor number, for example Y = 7 gives 1 + (int)(7 / 3.5) =
        // 3F.
        if(e is InputEventMouseMotion motion){var c=Contacts.Where(c=>WorldToRadar(c.Position).DistanceTo(motion.Position)<12).OrderByDescending(c=>c.Kind==RadarKind.Incoming).ThenByDescending(c=>c.Active).ThenBy(c=>WorldToRadar(c.Position).DistanceSquaredTo(motion.Position)).FirstOrDefault();TooltipText=c==null?"Click or tap to look here":c.Label+(c.Position.Y>3?$" · {1+(int)(c.Position.Y/3.5f)}F":"")+(c.Source is PaperGhostsCourier?"\n"+StatusText:"");}
    }
    public override void _Draw()
    {
        // Dark background, then seven lines each way forming an 8 by 8 grid.
        DrawRect(Plot,new Color("#07131B"));
        for(int i=1;i<8;i++){DrawLine(Plot.Position+new Vector2(Plot.Size.X*i/8,0),Plot.Position+new Vector2(Plot.Size.X*i/8,Plot.Size.Y),new Color(0,.8f,1,.08f));
            DrawLine(Plot.Position+new Vector2(0,Plot.Size.Y*i/8),Plot.Position+new Vector2(Plot.Size.X,Plot.Size.Y*i/8),new Color(0,.8f,1,.08f));}
        // Building footprints are filled and outlined, clipped to the plot.
        foreach(var item in _buildings.Where(GodotObject.IsInstanceValid))
        {var b=item.WorldBoundsXZ;var p=WorldToRadar(new Vector3(b.X,0,b.Y));var s=WorldToRadar(new Vector3(b.Z,0,b.W));var r=new Rect2(p,s-p).Intersection(Plot);DrawRect(r,new Color("#1A2B36"));DrawRect(r,new Color("#2D4854"),false,1);}
        // Decorative ring at 45% of plot height, with the sweep line clamped inside the control.
        var plotCenter=Plot.GetCenter();float radius=Plot.Size.Y*.45f;DrawArc(plotCenter,radius,0,Mathf.Tau,48,new Color(0,.8f,1,.12f),1,true);
        var end=(plotCenter+Vector2.FromAngle(_sweep)*radius).Clamp(Plot.Position,Plot.End);DrawLine(plotCenter,end,new Color(0,.9f,1,.15f),1,true);
        // Ordering by a boolean puts false first, so active and squad markers are drawn last, on
        // top.
        foreach(var c in _contacts.OrderBy(c=>c.Active||c.Kind==RadarKind.Squad))
        {
            // Colour priority: incoming red, active amber, squad cyan, hostile red, extraction
            // green, otherwise grey.
            if(!c.IsValid)continue;var r=WorldToRadar(c.Position);var col=c.Kind==RadarKind.Incoming?Red:c.Active?Amber:c.Kind==RadarKind.Squad?Cyan:c.Kind==RadarKind.Hostile?Red:c.Kind==RadarKind.Extraction?new Color("#45D995"):new Color("#66808C");
            // Incoming entries draw a red ring plus a countdown kept inside the control; the
            // lookup in _incoming succeeds because AddIncoming fills both.
            if(c.Kind==RadarKind.Incoming){DrawArc(r,7,0,Mathf.Tau,24,Red,2,true);Vector2 label=new(Mathf.Clamp(r.X+9,2,Size.X-28),Mathf.Clamp(r.Y+4,12,Size.Y-2));DrawString(ThemeDB.FallbackFont,label,$"{Mathf.CeilToInt(_incoming[c.Source])}s",HorizontalAlignment.Left,-1,12,Colors.White);}
            else if(c.Active){DrawCircle(r,8+Mathf.Sin(_sweep*5)*2,new Color(1,.62f,0,.18f));DrawPolyline(new[]{r+new Vector2(0,-5),r+new Vector2(5,0),r+new Vector2(0,5),r+new Vector2(-5,0),r+new Vector2(0,-5)},col,1.5f,true);}
            else if(c.Kind==RadarKind.Squad){DrawColoredPolygon(new[]{r+new Vector2(0,-5),r+new Vector2(4,4),r+new Vector2(-4,4)},col);if(c.Source is EnforcerAgent e&&e.IsSelected)DrawArc(r,8,0,Mathf.Tau,20,Colors.White,1,true);}
            else if(c.Kind==RadarKind.Hostile){DrawLine(r-Vector2.One*3,r+Vector2.One*3,col,1.5f);DrawLine(r+new Vector2(-3,3),r+new Vector2(3,-3),col,1.5f);}
            else DrawRect(new Rect2(r-Vector2.One*2,Vector2.One*4),col);
        }
        // A white cross marks the camera's focus point.
        if(_camera!=null){var center=WorldToRadar(_camera.FocusPoint);DrawLine(center-new Vector2(6,0),center+new Vector2(6,0),Colors.White,1);DrawLine(center-new Vector2(0,6),center+new Vector2(0,6),Colors.White,1);}
    }
}
