/*
 * Spawns short-lived feedback effects from code. Each effect method builds meshes, lights or
 * particles, adds them under the given parent and schedules their own removal through a tween
 * callback or a scene-tree timer. Glow supplies the unshaded, emissive material whose alpha the
 * tweens fade. Explosion combines a light, a fireball and Sparks, and Link is a fixed-size Beam.
 * Nodes are positioned only after AddChild, since global transforms are set on nodes already in
 * the tree.
 */
using Godot;

namespace CortexZero.Vfx;

/// <summary>Procedural feedback effects: beams, flashes, sparks, explosions, debris,
/// neural pulses. All self-cleaning; no prefab assets.</summary>
public static class VfxFactory
{
	/// <summary>
	/// Alpha transparency lets the albedo_color:a tweens fade the effect. Disabled culling keeps
	/// thin cylinders and rings visible from both sides.
	/// </summary>
	private static StandardMaterial3D Glow(Color color, float energy = 3f, bool additive = true)
	{
		return new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			AlbedoColor = color,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
			EmissionEnabled = true,
			Emission = color,
			EmissionEnergyMultiplier = energy,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			NoDepthTest = false,
		};
	}

	/// <summary>Thin glowing cylinder from A to B that fades out.</summary>
	public static void Beam(Node parent, Vector3 from, Vector3 to, Color color, float width, float duration)
	{
		float length = from.DistanceTo(to);
		// Skips near-zero beams, which also keeps the division by length below away from zero.
		if (length < 0.05f) return;
		StandardMaterial3D mat = Glow(color, 4f);
		var mesh = new CylinderMesh
		{
			TopRadius = width,
			BottomRadius = width * 0.6f,
			Height = length,
			RadialSegments = 6,
			Rings = 1,
		};
		var inst = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		parent.AddChild(inst);

		Vector3 dir = (to - from) / length;
		// The arc quaternion turns the cylinder's local Y axis onto the direction from A to B.
		// Centring at the midpoint makes a mesh of Height length span exactly A to B.
		inst.GlobalTransform = new Transform3D(new Basis(new Quaternion(Vector3.Up, dir)), (from + to) * 0.5f);

		Tween tw = inst.CreateTween();
		// Each call gets its own material, so fading this beam's alpha leaves other beams
		// untouched; the node is freed once the fade ends.
		tw.TweenProperty(mat, "albedo_color:a", 0f, duration);
		tw.TweenCallback(Callable.From(inst.QueueFree));
	}

	/// <summary>Brief bright flash at a point.</summary>
	public static void MuzzleFlash(Node parent, Vector3 at, Color color)
	{
		var light = new OmniLight3D { LightColor = color, LightEnergy = 3.5f, OmniRange = 4.5f, ShadowEnabled = false };
		parent.AddChild(light);
		light.GlobalPosition = at;
		Tween tw = light.CreateTween();
		tw.TweenProperty(light, "light_energy", 0f, 0.08f);
		tw.TweenCallback(Callable.From(light.QueueFree));
	}

	/// <summary>Small spark shower at a point.</summary>
	public static void Sparks(Node parent, Vector3 at, Color color, int amount = 10)
	{
		var particles = new CpuParticles3D
		{
			Emitting = false,
			OneShot = true,
			Amount = amount,
			Lifetime = 0.45f,
			Explosiveness = 1f,
			Direction = Vector3.Up,
			Spread = 180f,
			InitialVelocityMin = 2f,
			InitialVelocityMax = 6f,
			Gravity = new Vector3(0, -12, 0),
			ScaleAmountMin = 0.5f,
			ScaleAmountMax = 1f,
			Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.04f, 0.12f), Material = Glow(color, 6f) },
		};
		parent.AddChild(particles);
		particles.GlobalPosition = at;
		// Emission starts only after the node is placed, so the one-shot burst appears at the
		// target point. The 1 s timer outlasts the 0.45 s lifetime and still fires while the tree
		// is paused.
		particles.Emitting = true;
		particles.GetTree().CreateTimer(1.0, processAlways: true).Timeout += particles.QueueFree;
	}

	/// <summary>Fireball + light + sparks; expands and fades.</summary>
	public static void Explosion(Node parent, Vector3 at, float scale)
	{
		// Volume in dB grows with size: scale 0 gives -6, 1.2 gives -1.5, and 2.4 or more caps at
		// 3.
		CortexZero.Core.AudioManager.Instance?.PlayAt("explosion", at, Mathf.Lerp(-6f, 3f, Mathf.Clamp(scale / 2.4f, 0f, 1f)), 0.08f, 0.15f);
		var light = new OmniLight3D { LightColor = new Color("#FF9E00"), LightEnergy = 8f * scale, OmniRange = 9f * scale };
		parent.AddChild(light);
		light.GlobalPosition = at + Vector3.Up * 0.5f;
		Tween ltw = light.CreateTween();
		ltw.TweenProperty(light, "light_energy", 0f, 0.5);
		ltw.TweenCallback(Callable.From(light.QueueFree));

		StandardMaterial3D mat = Glow(new Color(1f, 0.55f, 0.15f, 0.9f), 5f);
		var inst = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.5f, Height = 1f }, MaterialOverride = mat };
		parent.AddChild(inst);
		inst.GlobalPosition = at;
		inst.Scale = Vector3.One * 0.3f;
		// SetParallel runs the growth and the fade together. Chain makes the free wait until both
		// have finished, at 0.4 s.
		Tween tw = inst.CreateTween().SetParallel();
		tw.TweenProperty(inst, "scale", Vector3.One * 3.2f * scale, 0.35f).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Expo);
		tw.TweenProperty(mat, "albedo_color:a", 0f, 0.4f);
		tw.Chain().TweenCallback(Callable.From(inst.QueueFree));

		Sparks(parent, at, new Color("#FFB347"), 28);
	}

	/// <summary>A few chunks of the wall box fall as physical debris.</summary>
	public static void SpawnDebris(Node parent, Transform3D source, Vector3 size, Color color)
	{
		var rng = new RandomNumberGenerator();
		StandardMaterial3D mat = new() { AlbedoColor = color, Roughness = 0.8f };

		// Chunk count follows box volume: a 2x3x1 box gives 9 chunks, and any box yields between 4
		// and 14.
		int count = Mathf.Clamp((int)(size.X * size.Y * size.Z * 1.5f), 4, 14);
		for (int i = 0; i < count; i++)
		{
			Vector3 chunkSize = new(rng.RandfRange(0.25f, 0.6f), rng.RandfRange(0.25f, 0.6f), rng.RandfRange(0.2f, 0.4f));
			var body = new RigidBody3D
			{
				CollisionLayer = 1u << 5, // debris layer
				CollisionMask = (1u << 0) | (1u << 5),
				Mass = 4f,
			};
			body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = chunkSize } });
			var mesh = new MeshInstance3D { Mesh = new BoxMesh { Size = chunkSize }, MaterialOverride = mat };
			body.AddChild(mesh);
			parent.AddChild(body);

			Vector3 localOffset = new(
				rng.RandfRange(-0.5f, 0.5f) * size.X,
				rng.RandfRange(-0.4f, 0.4f) * size.Y,
				rng.RandfRange(-0.5f, 0.5f) * size.Z);
			// Multiplying by the source transform maps a point inside the box's local volume to
			// world space, so chunks start within the box.
			body.GlobalPosition = source * localOffset;
			body.ApplyCentralImpulse(new Vector3(rng.RandfRange(-1f, 1f), rng.RandfRange(0.5f, 1.5f), rng.RandfRange(-1f, 1f)) * 18f);
			// Random 5 to 8 s lifetimes stagger the removal of the chunks.
			body.GetTree().CreateTimer(rng.RandfRange(5f, 8f), processAlways: true).Timeout += body.QueueFree;
		}
	}

	/// <summary>Expanding ring that fades out. Torus: flat in XZ.</summary>
	public static void NeuralPulse(Node parent, Vector3 at, Color color, float radius = 2.5f, float duration = 0.6f)
	{
		StandardMaterial3D mat = Glow(color, 5f);
		var mesh = new TorusMesh { InnerRadius = 0.92f, OuterRadius = 1f, Rings = 32, RingSegments = 6 };
		var inst = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		parent.AddChild(inst);
		inst.GlobalPosition = at;
		// With OuterRadius 1, the final X/Z scale equals the ring's outer radius in world units.
		inst.Scale = Vector3.One * 0.2f;

		Tween tw = inst.CreateTween().SetParallel();
		tw.TweenProperty(inst, "scale", new Vector3(radius, 1f, radius), duration).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic); // flat in X/Z, no height change
		tw.TweenProperty(mat, "albedo_color:a", 0f, duration);
		tw.Chain().TweenCallback(Callable.From(inst.QueueFree));
	}

	/// <summary>Convenience wrapper around Beam for a thin, short-lived link between two points.</summary>
	public static void Link(Node parent, Vector3 from, Vector3 to, Color color)
	{
		// Any pair of points closer than 0.05 still draws nothing, through Beam's length check.
		Beam(parent, from, to, color, 0.025f, 0.12f);
	}
}
