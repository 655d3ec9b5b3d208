/*
 * Builds a 0-to-1 suspicion value from the single most suspicious perceivable agent in the
 * "enforcers" group, and emits TargetSpotted when suspicion reaches 1. Evaluate runs every 0.1 s
 * and picks a candidate and a per-second rate. _PhysicsProcess adds that rate to suspicion every
 * tick, or lets suspicion decay at DecayRate when there is no candidate. CanSee checks range, the
 * horizontal half-angle, steam vents and a physics line test, and CanPerceive adds an armed
 * fallback. If ShowCone was set at _Ready, a floor-level fan mesh is rebuilt from raycasts and
 * tinted by suspicion and alert state.
 */
using System.Collections.Generic;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.World;
using Godot;

namespace CortexZero.Stealth;

/// <summary>
/// Visible perception cone. The cone mesh is Node3D top-level, so it never rotates with the owner/agent.
/// </summary>
public partial class VisionConeSensor : Node3D
{

    private static readonly Shader ConeShader = GD.Load<Shader>("res://shaders/vision_cone.gdshader");
	[Export] public SensorKind Kind { get; set; } = SensorKind.Eyes;
	[Export] public float Range { get; set; } = 13f;
	[Export] public float HalfAngleDegrees { get; set; } = 36f;
	[Export] public float DetectionRate { get; set; } = 0.9f;
	/// <summary>
	/// The default of 0 turns off the armed fallback in CanPerceive.
	/// </summary>
	[Export] public float ArmedAwarenessRange { get; set; }
	[Export] public float DecayRate { get; set; } = 0.3f;
	[Export] public bool ShowCone { get; set; } = true;
	/// <summary>
	/// The cone casts RayCount + 1 rays and draws RayCount triangles.
	/// </summary>
	[Export] public int RayCount { get; set; } = 28;
	[Export] public Color CalmColor { get; set; } = new Color("#E8F1F5");

	public bool SensorEnabled { get; set; } = true;
	public bool IsAlerted { get; set; }
	public float Suspicion { get; private set; }
	public EnforcerAgent Stimulus { get; private set; }
	public Vector3 LastStimulusPosition { get; private set; }

	[Signal] public delegate void TargetSpottedEventHandler(Node3D target);

	private MeshInstance3D _coneMesh;
	private ArrayMesh _arrayMesh;
	private ShaderMaterial _material;
	private float _evalTimer;
	private float _meshTimer;
	private float _currentRate;
	private EnforcerAgent _currentCandidate;
	/// <summary>
	/// Remembers which target already fired TargetSpotted, so the signal fires once per target
	/// until that target is lost.
	/// </summary>
	private bool _spotted;
	private EnforcerAgent _spottedTarget;

	public override void _Ready()
	{
		if (!ShowCone) return;
		_material = new ShaderMaterial { Shader = ConeShader };
		_arrayMesh = new ArrayMesh();
		_coneMesh = new MeshInstance3D
		{
			Name = "ConeMesh",
			Mesh = _arrayMesh,
			MaterialOverride = _material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			TopLevel = true,
		};
		AddChild(_coneMesh);
		UpdateConeColor();
	}

	public Vector3 Forward
	{
		get
		{
			// The facing is flattened to the horizontal plane. When the node faces straight up or
			// down, it falls back to Vector3.Forward.
			var f = -GlobalBasis.Z;
			f.Y = 0;
			return f.LengthSquared() > 0.0001f ? f.Normalized() : Vector3.Forward;
		}
	}

	public void ResetSuspicion()
	{
		Suspicion = 0;
		_spotted = false;
		_spottedTarget = null;
		_currentCandidate = null;
		_currentRate = 0;
		Stimulus = null;
	}

