/*
 * Drives a timed storm cycle over one or more bridge boxes: Calm, then Warning, then Gust, then
 * Calm again, with each phase's length taken from the exported durations. _Ready turns each direct
 * BoxShape3D child into a bridge with two idle particle emitters and a floating status label. Each
 * physics tick counts the timer down, and Advance switches the phase, its label, emitters and
 * sound. During a gust, living squad agents that OnBridge places inside a box are slowed and take
 * damage per second. _slowed records whom the gust slowed, so Release can restore them when the
 * gust ends or the mission is missing or finished.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

/// <summary>Storm gusts over the Skybridge set-piece.</summary>
public partial class WindGusts : Area3D
{
    public enum Phase
    {
        Calm,
        Warning,
        Gust,
    }

    [Export] public float CalmSeconds { get; set; } = 13.0f;
    [Export] public float WarningSeconds { get; set; } = 2.5f;
    [Export] public float GustSeconds { get; set; } = 3.5f;
    [Export] public float DamagePerSecond { get; set; } = 8.0f;
    /// <summary>
    /// Written straight into the agent's EnvironmentSpeedMultiplier while it is on a bridge during
    /// a gust, so 0.3 leaves 30% speed; on release the multiplier is set back to 1, not to an
    /// earlier value.
    /// </summary>
    [Export] public float GustSpeedMultiplier { get; set; } = 0.3f;

    public Phase Current { get; private set; } = Phase.Calm;
    public int GustsBlown { get; private set; }

    /// <summary>
    /// One entry per bridge box, built in _Ready; the second emitter is the wisp stream and the
    /// third holds the debris particles.
    /// </summary>
    private readonly List<(CollisionShape3D Shape, GpuParticles3D Wisps, GpuParticles3D Streaks, Label3D Tag)> _bridges = new();
    /// <summary>
    /// Agents this component has slowed, so that only they are reset when they step off, the gust
    /// ends or the mission stops.
    /// </summary>
    private readonly HashSet<EnforcerAgent> _slowed = new();
    private float _timer;
    private int _warnings;

    public override void _Ready()
    {
        // Physics overlap is switched off; whether a position is on a bridge is worked out in
        // OnBridge instead.
        CollisionLayer = 0;
        CollisionMask = 0;
        Monitoring = false;
        _timer = CalmSeconds;
        // Only direct children are scanned and non-box shapes are skipped, so those never count as
        // bridges.
        foreach (var shape in GetChildren(false).OfType<CollisionShape3D>())
        {
            if (shape.Shape is not BoxShape3D box)
            {
                continue;
            }

            _bridges.Add((
                shape,
                MakeWind(shape, box.Size, debris: false),
                MakeWind(shape, box.Size, debris: true),
                MakeTag(shape, box.Size)));
        }
    }

    private static Texture2D MakeWispTexture()
    {
        var image = Image.CreateEmpty(128, 64, false, Image.Format.Rgba8);
        var noise = new FastNoiseLite { Seed = 19, Frequency = 0.065f };
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                // Maps pixel centres to roughly -1..1 across the image (x=0 gives -0.992, x=127
                // gives 0.992); ny is then bent by a sine of nx so the puff curves.
                var nx = (x + 0.5f) / 64f - 1f;
                var ny = (y + 0.5f) / 32f - 1f;
                ny += 0.14f * Mathf.Sin(nx * 5f);
                // Elliptical falloff that is zero at the edges and corners; squaring it softens
                // the rim, and noise in -1..1 scales the alpha between 0.1 and 1.0 of that value.
                var envelope = Mathf.Max(0f, 1f - (nx * nx) - (ny * ny));
                var alpha = envelope * envelope * (0.55f + 0.45f * noise.GetNoise2D(x, y));
                image.SetPixel(x, y, new Color(1, 1, 1, alpha));
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    private static GpuParticles3D MakeWind(Node3D parent, Vector3 size, bool debris)
    {
        // Emits over the full box footprint but within a thin band 0.65 above and below the
        // emitter, moving mostly along local +X.
        var material = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = (size * 0.5f) with { Y = 0.65f },
            Direction = new Vector3(1f, 0.06f, 0.12f),
            Spread = debris ? 14f : 9f,
            InitialVelocityMin = debris ? 14f : 18f,
            InitialVelocityMax = debris ? 23f : 27f,
            Gravity = new Vector3(0f, debris ? -2f : 0.4f, 0f),
            ScaleMin = 0.55f,
            ScaleMax = 1.35f,
            AngularVelocityMin = debris ? -240f : -12f,
            AngularVelocityMax = debris ? 240f : 12f,
            Color = debris ? new Color(0.46f, 0.42f, 0.34f, 0.7f) : new Color(0.47f, 0.58f, 0.68f, 0.24f),
        };
        var ramp = new GradientTexture1D();
        ramp.Gradient = new Gradient
        {
            Offsets = new[] { 0f, 0.18f, 0.65f, 1f },
            Colors = new[] { new Color(1, 1, 1, 0f), Colors.White, new Color(1, 1, 1, 0.7f), new Color(1, 1, 1, 0f) },
        };
        material.ColorRamp = ramp;
        var particles = new GpuParticles3D
        {
            Name = debris ? "WindDebris" : "WindWisps",
            Amount = debris ? 12 : 48,
            Lifetime = debris ? 0.65f : 0.6f,
            Emitting = false,
            ProcessMaterial = material,
        };
        var mesh = new QuadMesh { Size = debris ? new Vector2(0.12f, 0.07f) : new Vector2(2.8f, 0.7f) };
        var meshMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            AlbedoTexture = debris ? null : MakeWispTexture(),
        };
        mesh.Material = meshMaterial;
        particles.DrawPass1 = mesh;
        particles.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // The visibility box pads the shape by 20 units each way on X, 10 on Z, and 3 below and 5
        // above on Y, so particles blown past the bridge end are not culled.
        particles.VisibilityAabb = new Aabb(-size / 2 - new Vector3(20, 3, 10), size + new Vector3(40, 8, 20));
        particles.Position = new Vector3(0, 0.6f, 0);
        parent.AddChild(particles);
        return particles;
    }

    private static Label3D MakeTag(Node3D parent, Vector3 size)
    {
        var label = new Label3D
        {
            Text = "SKYBRIDGE · CALM",
            FontSize = 40,
            PixelSize = 0.01f,
            OutlineSize = 10,
            Modulate = new Color("#7CFFB2"),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            Shaded = false,
        };
        label.Position = new Vector3(0, 3.2f, 0);
        parent.AddChild(label);
        return label;
    }

    public bool OnBridge(Vector3 p)
    {
        foreach (var (shape, _, _, _) in _bridges)
        {
            // The test runs in the shape's local space, so moved or rotated bridges use their own
            // axes. Example: a 4×1×20 box has extents 2, 0.5 and 10, and a point 2.3 above its
            // centre still counts because Y allows 2 extra units.
            var local = shape.GlobalTransform.AffineInverse() * p;
            var extents = ((BoxShape3D)shape.Shape).Size * 0.5f;
            if (Mathf.Abs(local.X) <= extents.X && Mathf.Abs(local.Y) <= extents.Y + 2f
                && Mathf.Abs(local.Z) <= extents.Z)
            {
                return true;
            }
        }

        return false;
    }

    public override void _PhysicsProcess(double delta)
    {
        var mission = MissionController.Current;
        // With no mission, or once it has finished, speeds are restored on every tick and the
        // phase cycle stays frozen.
        if (mission == null || mission.IsFinished)
        {
            Release();
            return;
        }

        var dt = (float)delta;
        _timer -= dt;
        // Only one phase change can happen per tick, and any overshoot below zero is discarded
        // when the next duration replaces the timer.
        if (_timer <= 0)
        {
            Advance();
        }

        if (Current != Phase.Gust || mission.Squad == null)
        {
            return;
        }

        foreach (var agent in mission.Squad.LivingAgents)
        {
            if (OnBridge(agent.GlobalPosition))
            {
                agent.EnvironmentSpeedMultiplier = GustSpeedMultiplier;
                // Damage is a rate: at the default of 8 per second and 60 ticks a second, each
                // tick deals about 0.133.
                agent.Health.ApplyDamage(DamagePerSecond * dt);
                _slowed.Add(agent);
            }
            else if (_slowed.Remove(agent))
            {
                agent.EnvironmentSpeedMultiplier = 1f;
            }
        }
    }

    private void Advance()
    {
        switch (Current)
        {
            case Phase.Calm:
                Current = Phase.Warning;
                _timer = WarningSeconds;
                Show("GUST INCOMING", new Color("#FF9E00"), false);
                AudioManager.Instance?.Play("ui_warning", -4, 0.03f, 0.05f);
                // Post-increment means the line plays while the count is 0 or 1, so only on the
                // first two warnings.
                if (_warnings++ < 2)
                {
                    EventBus.Lyra("Gust front coming in - get off the skybridges or brace for it!");
                }

                break;
            case Phase.Warning:
                Current = Phase.Gust;
                _timer = GustSeconds;
                GustsBlown++;
                Show("GALE", new Color("#FF1E42"), true);
                AudioManager.Instance?.Play("thunder", -6, 0.1f, 0.05f);
                break;
            // Reached from Gust; this stops the emitters and restores every agent the gust slowed.
            default:
                Current = Phase.Calm;
                _timer = CalmSeconds;
                Show("SKYBRIDGE · CALM", new Color("#7CFFB2"), false);
                Release();
                break;
        }
    }

    private void Show(string text, Color color, bool streaks)
    {
        foreach (var (_, wisps, gusts, tag) in _bridges)
        {
            wisps.Emitting = streaks;
            gusts.Emitting = streaks;
            tag.Text = text;
            tag.Modulate = color;
        }
    }

    private void Release()
    {
        // Agents freed since they were slowed are skipped, and the set is cleared either way.
        foreach (var agent in _slowed.Where(GodotObject.IsInstanceValid))
        {
            agent.EnvironmentSpeedMultiplier = 1f;
        }

        _slowed.Clear();
    }
}
