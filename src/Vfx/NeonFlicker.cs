using Godot;

namespace CortexZero.Vfx;

/// <summary>Gives decorative glow a lived-in feel: child lights, labels and geometry get a random
/// short near-dark flicker, with an optional slow breathing pulse.</summary>
public partial class NeonFlicker : Node3D
{
	[Export] public float FlickerChancePerSecond { get; set; } = 0.25f;
	[Export] public float PulseSpeed { get; set; } // >0 = slow breathing pulse

	private Light3D[] _lights = System.Array.Empty<Light3D>();
	private float[] _energies = System.Array.Empty<float>();
	private float _off;
	private float _t;

	public override void _Ready()
	{
		// Energies are captured once here, so lights added later are not flickered and energy
		// changed elsewhere is overwritten each frame.
		Godot.Collections.Array<Node> all = FindChildren("*", "Light3D", recursive: true, owned: false);
		_lights = new Light3D[all.Count];
		_energies = new float[all.Count];
		for (int i = 0; i < all.Count; i++)
		{
			_lights[i] = (Light3D)all[i];
			_energies[i] = _lights[i].LightEnergy;
		}
		_t = GD.Randf() * 10f; // desync when many machines each get one
	}

	public override void _Process(double delta)
	{
		float dt = (float)delta;
		_t += dt;
		if (_off > 0f) _off -= dt;
		else if (GD.Randf() < FlickerChancePerSecond * dt) _off = (float)GD.RandRange(0.04, 0.22);

		// Factor is both the dim level and the pulse multiplier applied below.
		float factor = _off > 0f ? 0.15f : 1f; // brief near-dark blink, never a full blackout
		// Pulse swings the factor between 0.5 and 1.0 of its current value.
		if (PulseSpeed > 0f) factor *= 0.75f + 0.25f * Mathf.Sin(_t * PulseSpeed);

		// Only direct children are faded; lights were gathered recursively.
		foreach (Node child in GetChildren())
		{
			if (child is Label3D label)
			{
				Color c = label.Modulate; c.A = factor; label.Modulate = c;
			}
			else if (child is GeometryInstance3D gi)
			{
				// Transparency is the inverse of the factor, so 0.15 gives 0.85 transparency.
				gi.Transparency = 1f - factor;
			}
		}
		for (int i = 0; i < _lights.Length; i++) _lights[i].LightEnergy = _energies[i] * factor;
	}
}
