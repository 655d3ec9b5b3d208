/*
 * Builds a full-screen controls reference overlay entirely in code and toggles it as a modal that
 * pauses the game. _Ready assembles a dimmed backdrop, a centered panel that refits on every
 * resize, a header with a close button, and two columns of key, name and purpose rows chosen from
 * the mouse-and-keyboard or touch tables. Open saves the tree's pause state in _wasPaused before
 * pausing, and Close restores it, so the pair must run in that order. While visible, _Input closes
 * the overlay on the pause, controls or cancel action and consumes that event.
 */
using CortexZero.Core;
using Godot;

namespace CortexZero.UI
{
	/// <summary>
	/// Pauseable command reference. While open it closes on the pause, controls or
	/// cancel action, and through its own close button.
	/// </summary>
	public partial class ControlsDialog : Control
	{
		/// <summary>
		/// Pause state from before Open, so closing the overlay over a pause menu leaves the game
		/// paused and closing it during play resumes it.
		/// </summary>
		private bool _wasPaused;

		public override void _Ready()
		{
			// Lets this node's input handling and the fade-in tween keep running after Open pauses
			// the tree.
			ProcessMode = ProcessModeEnum.Always;
			SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			// Stops mouse events at the overlay so clicks do not reach the game behind it.
			MouseFilter = MouseFilterEnum.Stop;
			Visible = false;

			// The backdrop ignores the mouse so the root control, not the backdrop, is what blocks
			// clicks.
			ColorRect backdrop = new()
			{
				Color = new Color(0, 0.010f, 0.020f, 0.82f),
				MouseFilter = MouseFilterEnum.Ignore
			};
			AddChild(backdrop, false, InternalMode.Disabled);
			backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

			PanelContainer panel = new() { GrowHorizontal = GrowDirection.Both, GrowVertical = GrowDirection.Both };
			AddChild(panel, false, InternalMode.Disabled);
			panel.SetAnchorsPreset(LayoutPreset.Center);
			// Keeps a 24 px margin on each side, capped at 860 by 480 half-extents. At 1280x720
			// the halves are 616 and 336, giving a 1232x672 panel. At 2560x1440 the caps apply,
			// giving 1720x960.
			void FitPanel()
			{
				// If the player rotates or resizes a tablet under the reference, keep the
				// centered panel comfortably inside the viewport edges on every axis.
				float halfWidth = Mathf.Min(860f, Size.X / 2f - 24f);
				float halfHeight = Mathf.Min(480f, Size.Y / 2f - 24f);
				panel.OffsetLeft = -halfWidth;
				panel.OffsetRight = halfWidth;
				panel.OffsetTop = -halfHeight;
				panel.OffsetBottom = halfHeight;
			}
			// Subscribed before the first call so later viewport or window changes reapply the
			// same sizing.
			Resized += FitPanel;
			FitPanel();
			// Read once here, so the chosen tables stay fixed for this dialog's lifetime.
			bool touch = TouchUiTranslation.IsTouch;
			(string Name, Row[] Rows)[] leftSections = touch ? TouchLeftColumn : LeftColumn;
			(string Name, Row[] Rows)[] rightSections = touch ? TouchRightColumn : RightColumn;
			VBoxContainer root = new();
			root.AddThemeConstantOverride("separation", 12);
			panel.AddChild(root, false, InternalMode.Disabled);

			HBoxContainer header = new();
			header.AddThemeConstantOverride("separation", 20);
			header.AddChild(Text("FIELD MANUAL", 18, "#FF9E00", "MonoLabel", SizeFlags.ShrinkEnd), false, InternalMode.Disabled);
			header.AddChild(Text("CONTROLS", 44, "#E8F1F5", "HeaderLabel", SizeFlags.ShrinkCenter), false, InternalMode.Disabled);
			// This expanding spacer pushes the close button to the right edge of the header.
			header.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill }, false, InternalMode.Disabled);
			// FocusMode None keeps the button from taking keyboard or gamepad focus, so it cannot
			// be activated by an accept input.
			Button close = new()
			{
				Text = "CLOSE  ✕",
				FocusMode = FocusModeEnum.None,
				CustomMinimumSize = new Vector2(150, 48)
			};
			AudioManager.SetUiImportance(close, UiImportance.Low);
			close.Pressed += Close;
			header.AddChild(close, false, InternalMode.Disabled);
			root.AddChild(header, false, InternalMode.Disabled);
			root.AddChild(new HSeparator(), false, InternalMode.Disabled);

