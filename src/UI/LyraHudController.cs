using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.World;

namespace CortexZero.UI;

/// <summary>
/// The in-mission interface: Lyra's portrait, Bandwidth meter, unit portraits, weapon cards,
/// stance/ability/chrono controls, pause and debrief. Godot-side logic only (no game state of its
/// own): it reads MissionController / squad / system state and fires their public methods.
/// All text is deliberately short, direct, Neon-Noir - Lyra's voice.
/// </summary>
public partial class LyraHudController : CanvasLayer
{
	[Export] public PackedScene PortraitScene { get; set; }
	/// <summary>The sniper scope overlay, created when the HUD binds to the mission.</summary>
	public ScopeController Scope { get; private set; }
	/// <summary>The on-screen ability button (Shield, Cloak, Tactical Scan...), exposed so overlays
	/// can spotlight it.</summary>
	public Button AbilityButton => _ability;
	/// <summary>The Scope button, exposed so overlays can spotlight it.</summary>
	public Button ScopeButton => _scope;

	private SquadManager _squad;
	private MissionController _mission;
	private PersuadertronSystem _persuadertron;
	private UnifiedInputRouter _router;
	private readonly Dictionary<string, PanelContainer> _objectiveRows = new();
	private string _weaponSignature = "";

	private ColorRect _post;
	private Control _safeArea;
	private Label _title, _location, _alarm, _clock;
	private VBoxContainer _objectives;   // inside the mission card, under the objective banner
	private Label _objectiveProgress;
	private HBoxContainer _portraits;
	private HBoxContainer _weaponCards;
	private Button _chrono;
	public IEnumerable<IpaPortraitWidget> PortraitWidgets => _portraits.GetChildren(false).OfType<IpaPortraitWidget>();
	/// <summary>The Chrono-Overclock button (for the tutorial overlay to spotlight).</summary>
	public Button ChronoButton => _chrono;
	/// <summary>The Bandwidth charge bar under the Chrono button.</summary>
	public ProgressBar ChronoChargeBar => _chronoCharge;
	/// <summary>The Force-Fire toggle button.</summary>
	public Button ForceFireButton => _forceFire;
	private Button _stance, _ability, _forceFire, _scope;
	private Texture2D _cloakIcon;
	private ProgressBar _chronoCharge;
	private ControlsDialog _controls;
	private SettingsDialog _settings;
	private Control _pauseMenu;
	// Debrief.
	private Control _debrief;
	private Label _debriefTitle;
	private Label _debriefBody;
	private Button _continueButton;
	// Field order briefing.
	private LyraMissionGuide _missionGuide;
	private BriefingOrders _briefOrders;
	private Control _briefing;
	private Label _briefText;
	private bool _briefingIsOpening;
	private float _briefReveal;
	private float _refreshTimer;
	private int _lastTimeWarning;
	private ulong _briefOpenedMs;

	public IEnumerable<Control> ControlIndicators =>
		PortraitWidgets.Select(w => w.ControlIndicator).Where(c => c.Visible);

