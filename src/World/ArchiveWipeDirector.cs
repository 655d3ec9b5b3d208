/*
 * Counts down a purge timer that starts once the "power" objective is complete and fails the
 * mission at zero unless the "wipe" objective completes first. While it runs, it raises critical
 * warnings at 90 and 30 seconds and rewrites the wipe objective's progress text about once per
 * second.
 */
using CortexZero.Core;
using Godot;

namespace CortexZero.World;

/// <summary>
/// Active race objective after power is restored. The archive purge gives the
/// power/archive/wipe loop a shared deadline.
/// </summary>
public partial class ArchiveWipeDirector : Node
{
    [Export] public float WipeSeconds { get; set; } = 240f;
    public float Remaining { get; private set; }
    public bool Running { get; private set; }
    private bool _started;
    private float _tick;
    private int _lastWarning = 5;

    public override void _Process(double delta)
    {
        var mission = MissionController.Current;
        if (mission == null || mission.IsFinished) return;
        // _started stays true, so finishing the wipe stops the countdown for good.
        if (mission.IsObjectiveComplete("wipe")) { Running = false; return; }
        if (!_started && mission.IsObjectiveComplete("power"))
        {
            _started = Running = true;
            Remaining = WipeSeconds;
            EventBus.Lyra($"The cleaners noticed the power. Archive purge in {WipeSeconds/60f:0} minutes. Shut down their eastern wipe uplink before exploring the archives.", "LYRA");
        }
        if (!Running) return;
        Remaining -= (float)delta;
        // Warning levels: for example, 240s gives 2, 85s gives 1 and 25s gives 0.
        int warning = Remaining <= 30f ? 0 : Remaining <= 90f ? 1 : 2;
        // _lastWarning starts at 5, so level 2 is recorded silently and each lower level notifies
        // once.
        if (warning < _lastWarning)
        {
            _lastWarning = warning;
            if (warning < 2) EventBus.Notify("archive_purge", $"Archive purge in {Mathf.CeilToInt(Remaining)} seconds. The wipe uplink is the priority!", "", "", LyraPriority.Critical, 20f);
        }
        // _tick starts at 0, so the progress text refreshes on the first running frame.
        if ((_tick -= (float)delta) <= 0f)
        {
            _tick = 1f;
            var objective = System.Linq.Enumerable.FirstOrDefault(mission.Objectives, o => o.Id == "wipe");
            if (objective != null) { objective.Progress = $"PURGE {Mathf.CeilToInt(Mathf.Max(0f,Remaining))}s"; EventBus.Instance.EmitSignal(EventBus.SignalName.ObjectivesChanged); }
        }
        // Remaining can go negative, which is why the progress text clamps it at zero.
        if (Remaining <= 0f) mission.EndMission(false, "The cleaners erased the Oracle archives. Stop the wipe uplink before recovering the sisters' records.");
    }
}
