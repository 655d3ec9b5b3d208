/*
 * A civilian contact that the Cipher agent, concealed and carrying a persuadertron, persuades by
 * channeling on it. Channeling adds progress and refreshes a grace timer that _Process drains,
 * wiping progress once channeling lapses. At full progress the scene's persuadertron system is
 * asked to override the neural child. OnNeuralOverride marks the contact done, relabels it and
 * prepares the director's stop.
 */
using CortexZero.Core;
using CortexZero.Persuadertron;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

public partial class PaperGhostsContact : StaticBody3D, IInteractable, IOverridable
{
    public PaperGhostsDirector Director { get; set; }
    public int StopIndex { get; set; }
    /// <summary>
    /// Set this before _Ready, which bakes it into the label text.
    /// </summary>
    public string ContactName { get; set; } = "VENDOR";
    public bool IsOverridden { get; private set; }
    public float Progress { get; private set; }
    public string Prompt => "PERSUADE " + ContactName + " · CIPHER / 1 BANDWIDTH";
    public Vector3 InteractionPoint => GlobalPosition + Vector3.Right * 1.5f + Vector3.Back * 3f;
    public float InteractionRange => 2f;
    private float _channelGrace;
    private Label3D _label;
    private NeuralOverrideTarget _neural;

    public override void _Ready()
    {
        CollisionLayer = 1 << 4;
        AddChild(new CollisionShape3D { Shape = new CapsuleShape3D { Radius = .3f, Height = 1.7f }, Position = Vector3.Up * .85f });
        BlenderAssets.Add(this, "characters/civilians/civilian_worker");
        _neural = new NeuralOverrideTarget { Name = nameof(NeuralOverrideTarget), BandwidthCost = 1 };
        AddChild(_neural);
        _label = PaperGhostsDirector.WorldLabel(this, ContactName + " · CIPHER", Vector3.Up * 2.4f, new Color("#00F0FF"));
        AddToGroup("interactables");
    }

    public bool CanInteract(EnforcerAgent agent) => !IsOverridden && !Director.CaseSecured && agent.IsAlive && agent.Callsign == "Cipher" && agent.Loadout.Exists(w => w.IsPersuadertron) && agent.CurrentStance == AgentStance.LowProfileConcealed;

    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        if (!CanInteract(agent)) return true;
        // A blocked sightline returns without refreshing the grace timer, so progress resets after
        // a quarter second of obstruction.
        if (!PhysicsUtil.Clear(GetWorld3D().DirectSpaceState, agent.AimPoint, GlobalPosition + Vector3.Up, 1u)) return false;
        _channelGrace = .25f;
        // At multiplier 1 progress rises by a quarter per second, so a full channel takes four
        // seconds; a multiplier of 2 halves that.
        Progress += delta * agent.HackSpeedMultiplier / 4f;
        if (Progress < 1f) return false;
        Progress = 0;
        // Progress is reset and true returned even when no persuadertron system is found, in which
        // case no override is attempted.
        if (GetTree().GetFirstNodeInGroup("persuadertron") is PersuadertronSystem system) system.TryOverrideTarget(_neural, agent, out _);
        return true;
    }

    public void OnNeuralOverride(EnforcerAgent operatorAgent)
    {
        IsOverridden = true;
        _label.Text = ContactName + " · DISTRACTION READY";
        Director.PrepareStop(StopIndex);
    }
    public void ApplyMemoryFlash(float seconds) { }
    public override void _Process(double delta)
    {
        _channelGrace -= (float)delta;
        if (_channelGrace <= 0) Progress = 0;
    }
}
