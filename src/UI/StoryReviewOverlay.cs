using Godot;
using CortexZero.World;

namespace CortexZero.UI;

/// <summary>
/// A button shown while a mission is running and the game is not paused.
/// Pressing it, or the dev_complete_mission action, ends the current mission
/// as completed so the rest of the story can be reviewed.
/// </summary>
public partial class StoryReviewOverlay : Button
{
	public override void _Ready()
	{
		Text = "STORY REVIEW  ·  COMPLETE MISSION  [F8]";
		FocusMode = FocusModeEnum.None;
		AnchorLeft = AnchorRight = .5f; GrowHorizontal = GrowDirection.Both;
		OffsetLeft = -230; OffsetRight = 230; OffsetTop = 18; OffsetBottom = 66;
		AddThemeFontSizeOverride("font_size", 18);
		AddThemeColorOverride("font_color", new Color("#FF9E00"));
		Pressed += Complete;
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		// Unhandled input is used so the key is ignored while focused controls or other overlays
		// consume it.
		if (!@event.IsActionPressed("dev_complete_mission")) return;
		Complete(); GetViewport().SetInputAsHandled();
	}

	public override void _Process(double delta)
	{
		var mission = MissionController.Current;
		// Visibility is recomputed every frame, so the button disappears as soon as the mission
		// ends or the game pauses.
		Visible = !GetTree().Paused && mission is not null && !mission.IsFinished;
	}

	private static void Complete()
	{
		var mission = MissionController.Current;
		// Rechecked here because the key path runs even while the button is hidden, for example
		// when the tree is paused.
		if (mission is null || mission.IsFinished || mission.GetTree().Paused) return;
		mission.EndMission(true, "Story review: mission skipped.");
	}
}
