using System;
using Godot;
using CortexZero.Core;
using CortexZero.Input;

namespace CortexZero.Camera
{
    /// <summary>
    /// CC2/WC3-style strategic camera rig, hierarchy:
    ///   TacticalCameraRig (yaw, world position = focus point)
    ///     PivotPitch (fixed pitch)
    ///       Camera3D (distance back along +Z)
    /// Focus point always stays clamped inside map bounds. All motion is damped
    /// with exponential smoothing; the unscaled delta from TimeScaleController is used
    /// so slow-mo combat never jitters the camera itself. Interface:
    ///   MainCamera = rig.Camera;  (Camera3D)
    ///   rig.FocusOn(worldPos); rig.Orbit(dir); rig.Zoom(delta);
    /// </summary>
    public partial class TacticalCameraRig : Node3D
    {
        // ---- Pipeline tunables (exported) ----
        /// <summary>Pitch below horizontal. CC2-style high-ish angle.</summary>
        [Export] public float PitchDegrees { get; set; } = 40f;
        /// <summary>Camera FOV. &lt;= 24 for the tilt-shift look.</summary>
        [Export] public float FieldOfView { get; set; } = 20f;
        /// <summary>Start zoom distance along view axis.</summary>
        [Export] public float Distance { get; set; } = 85f;
        [Export] public float MinDistance { get; set; } = 42f;
        [Export] public float MaxDistance { get; set; } = 150f;
        /// <summary>Screen heights per second for keyboard pan.</summary>
        [Export] public float KeyboardPanSpeed { get; set; } = 0.75f;
        /// <summary>Quake-rotation snap angle.</summary>
        [Export] public float OrbitSnapDegrees { get; set; } = 45f;
        /// <summary>Exponential smoothing rate (1/s) for pan/zoom/orbit.</summary>
        [Export] public float Smoothing { get; set; } = 10f;
        /// <summary>The ground plane is y == Y of the rig; map X/Z bounds:</summary>
        [Export] public Vector2 BoundsMin { get; set; } = new Vector2(-60f, -60f);
        [Export] public Vector2 BoundsMax { get; set; } = new Vector2(60f, 60f);
        /// <summary>Tilt-shift blur toggle.</summary>
        [Export] public bool TiltShift { get; set; } = true;
        /// <summary>Initial yaw (degrees) so the map reads as CC2's NE-facing diorama.</summary>
        [Export] public float InitialYawDegrees { get; set; } = 45f;

        public Camera3D Camera { get; private set; }
        public Vector3 FocusPoint => _focus;

        private Node3D _pivot;
        private CameraAttributesPractical _attributes;

        private Vector3 _focus;        // current (smoothed) focus on ground
        private Vector3 _targetFocus;
        private float _yaw;            // radians
        private float _targetYaw;
        private float _distance;
        private float _targetDistance;
        private float _fovScale = 1f;          // current multiplier on FieldOfView
        private float _targetFovScale = 1f;    // target multiplier (1 = normal, <1 = magnified)

        /// <summary>Magnification factor for the scoped view: SetScope(true) narrows the FOV by
        /// this factor, SetScope(false) restores it.</summary>
        [Export] public float ScopeMagnification { get; set; } = 4f;
        /// <summary>
        /// Compares the target, not the current scale, so this reports true as soon as
        /// SetScope(true) is called, while the FOV is still narrowing.
        /// </summary>
        public bool IsScoped => _targetFovScale < 1f;

        /// <summary>Toggle the magnified-scope view by smoothly narrowing/restoring the FOV over the
        /// usual damped _process interpolation (same feel as the camera's other motions).</summary>
        public void SetScope(bool on) => _targetFovScale = on ? 1f / ScopeMagnification : 1f;

        public override void _EnterTree() => AddToGroup("camera_rig");

        public override void _Ready()
        {
            // Phone (iPhone only, not the iPad) gets a closer zoom-in limit so units and
            // buildings can be viewed bigger on the small screen.
            if (OS.HasFeature("ios") && OS.GetModelName().StartsWith("iPhone", StringComparison.OrdinalIgnoreCase))
                MinDistance *= 0.75f;   // 42 -> 31.5
            _pivot = GetNode<Node3D>("PivotPitch");
            Camera = GetNode<Camera3D>("PivotPitch/Camera3D");
            Camera.Fov = FieldOfView;
            Camera.Far = 450f;          // rig sits ~85 units back; terrain + base + trees must render
            Camera.Near = 1f;
            Camera.Current = true;

            if (TiltShift)
            {
                // Near/far DOF blur emulates the tilt-shift "toy" look. Reuse the
                // CameraAttributesPractical the Camera3D already carries (e.g. exposure tuning),
                // otherwise create a fresh one.
                _attributes = Camera.Attributes as CameraAttributesPractical
                    ?? new CameraAttributesPractical();
                _attributes.DofBlurFarEnabled = true;
                _attributes.DofBlurNearEnabled = true;
                _attributes.DofBlurAmount = 0.05f;
                Camera.Attributes = _attributes;
            }

            // Starts at the rig's placed position without clamping, so a rig placed outside the
            // bounds stays there until it is first panned or focused.
            _focus = _targetFocus = GlobalPosition;
            // The listener is raised 6 units above the focus, not placed on the camera, so sound
            // follows the map point being viewed rather than the zoom distance.
            var ears = new AudioListener3D { Name = "Ears", Position = new Vector3(0f, 6f, 0f) };
            AddChild(ears);
            ears.MakeCurrent();
            _yaw = _targetYaw = Mathf.DegToRad(InitialYawDegrees);
            _distance = _targetDistance = Distance;

            // Wire the shared input router.
            if (GetTree().GetFirstNodeInGroup("input_router") is UnifiedInputRouter router)
            {
                router.MainCamera = Camera;
                router.CameraFocusRequested += FocusOn;
                router.CameraPanDelta += PanByScreenDelta;
                // Keyboard axis input becomes a fake pixel drag: speed times screen height times
                // dt. At 0.75 on a 1080 px screen that is 810 px per second, or three quarters of
                // a screen height. The sign is flipped because a drag moves the scene opposite to
                // the focus.
                router.CameraPanAxis += axis => PanByScreenDelta(-axis * KeyboardPanSpeed
                                                                 * TimeScaleController.UnscaledDelta
                                                                 * GetViewport().GetVisibleRect().Size.Y);
                router.CameraZoomDelta += Zoom;
                router.CameraRotateDelta += angle => _targetYaw += angle;
                router.CameraOrbitStep += dir => Orbit(dir);
            }

            // Places the nodes right away so the first frame does not show the scene's default
            // transform.
            Apply();
        }

