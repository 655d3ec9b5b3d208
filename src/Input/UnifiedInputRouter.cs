using System.Collections.Generic;
using Godot;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.World;

namespace CortexZero.Input;
/// Every RTS order in the game flows through here - mouse, touch, keyboard -
/// and becomes a Godot signal: GroundMoveRequested(worldPos, queueWaypoint) for
/// move, EntityTargeted(entity) for attack/interact.
/// Mouse: LMB select (drag-box), RMB move, MMB pan, wheel zoom.
public partial class UnifiedInputRouter : Node
{
	// ---- signals (5.4 C#-native form - auto-connectable in the editor; the
	// TSCN ext_resources cite the res://src/Input/UnifiedInputRouter.cs shape) ----
	[Signal] public delegate void GroundMoveRequestedEventHandler(Vector3 worldPos, bool queueWaypoint);
	[Signal] public delegate void EntityTargetedEventHandler(Node3D targetEntity);
	[Signal] public delegate void NeuralReleaseRequestedEventHandler(Node3D targetEntity);
	[Signal] public delegate void AgentSelectRequestedEventHandler(Node3D agent, bool additive);
	[Signal] public delegate void BoxSelectionUpdatedEventHandler(Rect2 screenRect, bool active);
	[Signal] public delegate void BoxSelectionCompletedEventHandler(Rect2 screenRect);
	[Signal] public delegate void CameraFocusRequestedEventHandler(Vector3 worldPosition);
	[Signal] public delegate void CameraPanDeltaEventHandler(Vector2 screenDelta);
	[Signal] public delegate void CameraPanAxisEventHandler(Vector2 axis);
	[Signal] public delegate void CameraZoomDeltaEventHandler(float zoomDelta);
	[Signal] public delegate void CameraRotateDeltaEventHandler(float angleRadians);
	[Signal] public delegate void CameraOrbitStepEventHandler(int direction);
	[Signal] public delegate void TacticalSlowMoToggledEventHandler();
	[Signal] public delegate void SelectAgentIndexRequestedEventHandler(int index);
	[Signal] public delegate void SelectAllRequestedEventHandler();
	[Signal] public delegate void StanceToggleRequestedEventHandler();
	[Signal] public delegate void ScopeToggleRequestedEventHandler();
	[Signal] public delegate void ScopeFireRequestedEventHandler(Vector2 screenPos);
	[Signal] public delegate void CycleWeaponRequestedEventHandler();
	[Signal] public delegate void AbilityRequestedEventHandler();
	[Signal] public delegate void StimRequestedEventHandler(int kind);
	[Signal] public delegate void FocusRequestedEventHandler();
	[Signal] public delegate void PauseRequestedEventHandler();

	// camera sets this so one click can REQUEST a focus instead of it snapping
	// on a short tap. Never auto-fires on selection-change - mission flow calls
	// it when going to a point that matters, not on every click.
	public void RequestCameraFocus(Vector3 worldPosition) => EmitSignal(SignalName.CameraFocusRequested, worldPosition);

	[Export] public Camera3D MainCamera { get; set; }
	[Export] public uint GroundCollisionMask { get; set; } = 1;   // Layer 1 = terrain
	[Export] public uint SelectableEntityMask { get; set; } = (1u << 1) | (1u << 2) | (1u << 3) | (1u << 4) | (1u << 6);
	[Export] public float DragThresholdPixels { get; set; } = 10f;
	[Export] public float LongPressSeconds { get; set; } = 0.45f;
	[Export] public float ReleaseHoldSeconds { get; set; } = 0.8f;
	[Export] public float TapMaxSeconds { get; set; } = 0.35f;

	private readonly System.Collections.Generic.Dictionary<int, Vector2> _touches = new();
	private int _tapIndex = -1;

	// held to queue waypoints / add to the current selection
	public bool IsAdditiveHeld => Godot.Input.IsActionPressed("queue_waypoint");
	public bool ScopeActive { get; set; }
	[Export] public float EnemySnapPixels { get; set; } = 40f;
	/// Screen-space snap radius for picking a downed squad agent.
	[Export] public float ReviveSnapPixels { get; set; } = 36f;

	public bool IsForceFireHeld
	{
		get { return Godot.Input.IsActionPressed("force_fire") || _hudForceFire; }
	}

