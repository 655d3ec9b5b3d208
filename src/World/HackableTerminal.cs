using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.Squad;
using Godot;

namespace CortexZero.World;

/// <summary>
/// A console an Enforcer channels. A finished hack completes ObjectiveId, says LyraLineOnHack,
/// emits Hacked and, with Action Signal, calls OnTerminalSignal on every ITerminalSignalReceiver
/// in the LinkGroup group (synchronously, inside the finishing ProgressInteraction).
/// </summary>
public partial class HackableTerminal : StaticBody3D, IInteractable
{
    [Signal] public delegate void HackedEventHandler(HackableTerminal terminal);

    [Export] public string DisplayName { get; set; } = "TERMINAL";
    /// <summary>Channel time at HackSpeedMultiplier 1.</summary>
    [Export] public float HackSeconds { get; set; } = 4f;
    /// <summary>Comma list of objectives that must be complete before the console opens.</summary>
    [Export] public string RequiresObjectives { get; set; } = "";
    [Export] public string ObjectiveId { get; set; } = "";
    /// <summary>Above 1, each console credits one part (by node name) of a shared objective.</summary>
    [Export] public int ObjectiveParts { get; set; } = 1;
    [Export] public string LyraLineOnHack { get; set; } = "";
    [Export] public TerminalAction Action { get; set; }
    [Export] public string LinkGroup { get; set; } = "";
    [Export] public bool Reusable { get; set; }
    [Export] public float CooldownSeconds { get; set; } = 20f;
    /// <summary>Only this agent may work the console ('' = anyone).</summary>
    [Export] public string RequiredCallsign { get; set; } = "";
    /// <summary>Consoles sharing a group advance only while every one of them is staffed.</summary>
    [Export] public string SyncGroup { get; set; } = "";
    /// <summary>Consoles sharing a group are alternatives: hacking one locks the rest.</summary>
    [Export] public string ExclusiveChoiceGroup { get; set; } = "";

    public bool IsUsed { get; private set; }
    public float Progress { get; private set; }
    public float CooldownRemaining { get; private set; }
    /// <summary>An operator worked it within the last quarter second, even if progress stalled.</summary>
    public bool IsChannelling => _channelGrace > 0f;
    public bool IsLocked =>
        RequiresObjectives.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(id => MissionController.Current?.IsObjectiveComplete(id) != true)
        || !string.IsNullOrEmpty(ExclusiveChoiceGroup) && Group(ExclusiveChoiceGroup).Any(t => t.IsUsed);

    public string Prompt => "HACK · " + DisplayName;
    /// <summary>The operator's spot, 1.2 m in front of the console.</summary>
    public Vector3 InteractionPoint => ToGlobal(new Vector3(0f, 0f, 1.2f));
    public float InteractionRange => 1f;

    /// <summary>"SYNC staffed/total · HOLDING" or "· NEEDS OPERATOR"; empty for a lone console.</summary>
    public string SyncStatus => string.IsNullOrEmpty(SyncGroup) ? "" :
        $"SYNC {Group(SyncGroup).Count(t => t.IsChannelling || t.IsUsed)}/{Group(SyncGroup).Count()} · " +
        (IsChannelling || IsUsed ? "HOLDING" : "NEEDS OPERATOR");

    private float _channelGrace;
    private Label3D _label = null!;

    public override void _Ready()
    {
        AddToGroup("interactables");
        if (!string.IsNullOrEmpty(SyncGroup)) AddToGroup(SyncGroup);
        if (!string.IsNullOrEmpty(ExclusiveChoiceGroup)) AddToGroup(ExclusiveChoiceGroup);
        // Layers 1 (solid) and 5 (pickable by the input router).
        CollisionLayer = 17;
        AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = new BoxShape3D { Size = new Vector3(0.9f, 1.4f, 0.6f) }, Position = Vector3.Up * 0.7f });
        _label = PaperGhostsDirector.WorldLabel(this, DisplayName, Vector3.Up * 1.9f, new Color("#00F0FF"));
    }

    public override void _Process(double delta)
    {
        _channelGrace -= (float)delta;
        CooldownRemaining = Mathf.Max(0f, CooldownRemaining - (float)delta);
    }

    public bool CanInteract(EnforcerAgent agent) =>
        agent.IsAlive && !IsLocked && (!IsUsed || Reusable) && CooldownRemaining <= 0f &&
        (string.IsNullOrEmpty(RequiredCallsign) || agent.Callsign == RequiredCallsign);

    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        if (!CanInteract(agent)) return true;
        _channelGrace = 0.25f;
        // A used console counts as staffed, so the set can finish after the first one completes.
        if (!string.IsNullOrEmpty(SyncGroup) && Group(SyncGroup).Any(t => !t.IsChannelling && !t.IsUsed)) return false;
        Progress += delta * agent.HackSpeedMultiplier / HackSeconds;
        if (Progress < 1f) return false;
        Complete();
        return true;
    }

    /// <summary>True when the cursor is over this console's floating name label.</summary>
    public bool HitTestLabel(Camera3D camera, Vector2 screenPos)
    {
        var at = _label.GlobalPosition;
        if (!_label.Visible || camera.IsPositionBehind(at)) return false;
        var centre = camera.UnprojectPosition(at);
        // The label's world size: about 0.6 em per glyph, one em tall.
        float em = _label.FontSize * _label.PixelSize;
        float halfWidth = (camera.UnprojectPosition(at + camera.GlobalBasis.X * (em * 0.3f * _label.Text.Length)) - centre).Length();
        float halfHeight = (camera.UnprojectPosition(at + camera.GlobalBasis.Y * (em * 0.5f)) - centre).Length();
        return Mathf.Abs(screenPos.X - centre.X) <= halfWidth && Mathf.Abs(screenPos.Y - centre.Y) <= halfHeight;
    }

    private void Complete()
    {
        IsUsed = true;
        Progress = 0f;
        if (Reusable) CooldownRemaining = CooldownSeconds;
        if (!string.IsNullOrEmpty(ObjectiveId) && MissionController.Current is { } mission)
        {
            if (ObjectiveParts > 1) mission.CompleteObjectivePart(ObjectiveId, Name, ObjectiveParts);
            else mission.CompleteObjective(ObjectiveId);
        }
        if (!string.IsNullOrEmpty(LyraLineOnHack)) EventBus.Lyra(LyraLineOnHack);
        AudioManager.Instance?.PlayAt("hack_done", GlobalPosition);
        EmitSignal(SignalName.Hacked, this);
        // A link group may also hold nodes that don't answer a signal, so each member is type-checked.
        if (Action == TerminalAction.Signal && !string.IsNullOrEmpty(LinkGroup))
            foreach (Node node in GetTree().GetNodesInGroup(LinkGroup))
                if (node is ITerminalSignalReceiver receiver) receiver.OnTerminalSignal(this);
    }

    private IEnumerable<HackableTerminal> Group(string group) =>
        GetTree().GetNodesInGroup(group).OfType<HackableTerminal>();
}