        /// <summary>Smoothly swing the rig to look at a world position (clamped to bounds).</summary>
        public void FocusOn(Vector3 worldPos) => _targetFocus = ClampToBounds(worldPos);

        /// <summary>Jump without smoothing, for cutscenes / scene setup.</summary>
        public void SnapTo(Vector3 worldPos)
        {
            _focus = _targetFocus = ClampToBounds(worldPos);
            Apply();
        }

        /// <summary>Quake-style rotate left(-1)/right(+1) by <see cref="OrbitSnapDegrees"/>.</summary>
        public void Orbit(int direction)
        {
            var snap = Mathf.DegToRad(OrbitSnapDegrees);
            // Rounds to the nearest snap multiple before stepping, so a free rotation of 50
            // degrees followed by a right step lands on 90 degrees, not 95.
            _targetYaw = Mathf.Round(_targetYaw / snap) * snap + direction * snap;
            AudioManager.Instance?.Play("camera_orbit", -8f, 0.05f, 0.15f);
        }

        public void Zoom(float delta) =>
            _targetDistance = Mathf.Clamp(_targetDistance * (1f + delta), MinDistance, MaxDistance);

        /// <summary>Converts a screen-space drag (pixels) into a ground-plane pan, so drags
        /// feel 1:1 regardless of zoom/angle.</summary>
        public void PanByScreenDelta(Vector2 screenDelta)
        {
            float screenH = GetViewport().GetVisibleRect().Size.Y;
            // World units spanned by one screen pixel at the current distance/FOV.
            float worldPerPixel = 2f * _distance * Mathf.Tan(Mathf.DegToRad(FieldOfView * _fovScale * 0.5f))
                                  / Mathf.Max(screenH, 1f);
            var right = new Vector3(Mathf.Cos(_yaw), 0f, -Mathf.Sin(_yaw));
            var forwardFlat = new Vector3(-Mathf.Sin(_yaw), 0f, -Mathf.Cos(_yaw));
            float pitch = Mathf.DegToRad(PitchDegrees);
            // Dragging right moves the scene right; dragging "up" the screen moves focus away.
            var move = -right * screenDelta.X * worldPerPixel
                     + forwardFlat * screenDelta.Y * worldPerPixel / Mathf.Sin(pitch);
            _targetFocus = ClampToBounds(_targetFocus + move);
        }

        /// <summary>
        /// BoundsMin.Y and BoundsMax.Y limit world Z. Y passes through unchanged, so the focus
        /// stays at whatever height it had.
        /// </summary>
        private Vector3 ClampToBounds(Vector3 p) => new Vector3(
            Mathf.Clamp(p.X, BoundsMin.X, BoundsMax.X),
            p.Y,
            Mathf.Clamp(p.Z, BoundsMin.Y, BoundsMax.Y));

        public override void _Process(double delta)
        {
            float dt = TimeScaleController.UnscaledDelta;
            // Frame-rate independent damping: k = 1 - e^(-Smoothing*dt), so at Smoothing 10 and dt
            // 1/60 about 15.4% of the remaining gap closes per frame, and the result does not
            // change with frame rate.
            float k = 1f - Mathf.Exp(-Smoothing * dt);
            _focus = _focus.Lerp(_targetFocus, k);
            // LerpAngle takes the short way round, so yaw that has grown past 2*pi from repeated
            // orbits never spins back the long way.
            _yaw = Mathf.LerpAngle(_yaw, _targetYaw, k);
            _distance = Mathf.Lerp(_distance, _targetDistance, k);
            _fovScale = Mathf.Lerp(_fovScale, _targetFovScale, k);
            Camera.Fov = FieldOfView * _fovScale; // dynamic FOV for the magnified scope view
            Apply();
        }

        private void Apply()
        {
            GlobalPosition = _focus;
            Rotation = new Vector3(0f, _yaw, 0f);
            // Pitch is set again on every Apply, so changes to PitchDegrees at runtime take effect
            // on the next frame.
            _pivot.Rotation = new Vector3(-Mathf.DegToRad(PitchDegrees), 0f, 0f);
            Camera.Position = new Vector3(0f, 0f, _distance);
            if (_attributes != null)
            {
                // The sharp band runs from 20 units in front of the focus to 16 units behind it
                // and moves with zoom. At d 85, blur starts below 65 and beyond 101.
                _attributes.DofBlurFarDistance = _distance + 16f;
                _attributes.DofBlurFarTransition = 30f;
                _attributes.DofBlurNearDistance = Mathf.Max(_distance - 20f, 1f);
                _attributes.DofBlurNearTransition = 14f;
            }
        }
    }
}