	private NeuralOverrideTarget _releaseTarget;
	private double _releaseStarted;
	private bool _releaseGesture, _releaseConsumed;
	private PersuadertronSystem _persuadertron;
	public Node3D HoveredEntity { get; private set; }
	public Vector2 PointerPosition { get; private set; }

	public Node3D ReleaseHoldTarget =>
		_releaseTarget is not null && GodotObject.IsInstanceValid(_releaseTarget)
			? _releaseTarget.Body : null;

	public float ReleaseHoldProgress =>
		_releaseTarget is null ? 0
			: Mathf.Clamp((float)((Now - _releaseStarted) / ReleaseHoldSeconds), 0, 1);

	public bool CanReleaseEntity(Node3D entity)
	{
		_persuadertron ??= GetTree().GetFirstNodeInGroup("persuadertron") as PersuadertronSystem;
		var target = entity.GetNodeOrNull<NeuralOverrideTarget>("NeuralOverrideTarget");
		return target is not null && _persuadertron?.CanRelease(target) == true;
	}

	private void BeginReleaseHold(Vector2 position)
	{
		_releaseTarget = null;
		_releaseGesture = _releaseConsumed = false;
		// Scope and force fire take priority over the release hold, so neither arms it.
		if (ScopeActive || IsForceFireHeld) return;
		var entity = PickEntity(position);
		if (entity is null || !CanReleaseEntity(entity)) return;
		// CanReleaseEntity already confirmed this child exists, so GetNode is not expected to
		// throw here.
		_releaseTarget = entity.GetNode<NeuralOverrideTarget>("NeuralOverrideTarget");
		_releaseStarted = Now;
		_releaseGesture = true;
	}

	private void ResetGesture()
	{
		_releaseTarget = null;
		_releaseGesture = _releaseConsumed = false;
		_leftDown = _middleDown = false;
		// Clearing the touch map matters: a stale entry would keep the count above one and block
		// taps and long presses.
		_touches.Clear();
		CancelTap();
		if (_boxSelecting)
			EmitSignal(SignalName.BoxSelectionUpdated, new Rect2(), false);
		_boxSelecting = false;
	}

	// focus loss strands no gesture latch AND keeps no lingering selection box
	public override void _Notification(int what)
	{
		if (what == NotificationApplicationFocusOut) ResetGesture();
	}

	// read by the HUD so the marquee rectangle can show while dragging
	public bool IsBoxSelecting => _boxSelecting;
	// HUD force-fire toggle, combined with the force_fire action
	public void SetForceFireToggle(bool on) { _hudForceFire = on; }

	public override void _EnterTree()
	{
		// stays live while the end-of-run SceneTree.Paused is in effect (the
		// Input is static but the router's own process probe is not)
		AddToGroup("input_router");
		ProcessMode = ProcessModeEnum.Always;
	}

	public override void _Ready()
	{
		MainCamera ??= GetViewport().GetCamera3D();
	}

	private static double Now => Time.GetTicksMsec() / 1000.0;

