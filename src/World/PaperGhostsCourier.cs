/*
 * A Godot character that walks a navigation path, draws a raycast vision cone and lets a concealed
 * agent channel on it, first to identify it and later to secure its case. Its prompt, interaction
 * point, range and overhead label all switch on the shared Director's flags, so Director must be
 * assigned before _PhysicsProcess or any interaction runs. TravelTo sets the path target, and Face
 * keeps Heading and the yaw rotation in step. Channel progress belongs to one agent at a time:
 * switching agents or letting the grace timer lapse resets it to zero.
 */
using Godot;
using CortexZero.Core;
using CortexZero.Squad;

namespace CortexZero.World;

public partial class PaperGhostsCourier : CharacterBody3D, IInteractable
{
	public PaperGhostsDirector Director{get;set;}
	public NavigationAgent3D Navigation{get; private set;}
	public Vector3 Heading{get; private set;}=Vector3.Forward;
	public Vector3 Destination{get; private set;}
	public float Speed{get;set;}
	public float Progress{get; private set;}
	/// <summary>
	/// The squared threshold of 0.8 means within about 0.89 units, and the height difference counts
	/// as well.
	/// </summary>
	public bool Arrived=>(Destination-GlobalPosition).LengthSquared()<.8f;
	public string Prompt=>Director.Identified?(Director.CanSwap?"SWAP CLEARANCE · APPROACH FROM BEHIND":"FOLLOW · AUTOMATIC SAFE DISTANCE"):"OBSERVE & FOLLOW · AMBER CASE";
	/// <summary>
	/// Before identification the agent observes from 9 units behind the heading. In the swap window
	/// it must stand 1.7 units behind. Otherwise it uses the route-dependent tail point.
	/// </summary>
	public Vector3 InteractionPoint=>Director.Identified?(Director.CanSwap?GlobalPosition-Heading*1.7f:TailPoint):GlobalPosition-Heading*9;
	/// <summary>
	/// Route indices 1 and 2 share an offset, and any index other than 0 to 3 falls through to the
	/// last offset.
	/// </summary>
	Vector3 TailPoint=>GlobalPosition+(Director.RouteIndex==0?new Vector3(0,0,13):Director.RouteIndex is 1 or 2?new Vector3(-13,0,1.5f):Director.RouteIndex==3?new Vector3(2,0,-13):new Vector3(13,0,1.5f));
	public float InteractionRange=>Director.Identified?(Director.CanSwap?1.4f:1.5f):5;
	float _channelGrace;EnforcerAgent _channeler;Label3D _label;readonly ArrayMesh _cone=new();MeshInstance3D _coneVisual;ShaderMaterial _coneMaterial;float _coneClock;
	/// <summary>
	/// The case box is parented to the rig's ForearmR node, so it follows the arm's animation.
	/// </summary>
	public override void _Ready(){CollisionLayer=16;CollisionMask=1;AddChild(new CollisionShape3D{Shape=new CapsuleShape3D{Radius=.35f,Height=1.8f},Position=Vector3.Up*.9f});var model=new Node3D{Name="Model"};model.AddChild(new Node3D{Name="Umbrella",Visible=false});AddChild(model);CortexZero.Vfx.CharacterVisualRig.Attach(this,model,new Color("#FF9E00"));var armR=(Node3D)model.FindChild("ForearmR",true,false);var case_=new MeshInstance3D{Position=new Vector3(0,-.28f,.03f),Mesh=new BoxMesh{Size=new Vector3(.36f,.26f,.16f)},MaterialOverride=new StandardMaterial3D{AlbedoColor=new Color("#BF8540"),Metallic=.55f,Roughness=.35f,EmissionEnabled=true,Emission=new Color("#FF9E00"),EmissionEnergyMultiplier=.25f}};armR.AddChild(case_);
	// Destination starts at the spawn position, so Arrived stays true and the courier stays put
	// until TravelTo is called.
	Navigation=new NavigationAgent3D{PathDesiredDistance=1,TargetDesiredDistance=.7f};AddChild(Navigation);_label=PaperGhostsDirector.WorldLabel(this,"AMBER CASE · CLICK TO OBSERVE",Vector3.Up*3,new Color("#FF9E00"));_coneMaterial=new ShaderMaterial{Shader=GD.Load<Shader>("res://shaders/vision_cone.gdshader")};_coneVisual=new MeshInstance3D{Mesh=_cone,MaterialOverride=_coneMaterial,CastShadow=GeometryInstance3D.ShadowCastingSetting.Off};AddChild(_coneVisual);Destination=GlobalPosition;AddToGroup("interactables");}
	public void TravelTo(Vector3 point){Destination=point;Navigation.TargetPosition=point;}
	/// <summary>
	/// Godot nodes face local -Z, hence the negated atan2. For example, Heading (1,0,0) gives a yaw
	/// of -π/2, which turns -Z onto +X. A near-zero direction keeps the old heading.
	/// </summary>
	public void Face(Vector3 direction){direction.Y=0;if(direction.LengthSquared()<.01f)return;Heading=direction.Normalized();Rotation=new Vector3(0,Mathf.Atan2(-Heading.X,-Heading.Z),0);}
	/// <summary>
	/// Progress decays by timeout: each channel tick sets _channelGrace to 0.25 s, so if no agent channels
	/// for that long, progress and the channeler are cleared.
	/// </summary>
	public override void _PhysicsProcess(double delta){if(!MissionController.IsNavigationReady||MissionController.Current?.IsFinished!=false)return;float time=(float)delta;_channelGrace-=time;if(_channelGrace<=0){Progress=0;_channeler=null;}if(Speed>0&&!Arrived&&!Navigation.IsNavigationFinished()){Vector3 next=Navigation.GetNextPathPosition()-GlobalPosition;next.Y=0;if(next.LengthSquared()>.01f)Face(next);Velocity=Heading*Speed+Vector3.Down*2;}else Velocity=Vector3.Down*2;MoveAndSlide();_coneClock-=time;if(_coneClock<=0){_coneClock=.15f;DrawGlance();}_label.Text=!Director.Identified?"AMBER CASE · CLICK TO OBSERVE":Director.CaseSecured?"DECOY DELIVERED":Director.CanSwap?$"SWAP WINDOW · {Director.StopRemaining:0}s  {Progress*100:0}%":Director.Fleeing?"COURIER BOLTING · JAM THE SPINNER":Director.WaitingAtTea&&Director.SignatureRead?"DRINKING TEA · PREPARE CASE & VENDOR":$"COURIER · SUSPICION {Director.Suspicion:0}%";}
	/// <summary>
	/// Casts 33 rays across ±1.318 rad out to 11 units on mask 1, and clips each ray at its first
	/// hit. Consecutive ray ends form 32 fan triangles from a local origin 0.06 units up. UV.x is
	/// the fraction across the fan, and UV.y is the reach divided by range.
	/// </summary>
	void DrawGlance(){_coneVisual.Visible=Director.Identified&&!Director.CaseSecured&&!Director.Fleeing&&!Director.SurveillanceMasked;if(!_coneVisual.Visible)return;var verts=new System.Collections.Generic.List<Vector3>();var uvs=new System.Collections.Generic.List<Vector2>();Vector3 last=Vector3.Zero;float lastLength=0;const float range=11;for(int i=0;i<=32;i++){float angle=Mathf.Lerp(-1.318f,1.318f,i/32f);Vector3 direction=Heading.Rotated(Vector3.Up,angle),origin=GlobalPosition+Vector3.Up*1.3f;using var hit=PhysicsUtil.Ray(GetWorld3D().DirectSpaceState,origin,origin+direction*range,1);float length=hit.Count>0?origin.DistanceTo((Vector3)hit["position"]):range;Vector3 local=ToLocal(GlobalPosition+direction*length+Vector3.Up*.06f);if(i>0){verts.Add(Vector3.Up*.06f);uvs.Add(new(i/32f,0));verts.Add(last);uvs.Add(new((i-1)/32f,lastLength/range));verts.Add(local);uvs.Add(new(i/32f,length/range));}last=local;lastLength=length;}
	// The mesh is rebuilt on every call, which happens every 0.15 s. The colour blends from amber
	// to red by Suspicion/100, so a suspicion of 50 lands halfway.
	var arrays=new Godot.Collections.Array();arrays.Resize((int)Mesh.ArrayType.Max);arrays[(int)Mesh.ArrayType.Vertex]=verts.ToArray();arrays[(int)Mesh.ArrayType.TexUV]=uvs.ToArray();_cone.ClearSurfaces();_cone.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles,arrays);_coneMaterial.SetShaderParameter("cone_color",new Color("#FF9E00").Lerp(new Color("#FF1E42"),Director.Suspicion/100f));_coneMaterial.SetShaderParameter("suspicion",Director.Suspicion/100f);}
	/// <summary>
	/// Outside the swap window, an identified courier can still be engaged only before its
	/// signature is read and while it is not fleeing.
	/// </summary>
	public bool CanInteract(EnforcerAgent agent)=>!Director.CaseSecured&&agent.IsAlive&&agent.CurrentStance==AgentStance.LowProfileConcealed&&(!Director.Identified||Director.CanSwap||(!Director.SignatureRead&&!Director.Fleeing));
	/// <summary>
	/// Returning true ends the interaction, either because it is no longer allowed or because the
	/// case was secured. False keeps it running. Identification fills in 1.5 s and the swap in 3.5
	/// s; for example, a 0.5 s tick adds about 0.143. The swap also needs a clear line from the
	/// agent's aim point and a position behind the courier.
	/// </summary>
	public bool ProgressInteraction(EnforcerAgent agent,float delta){if(!CanInteract(agent))return true;if(Director.Identified&&!Director.CanSwap)return false;if(!PhysicsUtil.Clear(GetWorld3D().DirectSpaceState,agent.AimPoint,GlobalPosition+Vector3.Up,1))return false;if(Director.Identified&&!Director.IsBehind(agent)){Progress=0;return false;}if(_channeler!=agent)Progress=0;_channeler=agent;_channelGrace=.25f;Progress+=delta/(Director.Identified?3.5f:1.5f);if(Progress<1)return false;Progress=0;if(!Director.Identified){Director.Identify();return false;}Director.SecureCase();return true;}
}
