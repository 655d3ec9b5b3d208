using CortexZero.AI;
using CortexZero.Core;
using Godot;
using System.Collections.Generic;

namespace CortexZero.World;

/// <summary>
/// Sensory hazard: a periodic steam burst that stuns nearby guards and erases
/// them from the light-based sensory layers (VisionCone + IlluminationMeter) by blocking
/// line of sight while persistent clouds linger. The cycle is deterministic: every mission
/// start plays out the same. Tunables match the CSV: radius ≈
/// 4–6 m, blind ≈ 6–8 s.
/// </summary>
public partial class SteamVent : Node3D, ITerminalSignalReceiver
{
    [Export] public string LinkGroup { get; set; } = "";
    [Export] public float Radius { get; set; } = 5.5f;
    [Export] public float BlindSeconds { get; set; } = 7.0f;
    [Export] public float BurstSeconds { get; set; } = 4.5f;
    [Export] public float CycleSeconds { get; set; } = 0f; // 0 = manual only
    [Export] public float CycleOffset { get; set; } = 0f;
    private float _cycle;

    /// <summary>
    /// Static so that BlocksSight can test every vent's clouds without a reference to any vent;
    /// entries carry an absolute expiry time on the shared clock.
    /// </summary>
    private static readonly List<(Vector3 center, float radius, double until)> Clouds = new();
    private static GradientTexture2D _softPuff;
    private static double _clock;
    private static ulong _clockFrame;
    private GpuParticles3D _idle;
    private GpuParticles3D _burst;
    private OmniLight3D _glow;
    private float _burstTimer;

    public bool Bursting => _burstTimer > 0f;

    // As in LightAnchor: an instance shader — vertex colors + per-particle scale — needs
    // a texture, and the flat white placeholder on the draw mesh was what turned the
    // billows into anonymous boxes.
    private static GradientTexture2D SoftPuff => _softPuff ??= new GradientTexture2D
    {
        Width = 64, Height = 64,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient
        {
            Colors = new[] { Colors.White, new Color(1, 1, 1, 0) },
            Offsets = new float[] { 0f, 1f },
        },
    };

    public static bool BlocksSight(Vector3 from, Vector3 to)
    {
        // Expired clouds are pruned here on each query rather than in _Process, so the list only
        // shrinks when something asks for sight.
        Clouds.RemoveAll(c => c.until <= _clock);
        foreach (var (c, r, _) in Clouds)
        {
            var d = to - from;
            // Projects the cloud centre onto the segment and clamps to its ends to find the
            // closest point. A zero-length segment falls back to testing "from" alone.
            float t = d.LengthSquared() > 0.0001f ? Mathf.Clamp((c - from).Dot(d) / d.LengthSquared(), 0f, 1f) : 0f;
            if ((from + d * t).DistanceTo(c) <= r)
                return true;
        }
        return false;
    }

    public override void _Ready()
    {
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        // Arguments are amount, lifetime, min and max upward speed, quad size, and whether the
        // particles are burst-styled.
        _idle = MakeParticles(24, 2.5f, 0.6f, 1.2f, 0.35f, false);
        _burst = MakeParticles(220, 1.6f, 4.0f, 9.0f, 1.6f, true);
        _burst.Emitting = false;
        _glow = new OmniLight3D { LightColor = new Color("#FF9E00"), LightEnergy = 0.6f, OmniRange = 3f, Position = new Vector3(0, 0.5f, 0) };
        AddChild(_glow);
    }