	public override void _Ready()
	{
		// Keep the HUD responsive while the tree is paused (briefing, pause menu).
		ProcessMode = ProcessModeEnum.Always;
		_post = GetNode<ColorRect>("%PostProcess");
		_safeArea = GetNode<Control>("%SafeArea");
		_title = GetNode<Label>("%MissionTitle");
		_location = GetNode<Label>("%MissionLocation");
		_objectives = GetNode<VBoxContainer>("%ObjectiveList");
		_objectiveProgress = GetNode<Label>("%ObjectiveProgress");
		_alarm = GetNode<Label>("%AlarmLabel");
		_clock = GetNode<Label>("%ClockLabel");
		_portraits = GetNode<HBoxContainer>("%PortraitRow");
		_weaponCards = GetNode<HBoxContainer>("%WeaponCards");
		_chrono = GetNode<Button>("%ChronoButton");
		// Bandwidth as a bar; its shader is told the bar's size so the fill clip follows resizes.
		_chronoCharge = GetNode<ProgressBar>("%ChronoCharge");
		_chronoCharge.Resized += UpdateChronoMeterClip;
		UpdateChronoMeterClip();
		_stance = GetNode<Button>("%StanceCard");
		_ability = GetNode<Button>("%AbilityButton");
		_forceFire = GetNode<Button>("%ForceFireButton");
		_pauseMenu = GetNode<Control>("%PauseMenu");
		if (TouchUiTranslation.IsTouch)
			EnlargePauseMenuForTouch();

		_debrief = GetNode<Control>("%DebriefPanel");
		_debriefTitle = GetNode<Label>("%DebriefTitle");
		_debriefBody = GetNode<Label>("%DebriefBody");
		_continueButton = GetNode<Button>("%ContinueButton");

		// Tell the audio system how important each of these buttons' UI cues are.
		foreach (var path in new[] { "BeginButton", "ContinueButton", "RestartButton", "AbortButton", "RetryButton", "DebriefMenuButton" })
			AudioManager.SetUiImportance(GetNode<Button>($"%{path}"), UiImportance.High);
		AudioManager.SetUiImportance(GetNode<Button>("%ResumeButton"), UiImportance.Low); // escaping the menu the player opened

		_chrono.Pressed += () => TimeScaleController.Instance.ToggleSlowMo();
		_chrono.Icon = ArtLibrary.Icon("overclock");
		_chrono.AddThemeConstantOverride("icon_max_width", 40);
		_ability.Icon = _cloakIcon = ArtLibrary.Icon("cloak");
		_ability.AddThemeConstantOverride("icon_max_width", 28);
		_forceFire.Icon = ArtLibrary.Icon("target");
		_forceFire.AddThemeConstantOverride("icon_max_width", 28);
		_stance.Pressed += () => _squad?.ToggleStanceSelected();
		// Selected is copied with ToList before iterating, so abilities that change the selection
		// do not alter the list mid-loop. With no squad the press does nothing.
		_ability.Pressed += () => { foreach (var a in _squad?.Selected.ToList() ?? new List<EnforcerAgent>()) a.ActivateAbility(); };
		_forceFire.Toggled += on => _router?.SetForceFireToggle(on);
		GetNode<Button>("%PauseButton").Pressed += TogglePause;
		GetNode<Button>("%ResumeButton").Pressed += TogglePause;
		GetNode<Button>("%RestartButton").Pressed += () => GameManager.Instance.RestartMission();
		GetNode<Button>("%AbortButton").Pressed += () => GameManager.Instance.GoToHub();
		GetNode<Button>("%MenuButton").Pressed += () => GameManager.Instance.GoToMainMenu();
		_continueButton.Pressed += () =>
		{
			// Victory: play the active mission's outro, or go straight back to the hub without one.
			if (GameManager.Instance.ActiveMission is { } done)
				GameManager.Instance.PlayOutro(done);
			else
				GameManager.Instance.GoToHub();
		};
		GetNode<Button>("%RetryButton").Pressed += () => GameManager.Instance.RestartMission();
		GetNode<Button>("%DebriefMenuButton").Pressed += () => GameManager.Instance.GoToMainMenu();
		GetNode<Button>("%BeginButton").Pressed += DismissBriefing;
		GetNode<Button>("%BriefButton").Pressed += () => ShowBriefing(false);

		_controls = new ControlsDialog { Name = "ControlsDialog" };
		AddChild(_controls);
		GetNode<Button>("%ControlsButton").Pressed += _controls.Open;
		GetNode<Button>("%PauseControlsButton").Pressed += _controls.Open;     // pause menu (mid-mission)

		_settings = new SettingsDialog { Name = "SettingsDialog" };
		AddChild(_settings);
		GetNode<Button>("%PauseSettingsButton").Pressed += _settings.Open;     // pause menu (mid-mission)

		_briefing = GetNode<Control>("%Briefing");
		_briefText = GetNode<Label>("%BriefText");

		_pauseMenu.Visible = false;
		_debrief.Visible = false;
		_post.Visible = false;

		EventBus.Instance.ObjectivesChanged += RebuildObjectives;
		EventBus.Instance.ObjectiveCompleted += OnObjectiveCompleted;
		EventBus.Instance.AlarmLevelChanged += OnAlarmLevelChanged;
		GetViewport().SizeChanged += ApplySafeArea;
		ApplySafeArea();

		// The level may not be in the tree yet, so its lookups would fail now. Bind once the
		// current frame has settled.
		CallDeferred(MethodName.Bind);
	}

	public override void _ExitTree()
	{
		// Unsubscribing from the long-lived event bus stops it calling back into a freed HUD.
		EventBus.Instance.ObjectivesChanged -= RebuildObjectives;
		EventBus.Instance.ObjectiveCompleted -= OnObjectiveCompleted;
		EventBus.Instance.AlarmLevelChanged -= OnAlarmLevelChanged;
	}

	private void OnAlarmLevelChanged(int level) => UpdateAlarm();