	public override void _Input(InputEvent @event)
	{
		if (GetTree().Paused)
		{
			// armed neural release must not survive run-end pause into resume
			ResetGesture();
			return;
		}
		if (!_releaseGesture) return;
		// A left drag past the threshold disarms the hold, but the gesture stays live so the
		// release is still routed here.
		if (@event is InputEventMouseMotion motion && _leftDown &&
			motion.Position.DistanceTo(_leftStart) > DragThresholdPixels)
			_releaseTarget = null;

		// Mouse release belongs at the earliest input point. Control nodes
		// such as the mission arena can claim unhandled input before the
		// global fallback sees the release; if we wait for that path, the
		// 0.8s gesture fires while the mouse is still held and _Process has
		// already consumed the target.
		if (@event is InputEventMouseButton release &&
			release.ButtonIndex == MouseButton.Left && !release.Pressed && _leftDown)
		{
			HandleMouseButton(release);
			GetViewport().SetInputAsHandled();
			return;
		}
		// same for touch: Input delivers before _unhandled_input, so without
		// this lift the UI button consuming the event left the gesture armed.
		if (@event is InputEventScreenTouch st)
		{
			// A new finger that is not the tap finger cancels the hold and marks it consumed, so
			// lifting the first finger does not fire an order.
			if (st.Pressed && st.Index != _tapIndex)
			{
				// a second finger anywhere while holding cancels, not drifts
				// the first finger's swipe into a pan the player never intended
				_releaseTarget = null;
				_releaseConsumed = true;
			}
			else if (!st.Pressed && st.Index == _tapIndex)
			{
				HandleTouch(st);
				GetViewport().SetInputAsHandled();
			}
		}
		else if (@event is InputEventScreenDrag drag && drag.Index == _tapIndex &&
			drag.Position.DistanceTo(_tapStart) > DragThresholdPixels)
		{
			_releaseTarget = null;
			_tapMoved = true;
		}
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		if (@event.IsActionPressed("pause_menu"))
		{
			ResetGesture();
			EmitSignal(SignalName.PauseRequested);
			GetViewport().SetInputAsHandled();
			return;
		}
		if (GetTree().Paused) return; // end-of-run summary: no new orders
		// A pressed button-action means the input came FROM the Controls
		// panel - consume it so the mouse cannot steer/scope behind the grid.
		if (HandleActions(@event))
		{
			GetViewport().SetInputAsHandled();
			return;
		}
		switch (@event)
		{
			// Device -1 marks mouse events emulated from touch; skipping them keeps a touch from
			// being handled twice.
			case InputEventMouseButton mb when mb.Device != -1:
				HandleMouseButton(mb); break;
			case InputEventMouseMotion mm when mm.Device != -1:
				HandleMouseMotion(mm); break;
			case InputEventScreenTouch touch:
				// Touch has no hover, so the pointer and hover state are cleared whenever a finger
				// lands.
				_hasPointer = false; HoveredEntity = null;
				HandleTouch(touch); break;
			case InputEventScreenDrag drag:
				HandleDrag(drag); break;
			case InputEventMagnifyGesture pinch:
				// Factor above 1 means fingers spreading, which gives a negative delta and zooms
				// in, the same sign as wheel up.
				EmitSignal(SignalName.CameraZoomDelta, 1f - pinch.Factor); break;
			case InputEventPanGesture pan:
				// Trackpad pan is negated and scaled by 12 into screen pixels.
				EmitSignal(SignalName.CameraPanDelta, -pan.Delta * 12f); break;
		}
	}

	private bool HandleActions(InputEvent e)
	{
		if (e.IsActionPressed("tactical_slowmo")) { EmitSignal(SignalName.TacticalSlowMoToggled); return true; }
		// Actions select_agent_1 to select_agent_4 map to indices 0 to 3.
		for (int i = 0; i < 4; i++)
			if (e.IsActionPressed("select_agent_" + (i + 1)))
			{
				EmitSignal(SignalName.SelectAgentIndexRequested, i);
				return true;
			}
		if (e.IsActionPressed("select_all")) { EmitSignal(SignalName.SelectAllRequested); return true; }
		if (e.IsActionPressed("toggle_stance")) { EmitSignal(SignalName.StanceToggleRequested); return true; }
		if (e.IsActionPressed("scope_toggle")) { EmitSignal(SignalName.ScopeToggleRequested); return true; }
		if (e.IsActionPressed("cycle_weapon")) { EmitSignal(SignalName.CycleWeaponRequested); return true; }
		if (e.IsActionPressed("agent_ability")) { EmitSignal(SignalName.AbilityRequested); return true; }
		if (e.IsActionPressed("stim_focus")) { EmitSignal(SignalName.StimRequested, 0); return true; }
		if (e.IsActionPressed("stim_aim")) { EmitSignal(SignalName.StimRequested, 1); return true; }
		if (e.IsActionPressed("stim_rush")) { EmitSignal(SignalName.StimRequested, 2); return true; }
		if (e.IsActionPressed("focus_selected")) { EmitSignal(SignalName.FocusRequested); return true; }
		// discrete orbit steps; zoom keys accept echo so holding them keeps zooming
		if (e.IsActionPressed("cam_rotate_left")) { EmitSignal(SignalName.CameraOrbitStep, -1); return true; }
		if (e.IsActionPressed("cam_rotate_right")) { EmitSignal(SignalName.CameraOrbitStep, 1); return true; }
		if (e.IsActionPressed("cam_zoom_in", true)) { EmitSignal(SignalName.CameraZoomDelta, -0.1f); return true; }
		if (e.IsActionPressed("cam_zoom_out", true)) { EmitSignal(SignalName.CameraZoomDelta, 0.1f); return true; }
		return false;
	}