    private GpuParticles3D MakeParticles(int amount, float lifetime, float vMin, float vMax, float size, bool burst)
    {
        var mat = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = burst ? 55f : 18f,
            InitialVelocityMin = vMin,
            InitialVelocityMax = vMax,
            Gravity = new Vector3(0, burst ? 0.5f : 0.8f, 0),
            DampingMin = 1.5f, DampingMax = 3f,
            ScaleMin = 0.6f, ScaleMax = 1.4f,
            Color = new Color(0.85f, 0.88f, 0.92f, burst ? 0.32f : 0.16f),
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.25f,
        };
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 0.4f));
        curve.AddPoint(new Vector2(1f, 2.6f));
        mat.ScaleCurve = new CurveTexture { Curve = curve };
        var grad = new Gradient();
        grad.SetColor(0, new Color(1, 1, 1, 0.9f));
        grad.SetColor(1, new Color(1, 1, 1, 0f));
        mat.ColorRamp = new GradientTexture1D { Gradient = grad };
        var draw = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            AlbedoColor = new Color(0.8f, 0.85f, 0.9f),
            AlbedoTexture = SoftPuff,
        };
        var p = new GpuParticles3D
        {
            Amount = amount,
            Lifetime = lifetime,
            ProcessMaterial = mat,
            DrawPass1 = new QuadMesh { Size = new Vector2(size, size), Material = draw },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-8, -1, -8), new Vector3(16, 14, 16)),
        };
        AddChild(p);
        return p;
    }

    /// <summary>A hacked terminal of the vent's LinkGroup vents it.</summary>
    public void OnTerminalSignal(HackableTerminal terminal) => Burst();

    /// <summary>Manual trigger (also the deterministic per-cycle timer).</summary>
    public void Burst()
    {
        // Before _Ready the particle nodes do not exist, so a burst is ignored rather than
        // faulting.
        if (_burst == null) return;
        _burst.Emitting = true;
        _burstTimer = BurstSeconds;
        if (_glow != null) _glow.LightEnergy = 3f;
        AudioManager.Instance?.PlayAt("steam_hiss", GlobalPosition, 0f, 0.1f, 0.2f);
        AudioManager.Instance?.PlayAt("steam", GlobalPosition, 2f, 0.1f, 0.2f);
        EventBus.EmitNoise(GlobalPosition, 9f, Faction.Concordance, false);
        // The cloud sits 1.2 m up at 80% of the stun radius and outlives the burst by 1.5 s.
        // Example: Radius 5.5 and BurstSeconds 4.5 give a 4.4 m cloud lasting 6 s on the shared
        // clock.
        Clouds.Add((GlobalPosition + Vector3.Up * 1.2f, Radius * 0.8f, _clock + BurstSeconds + 1.5));

        // Stun everything inside the burst immediately.
        foreach (Node n in GetTree().GetNodesInGroup("guards"))
            if (n is GuardBrain gb && gb.IsAlive && gb.GlobalPosition.DistanceTo(GlobalPosition) <= Radius)
                gb.ApplyStun(BlindSeconds);
    }

    public override void _Process(double delta)
    {
        // One shared clock for every vent (the same breather as the firewall's): the
        // first _Process of a frame advances it. Wall time would desync the cycle
        // whenever the intro dialog froze the tree — and gameplay must be identical
        // every run.
        if (_clockFrame != Engine.GetProcessFrames())
        {
            _clockFrame = Engine.GetProcessFrames();
            _clock += delta;
        }

        // Deterministic cycle: same mission plays identically every run.
        if (CycleSeconds > 0f && MissionController.IsNavigationReady)
        {
            _cycle += (float)delta;
            if (_cycle >= CycleSeconds + CycleOffset)
            {
                // The offset delays only the first burst: it is zeroed here, so later bursts come
                // every CycleSeconds. Example: CycleSeconds 10, CycleOffset 3 fires at 13 s, 23 s,
                // 33 s.
                _cycle = CycleOffset = 0f;
                Burst();
            }
        }

        if (_burstTimer <= 0f) return;
        _burstTimer -= (float)delta;

        // Continuous blinding while the cloud lingers.
        foreach (Node n in GetTree().GetNodesInGroup("guards"))
            if (n is GuardBrain gb && gb.IsAlive && gb.State is not GuardState.Stunned and not GuardState.Converted
                && gb.GlobalPosition.DistanceTo(GlobalPosition) <= Radius * 0.8f)
                gb.ApplyStun(BlindSeconds * 0.6f);

        // Checked after the decrement so that emission and glow reset on the frame the timer
        // crosses zero.
        if (_burstTimer <= 0f)
        {
            if (_burst != null) _burst.Emitting = false;
            if (_glow != null) _glow.LightEnergy = 0.6f;
        }
    }
}