	/// <summary>Find the mission world (present in every level) and hook into it.</summary>
	private void Bind()
	{
		_squad = GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager;
		_mission = MissionController.Current;
		_persuadertron = GetTree().GetFirstNodeInGroup("persuadertron") as PersuadertronSystem;
		_router = GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter;
		// Escape routed through the input router toggles pause here as well, alongside the
		// on-screen buttons.
		if (_router != null) _router.PauseRequested += TogglePause;

		var mission = _mission?.Mission;
		if (mission != null)
		{
			_title.Text = $"{mission.Code} · {mission.Title.ToUpperInvariant()}";
			_location.Text = mission.Location;
		}

		if (_mission != null)
			_mission.MissionFinished += ShowDebrief;

		// Portraits.
		if (_squad != null && PortraitScene != null)
		{
			int i = 0;
			foreach (var agent in _squad.Agents)
			{
				var widget = PortraitScene.Instantiate<IpaPortraitWidget>();
				_portraits.AddChild(widget);
				widget.Bind(agent, i++);
			}
			// A selection change clears the weapon signature so the cards rebuild on the next
			// refresh.
			_squad.SelectionChanged += () => _weaponSignature = "";
			_squad.AgentAdded += agent =>
			{
				var widget = PortraitScene.Instantiate<IpaPortraitWidget>();
				_portraits.AddChild(widget);
				// Late joiners take their index from the squad list rather than from the counter
				// used for the initial portraits.
				widget.Bind(agent, _squad.Agents.IndexOf(agent));
			};
		}

		RebuildObjectives();
		UpdateAlarm();

		// The live objective guide, for missions that carry field orders.
		if (_mission?.Mission?.FieldOrders.Length > 0)
		{
			_missionGuide = new LyraMissionGuide { Name = "LyraMissionGuide", Mission = _mission };
			AddChild(_missionGuide);
		}

		// The mission walkthrough overlay.
		if (_mission?.Mission != null)
			AddChild(new LyraTutorial { Name = "LyraTutorial", Hud = this });

		var cursor = new CursorController { Name = "CursorController" };
		AddChild(cursor);
		// The scope overlay goes first so it draws beneath the rest of the HUD.
		Scope = new ScopeController();
		AddChild(Scope);
		// Moving it to index 0 makes it draw first, so the rest of the HUD draws on top of it.
		MoveChild(Scope, 0); // beneath everything else

		// The "SCOPE" toggle sits right beside the ability button.
		_scope = new Button { Name = "ScopeButton", FocusMode = Control.FocusModeEnum.None, Text = "◎ SCOPE [V]", Visible = false,
			TooltipText = "Scoped rifle (V): magnified view - a headshot drops an unarmoured target" };
		_ability.AddSibling(_scope);
		_scope.Pressed += () => Scope.Toggle();

		// Objective banner: Lyra's one-line next instruction, floating above the play area.
		GetNode("SafeArea").AddChild(new ObjectiveBanner { Name = "ObjectiveBanner" });

		// Boss health bar: only appears when the level has a boss in it. Looked up by group so it
		// works however the level was authored - bind once, and skip it entirely otherwise.
		if (GetTree().GetFirstNodeInGroup("bosses") is IBossTarget boss)
			GetNode("SafeArea").AddChild(new BossBar { Name = "BossBar", Boss = boss });

		if (GameManager.StoryReview)
			GetNode("SafeArea").AddChild(new StoryReviewOverlay { Name = "StoryReviewOverlay" });

		if (_mission?.Mission != null && !GameManager.SkipBriefings)
			ShowBriefing(opening: true);
	}

	/// <summary>Present the orders through Lyra's classified handshake, then their ordered dossier.</summary>
	private void ShowBriefing(bool opening)
	{
		var mission = _mission?.Mission;
		// Nothing opens once the mission has ended, so the briefing can't pause the tree over the
		// debrief.
		if (mission == null || _mission.IsFinished) return;
		_briefingIsOpening = opening;
		_missionGuide?.Refresh();
		_briefOrders = BriefingContent.Populate(
			this,
			mission,
			_mission.Objectives.Select(o => new BriefingContent.ObjectiveLine(o.Text, o.Optional, o.Completed)),
			_squad?.Agents.Select(a => (a.Callsign, a.AccentColor)) ?? Array.Empty<(string, Color)>(),
			opening,
			_mission.IsObjectiveComplete,
			_missionGuide?.CurrentOrders);
		// A reopened briefing shows its text at once. Only the opening one types itself out.
		_briefReveal = opening ? 0f : 1f;
		_briefText.VisibleRatio = _briefReveal;
		GetNode<Button>("%BeginButton").Text = opening ? "BEGIN OPERATION  ▸" : "RESUME  ▸";
		_briefing.Visible = true;
		// Ignore the input event that opened the briefing (T/Tab): otherwise ui_toggle_pause would
		// immediately close the dialogue it just opened in the same keypress.
		_briefOpenedMs = Time.GetTicksMsec();
		// Fade the briefing overlay in rather than dropping it in instantly.
		_briefing.Modulate = new Color(1, 1, 1, 0);
		CreateTween().TweenProperty(_briefing, "modulate:a", 1f, 0.35f);
		// Pausing the tree freezes the mission. The HUD keeps running because its ProcessMode is
		// Always.
		GetTree().Paused = true;
		// The opening handshake gets its own incoming-transmission cue.
		if (opening)
		{
			AudioManager.Instance.Play("lyra_incoming", -6f, 0.03f, 0.05f);
			AudioManager.Instance.Play("glitch_short", -8f, 0.03f, 0.05f);
		}
		AudioManager.Instance.Play("ui_open", -3f, 0.03f, 0.05f);
	}

