/*
 * Shows the briefing for GameManager's PreviewMission, or the first mission when none is set, and
 * lets the player mark it complete. _Ready builds the briefing and starts the audio, _Process
 * types the text on, and an accept press first skips all typing and only then completes. Complete
 * fades to black and then hands the mission to GameManager.
 */
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using Godot;

namespace CortexZero.UI;

/// <summary>
/// Story review for a mission that is not built yet. It shows the mission's dossier briefing over
/// its case-file backdrop and types the text on. The begin button becomes "COMPLETE MISSION",
/// which marks the mission complete so the story can continue.
/// </summary>
public partial class BriefingPreviewController : Control
{
    Label _text;
    BriefingOrders _orders;
    float _reveal;
    MissionResource _mission;
    bool _done;

    public override void _Ready()
    {
        var gm = GameManager.Instance;
        _mission = gm.PreviewMission ?? gm.Missions.First();
        GetNode<TextureRect>("%Backdrop").Texture = ArtLibrary.Dossier(_mission);
        _orders = BriefingContent.Populate(this, _mission,
            BriefingContent.FromResource(_mission),
            _mission.Squad.Select(c => (c, EnforcerProfiles.Get(c)?.Accent ?? new Color("#00F0FF"))));
        _text = GetNode<Label>("%BriefText");
        _text.VisibleRatio = 0f;
        GetNode<Control>("%Briefing").Visible = true;

        GetNode<Label>("%Briefing/Panel/VBox/Footer/Help").Text = "STORY REVIEW  ·  this mission isn't built yet - mark it complete to continue the story";
        var start = GetNode<Button>("%BeginButton");
        AudioManager.SetUiImportance(start, UiImportance.High);
        start.Text = "COMPLETE MISSION  ▸";
        start.Pressed += Complete;
        AudioManager.Instance.PlayMusic(AudioManager.StoryPlaylist);
        AudioManager.Instance.SetAmbience("rain_urban", null, -6f);
        AudioManager.Instance.Play("lyra_incoming", -6f);
        AudioManager.Instance.Play("ui_open", -3f);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("ui_accept")) return;
        GetViewport().SetInputAsHandled();
        // Both the text reveal and the orders introduction must be finished before accept
        // completes the mission.
        if (_reveal < 1f || _orders.Introducing)
        {
            _reveal = 1f;
            _text.VisibleRatio = 1f;
            _orders.FinishIntroduction();
        }
        else Complete();
    }

    public override void _Process(double delta)
    {
        // Reveals about 55 characters per second whatever the length, so 110 characters take 2
        // seconds; Max with 1 stops empty text from dividing by zero.
        if (_reveal < 1f) { _reveal = Mathf.Min(1f, _reveal + (float)delta * 55f / Mathf.Max(_text.Text.Length, 1)); _text.VisibleRatio = _reveal; }
        // The loop keeps playing while either the text or the orders are still typing.
        AudioManager.Instance.SetUiLoop("data_stream", _reveal < 1f || _orders.IsTyping, -12f);
    }

    void Complete()
    {
        // The button and the accept key can both call this, so the fade and skip run only once.
        if (_done) return;
        _done = true;
        _orders.FinishIntroduction();
        AudioManager.Instance.SetUiLoop("data_stream", false);
        AudioManager.Instance.Play("success_chime", -4f);
        var t = CreateTween();
        t.TweenProperty(this, "modulate", Colors.Black, 0.6f);
        // Runs only after the 0.6 second fade has finished.
        t.TweenCallback(Callable.From(() => GameManager.Instance.SkipMissionForReview(_mission)));
    }
}
