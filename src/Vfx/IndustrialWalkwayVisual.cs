/*
 * Builds a walkway from repeated deck modules, each paired with a service pipe just past the +X
 * edge. The modules are sized to the parent BlockoutBox when there is one, and to the exported
 * Width and Length otherwise.
 */
using Godot;
using CortexZero.World;

namespace CortexZero.Vfx;

/// <summary>Industrial walkway: metal deck modules along the length, with a service pipe running down one side.</summary>
public partial class IndustrialWalkwayVisual : Node3D
{
	[Export] public float Width { get; set; } = 3f;
	[Export] public float Length { get; set; } = 8f;

	public override void _Ready()
	{
		Vector3 size = GetParent() is BlockoutBox box ? box.Size : new Vector3(Width, 0.4f, Length);
		float width = Mathf.Max(0.5f, size.X);
		float length = Mathf.Max(0.5f, size.Z);
		// There is one segment per started 4 units of length. For example, length 9 gives
		// ceil(2.25) = 3 segments of 3 units, each scaled 0.75 on Z below.
		int deckSegments = System.Math.Max(1, Mathf.CeilToInt(length / 4f));
		float segmentLength = length / deckSegments;
		for (int i = 0; i < deckSegments; i++)
		{
			// Centres segment i along Z, so the segments together span -length/2 to +length/2.
			float along = -length * 0.5f + (i + 0.5f) * segmentLength;
			Node3D deck = BlenderAssets.Add(
				this,
				"industrial/walkway_module",
				new Vector3(0f, -size.Y * 0.5f, along),
				new Vector3(width / 3f, size.Y / 0.4f, segmentLength / 4f));
			deck.Name = $"Deck{i}";
			BlenderAssets.ApplyCutaway(deck, null, -1);

			Node3D pipe = BlenderAssets.Add(
				this,
				"industrial/service_pipe",
				new Vector3(width * 0.5f + 0.10f, -0.15f, along),
				new Vector3(1f, 1f, segmentLength / 4f));
			pipe.Name = $"Pipe{i}";
			BlenderAssets.ApplyCutaway(pipe, null, -1);
		}
	}
}