	/// <summary>Finish the typed orders quickly, or release the field once they are read.</summary>
	private void DismissBriefing()
	{
		if (!_briefing.Visible) return;
		// Skip whatever is left of the intro before closing.
		_briefOrders?.FinishIntroduction();
		_briefing.Visible = false;
		GetTree().Paused = false;
		// Stops the typing hum right away instead of waiting for the next frame to clear it.
		AudioManager.Instance.SetUiLoop("data_stream", false, -10f);
		if (_briefingIsOpening)
		{
			AudioManager.Instance.Play("ui_power_on", -2f, 0.03f, 0.05f);
			AudioManager.Instance.Play("transition", -8f, 0.03f, 0.05f);
		}
		else AudioManager.Instance.Play("ui_close", -3f, 0.03f, 0.05f);

		// If the mission opened with a briefing, this was that: teach the brief button too.
		if (!_briefingIsOpening) return;
		_briefingIsOpening = false;
		EventBus.Lyra("Objectives are beside the radar. Reopen BRIEF for each Enforcer’s mission instructions.");
		// Climbs two levels from the objective list to reach the card it sits in, which is the one
		// that flashes.
		var panel = GetNode<VBoxContainer>("%ObjectiveList").GetParent().GetParent<Control>();
		var tw = panel.CreateTween();
		for (int i = 0; i < 3; i++)
		{
			tw.TweenProperty(panel, "modulate", new Color(1.6f, 1.4f, 0.9f), 0.25);
			tw.TweenProperty(panel, "modulate", Colors.White, 0.25);
		}
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		if (_briefing.Visible)
		{
			if (@event.IsActionPressed("ui_accept") || @event.IsActionPressed("tactical_slowmo")
				|| @event.IsActionPressed("open_briefing"))
			{
				// The 800 ms window swallows the key that opened the briefing. The event is still
				// marked handled below, so the same press neither dismisses the briefing nor falls
				// through to pause.
				if (Time.GetTicksMsec() - _briefOpenedMs >= 800) // ignore the opening press
				{
					// A first accept press finishes the typing and the intro. Only a second press,
					// once everything is shown, closes the briefing.
					if (_briefReveal < 1f || _briefOrders?.Introducing == true)
					{
						_briefReveal = 1f;
						_briefText.VisibleRatio = 1f;
						_briefOrders?.FinishIntroduction();
					}
					else DismissBriefing();
				}
				GetViewport().SetInputAsHandled();
			}
			// While the briefing is up, every other unhandled input is ignored here, so
			// show_controls and open_briefing cannot stack a second dialog over it.
			return;
		}
		if (@event.IsActionPressed("show_controls") && _mission?.IsFinished != true)
		{
			_controls.Open();
			GetViewport().SetInputAsHandled();
			return;
		}
		// Reopen the briefing mid-mission; its objectives board reflects the live progress.
		if (@event.IsActionPressed("open_briefing") && !GetTree().Paused)
		{
			ShowBriefing(false);
			GetViewport().SetInputAsHandled();
		}
	}