			HBoxContainer columns = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
			columns.AddThemeConstantOverride("separation", 48);
			columns.AddChild(Column(leftSections), false, InternalMode.Disabled);
			columns.AddChild(Column(rightSections), false, InternalMode.Disabled);
			root.AddChild(columns, false, InternalMode.Disabled);
			root.AddChild(new HSeparator(), false, InternalMode.Disabled);
			// The touch-only stylus hint sits above the gamepad line, which is shown in both
			// modes.
			if (touch)
				root.AddChild(Text("APPLE PENCIL   works like a finger: tap to act, hold + drag to box-select", 16, "#B8C7D6", "MonoLabel", SizeFlags.ShrinkCenter), false, InternalMode.Disabled);
			root.AddChild(Text("GAMEPAD   D-pad select · Y conceal/draw · X weapon · B ability · LB/RB orbit · START pause", 16, "#B8C7D6", "MonoLabel", SizeFlags.ShrinkCenter), false, InternalMode.Disabled);
		}

		/// <summary>
		/// Produces one vertical column. For each section it adds a cyan title bottom-aligned in a
		/// 44 px band, then a three-column grid of the section's rows.
		/// </summary>
		private static VBoxContainer Column((string Name, Row[] Rows)[] sections)
		{
			VBoxContainer column = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			column.AddThemeConstantOverride("separation", 6);
			foreach ((string sectionName, Row[] rows) in sections)
			{
				Label title = Text(sectionName, 23, "#00F0FF", "HeaderLabel", SizeFlags.ShrinkCenter);
				title.CustomMinimumSize = new Vector2(0, 44);
				title.VerticalAlignment = VerticalAlignment.Bottom;
				column.AddChild(title, false, InternalMode.Disabled);

				// Each row below adds exactly three children in the order key chip, name and
				// purpose, so the grid wraps them into one visual row each. Adding or removing a
				// child per row would shift every following row.
				GridContainer grid = new() { Columns = 3 };
				grid.AddThemeConstantOverride("h_separation", 16);
				grid.AddThemeConstantOverride("v_separation", 11);
				foreach (Row row in rows)
				{
					// The fixed-width wrapper lines up all key chips in one column, whatever the
					// chip's own text width.
					HBoxContainer keyWrap = new() { CustomMinimumSize = new Vector2(180, 0) };
					keyWrap.AddChild(KeyChip(row.Keys), false, InternalMode.Disabled);
					grid.AddChild(keyWrap, false, InternalMode.Disabled);

					Label name = Text(row.Name, 21, "#E8F1F5", "", SizeFlags.ShrinkCenter);
					name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
					// Narrower name column on touch, leaving more room for the purpose text.
					name.CustomMinimumSize = new Vector2(TouchUiTranslation.IsTouch ? 150 : 200, 0);
					grid.AddChild(name, false, InternalMode.Disabled);

					Label purpose = Text(row.Purpose, 17, "#9FB3C6", "", SizeFlags.ShrinkCenter);
					purpose.AutowrapMode = TextServer.AutowrapMode.WordSmart;
					purpose.CustomMinimumSize = new Vector2(170, 0);
					// Only the purpose label expands, so it takes any spare width and wraps within
					// it.
					purpose.SizeFlagsHorizontal = SizeFlags.ExpandFill;
					grid.AddChild(purpose, false, InternalMode.Disabled);
				}
				column.AddChild(grid, false, InternalMode.Disabled);
			}
			return column;
		}

		/// <summary>
		/// Wraps key text in an amber-bordered chip. The heavier bottom border gives a keycap look.
		/// </summary>
		private static Control KeyChip(string keys)
		{
			PanelContainer chip = new() { SizeFlagsVertical = SizeFlags.ShrinkCenter };
			chip.AddThemeStyleboxOverride("panel", new StyleBoxFlat
			{
				BgColor = new Color(1, 0.62f, 0, 0.08f),
				BorderColor = new Color("#FF9E00"),
				BorderWidthLeft = 1,
				BorderWidthTop = 1,
				BorderWidthRight = 1,
				BorderWidthBottom = 2,
				CornerRadiusTopLeft = 4,
				CornerRadiusTopRight = 4,
				CornerRadiusBottomLeft = 4,
				CornerRadiusBottomRight = 4,
				ContentMarginLeft = 10,
				ContentMarginRight = 10,
				ContentMarginTop = 2,
				ContentMarginBottom = 2
			});
			chip.AddChild(Text(keys, 17, "#FFC46B", "MonoLabel", SizeFlags.ShrinkCenter), false, InternalMode.Disabled);
			return chip;
		}

		/// <summary>
		/// Common label factory. The color is a hex string parsed by Godot's Color constructor. An
		/// empty variation keeps the default Label theme type.
		/// </summary>
		private static Label Text(string text, int size, string color, string variation = "", SizeFlags vertical = SizeFlags.ShrinkCenter)
		{
			Label label = new()
			{
				Text = text,
				ThemeTypeVariation = variation,
				SizeFlagsVertical = vertical
			};
			label.AddThemeFontSizeOverride("font_size", size);
			label.AddThemeColorOverride("font_color", new Color(color));
			return label;
		}

		public void Open()
		{
			// Returning early matters: a second Open while visible would otherwise record the
			// already-paused state, and Close would then leave the game paused.
			if (Visible)
				return;
			_wasPaused = GetTree().Paused;
			GetTree().Paused = true;
			Visible = true;
			// Starts fully transparent and fades the alpha to 1 over 0.25 seconds.
			Modulate = new Color(1, 1, 1, 0);
			CreateTween().TweenProperty(this, "modulate:a", 1f, 0.25);
			AudioManager.Instance.Play("ui_open", -3, 0.03f, 0.05f);
		}

		public void Close()
		{
			if (!Visible)
				return;
			// Hides immediately with no fade, then restores whatever pause state Open recorded.
			Visible = false;
			GetTree().Paused = _wasPaused;
			AudioManager.Instance.Play("ui_close", -3, 0.03f, 0.05f);
		}

		public override void _Input(InputEvent @event)
		{
			// Hidden dialogs ignore input so these shared actions reach the rest of the game.
			if (!Visible)
				return;
			// Closes on any of the three actions, including the one that opens the controls, so it
			// acts as a toggle.
			if (@event.IsActionPressed("pause_menu") || @event.IsActionPressed("show_controls") || @event.IsActionPressed("ui_cancel"))
			{
				Close();
				// Marks the event handled so later input processing does not also act on this same
				// press.
				GetViewport().SetInputAsHandled();
			}
		}

		/// <summary>
		/// Each entry is a section title paired with its rows, rendered top to bottom by Column.
		/// This table and RightColumn are used when IsTouch is false.
		/// </summary>
		private static readonly (string Name, Row[] Rows)[] LeftColumn =
		{
			("SQUAD", new Row[]
			{
				new("1 · 2 · 3 · 4", "Select Enforcer", "Choose who receives your next order"),
				new("TAB", "Select whole squad", "Everyone follows the next order together"),
				new("DRAG BOX", "Box-select", "Drag a rectangle over Enforcers to select several"),
				new("SHIFT + CLICK", "Add / queue", "Shift+left adds to the selection; shift+right queues a waypoint"),
				new("F", "Focus camera", "Centre the camera on the selected Enforcer")
			}),
			("ORDERS", new Row[]
			{
				new("RIGHT-CLICK", "Move", "Selected Enforcers walk there. Left-click never moves"),
				new("LEFT-CLICK GUARD", "Takedown or fire", "Unaware: silent knockout. Else aimed fire - keep clicking for focus"),
				new("LEFT-CLICK TERMINAL", "Hack / interact", "Nearest Enforcer walks over and channels it"),
				new("CLICK / HOLD", "Persuade / release", "Click to persuade; hold a follower 0.8s to release"),
				new("CTRL", "Force fire", "Clicks shoot - no sneaking, no persuading")
			}),
			("GEAR", new Row[]
			{
				new("R", "Conceal / draw", "Concealed blends into crowds; drawn is ready to fight"),
				new("X", "Cycle weapon", "Next weapon in the loadout (or click a weapon card)"),
				new("C", "Signature ability", "Vance reads the room · Kovacs breach charge · Vesper camo · Cipher triage"),
				new("V", "Scope", "Scoped rifle: lead the sway, a headshot drops a trooper")
			})
		};

		/// <summary>
		/// Right-hand sections for mouse and keyboard, covering time, camera and HUD.
		/// </summary>
		private static readonly (string Name, Row[] Rows)[] RightColumn =
		{
			("TIME & MENUS", new Row[]
			{
				new("SPACE", "Chrono-Overclock", "Slow time to 15%; drains the button's charge fill"),
				new("ESC", "Tactical pause", "Freeze the world. Resume, restart or abort"),
				new("B", "Briefing", "Reopen the objectives and field tactics"),
				new("F1", "Controls", "Show this screen")
			}),
			("CAMERA", new Row[]
			{
				new("WASD · MIDDLE-DRAG", "Pan", "Slide the camera across the district"),
				new("WHEEL · + / −", "Zoom", "Move in for detail, out for the big picture"),
				new("Q / E", "Orbit", "Rotate the view around the action")
			}),
			("HUD", new Row[]
			{
				new("5 · 6 · 7", "Combat stims", "FOCUS hacking · AIM shots · RUSH speed & armour"),
				new("STIM", "Stim meter", "Each 12s stim costs 40; refills while clean"),
				new("BANDWIDTH", "Persuadertron", "How many converted minds Cipher can hold"),
				new("HOVER", "Action preview", "Shows what a click will do before you commit")
			})
		};

		/// <summary>
		/// Touch counterpart of LeftColumn, with the same section titles and gesture or on-screen
		/// button labels in the key chips.
		/// </summary>
		private static readonly (string Name, Row[] Rows)[] TouchLeftColumn =
		{
			("SQUAD", new Row[]
			{
				new("TAP PORTRAIT", "Select Enforcer", "Choose who receives your next order"),
				new("HOLD + DRAG", "Box-select", "Hold a finger still, then drag a box over Enforcers to select several"),
				new("DOUBLE-TAP PORTRAIT", "Focus camera", "Centre the camera on that Enforcer")
			}),
			("ORDERS", new Row[]
			{
				new("TAP GROUND", "Move", "Selected Enforcers walk there"),
				new("TAP GUARD", "Takedown or fire", "Unaware: silent knockout. Else aimed fire - keep tapping for focus"),
				new("TAP TERMINAL", "Hack / interact", "Nearest Enforcer walks over and channels it"),
				new("TAP / HOLD", "Persuade / release", "Tap to persuade; hold a follower 0.8s to release"),
				new("FORCE", "Force fire", "While lit, taps shoot - no sneaking, no persuading")
			}),
			("GEAR", new Row[]
			{
				new("▽ LOW PROFILE", "Conceal / draw", "Concealed blends into crowds; drawn is ready to fight"),
				new("WEAPON CARD", "Switch weapon", "Tap a card in the loadout to equip it"),
				new("ABILITY", "Signature ability", "Vance reads the room · Kovacs breach charge · Vesper camo · Cipher triage"),
				new("◎ SCOPE", "Scope", "Scoped rifle: lead the sway, a headshot drops a trooper")
			})
		};

		/// <summary>
		/// Touch counterpart of RightColumn. The HUD section ends with a radar entry instead of
		/// hover preview.
		/// </summary>
		private static readonly (string Name, Row[] Rows)[] TouchRightColumn =
		{
			("TIME & MENUS", new Row[]
			{
				new("◎ CHRONO-OVERCLOCK", "Chrono-Overclock", "Slow time to 15%; drains the button's charge fill"),
				new("❚❚", "Tactical pause", "Freeze the world. Resume, restart or abort"),
				new("BRIEF", "Briefing", "Reopen the objectives and field tactics"),
				new("CONTROLS", "Controls", "Show this screen")
			}),
			("CAMERA", new Row[]
			{
				new("DRAG", "Pan", "Slide one finger across the district"),
				new("PINCH", "Zoom", "Move in for detail, out for the big picture"),
				new("TWO-FINGER TWIST", "Orbit", "Rotate the view around the action")
			}),
			("HUD", new Row[]
			{
				new("FOCUS · AIM · RUSH", "Combat stims", "Tap on a portrait: hacking · shots · speed & armour"),
				new("STIM", "Stim meter", "Each 12s stim costs 40; refills while clean"),
				new("BANDWIDTH", "Persuadertron", "How many converted minds Cipher can hold"),
				new("RADAR", "Look there", "Tap the radar to move the camera to that spot")
			})
		};

		/// <summary>
		/// Keys fills the chip, Name the middle column and Purpose the wrapping description column.
		/// </summary>
		private sealed record Row(string Keys, string Name, string Purpose);
	}
}
