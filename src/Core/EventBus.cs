/*
 * A scene-tree singleton that relays gameplay events as Godot signals, and most static helpers do
 * nothing while no instance is in the tree. Voice lines pass through a notification policy that
 * can drop them by family, incident, state, priority and cooldown. That policy is timed by a clock
 * advanced each frame. Its memory is reset whenever the current scene changes. Each accepted line
 * is emitted twice: as a detailed notification signal and as a plain transmission signal.
 */
using Godot;
using CortexZero.World;

namespace CortexZero.Core;

public partial class EventBus : Node
{
    public static EventBus Instance { get; private set; }
    /// <summary>
    /// Instance id of the scene the policy's state belongs to, or zero when there is no current
    /// scene.
    /// </summary>
    private ulong _notificationScene;
    /// <summary>
    /// Clock for the policy, advanced with unscaled frame time so cooldowns don't follow the game's
    /// time scale.
    /// </summary>
    private double _notificationTime;

    [Signal] public delegate void NoiseEmittedEventHandler(Vector3 position, float radius, int faction, bool isGunfire);
    [Signal] public delegate void AlarmRaisedEventHandler(Vector3 position, Node3D suspect);
    [Signal] public delegate void AlarmLevelChangedEventHandler(int level);
    [Signal] public delegate void LyraTransmissionEventHandler(string speaker, string text, string recipient);
    [Signal] public delegate void LyraNotificationEventHandler(string speaker, string text, string recipient, int priority, string key);
    [Signal] public delegate void ObjectivesChangedEventHandler();
    [Signal] public delegate void ObjectiveCompletedEventHandler(string id, string text);
    [Signal] public delegate void EntityNeutralizedEventHandler(Node3D entity, int faction, bool lethal);
    [Signal] public delegate void TargetOverriddenEventHandler(Node3D target);
    [Signal] public delegate void MissionEndedEventHandler(bool success, string reason);

    private readonly LyraNotificationPolicy _notifications = new();
    public override void _EnterTree() => Instance = this;

    public override void _Process(double delta)
    {
        _notificationTime += TimeScaleController.UnscaledDelta;
    }

    private void Publish(string text, string speaker, string recipient, LyraPriority priority,
        string family = "", string incident = "", string state = "", float cooldown = 20.0f)
    {
        ulong scene = GetTree().CurrentScene?.GetInstanceId() ?? 0UL;
        // Loading a different scene clears the policy's memory before it judges this line.
        if (scene != _notificationScene) { _notificationScene = scene; _notifications.Reset(); }
        if (!_notifications.Accept(family, incident, state, priority, _notificationTime, cooldown)) return;
        // The key is empty for lines without a family, such as those from Lyra(); otherwise family
        // "spotted" with incident "3,-1" gives "spotted:3,-1".
        string key = string.IsNullOrEmpty(family) ? "" : family + ":" + incident;
        EmitSignal(SignalName.LyraNotification, speaker, text, recipient, (int)priority, key);
        EmitSignal(SignalName.LyraTransmission, speaker, text, recipient);
    }

    public static void EmitNoise(Vector3 position, float radius, Faction faction, bool isGunfire = false) =>
        Instance?.EmitSignal(SignalName.NoiseEmitted, position, radius, (int)faction, isGunfire);

    public static void RaiseAlarm(Vector3 position, Node3D suspect = null) =>
        Instance?.EmitSignal(SignalName.AlarmRaised, position, suspect);

    /// <summary>
    /// Plain lines use Instruction priority with an empty family, incident and state.
    /// </summary>
    public static void Lyra(string text, string speaker = "LYRA", string recipient = "") =>
        Instance?.Publish(text, speaker, recipient, LyraPriority.Instruction);

    public static void Notify(string family, string text, string incident = "",
        string state = "", LyraPriority priority = LyraPriority.Tactical,
        float cooldown = 20.0f, string recipient = "") =>
        Instance?.Publish(text, "LYRA", recipient, priority, family, incident, state, cooldown);

    /// <summary>
    /// Without an encounter at the position, positions are grouped into 24-unit cells on X and Z.
    /// For example, (50, 0, -10) gives "2,-1", since 50/24 floors to 2 and -10/24 floors to -1.
    /// </summary>
    public static string IncidentAt(Vector3 position)
    {
        var encounter = MissionController.Current?.EncounterAt(position);
        return encounter?.EncounterId ??
            $"{Mathf.FloorToInt(position.X / 24f)},{Mathf.FloorToInt(position.Z / 24f)}";
    }

    /// <summary>
    /// Records the tip as seen and saves before speaking, so this returns true only the first time
    /// for each id. The spoken line can still be dropped by the policy.
    /// </summary>
    public static bool TeachOnce(string id, string text, string recipient = "")
    {
        var seen = GameManager.Instance.State.SeenTips;
        var key = "lyra_notice_" + id;
        if (seen.Contains(key)) return false;
        seen.Add(key);
        SaveSystem.Instance.Save(GameManager.Instance.State);
        Lyra(text, recipient: recipient);
        return true;
    }

    public static void CommandRejected() => AudioManager.Instance?.PlayCommandError();
    public static void Neutralized(Node3D entity, Faction faction, bool lethal) =>
        Instance?.EmitSignal(SignalName.EntityNeutralized, entity, (int)faction, lethal);
}