	private void ApplySafeArea()
	{
		// Keep a safety margin inside the window, widened to the device-reported safe area on
		// fullscreen or mobile displays (notches, rounded corners).
		var safe = DisplayServer.GetDisplaySafeArea();
		var windowSize = DisplayServer.ScreenGetSize();
		var viewportSize = GetViewport().GetVisibleRect().Size;
		// The display safe area is in screen pixels, so it is scaled into viewport units. A zero
		// screen size falls back to 1:1 to avoid dividing by zero.
		float scaleX = windowSize.X > 0 ? viewportSize.X / windowSize.X : 1f;
		float scaleY = windowSize.Y > 0 ? viewportSize.Y / windowSize.Y : 1f;
		var mode = DisplayServer.WindowGetMode();
		bool cornerProne = mode == DisplayServer.WindowMode.Fullscreen || mode == DisplayServer.WindowMode.ExclusiveFullscreen
			|| OS.HasFeature("mobile");
		float margin = 18f, topMargin = 14f, rightMargin = 18f, bottomMargin = 14f;
		// safe.Size.X > 0 guards against displays that report no safe area. On those, and on
		// windowed desktop, only the fixed minimum margins apply.
		if (cornerProne && safe.Size.X > 0)
		{
			margin = Mathf.Max(margin, safe.Position.X * scaleX);
			topMargin = Mathf.Max(topMargin, safe.Position.Y * scaleY);
			// Right inset.
			rightMargin = Mathf.Max(rightMargin, (windowSize.X - safe.End.X) * scaleX);
			// Bottom inset.
			bottomMargin = Mathf.Max(bottomMargin, (windowSize.Y - safe.End.Y) * scaleY);
		}
		// Scale the authored layout down on windows narrower than its design width.
		float layoutScale = Mathf.Min(1f, (viewportSize.X - margin - rightMargin) / 1564f);
		_safeArea.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
		_safeArea.Position = new Vector2(margin, topMargin);
		// The size is divided by the scale so that after Scale is applied the box fills exactly
		// the margined viewport. Dividing keeps its unscaled layout at full design size.
		_safeArea.Size = (viewportSize - new Vector2(margin + rightMargin, topMargin + bottomMargin)) / layoutScale;
		_safeArea.Scale = Vector2.One * layoutScale;
	}

	private void RebuildObjectives()
	{
		if (_mission == null) return;
		// Mandatory objectives first, optional ones after.
		foreach (var o in _mission.Objectives.OrderBy(o => o.Optional))
		{
			if (!_objectiveRows.TryGetValue(o.Id, out var row))
			{
				row = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
				var newLabel = new Label { Name = "Text", AutowrapMode = TextServer.AutowrapMode.WordSmart,
					MouseFilter = Control.MouseFilterEnum.Ignore };
				newLabel.AddThemeFontSizeOverride("font_size", 17);
				row.AddChild(newLabel);
				_objectives.AddChild(row);
				_objectiveRows.Add(o.Id, row);
			}
			var style = new StyleBoxFlat
			{
				BgColor = o.Completed ? new Color("#12313B") : new Color(0, 0, 0, 0),
				BorderColor = o.Completed ? new Color("#00F0FF") : new Color("#344555"),
				BorderWidthLeft = 3,
			};
			style.ContentMarginLeft = 10; style.ContentMarginRight = 8;
			style.ContentMarginTop = 0; style.ContentMarginBottom = 0;
			row.AddThemeStyleboxOverride("panel", style);
			var label = row.GetNode<Label>("Text");
			// Progress is appended only while the objective is open and has something to show.
			label.Text = o.Completed || o.Progress == ""
				? o.Text
				: $"{o.Text}  ({o.Progress})";
			label.AddThemeColorOverride("font_color", o.Completed ? new Color("#00F0FF") : o.Optional ? new Color("#8FA3B8") : new Color("#E8F1F5"));
		}
		// The header counts mandatory tasks only.
		int mandatoryTotal = _mission.Objectives.Count(o => !o.Optional);
		int mandatoryDone = _mission.Objectives.Count(o => !o.Optional && o.Completed);
		_objectiveProgress.Text = $"TASKS {mandatoryDone}/{mandatoryTotal}";
	}

	/// <summary>Flash a card when an objective completes - the "task checked off" beat.</summary>
	private void OnObjectiveCompleted(string id, string text)
	{
		if (_mission == null || !_objectiveRows.TryGetValue(id, out var row)) return;
		// Ignoring time scale keeps the flash at its normal speed during slow-mo.
		var tw = row.CreateTween().SetIgnoreTimeScale(true);
		for (int i = 0; i < 2; i++)
		{
			tw.TweenProperty(row, "modulate", new Color(1.6f, 1.6f, 1.3f), 0.18);
			tw.TweenProperty(row, "modulate", Colors.White, 0.35);
		}
	}

	private void UpdateChronoMeterClip()
	{
		if (_chronoCharge.Material is ShaderMaterial sm)
			sm.SetShaderParameter("meter_size", _chronoCharge.Size);
	}

	private void UpdateAlarm()
	{
		int level = _mission?.AlarmLevel ?? MissionController.AlarmState.Green;
		// Any level other than 1 or 2, including the 0 used when there is no mission, shows the
		// low-profile state.
		var (text, color) = level switch
		{
			MissionController.AlarmState.Red => ("▲ ALARM · CONCORDANCE MOBILISING", new Color("#FF1E42")),
			MissionController.AlarmState.Amber => ("◆ SUSPICION DETECTED", new Color("#FF9E00")),
			_ => ("▽ LOW PROFILE", new Color("#00F0FF")),
		};
		_alarm.Text = text;
		_alarm.AddThemeColorOverride("font_color", color);
	}