	public override void _Process(double delta)
	{
		if (GetTree().Paused) { ResetGesture(); return; }   // end-of-run summary is final
		// no longer gated on this router's own per-frame _Input having fired
		// since the press: _Input's early hands (the HUD Ability button, camera
		// preset chips) set_input_as_handled, and touch (unlike MouseMotion)
		// has no hover path backing up the button's own events, so a
		// strict "only before the press frame" gate wedged the panner stuck on
		// a press that lost the race.
		var target = _releaseTarget;
		if (target is not null)
		{
			// The hold is dropped, and its release suppressed, if the target was freed, can no
			// longer be released, or scope or force fire became active mid-hold.
			if (!GodotObject.IsInstanceValid(target) || _persuadertron?.CanRelease(target) != true ||
				ScopeActive || IsForceFireHeld)
			{
				_releaseTarget = null;
				// Marking the gesture consumed keeps the later button or finger release from also
				// acting as a click.
				_releaseConsumed = true;
			}
			else if (ReleaseHoldProgress >= 1)
			{
				_releaseTarget = null;
				_releaseConsumed = true;
				// Emits only once: the target is cleared before emitting, so later frames see no
				// target.
				EmitSignal(SignalName.NeuralReleaseRequested, target.Body);
			}
		}
		// Persistent keyboard panning stays alive while the key is held
		// across repeated mouse down/up cycles (tactical left-drag). Polled in
		// _Process, not _UnhandledInput: a key pressed while the cursor sits
		// over a UI Button is swallowed by the GUI and the unhandled path then
		// sees nothing, leaving panning stuck until some later frame rescued
		// it (an unrelated one-shot cleared the flag incidentally).
		var pan = Godot.Input.GetVector("cam_pan_left", "cam_pan_right", "cam_pan_up", "cam_pan_down");
		// Deadzone of 0.1 in axis length (0.01 squared) filters stick noise.
		if (pan.LengthSquared() > 0.01f) EmitSignal(SignalName.CameraPanAxis, pan);

		// A single stationary finger held past LongPressSeconds turns into a touch marquee, unless
		// a release hold was armed on that press.
		if (_tapIndex >= 0 && !_tapMoved && !_touchBox && !_releaseGesture && _touches.Count == 1 &&
			Now - _tapStartTime > LongPressSeconds)
		{
			_touchBox = true;
			// The marquee starts as a zero-size rect at the touch point and grows in HandleDrag.
			EmitSignal(SignalName.BoxSelectionUpdated, new Rect2(_tapStart, Vector2.Zero), true);
		}
		_hoverTimer -= (float)delta;
		if (_hoverTimer <= 0)
		{
			// Hover picking runs about every 0.08 s, not every frame, since PickEntity scans
			// groups and casts rays.
			_hoverTimer = 0.08f;
			HoveredEntity = _hasPointer && !_boxSelecting && !_middleDown
				? PickEntity(PointerPosition) : null;
		}
	}

	// ---- mouse ----
	private bool _hasPointer;
	private float _hoverTimer;
	// HUD force-fire toggle, OR'd into IsForceFireHeld
	private bool _hudForceFire;
	private bool _leftDown, _boxSelecting, _middleDown;
	private Vector2 _leftStart;

	private void HandleMouseButton(InputEventMouseButton mb)
	{
		switch (mb.ButtonIndex)
		{
			case MouseButton.WheelUp when mb.Pressed:
				// Factor can be 0 on devices that do not report it; clamping to at least 1 keeps
				// each notch at 0.1 or more.
				EmitSignal(SignalName.CameraZoomDelta, -0.1f * Mathf.Max(mb.Factor,1)); break;
			case MouseButton.WheelDown when mb.Pressed:
				EmitSignal(SignalName.CameraZoomDelta, 0.1f * Mathf.Max(mb.Factor,1)); break;
			case MouseButton.Middle:
				_middleDown = mb.Pressed; break;
			case MouseButton.Left when mb.Pressed:
				BeginReleaseHold(mb.Position);
				// The release hold is armed before _leftDown is set, and the box flag is reset so
				// a stale drag cannot carry over.
				_leftDown = true; _leftStart = mb.Position; _boxSelecting = false; break;
			case MouseButton.Left when !mb.Pressed && _leftDown:
				_leftDown = false;
				if (_boxSelecting)
				{
					_boxSelecting = false;
					var rect = RectFrom(_leftStart, mb.Position);
					EmitSignal(SignalName.BoxSelectionUpdated, rect, false);
					EmitSignal(SignalName.BoxSelectionCompleted, rect);
				}
				// a touchdown that ESCALATED to the neural-hold (miss, or fired
				// past the 0.45s marquee threshold) used to fall through this
				// raycast too on release and read as a rapid double-act as well
				else if (!_releaseConsumed)
					PerformWorldRaycast(mb.Position, ClickIntent.Act);
				// Hold state is always cleared on left release, whatever path the release took.
				_releaseTarget = null;
				_releaseGesture = _releaseConsumed = false; break;
			case MouseButton.Right when mb.Pressed:
				PerformWorldRaycast(mb.Position, ClickIntent.Move); break;
		}
	}

