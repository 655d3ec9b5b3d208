using Godot;

namespace CortexZero.Core;

/// <summary>
/// Project autoload: toggles slow motion, drains a charge while it is active
/// and recharges it otherwise. Publishes an unscaled frame delta measured with
/// Time.GetTicksUsec().
/// </summary>
public partial class TimeScaleController : Node
{
    [Signal]
    public delegate void SlowMoChangedEventHandler(bool active);

    public static TimeScaleController Instance { get; private set; }

    /// <summary>
    /// Wall-clock seconds since the previous process frame, published every
    /// frame and not scaled by TimeScale (Engine.GetProcessDeltaTime() is).
    /// </summary>
    public static float UnscaledDelta { get; private set; } = 1f / 60f;
    /// <summary>
    /// Multiplier applied to the engine time scale and to its transition
    /// speed, for testing.
    /// </summary>
    public static float DevTimeMultiplier { get; set; } = 1f;

    [Export] public float SlowMoTimeScale { get; set; } = 0.15f;
    [Export] public float TransitionSpeed { get; set; } = 6f;
    [Export] public float MaxCharge { get; set; } = 100f;
    [Export] public float DrainPerSecond { get; set; } = 9f;
    [Export] public float RechargePerSecond { get; set; } = 6f;

    public bool IsSlowMoActive { get; private set; }
    public float Charge { get; private set; }
    public float Intensity { get; private set; }
    private float _targetScale = 1f;
    private ulong _lastTicks;

    public override void _EnterTree()
    {
        Instance = this;
        // Always, so the unscaled delta keeps updating while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        Charge = MaxCharge;
    }

    public void ToggleSlowMo() => SetSlowMo(!IsSlowMoActive);

    public void SetSlowMo(bool active)
    {
        // Activation needs at least 10% of MaxCharge, 10 of the default 100; deactivation is never
        // refused.
        if (active && Charge < MaxCharge * 0.1f)
        {
            EventBus.CommandRejected();
            return;
        }

        if (active == IsSlowMoActive)
            return;

        IsSlowMoActive = active;
        _targetScale = active ? SlowMoTimeScale : 1f;
        EmitSignal(SignalName.SlowMoChanged, active);
    }

    /// <summary>Resets the time scale and the overclock intensity.</summary>
    public void ResetTime()
    {
        IsSlowMoActive = false;
        _targetScale = 1f;
        // Applies the dev multiplier directly, with no easing back to normal speed.
        Engine.TimeScale = DevTimeMultiplier;
        Intensity = 0f;
        RenderingServer.GlobalShaderParameterSet("lyra_overclock_intensity", 0f);
    }

    public override void _Process(double delta)
    {
        // Wall-clock delta, capped at 0.1 s, published before the pause check.
        ulong now = Time.GetTicksUsec();
        // The first frame has no previous tick, so the engine delta stands in; the 0.1 s cap keeps
        // a hitch from draining a large chunk of charge at once.
        UnscaledDelta = _lastTicks == 0
            ? (float)delta
            : Mathf.Min((now - _lastTicks) / 1e6f, 0.1f);
        _lastTicks = now;

        // Placed after the tick update so the first frame after unpausing measures one frame, not
        // the whole pause.
        if (GetTree().Paused)
            return;

        float unscaledDelta = UnscaledDelta;
        // Stepped with the unscaled delta because the scaled one shrinks with the time scale and
        // would stall the easing into and out of slow motion.
        Engine.TimeScale = Mathf.MoveToward(
            (float)Engine.TimeScale, _targetScale * DevTimeMultiplier,
            TransitionSpeed * DevTimeMultiplier * unscaledDelta);

        if (IsSlowMoActive)
        {
            Charge = Mathf.Max(0f, Charge - (DrainPerSecond * unscaledDelta));
            // With the defaults a full charge lasts about 100 / 9 ≈ 11 s of wall-clock time.
            if (Charge <= 0f) SetSlowMo(false);
        }
        else
        {
            Charge = Mathf.Min(MaxCharge,
                Charge + RechargePerSecond * unscaledDelta);
        }

        float target = IsSlowMoActive ? 1f : 0f;
        // Fades the screen effect over 0.25 s of wall-clock time (rate 4 per second).
        float next = Mathf.MoveToward(Intensity, target, unscaledDelta * 4f);
        // The shader global is written only when the value moves, so an idle effect costs no
        // rendering call each frame.
        if (!Mathf.IsEqualApprox(next, Intensity))
        {
            Intensity = next;
            RenderingServer.GlobalShaderParameterSet(
                "lyra_overclock_intensity", Intensity);
        }
    }
}