	public override void _PhysicsProcess(double delta)
	{
		float dt = (float)delta;
		if (_coneMesh is not null)
			_coneMesh.Visible = SensorEnabled && IsVisibleInTree();

		if (!SensorEnabled)
		{
			_currentCandidate = null;
			_currentRate = 0;
			_spotted = false;
			_spottedTarget = null;
			// While disabled, nothing accumulates, but existing suspicion still decays.
			Suspicion = Mathf.Max(0, Suspicion - DecayRate * dt);
			return;
		}

		_evalTimer -= dt;
		// Only the candidate search is throttled. Accumulation still runs every tick using the
		// last rate found.
		if (_evalTimer <= 0)
		{
			_evalTimer = 0.1f;
			Evaluate();
		}
		var candidate = _currentCandidate;
		if (_currentRate > 0 && candidate is not null)
		{
			// For example, a rate of 2.4 raises suspicion from 0 to 1 in about 0.42 s.
			Suspicion = Mathf.Min(1f, Suspicion + _currentRate * dt);
			Stimulus = candidate;
			LastStimulusPosition = candidate.GlobalPosition;
			// The signal fires again if a different agent holds suspicion at 1.
			if (Suspicion >= 1f && (!_spotted || _spottedTarget != candidate))
			{
				_spotted = true;
				_spottedTarget = candidate;
				EmitSignal(SignalName.TargetSpotted, candidate);
			}
		}
		else
		{
			// Losing the candidate clears the spotted state at once. Suspicion then drops below 1
			// and must climb back before the signal can fire again.
			_spotted = false;
			_spottedTarget = null;
			Suspicion = Mathf.Max(0, Suspicion - DecayRate * dt);
			if (Suspicion <= 0)
			{
				_spotted = false;
				Stimulus = null;
			}
		}

		_meshTimer -= dt;
		if (_coneMesh is not null && _meshTimer <= 0)
		{
			_meshTimer = 0.1f;
			RebuildCone();
		}
		UpdateConeColor();
	}

	private void Evaluate()
	{
		_currentRate = 0;
		_currentCandidate = null;
		foreach (var node in GetTree().GetNodesInGroup("enforcers"))
		{
			if (node is not EnforcerAgent agent || !agent.IsAlive || agent.IsCloaked) continue;
			if (!IsSuspicious(agent)) continue;
			if (!CanPerceive(agent, out float distance)) continue;

			// The rate is 2.4× DetectionRate at the sensor and 0.55× at full Range. For example,
			// 0.9 × lerp(2.4, 0.55, 6.5/13) = 0.9 × 1.475 ≈ 1.33 per second.
			float rate = DetectionRate * Mathf.Lerp(2.4f, 0.55f, distance / Range);
			bool combatDrawn = agent.CurrentStance == AgentStance.CombatDrawn;
			// An agent with a drawn weapon is detected at no less than 4 per second before the
			// other multipliers apply.
			if (combatDrawn) rate = Mathf.Max(4f, rate * 1.8f);
			if (IsAlerted) rate *= 3f;
			// A ScannerMasking value of 1 cancels scanner detection entirely for an agent outside
			// restricted zones.
			if (Kind == SensorKind.EmpathyScanner && !agent.IsInRestrictedZone && agent.CurrentStance != AgentStance.CombatDrawn)
				rate *= 1f - agent.ScannerMasking;
			// Cover that gives any hit-chance reduction from the sensor's position cuts the rate
			// to 35%.
			if (!combatDrawn && agent.CurrentCover is { } cover && CoverSystem.GetHitChanceReduction(cover, agent.GlobalPosition, GlobalPosition) > 0f)
				rate *= 0.35f;
			// Keeps the highest rate, and on a tie keeps the earlier agent.
			if (rate > _currentRate) { _currentRate = rate; _currentCandidate = agent; }
		}
	}