	private void HandleMouseMotion(InputEventMouseMotion mm)
	{
		PointerPosition = mm.Position;
		_hasPointer = true;
		// A middle drag pans only and skips hover, hold and marquee handling.
		if (_middleDown) { EmitSignal(SignalName.CameraPanDelta, mm.Relative); return; }
		if (_leftDown && mm.Position.DistanceTo(_leftStart) > DragThresholdPixels)
			_releaseTarget = null;
		// A consumed hold or an active scope suppresses marquee drawing while the button stays
		// down.
		if (_releaseConsumed || !_leftDown || ScopeActive) return;
		if (!_boxSelecting && mm.Position.DistanceTo(_leftStart) > DragThresholdPixels) _boxSelecting = true;
		if (_boxSelecting)
			EmitSignal(SignalName.BoxSelectionUpdated, RectFrom(_leftStart, mm.Position), true);
	}

	// ---- touch ----
	private Vector2 _tapStart;
	private double _tapStartTime;
	private bool _tapMoved, _touchBox;
	private float _pinchDistance, _pinchAngle;
	private Vector2 _pinchMid;

	private void HandleTouch(InputEventScreenTouch touch)
	{
		if (touch.Pressed)
		{
			_touches[touch.Index] = touch.Position;
			if (_touches.Count == 1)
			{
				BeginReleaseHold(touch.Position);
				_tapIndex = touch.Index; _tapStart = touch.Position;
				_tapStartTime = Now; _tapMoved = false; _touchBox = false;
			}
			else { CancelTap(); if (_touches.Count == 2) BeginPinch(); }
		}
		else
		{
			// A cancelled touch removes the finger and drops the tap with no order.
			if (touch.Canceled) { _touches.Remove(touch.Index); CancelTap(); return; }
			_touches.Remove(touch.Index);
			// Only lifting the finger that started the tap can produce an order.
			if (touch.Index != _tapIndex) return;
			if (_touchBox)
			{
				var rect = RectFrom(_tapStart, touch.Position);
				EmitSignal(SignalName.BoxSelectionUpdated, rect, false);
				EmitSignal(SignalName.BoxSelectionCompleted, rect);
			}
			else if (!_releaseConsumed && !_tapMoved && Now - _tapStartTime <= TapMaxSeconds + LongPressSeconds) // No max-hold release: a long press runs on into the neural-hold, so the cap must sit above it or a held touch releases as a tap mid-gesture
				PerformWorldRaycast(touch.Position, ClickIntent.Tap);
			CancelTap();
		}
	}

	private void HandleDrag(InputEventScreenDrag drag)
	{
		_touches[drag.Index] = drag.Position;
		if (_touches.Count == 1)
		{
			if (_touchBox) EmitSignal(SignalName.BoxSelectionUpdated, RectFrom(_tapStart, drag.Position), true);
			else
			{
				if (!_tapMoved && drag.Position.DistanceTo(_tapStart) > DragThresholdPixels)
				{ _tapMoved = true; _releaseTarget = null; }
				// Panning starts only after the threshold, and then follows the finger's per-event
				// delta.
				if (_tapMoved) EmitSignal(SignalName.CameraPanDelta, drag.Relative);
			}
		}
		else if (_touches.Count == 2) UpdatePinch();
	}

	private void CancelTap()
	{
		_releaseTarget = null;
		_releaseGesture = _releaseConsumed = false;
		if (_touchBox) EmitSignal(SignalName.BoxSelectionUpdated, new Rect2(), false);
		_tapIndex = -1; _touchBox = false;
	}

