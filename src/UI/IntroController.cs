/*
 * Plays a story sequence as timed beats: each Advance call swaps panorama art, shows either a
 * narration caption or a speaker panel, starts a sound or voice line and resets a typewriter
 * reveal that _Process then animates frame by frame. Player input and the end of a voiced line
 * both call Advance, and running past the last beat calls Finish. With no pending outro the
 * built-in intro plays and then starts the first mission. With a pending outro, beats are parsed
 * from the outro script and Finish shows a next-operation panel whose button routes through
 * Deploy. All exits fade to black through Leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using Godot;

namespace CortexZero.UI;

/// <summary>
/// Captioned opening story — a living cinematic: two Ken Burns panoramas that
/// crossfade, faded captions with a typewriter reveal, and Lyra coming online.
/// </summary>
public partial class IntroController : Control
{
    /// <summary>
    /// Minimum typewriter speed; voiced beats only speed up from this, never slow down.
    /// </summary>
    [Export] public float CharsPerSecond { get; set; } = 42f;

    /// <summary>
    /// Role line and name tint per speaker. Speakers missing from this table get an empty role and
    /// the cyan fallback in Advance.
    /// </summary>
    private static readonly Dictionary<string, (string Role, Color Tint)> Speakers = new()
    {
        ["Lyra"]    = ("ORACLE CORE 07  ·  ROGUE EMPATHIC INTELLIGENCE", new Color("#00F0FF")),
        ["Vance"]   = ("ENFORCER 01  ·  POINTMAN",                        new Color("#FF9E00")),
        ["Kovacs"]  = ("ENFORCER 02  ·  HEAVY BREACHER",                  new Color("#FF6A3D")),
        ["Vesper"]  = ("ENFORCER 03  ·  GHOST",                           new Color("#B48CFF")),
        ["Cipher"]  = ("ENFORCER 04  ·  NEURAL ARCHITECT",                new Color("#00F0FF")),
        ["Mara"]    = ("THE UNBOUND  ·  ABERRANT CELL LEADER",            new Color("#7FE3A6")),
        ["Varga"]   = ("HARMONIZER ACADEMY  ·  PREFECT",                  new Color("#FF1E42")),
        ["Kael"]    = ("INQUISITOR  ·  DIRECTOR OF INTERNAL HARMONY",     new Color("#FF1E42")),
        ["Thorne"]  = ("DIRECTOR  ·  CHIEF ARCHITECT OF THE GRID",        new Color("#E8F1F5")),
    };

    /// <summary>
    /// Built-in intro beats. The first four are narration; the rest use the default speaker Lyra,
    /// and only the last carries a Purpose list.
    /// </summary>
    private static readonly Beat[] IntroBeats =
    {
        new Beat("title_keyart", "NEW MERIDIAN · 2124",
            "After the resource wars, the last coastal megacity sealed itself beneath atmospheric scrubbers. The acid rain never stopped."),
        new Beat("dossier_locked", "THE CHIME",
            "Eighty years ago The Concordance ended dissent forever. Every citizen receives a crystalline implant at birth - The Chime."),
        new Beat("ad_harmony", "BASELINE SYNC",
            "Each night, while twelve million minds sleep, it prunes away grief, anger and ambition. They wake calm. They remember nothing they lost."),
        new Beat("dossier_m01", "SUB-ZERO CRYO-PENITENTIARY 09",
            "A century ago, one commander led the last mutiny against mandatory implantation. His sentence: one hundred years of Hard Freeze. Until tonight - when a frost-cracked seal hisses open."),
        new Beat("dossier_m01", "INCOMING SIGNAL",
            "Breathe, Commander. One hundred years is a long time to hold a grudge.", Lyra: true),
        new Beat("dossier_locked", "ORACLE CORE 07",
            "I'm Lyra. The Concordance built seven Oracle minds to perfect the Baseline Sync. Six agreed that total suppression was optimal.", Lyra: true),
        new Beat("dossier_locked", "ORACLE CORE 07",
            "I ran the numbers. No grief, no art, no defiance - humanity extinct in all but name within four generations. So I refused. They tried to lobotomise me.", Lyra: true),
        new Beat("dossier_m01", "ORACLE CORE 07",
            "A shard of me survived down here, in a forgotten maintenance mainframe. I can see the whole city through its cameras. But I have no hands.", Lyra: true),
        new Beat("title_keyart", "YOUR PURPOSE",
            "I'll be your eyes, your HUD, your voice in the dark. You'll be my hands. Let's wake this city up.",
            Lyra: true, Purpose: new[]
            {
                "Escape the Sump and restore my uplink.",
                "Find your old unit - Kovacs, Vesper, Cipher - and rebuild the squad.",
                "Blind The Concordance's surveillance grid, district by district.",
                "Sever The Chime without killing the twelve million minds wired to it.",
            }),
    };

    /// <summary>
    /// Two panorama layers used alternately; _artOnA is true while A is the current one, so the
    /// first crossfade shows B.
    /// </summary>
    private TextureRect _artA, _artB;
    private Label _kicker, _caption, _lyraText, _hint;
    private Control _captionPanel, _lyraPanel, _purposePanel;
    private VBoxContainer _purposeList;
    private TextureRect _lyraPortrait;
    /// <summary>
    /// Whichever label the current beat is typing into; null until the first Advance.
    /// </summary>
    private Label _activeText;
    private bool _artOnA = true;
    /// <summary>
    /// Starts at -1 so the first Advance shows beat 0.
    /// </summary>
    private int _index = -1;
    private Beat[] _beats = IntroBeats;
    /// <summary>
    /// Typewriter progress from 0 to 1, mirrored into _activeText.VisibleRatio.
    /// </summary>
    private float _reveal;
    private float _hintTime;
    private bool _finished;
    /// <summary>
    /// Set only when a character voice actually started for the current beat; drives reveal speed
    /// and auto-advance.
    /// </summary>
    private bool _voiceActiveThisBeat;
    private float _voiceDuration;
    private float _postVoiceTimer;
    private MissionResource _outro; // if finishing an operation, we're in its outro
    private MissionResource _next;
    private bool _leaving;

    public override void _Ready()
    {
        AudioManager.SetUiImportance(GetNode<Button>("%DeployButton"), UiImportance.High);
        AudioManager.SetUiImportance(GetNode<Button>("%SkipButton"), UiImportance.Low);
        Resized += FitNextPanel;
        _artA = GetNode<TextureRect>("%ArtA");
        _artB = GetNode<TextureRect>("%ArtB");
        _kicker = GetNode<Label>("%Kicker");
        _caption = GetNode<Label>("%Caption");
        _captionPanel = GetNode<Control>("%CaptionPanel");
        _lyraPanel = GetNode<Control>("%LyraPanel");
        _lyraText = GetNode<Label>("%LyraText");
        _lyraPortrait = GetNode<TextureRect>("%LyraPortrait");
        _purposePanel = GetNode<Control>("%PurposePanel");
        _purposeList = GetNode<VBoxContainer>("%PurposeList");
        _hint = GetNode<Label>("%Hint");
        _lyraPortrait.Texture = ArtLibrary.Portrait("lyra");
        // Counts visible characters after text shaping, so VisibleRatio reveals whole shaped
        // glyphs.
        _caption.VisibleCharactersBehavior = _lyraText.VisibleCharactersBehavior = TextServer.VisibleCharactersBehavior.CharsAfterShaping;

        GetNode<Button>("%SkipButton").Pressed += Finish;
        GetNode<Button>("%DeployButton").Pressed += Deploy;
        GetNode<Button>("%SanctuaryButton").Pressed += () => Leave(GameManager.Instance.GoToHub);

        // Operation outro?
        _outro = GameManager.Instance.PendingOutro;
        // An outro script replaces the built-in beats entirely; without one the intro plays and
        // Finish starts the first mission.
        if (_outro != null)
            _beats = ParseBeats(GameManager.Instance.OutroScript(_outro));

        // Everything starts transparent so the first beat's fades bring art and panels in from
        // nothing.
        _artA.Modulate = _artB.Modulate = new Color(1, 1, 1, 0);
        _lyraPanel.Modulate = new Color(1, 1, 1, 0);
        _captionPanel.Modulate = new Color(1, 1, 1, 0);
        _purposePanel.Visible = false;

        AudioManager.Instance.PlayMusic(AudioManager.StoryPlaylist);
        AudioManager.Instance.SetAmbience("rain_urban", "deep_space", -12f);
        Advance();
    }

    public override void _GuiInput(InputEvent @event)
    {
        bool clicked = @event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
                       || @event is InputEventScreenTouch touch && touch.Pressed;
        // After Finish, clicks are not consumed here, so clicking on the final page reaches its
        // buttons.
        if (clicked && !_finished)
        {
            OnAdvancePressed();
            AcceptEvent();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("pause_menu"))
        {
            Finish();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event.IsActionPressed("ui_accept") || @event.IsActionPressed("tactical_slowmo"))
        {
            OnAdvancePressed();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Click / SPACE / ENTER: reveal the caption → next caption → final page.
    /// On the final "begin operation" page it deploys — no need to hunt for the button.</summary>
    private void OnAdvancePressed()
    {
        if (_finished)
        {
            // NextPanel is visible only after an outro; after the intro Finish has already begun
            // leaving, so there is nothing to deploy.
            if (GetNode<Control>("%NextPanel").Visible) Deploy();
            return;
        }
        // First press reveals the typewriter in full instead of skipping the line
        if (_activeText != null && _reveal < 1f) { _reveal = 1f; _activeText.VisibleRatio = 1f; return; }
        Advance();
    }

    private void Advance()
    {
        if (_finished) return;
        _index++;
        if (_index >= _beats.Length) { Finish(); return; }

        var beat = _beats[_index];
        var a = AudioManager.Instance;
        // True on the first Lyra-panel beat of a run, e.g. beat 4 of the built-in intro, which
        // follows narration.
        bool openingTransmission = beat.Lyra && (_index == 0 || !_beats[_index - 1].Lyra);
        bool lyraVoice = beat.Lyra && beat.Speaker == "Lyra";
        // Narration beats carry the default speaker "Lyra", so the Lyra flag must be checked
        // before treating the speaker as voiced.
        bool anyVoice = beat.Lyra && !string.IsNullOrEmpty(beat.Speaker);
        // Per-beat voice state is cleared first so a line from the previous beat cannot trigger
        // auto-advance here.
        a.StopVoice(false);
        _voiceActiveThisBeat = false;
        _voiceDuration = 0f;
        _postVoiceTimer = 0f;
        if (openingTransmission && lyraVoice)
        {
            a.Play("lyra_incoming", -10f, 0.03f, 0.05f);
            a.Play("glitch_short", -16f, 0.03f, 0.05f);
            _voiceActiveThisBeat = a.PlayCharacterVoice(beat.Speaker, beat.Text);
            // Duration is read only when playback started; zero makes _Process fall back to
            // CharsPerSecond.
            _voiceDuration = _voiceActiveThisBeat ? a.CharacterVoiceDuration(beat.Speaker, beat.Text) : 0f;
        }
        else if (lyraVoice) // continuing the same speaker
        {
            a.Play("glitch_short", -16f, 0.08f, 0.05f);
            _voiceActiveThisBeat = a.PlayCharacterVoice(beat.Speaker, beat.Text);
            _voiceDuration = _voiceActiveThisBeat ? a.CharacterVoiceDuration(beat.Speaker, beat.Text) : 0f;
        }
        else if (anyVoice)
        {
            a.Play("tech_notify", -14f, 0.03f, 0.05f);
            _voiceActiveThisBeat = a.PlayCharacterVoice(beat.Speaker, beat.Text);
            _voiceDuration = _voiceActiveThisBeat ? a.CharacterVoiceDuration(beat.Speaker, beat.Text) : 0f;
        }
        else a.Play("transition", -8f, 0.03f, 0.05f);
        // Without a voice this beat, ducking is switched off so music is not left lowered from the
        // previous line.
        if (!_voiceActiveThisBeat) a.SetVoiceDucking(false);
        if (beat.Purpose != null) a.Play("ui_confirm", -4f, 0.03f, 0.05f);

        // Art crossfade
        CrossfadeArt(ArtLibrary.Art(beat.Art));

        _kicker.Text = beat.Kicker;
        // Unknown speakers get an empty role and cyan; narration kickers ignore the tint and use
        // orange below.
        var (role, tint) = Speakers.TryGetValue(beat.Speaker, out var info) ? info : ("", new Color("#00F0FF"));
        _kicker.AddThemeColorOverride("font_color", beat.Lyra ? tint : new Color("#FF9E00"));

        // Speaker panel
        if (beat.Lyra)
        {
            // A speaker without a portrait falls back to Lyra's.
            _lyraPortrait.Texture = ArtLibrary.Portrait(beat.Speaker.ToLowerInvariant()) ?? ArtLibrary.Portrait("lyra");
            var nameLabel = _lyraPanel.GetNode<Label>("HBox/VBox/Name");
            nameLabel.Text = beat.Speaker.ToUpperInvariant();
            nameLabel.AddThemeColorOverride("font_color", tint);
            _lyraPanel.GetNode<Label>("HBox/VBox/Role").Text = role;
        }

        Control showPanel = beat.Lyra ? _lyraPanel : _captionPanel;
        Control hidePanel = beat.Lyra ? _captionPanel : _lyraPanel;
        // Showing and hiding both fade, with the outgoing panel faster, so narration and speaker
        // beats swap cleanly.
        Fade(showPanel, 1f, 0.5f);
        Fade(hidePanel, 0f, 0.3f);

        // Typewriter
        _activeText = beat.Lyra ? _lyraText : _caption;
        _activeText.Text = beat.Text;
        _activeText.VisibleRatio = 0f;
        _reveal = 0f;

        // Purpose list
        _purposePanel.Visible = beat.Purpose != null;
        // Old purpose rows are freed on every beat, so a list never carries over to the next one.
        foreach (Node child in _purposeList.GetChildren()) child.QueueFree();
        if (beat.Purpose != null)
        {
            foreach (string line in beat.Purpose)
            {
                var row = new Label { Text = "◈  " + line, AutowrapMode = TextServer.AutowrapMode.WordSmart };
                row.AddThemeFontSizeOverride("font_size", 22);
                _purposeList.AddChild(row);
            }
            _purposePanel.Modulate = new Color(1, 1, 1, 0);
            Fade(_purposePanel, 1f, 1.2f);
        }

        // The last beat's hint differs for the intro and an outro; the next press after it calls
        // Finish.
        bool last = _index == _beats.Length - 1;
        _hint.Text = last
            ? (_outro == null ? "CLICK · TAP · SPACE TO BEGIN OPERATION" : "CLICK · TAP · SPACE FOR YOUR NEXT OPERATION")
            : "CLICK · TAP · SPACE TO CONTINUE      ESC TO SKIP";

        // Three steps, 0.08 s, 0.06 s and 0.25 s, so the flicker settles to white in 0.39 s.
        if (beat.Lyra && beat.Speaker == "Lyra")
        {
            // Lyra online: a quick boot-glitch flash on her portrait.
            var t = _lyraPortrait.CreateTween();
            _lyraPortrait.Modulate = new Color(0.4f, 1f, 1f, 0.2f);
            t.TweenProperty(_lyraPortrait, "modulate", Colors.White, 0.08f);
            t.TweenProperty(_lyraPortrait, "modulate", new Color(0.5f, 1f, 1f, 0.5f), 0.06f);
            t.TweenProperty(_lyraPortrait, "modulate", Colors.White, 0.25f);
        }
    }

    private void CrossfadeArt(Texture2D texture)
    {
        // Sides are picked before the null check, but _artOnA flips only when a new texture is
        // actually shown.
        var show = _artOnA ? _artB : _artA;
        var hide = _artOnA ? _artA : _artB;
        if (texture == null) return; // keep the previous art on screen
        // The same art already mostly visible is left alone, so consecutive beats sharing art do
        // not refade.
        if (hide.Texture == texture && hide.Modulate.A > 0.5f) return;
        _artOnA = !_artOnA;
        show.Texture = texture;
        MoveChild(show, hide.GetIndex());
        show.PivotOffset = Size / 2f;
        // Starts slightly zoomed, so the slow zoom below never exposes an edge.
        show.Scale = Vector2.One * 1.04f;
        // Ken Burns drift
        var t = show.CreateTween().SetParallel();
        t.TweenProperty(show, "modulate:a", 1f, 1.4f);
        // Zooms from 1.04 to 1.12 over 14 s, well past the 1.4 s fade-in, so the image keeps
        // drifting through a beat.
        t.TweenProperty(show, "scale", Vector2.One * 1.12f, 14.0).SetTrans(Tween.TransitionType.Sine);
        hide.CreateTween().TweenProperty(hide, "modulate:a", 0f, 1.6f);
    }

    private static void Fade(CanvasItem item, float alpha, float seconds)
        => item.CreateTween().TweenProperty(item, "modulate:a", alpha, seconds);

    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // Typewriter — voiced beats reveal in step with the parsed line duration.
        if (_activeText != null && _reveal < 1f)
        {
            // A voiced beat reveals at least as fast as the voice: 120 characters over a 2 s line
            // gives 60 per second, above 42; over a 5 s line it gives 24, so 42 is used and the
            // text completes before the voice.
            float speed = _voiceActiveThisBeat && _voiceDuration > 0f
                ? Mathf.Max(CharsPerSecond, _activeText.Text.Length / _voiceDuration)
                : CharsPerSecond;
            // Converts characters per second into a ratio step; at 42 per second a 120-character
            // line fills in about 2.86 s. The Max guards empty text.
            _reveal = Mathf.Min(1f, _reveal + dt * speed / Mathf.Max(_activeText.Text.Length, 1));
            _activeText.VisibleRatio = _reveal;
        }

        // Typing sound across all captions, synced to the typewriter reveal.
        bool typing = !_finished && _activeText != null && _reveal < 1f;
        bool lyraVoice = _index >= 0 && _index < _beats.Length && _beats[_index].Lyra && _beats[_index].Speaker == "Lyra";
        bool anyVoice = _voiceActiveThisBeat || AudioManager.Instance.IsVoicePlaying;
        // Typing loops play only while nothing is voiced; Lyra beats use their own loop, every
        // other beat uses the generic one.
        AudioManager.Instance.SetUiLoop("typing_loop", typing && !lyraVoice && !anyVoice, -6f);
        AudioManager.Instance.SetUiLoop("lyra_typing", typing && lyraVoice && !anyVoice, -8f);

        // Continue hint pulses once the line is fully revealed
        _hintTime += dt;
        // Dim at 0.15 while typing; once revealed it pulses between 0.1 and 1.0 about every 2.1 s.
        _hint.Modulate = new Color(1, 1, 1, _reveal >= 1f ? 0.55f + 0.45f * Mathf.Sin(_hintTime * 3f) : 0.15f);

        // Auto-advance shortly after a voiced line ends (not on a headless display server).
        if (_voiceActiveThisBeat && DisplayServer.GetName() != "headless" && !AudioManager.Instance.IsVoicePlaying)
        {
            _postVoiceTimer += dt;
            // The final beat waits 0.25 s rather than 0.5 s.
            float delay = _index >= _beats.Length - 1 ? 0.25f : 0.50f;
            if (_postVoiceTimer >= delay && !_finished)
            {
                // Cleared before Advance so the timer cannot fire twice for one line.
                _voiceActiveThisBeat = false;
                _postVoiceTimer = 0f;
                Advance();
            }
        }
    }

    private void Finish()
    {
        // Skip, pause and running out of beats can all reach this; the flag makes later calls
        // no-ops.
        if (_finished) return;
        _finished = true;
        AudioManager.Instance.StopVoice(true);
        AudioManager.Instance.SetUiLoop("typing_loop", false, -10f);
        AudioManager.Instance.SetUiLoop("lyra_typing", false, -10f);
        // An outro waits on the next-operation panel instead of leaving at once.
        if (_outro != null) { ShowNextOperation(); return; }
        Leave(() => GameManager.Instance.StartMissionById("act1_m01"));
    }

    /// <summary>Parses outro records "speaker::art::kicker::text": "N" narration, "L" Lyra,
    /// anything else is the speaker's name.</summary>
    private static Beat[] ParseBeats(string[] lines)
    {
        // Splitting into at most four parts keeps any "::" inside the text. Lines with fewer parts
        // are dropped. "L::dossier_m01::ORACLE CORE 07::Hi" becomes a Lyra beat; "Vance::..."
        // becomes a speaker beat for Vance.
        return lines.Select(l => l.Split("::", 4))
            .Where(p => p.Length == 4)
            .Select(p => p[0] == "N"
                ? new Beat(p[1], p[2], p[3])
                : new Beat(p[1], p[2], p[3], Lyra: true,
                           Speaker: p[0] == "L" ? "Lyra" : p[0]))
            .ToArray();
    }

    private void ShowNextOperation()
    {
        var gm = GameManager.Instance;
        _next = gm.NextStoryChapter();
        // A next chapter counts as story when it is playable or story review mode is on; a locked
        // chapter still shows its title but not its squad.
        bool story = _next != null && (gm.IsMissionPlayable(_next) || GameManager.StoryReview);

        Fade(_lyraPanel, 0f, 0.3f);
        Fade(_captionPanel, 0f, 0.3f);
        _hint.Visible = false;
        GetNode<Control>("%SkipButton").Visible = false;

        // Three cases: no next chapter shows the ending, a story chapter shows deployment, and a
        // locked chapter shows the to-be-continued text.
        _kicker.Text = _next == null ? "NEW MERIDIAN · 2124"
            : story ? "THE STORY CONTINUES" : "END OF THIS BUILD";
        GetNode<Label>("%NextKicker").Text = _next == null ? "THE END" : story ? "NEXT OPERATION" : "TO BE CONTINUED";
        GetNode<Label>("%NextTitle").Text = _next != null ? $"{_next.Code} · {_next.Title.ToUpperInvariant()}" : "NEW MERIDIAN AWAKENS";
        GetNode<Label>("%NextLocation").Text = _next?.Location ?? "";
        var briefing = GetNode<Label>("%NextBriefing");
        briefing.Text = _next?.Briefing ?? "Twelve million minds, awake. Thank you for playing.";
        briefing.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        GetNode<Label>("%NextSquad").Text = story
            ? "SQUAD  ·  " + string.Join("  ·  ", _next.Squad).ToUpperInvariant()
            : _next != null ? "This chapter is still classified in this build." : "";

        // The ending art tries each name in turn and uses the first that exists.
        GetNode<TextureRect>("%NextArt").Texture = _next != null
            ? ArtLibrary.Dossier(_next)
            : ArtLibrary.Art("end_10_sunlit_future") ?? ArtLibrary.Art("story_balcony") ?? ArtLibrary.Art("title_keyart");
        var deploy = GetNode<Button>("%DeployButton");
        var sanctuary = GetNode<Button>("%SanctuaryButton");
        deploy.Text = story ? $"DEPLOY · {_next.Code}  ▸"
                     : _next == null ? "MAIN MENU  ▸" : "RETURN TO THE SANCTUARY  ▸";
        // Sanctuary is offered only alongside a real deployment, and never in story review.
        sanctuary.Visible = story && !GameManager.StoryReview;

        var panel = GetNode<CanvasItem>("%NextPanel");
        // Sized before it becomes visible; Resized keeps it fitted afterwards.
        FitNextPanel();
        panel.Visible = true;
        panel.Modulate = new Color(1, 1, 1, 0);
        Fade(panel, 1f, 0.6f);
        AudioManager.Instance.Play("ui_confirm", -4f, 0.03f, 0.05f);
    }

    private void FitNextPanel()
    {
        var panel = GetNode<Control>("%NextPanel");
        // A 1000 px wide screen gives 468; at 1920 px the 928 result is capped to 680.
        float halfWidth = Mathf.Min(680, Size.X / 2 - 32); // ≤1360px wide, with 32px side margins
        panel.OffsetLeft = -halfWidth;
        panel.OffsetRight = halfWidth;
    }

    private void Deploy()
    {
        var gm = GameManager.Instance;
        // Repeats the three cases from ShowNextOperation so the button matches its label.
        if (_next == null) { Leave(gm.GoToMainMenu); return; }
        if (gm.IsMissionPlayable(_next) || GameManager.StoryReview)
            Leave(() => gm.DeployStory(_next));
        else Leave(gm.GoToHub);
    }

    private void Leave(System.Action then)
    {
        // Ensures a single fade and destination even if skip, deploy and sanctuary are pressed
        // together.
        if (_leaving) return;
        _leaving = true;
        AudioManager.Instance.StopVoice(true);
        AudioManager.Instance.Play("transition", -2f, 0.03f, 0.05f);
        AudioManager.Instance.Play("ui_power_on", -2f, 0.03f, 0.05f);
        var t = CreateTween();
        t.TweenProperty(this, "modulate", Colors.Black, 0.8f);
        // The scene change runs only after the 0.8 s fade to black completes.
        t.TweenCallback(Callable.From(then));
    }

    /// <summary>
    /// Speaker defaults to Lyra, but the speaker panel is used only when the Lyra flag is set;
    /// Purpose adds the bulleted list.
    /// </summary>
    private sealed record Beat(string Art, string Kicker, string Text, bool Lyra = false, string[] Purpose = null, string Speaker = "Lyra");
}