	/// <summary>Scale the pause buttons up for touch so they're reachable on a phone/tablet screen.</summary>
	private void EnlargePauseMenuForTouch()
	{
		_pauseMenu.OffsetLeft = -290; _pauseMenu.OffsetRight = 290;
		_pauseMenu.OffsetTop = -320; _pauseMenu.OffsetBottom = 320;
		var box = _pauseMenu.GetNode<VBoxContainer>("VBox");
		box.AddThemeConstantOverride("separation", 14);
		box.GetNode<Label>("Title").AddThemeFontSizeOverride("font_size", 30);
		box.GetNode<Label>("Note").AddThemeFontSizeOverride("font_size", 19);
		foreach (var b in box.GetChildren(false).OfType<Button>())
		{
			b.CustomMinimumSize = new Vector2(0, 64);
			b.AddThemeFontSizeOverride("font_size", 22);
		}
	}

	private void TogglePause()
	{
		// A finished mission is left paused with the debrief showing. Both the pause toggle and
		// the pause button are inert from then on.
		if (_mission?.IsFinished == true) return; // no un-pausing a beaten/failed mission
		// An open briefing is closed first.
		if (_briefing.Visible)
		{
			DismissBriefing();
			return;
		}
		bool paused = !GetTree().Paused;
		GetTree().Paused = paused;
		_pauseMenu.Visible = paused;
		AudioManager.Instance.Play(paused ? "ui_open" : "ui_close", -3f, 0.03f, 0.05f);
	}

	private void ShowDebrief(bool success)
	{
		// Always show the outcome card - success or failure. Returning to the main menu is an option
		// in both cases so the player is never stranded.
		var result = _mission?.Result;
		_debrief.Visible = true;
		AudioManager.Instance.Play("ui_open", -3f, 0.03f, 0.05f);
		if (success)
		{
			// Ignoring time scale keeps the chime on a 1.6 s real-time delay even if slow-mo is
			// active when the mission ends.
			var chimeTimer = GetTree().CreateTimer(1.6, ignoreTimeScale: true);
			chimeTimer.Timeout += () => AudioManager.Instance.Play("credits_ding", -4f, 0.03f, 0.05f);
		}
		if (_mission?.Mission is { } completedMission)
			GetNode<TextureRect>("%DebriefArt").Texture = ArtLibrary.Dossier(completedMission);
		_debriefTitle.Text = success ? "MISSION COMPLETE" : "MISSION FAILED";
		_debriefTitle.AddThemeColorOverride("font_color", success ? new Color("#00F0FF") : new Color("#FF1E42"));
		// The Continue button only makes sense on a win - on a failure there's nothing to continue to.
		_continueButton.Visible = success;
		// Without a result, only the title and buttons update and the body keeps its previous
		// text.
		if (result == null) return;
		// Example: 125.7 seconds shows as 02:05. The fraction is truncated, not rounded.
		int m = (int)(result.ElapsedSeconds / 60), s = (int)(result.ElapsedSeconds % 60);
		// The star rating is calculated for display from alarms and kills.
		var grade = CortexZero.World.MissionRating.Of(result.Alarms, result.Kills);
		int bonus = CortexZero.World.MissionRating.Bonus(grade);
		_debriefBody.Text = result.Reason + "\n\n"
			+ (success ? $"RATING .......... {CortexZero.World.MissionRating.Describe(grade)}" + (bonus > 0 ? $"  (+¢{bonus})" : "") + "\n\n" : "")
			+ $"TIME ............ {m:00}:{s:00}\n"
			+ $"HOSTILES KILLED .. {result.Kills}\n"
			+ $"NON-LETHAL ....... {result.Subdued}\n"
			+ $"NEURAL OVERRIDES . {result.Overrides}\n"
			+ $"ALARMS RAISED .... {result.Alarms}\n"
			+ $"CIVILIANS LOST ... {result.CiviliansLost}\n\n"
			+ (success ? $"CREDITS EARNED ... ¢{result.CreditsEarned}\n\nLyra has decrypted new intel. Continue the campaign."
					   : "Lyra pulls what's left of the squad's telemetry back into the dark.");
	}

