using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

/// <summary>
/// The moment in a mission's prologue where the player meets their first squadmate.
/// Wire a HackableTerminal's OnHacked signal to this node's OnTerminalSignal(). The
/// first time it fires, the cage Kovacs is sealed in lowers into the deck, the squad
/// spawns the Enforcer at this node's position, the release objective completes, and
/// the configured comm lines play.
/// </summary>
public partial class CageRelease : Node3D, ITerminalSignalReceiver
{
	/// <summary>Group the Door that seals against this cage joins in _Ready ('' skips).</summary>
	[Export] public string LinkGroup { get; set; } = "kovacs_cage";

	/// <summary>The recruited squadmate to spawn on release; left empty, the release
	/// just opens the way without adding a squadmate.</summary>
	[Export] public PackedScene AgentScene { get; set; }

	/// <summary>The mission objective id to complete when the squad joins.</summary>
	[Export] public string ObjectiveId { get; set; } = "kovacs";

	/// <summary>The cage box to lower and hide once the squad is inside.</summary>
	[Export] public NodePath CagePath { get; set; } = new NodePath();

	/// <summary>The comm lines fired on release; the first is spoken by the squadmate,
	/// the rest by Lyra.</summary>
	[Export] public string[] Lines { get; set; } = System.Array.Empty<string>();

	/// <summary>True once the cage has opened — one-shot.</summary>
	public bool Released { get; private set; }

	public override void _Ready()
	{
		// The Door halves find their cage partner by group at their own _Ready.
		if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
	}

	/// <summary>Entry point: called by the hacked terminal.</summary>
	public async void OnTerminalSignal(HackableTerminal terminal)
	{
		// Released is set before the first await, so a second signal during the two-second lower
		// returns here instead of starting another tween or spawn.
		if (Released) return;
		Released = true;

		// The cage dips into the deck — the sealed box the player just cracked open.
		var cage = GetNodeOrNull<Node3D>(CagePath);
		if (cage != null)
		{
			Tween lower = cage.CreateTween();
			// Lowers the cage's local Y to 0 over 2 seconds. With no cage found, the pulse, spawn
			// and objective run at once.
			lower.TweenProperty(cage, "position:y", 0f, 2.0)
				.SetTrans(Tween.TransitionType.Cubic);
			// Checked the instant the tween lands: the node may have left the tree
			// mid-lower, and the hide/spawn below would then run against a dead node.
			await ToSignal(lower, Tween.SignalName.Finished);
			// This early return leaves Released true, so the release never runs again for this
			// node.
			if (!IsInsideTree()) return;
			cage.Visible = false;
		}

		// This node's position is where the squad forms.
		Vector3 squadSpawn = GlobalPosition;
		VfxFactory.NeuralPulse(GetTree().CurrentScene, squadSpawn + Vector3.Up * 0.6f,
			new Color("#FF6A3D"), 3.0f, 0.8f);
		AudioManager.Instance?.PlayAt("gate_open", squadSpawn, 0f, 0.06f, 0.04f);

		// The squadmate is added only when the scene's root is an EnforcerAgent and a mission
		// squad exists.
		if (AgentScene?.Instantiate() is EnforcerAgent recruit && MissionController.Current?.Squad is { } squad)
		{
			// Born the way the squad fights — drawn — so the first combat the HUD
			// shows is honest, not a sidearm left in the holster.
			squad.AddAgent(recruit, squadSpawn);
			recruit.SetStance(AgentStance.CombatDrawn);
		}
		// The objective completes even when no squadmate was added.
		MissionController.Current?.CompleteObjective(ObjectiveId);

		// Kovacs' welcome and Lyra's confirmation, paced against each other.
		for (int i = 0; i < Lines.Length; i++)
			EventBus.Lyra(Lines[i], i == 0 ? "KOVACS" : "LYRA", "");
	}
}
