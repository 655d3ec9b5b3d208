using CortexZero.Camera;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.World;
using Godot;
using Godot.StandIn;
using Xunit;

namespace CortexZero.Tests;

public class CameraAudioTests
{
    [Fact]
    public void Job36_TacticalCameraPanZoomOrbitFocusAndCutaway()
    {
        using var game = GameHost.Boot();
        CutawayBuilding precinct = null;
        var mission = Scenes.Play(game, "act1_m01", m =>
        {
            m.AddChild(new BuildingCutawayTracker { Name = "Cutaway" });
            m.AddChild(precinct = new CutawayBuilding { Name = "Precinct", Floors = 3, Position = new Vector3(20, 0, 0) });
        }, input: true);
        var router = game.Tree.GetFirstNodeInGroup("input_router");
        var rig = (TacticalCameraRig)game.Tree.GetFirstNodeInGroup("camera_rig");
        Assert.Same(rig.Camera, game.Root.GetViewport().GetCamera3D());

        // One pan, one zoom and one orbit step are sent together, and 1.5 seconds are given for
        // the rig to ease toward them before anything is checked.
        router.EmitSignal(UnifiedInputRouter.SignalName.CameraPanDelta, new Vector2(0, 200));
        router.EmitSignal(UnifiedInputRouter.SignalName.CameraZoomDelta, -0.2f);
        router.EmitSignal(UnifiedInputRouter.SignalName.CameraOrbitStep, 1);
        game.Seconds(1.5);
        Assert.True(rig.FocusPoint.Length() > 5f);
        Assert.Equal(68f, rig.Camera.Position.Z, 0.5f);
        Assert.Equal(Mathf.Pi / 2, rig.Rotation.Y, 0.01f);

        // The large zoom and the 100000 pan push far past the limits, so the camera should stop at
        // MaxDistance and the focus point should stay within 60 units of the origin on X and Z.
        router.EmitSignal(UnifiedInputRouter.SignalName.CameraZoomDelta, 5f);
        router.EmitSignal(UnifiedInputRouter.SignalName.CameraPanDelta, new Vector2(0, 100000));
        game.Seconds(1.5);
        Assert.Equal(rig.MaxDistance, rig.Camera.Position.Z, 0.5f);
        Assert.True(Mathf.Abs(rig.FocusPoint.X) <= 60f && Mathf.Abs(rig.FocusPoint.Z) <= 60f);

        var vance = mission.Squad.Agents[0];
        vance.IssueMoveOrder(new Vector3(20, 0, 0));
        game.Seconds(5);
        // The agent walked to (20, 0, 0), where the three-floor precinct stands, so focusing there
        // is expected to make it the active cutaway building with cutoff 0, hiding storey 1 while
        // storey 0 stays shown.
        router.EmitSignal(UnifiedInputRouter.SignalName.FocusRequested);
        game.Seconds(1.5);
        Assert.True(rig.FocusPoint.DistanceTo(vance.GlobalPosition) < 0.5f);
        Assert.Same(precinct, CutawayBuilding.ActiveBuilding);
        Assert.Equal(0f, CutawayBuilding.ActiveCutoff);
        Assert.True(precinct.IsStoreyHidden(1));
        Assert.False(precinct.IsStoreyHidden(0));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void Job37_MusicAmbienceVoiceAndUiSoundsWithMissingFilesTolerated()
    {
        using var game = GameHost.Boot();
        var audio = AudioManager.Instance;
        // Counts exact warning lines, so each assertion below checks that a missing file was
        // reported once and not repeated.
        int Missing(string path) => Host.Output.Count(l => l == "WARNING: AudioManager: missing res://assets/audio/" + path);

        Scenes.Play(game, "act1_m01");
        game.Seconds(0.5);
        Assert.Equal(1, Missing("music/frameworks.ogg"));
        Assert.Equal(1, Missing("ambience/rain_alley.ogg"));

        EventBus.RaiseAlarm(Vector3.Zero);
        game.Step();
        Assert.Equal(1, Missing("music/through.ogg"));
        Assert.Equal(1, Missing("sfx/alarm.ogg"));
        // The music track stays empty because the alarm track's file was not found.
        Assert.Equal("", audio.CurrentTrack);

        Assert.False(audio.PlayLyraVoice("Breathe, Commander. One hundred years is a long time to hold a grudge."));
        Assert.Equal(1, Missing("voice/lyra/intro_01.ogg"));
        Assert.False(audio.IsVoicePlaying);

        var button = game.Add(new Button { Name = "Deploy" });
        button.EmitSignal(BaseButton.SignalName.Pressed);
        game.Step(10);
        // A second press ten frames later is expected to try the alternate click sound, and each
        // click file is reported missing only once.
        button.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(1, Missing("sfx/ui_click.ogg"));
        Assert.Equal(1, Missing("sfx/ui_click_alt_1.ogg"));
        button.Disabled = true;
        // A left click on a disabled button is expected to try the error sound instead of a click.
        button.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Assert.Equal(1, Missing("sfx/ui_error.ogg"));
        Assert.Empty(game.Errors);
    }
}
