/*
 * Builds a full-screen modal that pauses the tree, edits five audio bus volumes plus fullscreen
 * and vertical sync, and writes every change straight to the settings ConfigFile. _Ready lays out
 * the panel in code and hands the rows to Populate, which is public and static so the same rows
 * can be built into another container with its own controls callback. Open records the focus owner
 * and pause state, and Close restores both. ApplyPreferences pushes saved values to AudioServer
 * and DisplayServer without needing a dialog instance.
 */
using Godot;
using CortexZero.Core;

namespace CortexZero.UI;

/// <summary>
/// Pauses the game while open and edits volume and display preferences,
/// saving each change as soon as it is made.
/// </summary>
public partial class SettingsDialog : Control
{
	private PanelContainer _panel;
	private ControlsDialog _controls;
	private bool _wasPaused;
	private Control _returnFocus;

	public override void _Ready()
	{
		// Always keeps the dialog receiving input while Open has the tree paused; otherwise it
		// could never be closed.
		ProcessMode = ProcessModeEnum.Always;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Stop keeps clicks from reaching the game behind the shade.
		MouseFilter = MouseFilterEnum.Stop; Visible = false;

		var shade = new ColorRect { Color = new Color(0.005f, 0.012f, 0.025f, 0.90f) };
		AddChild(shade); shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		_panel = new PanelContainer();
		_panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = new Color("#0B151F"), BorderColor = new Color(0, .94f, 1, .45f),
			BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
			ContentMarginLeft = 30, ContentMarginRight = 30, ContentMarginTop = 26, ContentMarginBottom = 26
		});
		AddChild(_panel);
		_panel.SetAnchorsPreset(LayoutPreset.Center);

		var body = new VBoxContainer(); body.AddThemeConstantOverride("separation", 20);
		_panel.AddChild(body);
		var header = new HBoxContainer();
		var title = Paragraph("SETTINGS", 30, "#E8F1F5");
		title.ThemeTypeVariation = "HeaderLabel"; title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		header.AddChild(title);
		header.AddChild(ActionButton("CLOSE", "CloseSettingsButton", Close, UiImportance.Low));
		body.AddChild(header);
		body.AddChild(new HSeparator());

		var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		body.AddChild(scroll);
		var controls = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		controls.AddThemeConstantOverride("separation", 18);
		scroll.AddChild(controls);

		// When the controls dialog closes, focus returns to the button that opened it.
		_controls = new ControlsDialog { Name = "SettingsControls" };
		AddChild(_controls);
		// The lambda captures the local rows container and looks up the button Populate creates by
		// name, so that name must stay in step with the ActionButton call there.
		_controls.VisibilityChanged += () =>
		{
			if (!_controls.Visible)
				controls.GetNode<Button>("ViewControlsButton").GrabFocus();
		};
		// Runs after _controls exists because its Open method is passed in as the callback.
		Populate(controls, _controls.Open);
		// Called once directly as well, since the initial size is not guaranteed to raise Resized.
		// Example: at 1280×720 the panel becomes 780 wide and 656 high.
		Resized += FitLayout; FitLayout();
	}

	/// <summary>Centres the panel at up to 780×760, keeping a 32-pixel margin on smaller windows.</summary>
	private void FitLayout()
	{
		float width = Mathf.Min(780, Size.X - 64), height = Mathf.Min(760, Size.Y - 64);
		_panel.OffsetLeft = -width / 2; _panel.OffsetRight = width / 2;
		_panel.OffsetTop = -height / 2; _panel.OffsetBottom = height / 2;
	}

	public void Open()
	{
		// Without this guard, a second Open would record the paused state and the dialog's own
		// focused button as the values to restore.
		if (Visible) return;
		_returnFocus = GetViewport().GuiGetFocusOwner(); _wasPaused = GetTree().Paused;
		GetTree().Paused = true; Visible = true;
		((Button)FindChild("CloseSettingsButton", true, false)).GrabFocus();
		AudioManager.Instance.Play("ui_open", -3.0f, 0.03f, 0.05f);
	}

	public void Close()
	{
		// While the controls dialog is showing, closing is refused so the two overlays are
		// dismissed in order.
		if (!Visible || _controls.Visible) return;
		// The earlier pause state is restored rather than cleared, so a game that was already
		// paused stays paused.
		Visible = false; GetTree().Paused = _wasPaused;
		_returnFocus?.GrabFocus();
		AudioManager.Instance.Play("ui_close", -3.0f, 0.03f, 0.05f);
	}

	public override void _Input(InputEvent @event)
	{
		// All input is left to the controls dialog while it is open.
		if (!Visible || _controls.Visible) return;
		if (@event.IsActionPressed("show_controls"))
			_controls.Open();
		else if (@event.IsActionPressed("pause_menu") || @event.IsActionPressed("ui_cancel"))
			Close();
		else return;
		// Reached only when one of the three actions matched, because every other event returns
		// first.
		GetViewport().SetInputAsHandled();
	}

	public static void Populate(VBoxContainer body, System.Action openControls)
	{
		// Every handler below shares this one ConfigFile, so each Save writes the whole current
		// set of values. A missing file leaves the defaults in effect.
		var preferences = new ConfigFile();
		preferences.Load(SaveSystem.SettingsPath);

		body.AddChild(Paragraph("AUDIO", 16, "#FF9E00"));
		string[] busNames = { "Master", "Music", "SFX", "Ambience", "UI" };
		foreach (string bus in busNames)
		{
			var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 16);
			// Only the visible text is renamed; the raw bus name stays the node name, config key
			// and AudioServer bus.
			var label = Paragraph(bus == "SFX" ? "Effects" : bus == "UI" ? "Interface" : bus, 18, "#B8C7D6");
			label.CustomMinimumSize = new Vector2(120, 0); row.AddChild(label);
			var slider = new HSlider { Name = bus + "Volume", MinValue = 0, MaxValue = 100, Step = 1,
				Value = (double)preferences.GetValue("audio", bus, 100.0), CustomMinimumSize = new Vector2(180, 44),
				SizeFlagsHorizontal = SizeFlags.ExpandFill };
			row.AddChild(slider);
			var value = Paragraph($"{slider.Value:0}%", 16, "#B8C7D6");
			value.CustomMinimumSize = new Vector2(56, 0); row.AddChild(value);
			// Each step of a drag updates the label, rewrites the file and applies the volume at
			// once.
			slider.ValueChanged += level =>
			{
				value.Text = $"{level:0}%"; preferences.SetValue("audio", bus, level);
				preferences.Save(SaveSystem.SettingsPath); ApplyAudio(bus, level);
			};
			// Clicking the name or the percentage toggles between muted and full volume.
			foreach (Label toggle in new[] { label, value })
			{
				toggle.MouseFilter = MouseFilterEnum.Stop;
				toggle.GuiInput += @event =>
				{
					if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
						return;
					// Any nonzero level mutes and zero restores 100. Assigning Value raises
					// ValueChanged, so the save and the audio change follow through the handler
					// above.
					slider.Value = slider.Value > 0 ? 0 : 100;
					toggle.AcceptEvent();
				};
			}
			body.AddChild(row);
		}

		body.AddChild(Paragraph("DISPLAY", 16, "#FF9E00"));
		var fullscreen = new CheckButton { Text = "Fullscreen",
			ButtonPressed = DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen,
			CustomMinimumSize = new Vector2(0, 48) };
		fullscreen.Toggled += enabled =>
		{
			DisplayServer.WindowSetMode(enabled ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
			preferences.SetValue("display", "fullscreen", enabled); preferences.Save(SaveSystem.SettingsPath);
		};
		// On mobile the toggle is hidden but still built.
		fullscreen.Visible = !OS.HasFeature("mobile");
		body.AddChild(fullscreen);
		var sync = new CheckButton { Text = "Vertical sync",
			ButtonPressed = DisplayServer.WindowGetVsyncMode() != DisplayServer.VSyncMode.Disabled,
			CustomMinimumSize = new Vector2(0, 48) };
		sync.Toggled += enabled =>
		{
			DisplayServer.WindowSetVsyncMode(enabled ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
			preferences.SetValue("display", "vsync", enabled); preferences.Save(SaveSystem.SettingsPath);
		};
		body.AddChild(sync);

		body.AddChild(ActionButton("VIEW CONTROLS", "ViewControlsButton", openControls, UiImportance.Low));
		body.AddChild(Paragraph("Changes are saved automatically.", 15, "#8FA3B8"));
	}

	private static Label Paragraph(string text, int size = 20, string color = "#B8C7D6")
	{
		var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", new Color(color));
		return label;
	}

	private static Button ActionButton(string text, string name, System.Action action, UiImportance importance = UiImportance.Normal)
	{
		var button = new Button { Name = name, Text = text, CustomMinimumSize = new Vector2(120, 48) };
		AudioManager.SetUiImportance(button, importance);
		button.Pressed += action; return button;
	}

	private static void ApplyAudio(string bus, double percentage)
	{
		int index = AudioServer.GetBusIndex(bus); if (index < 0) return;
		// Fixed per-bus trim in decibels. Example: Music at 50% gives -6 + LinearToDb(0.5) ≈ -6 -
		// 6.02 = -12.02 dB.
		float offset = bus switch { "Music" => -6, "SFX" => -2, "UI" => -5, "Ambience" => -9, _ => 0 };
		// The floor of 0.0001 avoids taking the logarithm of zero. A level of 0 is silenced by the
		// mute on the next line instead.
		AudioServer.SetBusVolumeDb(index, offset + Mathf.LinearToDb((float)Mathf.Max(percentage / 100.0, 0.0001)));
		AudioServer.SetBusMute(index, percentage <= 0);
	}

	public static void ApplyPreferences()
	{
		var preferences = new ConfigFile(); preferences.Load(SaveSystem.SettingsPath);
		ApplyPreferences(preferences);
	}

	private static void ApplyPreferences(ConfigFile preferences)
	{
		foreach (string bus in new[] { "Master", "Music", "SFX", "Ambience", "UI" })
			ApplyAudio(bus, (double)preferences.GetValue("audio", bus, 100.0));
		// When the key is absent, fullscreen defaults to on. Window mode is left alone on mobile
		// and in autotest runs.
		if (!OS.HasFeature("mobile") && !SaveSystem.IsAutotest)
		{
			bool fullscreen = (bool)preferences.GetValue("display", "fullscreen", true);
			bool currentlyFullscreen = DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
			// The mode is only set when it differs, so an unchanged preference causes no window
			// switch.
			if (fullscreen != currentlyFullscreen) DisplayServer.WindowSetMode(fullscreen ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
		}
		// Vertical sync is touched only once a value has been saved; until then the existing mode
		// stays as it is.
		if (preferences.HasSectionKey("display", "vsync"))
			DisplayServer.WindowSetVsyncMode((bool)preferences.GetValue("display", "vsync", false) ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
	}
}