	private void FitBriefingToViewport()
	{
		var panel = _briefing.GetNode<Control>("Panel");
		var minimum = panel.GetCombinedMinimumSize().Max(new Vector2(1600, 840));
		var viewport = GetViewport().GetVisibleRect().Size;
		// The scale only ever shrinks, to 1 or less. The panel is laid out at least 1600×840 and
		// shrunk to leave 18 px on each side, then centred using its scaled size.
		float fit = Mathf.Min(1f, Mathf.Min((viewport.X - 36f) / minimum.X, (viewport.Y - 36f) / minimum.Y));
		panel.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
		panel.Size = minimum;
		panel.Scale = Vector2.One * fit;
		panel.Position = (viewport - minimum * fit) * 0.5f;
	}

	public override void _Process(double delta)
	{
		// Let the transmission feed sit directly under the radar and telemetry cards and end
		// just above the action column.
		var radar = GetNodeOrNull<Control>("%TacticalRadar");
		var transmission = GetNodeOrNull<ScrollContainer>("%TransmissionViewport");
		if (radar != null && transmission != null)
		{
			var telemetry = GetNode<Control>("SafeArea/MissionPanel");
			var actionColumn = GetNode<Control>("SafeArea/ActionColumn");
			// The safe area is scaled, so convert global positions into its local space.
			var toSafeArea = _safeArea.GetGlobalTransform().AffineInverse();
			// The feed starts 12 px below whichever of the radar or the telemetry card reaches
			// lower, and ends 10 px above the action column.
			transmission.OffsetTop = Mathf.Max((toSafeArea * radar.GetGlobalRect().End).Y,
				(toSafeArea * telemetry.GetGlobalRect().End).Y) + 12f;
			transmission.OffsetBottom = (toSafeArea * actionColumn.GlobalPosition).Y - 10f;
		}
		// The briefing is refitted every frame it is open, so a resize while it is showing still
		// keeps it centred and within 18 px of each edge.
		if (_briefing.Visible) FitBriefingToViewport();

		// The classified transmission types itself out while the screen is raised.
		if (_briefing.Visible && _briefReveal < 1f)
		{
			// Typing speed is about 55 characters per unscaled second whatever the text length.
			// Example: 550 characters add 0.1 to the ratio per second, so the reveal takes 10 s.
			// The Max(…, 1) keeps an empty text from dividing by zero.
			_briefReveal = Mathf.Min(1f, _briefReveal + TimeScaleController.UnscaledDelta * 55f / Mathf.Max(_briefText.Text.Length, 1));
			_briefText.VisibleRatio = _briefReveal;
		}

		// Background data-stream hum while the briefing is still typing.
		AudioManager.Instance.SetUiLoop("data_stream", _briefing.Visible && (_briefReveal < 1f || _briefOrders?.IsTyping == true), -12f);

		// Mission timer (reinforcements urgency).
		if (_mission is { IsFinished: false, TimeRemaining: { } secondsLeft })
		{
			// Picks the tightest threshold reached: 45 s left gives 60, 25 s gives 30, 8 s gives
			// 10. The warning fires only when this value changes, so each threshold sounds once,
			// and more than 60 s gives 0 and stays silent.
			int warn = secondsLeft <= 10f ? 10 : secondsLeft <= 30f ? 30 : secondsLeft <= 60f ? 60 : 0;
			if (warn != 0 && warn != _lastTimeWarning)
			{
				_lastTimeWarning = warn;
				AudioManager.Instance.Play("ui_warning", -2f, 0.03f, 0.05f);
				EventBus.Notify("deadline", $"{warn} seconds until reinforcements seal the district!",
					"", "", LyraPriority.Critical, 20f);
			}
		}

		float intensity = TimeScaleController.Instance.Intensity;
		// Below 0.01 intensity the post-process rect is hidden, so it costs nothing when slow-mo
		// is off.
		_post.Visible = intensity > 0.01f;

		_chronoCharge.MaxValue = TimeScaleController.Instance.MaxCharge;
		_chronoCharge.Value = TimeScaleController.Instance.Charge;
		_chrono.Text = TimeScaleController.Instance.IsSlowMoActive ? "◉ OVERCLOCK 15%" : "◎ CHRONO-OVERCLOCK";
		_chrono.ButtonPressed = TimeScaleController.Instance.IsSlowMoActive;

		if (_mission != null)
		{
			if (_mission.TimeRemaining is { } remaining)
			{
				int m = (int)(remaining / 60), s = (int)(remaining % 60);
				_clock.Text = $"REINFORCEMENTS T-{m:00}:{s:00}";
				_clock.AddThemeColorOverride("font_color", remaining < 60f ? new Color("#FF1E42") : new Color("#FF9E00"));
			}
			else
			{
				int m = (int)(_mission.Elapsed / 60), s = (int)(_mission.Elapsed % 60);
				_clock.Text = $"T+{m:00}:{s:00}";
			}
		}

		// Throttled refresh of the cards/portraits (the squad can change between presses:
		// downs, revives, managers going dark).
		_refreshTimer -= TimeScaleController.UnscaledDelta;
		if (_refreshTimer > 0f) return;
		_refreshTimer = 0.1f;
		RefreshCards();
		RefreshBandwidth();
	}