	private (Vector2 a, Vector2 b) TwoTouches()
	{
		var values = new List<Vector2>(_touches.Values);
		// Needs exactly two entries; callers only use it when _touches.Count is 2.
		return (values[0], values[1]);
	}

	private void BeginPinch()
	{
		var (a, b) = TwoTouches();
		_pinchDistance = a.DistanceTo(b);
		_pinchAngle = (b - a).Angle();
		_pinchMid = (a + b) * 0.5f;
	}

	private void UpdatePinch()
	{
		var (a, b) = TwoTouches();
		float d = a.DistanceTo(b), angle = (b - a).Angle();
		var mid = (a + b) * 0.5f;
		// Zoom is the relative change in finger gap: 200 px shrinking to 180 px gives 0.1, zooming
		// out.
		if (_pinchDistance > 1f)
			EmitSignal(SignalName.CameraZoomDelta, (_pinchDistance - d) / _pinchDistance);
		float deltaAngle = Mathf.AngleDifference(_pinchAngle, angle);
		// Rotation under about 0.0005 rad is dropped as jitter.
		if (Mathf.Abs(deltaAngle) > 0.0005f) EmitSignal(SignalName.CameraRotateDelta, deltaAngle);
		EmitSignal(SignalName.CameraPanDelta, mid - _pinchMid);
		// Baselines update every event, so each signal carries a per-event delta rather than a
		// total from the pinch start.
		_pinchDistance = d;
		_pinchAngle = angle;
		_pinchMid = mid;
	}