	public bool CanPerceive(EnforcerAgent agent, out float distance)
	{
		// CanSee sets distance even when it returns false, and the fallback below relies on that
		// value. The fallback ignores the view angle, so a combat-drawn agent within min(Range,
		// ArmedAwarenessRange) is noticed from any direction if the line is clear.
		if (CanSee(agent.AimPoint, out distance)) return true;
		if (agent.CurrentStance != AgentStance.CombatDrawn || ArmedAwarenessRange <= 0 ||
		    distance > Mathf.Min(Range, ArmedAwarenessRange)) return false;
		return !SteamVent.BlocksSight(GlobalPosition, agent.AimPoint) &&
		       PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, GlobalPosition, agent.AimPoint);
	}

	public bool IsSuspicious(EnforcerAgent agent) => IsAlerted ||
		agent.CurrentStance == AgentStance.CombatDrawn ||
		Kind switch
		{
			SensorKind.Eyes => agent.IsInRestrictedZone,
			SensorKind.EmpathyScanner => agent.IsInRestrictedZone || !agent.IsUnchipped,
			SensorKind.BiometricCamera => agent.IsInRestrictedZone && !agent.IsUnchipped,
			_ => false
		};

	public bool CanSee(Vector3 point, out float distance, float rangeMultiplier = 1f, float angleMultiplier = 1f)
	{
		var origin = GlobalPosition;
		var toPoint = point - origin;
		distance = toPoint.Length();
		if (distance > Range * rangeMultiplier)
			return false;
		var flat = toPoint with { Y = 0 };
		// Points almost straight above or below the sensor skip the angle test.
		if (flat.LengthSquared() > 0.01f &&
		    Mathf.RadToDeg(Forward.AngleTo(flat.Normalized())) > HalfAngleDegrees * angleMultiplier)
			return false;
		if (SteamVent.BlocksSight(origin, point))
			return false;
		return PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, origin, point);
	}

	private void RebuildCone()
	{
		var space = GetWorld3D().DirectSpaceState;
		var origin = GlobalPosition;
		using var floorHit = PhysicsUtil.Ray(space, origin, origin + Vector3.Down * 12f);
		// If the downward ray finds no floor within 12 units, the floor is assumed to be 1.6 below
		// the sensor.
		float floorY = floorHit.Count > 0 ? floorHit["position"].AsVector3().Y : origin.Y - 1.6f;
		// Rays are cast 0.9 above the floor, so low geometry shortens the fan. The mesh itself is
		// drawn 0.05 above the floor.
		var rayOrigin = new Vector3(origin.X, floorY + 0.9f, origin.Z);
		var verts = new List<Vector3>(RayCount * 3 + 3);
		var uvs = new List<Vector2>(RayCount * 3 + 3);
		var center = Forward;
		var half = Mathf.DegToRad(HalfAngleDegrees);
		var previous = Vector3.Zero;
		float previousU = 0.0f, previousV = 0.0f;
		float y = floorY + 0.05f;
		for (int i = 0; i <= RayCount; i++)
		{
			float amount = i / (float)RayCount;
			var direction = center.Rotated(Vector3.Up, Mathf.Lerp(-half, half, amount));
			using var hit = PhysicsUtil.Ray(space, rayOrigin, rayOrigin + direction * Range);
			float distance = hit.Count > 0 ? rayOrigin.DistanceTo(hit["position"].AsVector3()) : Range;
			var current = new Vector3(origin.X + direction.X * distance, y, origin.Z + direction.Z * distance);
			if (i > 0)
			{
				// Each triangle runs apex, previous edge point, current edge point. U is the angle
				// fraction and V is the hit distance divided by Range.
				verts.Add(new Vector3(origin.X, y, origin.Z)); uvs.Add(new Vector2(amount, 0.0f));
				verts.Add(previous); uvs.Add(new Vector2(previousU, previousV));
				verts.Add(current); uvs.Add(new Vector2(amount, distance / Range));
			}
			previous = current;
			previousU = amount;
			previousV = distance / Range;
		}
		var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
		arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
		_arrayMesh.ClearSurfaces();
		_arrayMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		// Vertices are already in world space, so the mesh node keeps an identity transform.
		_coneMesh.GlobalTransform = Transform3D.Identity;
	}

	private void UpdateConeColor()
	{
		if (_material is null) return;
		var alarm = new Color("#FF1E42");
		var suspect = new Color("#FF9E00");
		// The color reaches full suspect orange at a suspicion of about 0.67, because of the 1.5
		// factor.
		var color = IsAlerted || _spotted ? alarm : CalmColor.Lerp(suspect, Mathf.Clamp(Suspicion * 1.5f, 0, 1));
		if (Kind == SensorKind.EmpathyScanner && !IsAlerted && Suspicion < 0.05f) color = new Color("#C9E4FF");
		_material.SetShaderParameter("cone_color", color);
		_material.SetShaderParameter("suspicion", Suspicion);
		// Every kind other than Eyes is drawn as a scanner.
		_material.SetShaderParameter("is_scanner", Kind == SensorKind.Eyes ? 0.0f : 1.0f);
	}
}