	private void RefreshCards()
	{
		var agent = _squad?.PrimaryAgent;
		if (agent == null || !agent.IsAlive)
		{
			_stance.Text = "NO AGENT"; return;
		}

		bool drawn = agent.CurrentStance == AgentStance.CombatDrawn;
		_stance.Text = drawn ? "▲ COMBAT DRAWN  [R]" : "▽ LOW PROFILE  [R]";
		_stance.AddThemeColorOverride("font_color", drawn ? new Color("#FF9E00") : new Color("#00F0FF"));

		_ability.Visible = agent.HasAbility;
		_ability.Text = agent.AbilityCooldown > 0
			? $"{agent.AbilityName} {agent.AbilityCooldown:0}s"
			: agent.AbilityName + " [C]";
		_ability.Disabled = agent.AbilityCooldown > 0;
		// Only the camo ability shows the cloak icon. Every other ability has its icon cleared.
		_ability.Icon = agent.AbilityName == "THERMO-OPTIC CAMO" ? _cloakIcon : null;

		// Scope card: only once a scoped weapon is in the loadout, orange while the scope is active.
		_scope.Visible = agent.Loadout.Any(w => w.HasScope);
		_scope.AddThemeColorOverride("font_color",
			Scope.Active ? new Color("#FF9E00") : new Color("#B8C7D6"));

		// Only rebuild weapon cards when the loadout/selection changed (avoids button click flicker).
		var sig = agent.Callsign + agent.ActiveWeaponIndex + string.Join(",", agent.Loadout.Select(w => w.Id));
		if (sig == _weaponSignature) return;
		_weaponSignature = sig;
		// QueueFree removes the old cards only at the end of the frame, so the new ones are added
		// alongside them until then.
		foreach (var child in _weaponCards.GetChildren(false)) child.QueueFree();
		if (agent.Loadout.Count == 0)
		{
			var none = new Label { Text = "UNARMED · silent takedowns only" };
			none.AddThemeColorOverride("font_color", new Color("#8FA3B8"));
			_weaponCards.AddChild(none);
			return;
		}
		for (int i = 0; i < agent.Loadout.Count; i++)
		{
			var w = agent.Loadout[i];
			// Copies the loop index so each card's handler equips its own slot rather than the
			// final value of i.
			int index = i;
			var card = new Button
			{
				Text = w.DisplayName + "\n" + (w.IsPersuadertron ? "NEURAL" : w.IsHeavy ? "VISIBLE" : "CONCEALED"),
				Icon = ArtLibrary.WeaponIcon(w.Id),
				ExpandIcon = true,
				ToggleMode = true,
				ButtonPressed = i == agent.ActiveWeaponIndex,
				CustomMinimumSize = new Vector2(168, 64),
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = w.Description,
				Alignment = HorizontalAlignment.Left,
				ThemeTypeVariation = "CardButton",
			};
			card.AddThemeConstantOverride("icon_max_width", 46);
			card.AddThemeConstantOverride("h_separation", 8);
			card.AddThemeFontSizeOverride("font_size", 15);
			card.AddThemeColorOverride("font_color", w.IsHeavy ? new Color("#FF9E00")
				: w.IsPersuadertron ? new Color("#00F0FF") : new Color("#E8F1F5"));
			card.Pressed += () =>
			{
				// Every selected agent carrying this weapon equips it; an unselected primary does too.
				foreach (var a in _squad.Selected.Where(a => a.Loadout.Contains(w)))
					a.EquipWeapon(a.Loadout.IndexOf(w));
				// When the primary is not among the selected agents, it equips by the card's index
				// instead.
				if (!_squad.Selected.Contains(agent))
					agent.EquipWeapon(index);
				// Forces a rebuild next refresh.
				_weaponSignature = "";
			};
			_weaponCards.AddChild(card);
		}
	}

	private void RefreshBandwidth()
	{
		var controlled = _persuadertron?.Operator;
		int used = _persuadertron?.CurrentUsedBandwidth ?? 0;
		int max = _persuadertron?.EffectiveMaxBandwidth ?? 0;
		foreach (var widget in PortraitWidgets)
			widget.RefreshControlIndicator(controlled != null && widget.Agent == controlled, used, max);
	}
}