	private static Rect2 RectFrom(Vector2 a, Vector2 b) =>
		new(new Vector2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y)), (a - b).Abs());

	// ---- raycast: order interpretation ----
	public enum ClickIntent { Tap, Act, Move }

	/// Order semantics: while scoped, MOVE toggles the scope and anything else
	/// fires it. Otherwise TAP/ACT on an agent selects it, on another entity
	/// targets it; TAP and MOVE on the ground request a move. ACT never moves.
	public void PerformWorldRaycast(Vector2 screenPos, ClickIntent intent = ClickIntent.Tap)
	{
		MainCamera ??= GetViewport().GetCamera3D();
		if (MainCamera is null) return;
		Vector3 from = MainCamera.ProjectRayOrigin(screenPos),
				to = from + MainCamera.ProjectRayNormal(screenPos) * 600;
		if (ScopeActive)
		{
			if (intent == ClickIntent.Move) EmitSignal(SignalName.ScopeToggleRequested);
			else EmitSignal(SignalName.ScopeFireRequested, screenPos);
			return;
		}
		if (intent != ClickIntent.Move)
		{
			var entity = PickEntity(screenPos);
			if (entity is not null)
			{
				if (entity is EnforcerAgent) EmitSignal(SignalName.AgentSelectRequested, entity, IsAdditiveHeld);
				else EmitSignal(SignalName.EntityTargeted, entity);
				return;
			}
		}
		// ACT (left click) selects or targets but never moves, so a missed click leaves units in
		// place.
		if (intent == ClickIntent.Act) return;
		var ground = RaycastVisibleGround(from, to);
		if (ground.HasValue) EmitSignal(SignalName.GroundMoveRequested, ground.Value, IsAdditiveHeld);
	}

	/// Picks the entity under the cursor: a downed agent first, then the
	/// physics hit (a hackable terminal's label wins over non-target hits),
	/// else the nearest enemy snapped in screen space.
	public Node3D PickEntity(Vector2 screenPos)
	{
		MainCamera ??= GetViewport().GetCamera3D();
		if (MainCamera is null || !GodotObject.IsInstanceValid(MainCamera)) return null;
		// 1) a screen-space snap for a downed agent the capsule hull
		// frequently misses.
		if (NearestDownedOnScreen(screenPos) is { } downed) return downed;
		// 2) hackable terminals whose screen label sits under the cursor,
		// nearest to the camera first.
		HackableTerminal terminal = null;
		float terminalDistance = float.MaxValue;
		// Bit 4 of the selectable mask gates both terminal label picking and the downed-agent
		// snap, so clearing it disables both.
		if ((SelectableEntityMask & (1u << 4)) != 0)
			foreach (var node in GetTree().GetNodesInGroup("interactables"))
				if (node is HackableTerminal t && !t.IsQueuedForDeletion() && t.HitTestLabel(MainCamera, screenPos))
				{
					float distance = MainCamera.GlobalPosition.DistanceSquaredTo(t.GlobalPosition);
					if (distance < terminalDistance) { terminal = t; terminalDistance = distance; }
				}
		Vector3 from = MainCamera.ProjectRayOrigin(screenPos),
				to = from + MainCamera.ProjectRayNormal(screenPos) * 600;
		using var query = PhysicsUtil.Ray(MainCamera.GetWorld3D().DirectSpaceState, from, to, SelectableEntityMask, null, true, false);
		if (query.Count > 0)
		{
			var collider = query["collider"].AsGodotObject() as Node3D;
			if (collider is not null && GodotObject.IsInstanceValid(collider))
			{
				var entity = ResolveEntityRoot(collider);
				// A terminal whose label is under the cursor wins over any physics hit that is not
				// itself a move target or terminal.
				if (terminal is not null && entity is not (IMoveOrderTarget or HackableTerminal)) return terminal;
				// move targets (but not an armed extraction zone) defer to a
				// mission move target on layer 64 at the same height
				if (entity is IMoveOrderTarget && (entity is not ExtractionZone zone || !zone.IsArmed))
				{
					// Second ray against layer 64 only (1 << 6); a mission move target replaces
					// the hit entity only when the two sit within 0.5 vertically.
					using var ground = PhysicsUtil.Ray(MainCamera.GetWorld3D().DirectSpaceState, from, to, 64, null, true, false);
					if (ground.Count > 0 && ground["collider"].AsGodotObject() is MissionMoveTarget missionTarget &&
						GodotObject.IsInstanceValid(missionTarget) && Mathf.Abs(missionTarget.GlobalPosition.Y - entity.GlobalPosition.Y) < 0.5f) return missionTarget;
				}
				return entity;
			}
		}
		return terminal ?? NearestEnemyOnScreen(screenPos);
	}

	private EnforcerAgent NearestDownedOnScreen(Vector2 screenPos)
	{
		if ((SelectableEntityMask & (1u << 4)) == 0) return null;
		EnforcerAgent best = null;
		// Snap radius scales with viewport height against 1080 rows, floored at half: 36 px
		// becomes 72 px at 2160 rows and 18 px at 540 rows or fewer.
		float pixelRadius = ReviveSnapPixels * Mathf.Max(GetViewport().GetVisibleRect().Size.Y / 1080f, 0.5f), bestDistance = float.MaxValue;
		Vector3 from = MainCamera.ProjectRayOrigin(screenPos), direction = MainCamera.ProjectRayNormal(screenPos);
		foreach (var node in GetTree().GetNodesInGroup("enforcers"))
			if (node is EnforcerAgent a && a.IsDowned && !a.IsQueuedForDeletion() && a.IsVisibleInTree())
			{
				float distance = float.MaxValue;
				// Test several body points. The old single waist point made a
				// downed agent a hard-to-hit UI target; a tap above the
				// torso/shoulders could instead fall through to World/MOVE.
				foreach (float y in new[] { .15f, .7f, 1.3f, 2.5f })   // feet, waist, chest/shoulders, outstretched fingers
				{
					var p = a.GlobalPosition + Vector3.Up * y;
					if (MainCamera.IsPositionBehind(p)) continue;
					float d = MainCamera.UnprojectPosition(p).DistanceTo(screenPos);
					distance = Mathf.Min(distance, d);
				}
				// Also test a floor disc around the body: a ray that meets the
				// ground near the agent picks it before a World move gets the tap.
				bool onHull = false;
				// A near-horizontal ray never meets the floor plane, so the disc test is skipped
				// instead of dividing by almost zero.
				if (Mathf.Abs(direction.Y) > .001f)
				{
					// Intersects the ray with the horizontal plane 0.1 above the agent's origin;
					// "along" is the ray parameter, so a negative value means the plane lies
					// behind the camera.
					float along = ((a.GlobalPosition.Y + .1f) - from.Y) / direction.Y;
					var hit = from + direction * along - a.GlobalPosition;
					// 1.5625 is 1.25 squared: a hit within 1.25 world units of the agent on the XZ
					// plane counts as on the body.
					onHull = along > 0 && new Vector2(hit.X, hit.Z).LengthSquared() <= 1.5625f;
				}
				// The disc test bypasses the pixel radius, but candidates are still ranked by
				// screen distance, so an agent whose points are all behind the camera keeps
				// float.MaxValue and can never win.
				if ((distance < pixelRadius || onHull) && distance < bestDistance) { bestDistance = distance; best = a; }
			}
		return best;
	}

	private Node3D NearestEnemyOnScreen(Vector2 screenPos)
	{
		Node3D best = null;
		// The radius shrinks to each accepted distance, so later points must be strictly closer;
		// the result is the nearest enemy point inside the scaled radius.
		float radius = EnemySnapPixels * Mathf.Max(GetViewport().GetVisibleRect().Size.Y / 1080f, 0.5f);
		foreach (var group in new[] { "guards", "spinners" })
			foreach (var node in GetTree().GetNodesInGroup(group))
				if (node is ITargetable t && t.IsAlive && t.Faction == Faction.Concordance)
					foreach (var p in new[] { t.AimPoint, t.Body.GlobalPosition + Vector3.Up * .6f })
					{
						if (MainCamera.IsPositionBehind(p)) continue;
						float d = MainCamera.UnprojectPosition(p).DistanceTo(screenPos);
						// Each enemy offers two points, its aim point and 0.6 above its body
						// origin; either can make it the best match.
						if (d < radius) { radius = d; best = t.Body; }
					}
		return best;
	}

	private static Node3D ResolveEntityRoot(Node3D collider)
	{
		Node node = collider;
		// Walks up at most three nodes (the collider and two ancestors) to find the gameplay root;
		// a deeper root is not found and the raw collider is returned.
		for (int depth = 0; node is not null && depth < 3; depth++, node = node.GetParent())
			if (node is ITargetable or IInteractable or IMoveOrderTarget)
				return (Node3D)node;
		return collider;
	}

	/// Returns the ground hit position, or null when the ray hits nothing.
	/// Walks through collider-backed geometry that a cutaway has hidden from
	/// the player's eye:
	///
	/// - floor slabs of a cutaway building whose storey is hidden, or that
	///   lie in its tactical cutaway
	/// - blockout walls that are cut away between the camera and the hit
	///
	/// Everything else is a real surface. At most 10 colliders are skipped.
	public Vector3? RaycastVisibleGround(Vector3 from, Vector3 to)
	{
		var space = MainCamera.GetWorld3D().DirectSpaceState;
		// colliders skipped so far; each retry excludes all of them
		var excluded = new Godot.Collections.Array<Rid>();
		// Each pass excludes every collider skipped so far, so one hidden object cannot be hit
		// twice; after ten skips the click yields no ground.
		for (int i = 0; i < 10; i++)
		{
			using var result = PhysicsUtil.Ray(space, from, to, GroundCollisionMask, excluded, false, false);
			if (result.Count == 0) return null;
			var co = result["collider"].AsGodotObject();
			var hitPos = result["position"].AsVector3();
			// Hidden by a cutaway: let the click reach what lies behind it.
			if (co is CollisionObject3D hiddenByCutaway && IsHiddenByCutaway(hiddenByCutaway, hitPos, from))
			{
				// Excluding by RID drops the whole collision object, not just the hit shape, for
				// the remaining passes.
				excluded.Add(hiddenByCutaway.GetRid());
				continue;
			}
			return hitPos;
		}
		return null;
	}

	/// True if this collision object has been cut away from the camera's view.
	private static bool IsHiddenByCutaway(CollisionObject3D co, Vector3 hitPos, Vector3 cameraPos)
	{
		// FLOOR SLAB: the storey it floors, found by walking up to the
		// building - slabs do not know about storeys, the building does.
		if (co.HasMeta("cutaway_floor"))
		{
			var storey = co.GetMeta("cutaway_floor").AsInt32();
			var building = co.GetParent();
			while (building is not null && building is not CutawayBuilding) building = building.GetParent();
			if (building is CutawayBuilding cb &&
				(cb.IsStoreyHidden(storey) || cb.IsTacticalCutaway(hitPos)))
				return true;
		}
		// WALL: a blockout box that is cut away between the camera and the hit.
		if (co is BlockoutBox && CutawayMath.IsCutAway(hitPos, cameraPos, CutawayMath.CutoutRadius)) return true;
		return false;
	}
}
