// Stand-in for the Godot engine, written from the game's callers: SceneTree, its frame loop, timers and queues.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
    public new class MethodName : GodotObject.MethodName { }
}

public class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
        public static readonly StringName PhysicsFrame = "physics_frame";
        public static readonly StringName NodeAdded = "node_added";
    }
    public new class MethodName : MainLoop.MethodName
    {
        public static readonly StringName ChangeSceneToFile = "change_scene_to_file";
    }

    public delegate void NodeAddedEventHandler(Node node);
    public event NodeAddedEventHandler NodeAdded;

    /// <summary>The tree the host runs (Godot has one main loop).</summary>
    internal static SceneTree Current { get; private set; }

    private static readonly Queue<Action> _deferred = new();
    private static readonly List<Node> _deleteQueue = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private Node _pendingScene;
    private bool _hasPendingScene;

    public SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root" };
    }

    public Window Root { get; }
    public Node CurrentScene { get; set; }
    public bool Paused { get; set; }
    public bool AutoAcceptQuit { get; set; } = true;
    internal bool QuitRequested { get; private set; }
    internal int ExitCode { get; private set; }
    internal double PhysicsDelta { get; private set; }
    internal bool InPhysics { get; private set; }

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.NodeAdded) return base.RaiseGodotSignal(signal, args);
        NodeAdded?.Invoke(args[0].As<Node>());
        return true;
    }

    public void Quit(int exitCode = 0)
    {
        // This only records the request and the exit code, and nothing in this class stops the
        // frame loop, whereas Godot's quit ends the main loop after the current iteration.
        QuitRequested = true;
        ExitCode = exitCode;
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, InPhysics = processInPhysics, IgnoreScale = ignoreTimeScale };
        _timers.Add(t);
        return t;
    }

    public Tween CreateTween()
    {
        var t = new Tween();
        _tweens.Add(t);
        return t;
    }

    /// <summary>All nodes in the tree, in tree order.</summary>
    internal IEnumerable<Node> AllNodes()
    {
        yield return Root;
        foreach (var n in Root.Descendants()) yield return n;
    }

    public Array<Node> GetNodesInGroup(StringName group) => new(AllNodes().Where(n => n.IsInGroup(group)));
    public Node GetFirstNodeInGroup(StringName group) => AllNodes().FirstOrDefault(n => n.IsInGroup(group));

    public Error ChangeSceneToFile(string path)
    {
        var scene = ResourceLoader.Load<PackedScene>(path);
        if (scene == null) return Error.CantOpen;
        return ChangeSceneToPacked(scene);
    }

    public Error ChangeSceneToPacked(PackedScene packedScene)
    {
        var node = packedScene?.Instantiate();
        if (node == null) return Error.CantCreate;
        if (CurrentScene != null && IsInstanceValid(CurrentScene))
        {
            var old = CurrentScene;
            old.GetParent()?.RemoveChild(old);
            old.Free();
        }
        CurrentScene = null;
        _pendingScene = node;
        _hasPendingScene = true;
        return Error.Ok;
    }

    internal void OnNodeAdded(Node node) => EmitSignal(SignalName.NodeAdded, node);
    internal void OnNodeRemoved(Node node)
    {
        if (node == CurrentScene) CurrentScene = null;
    }

    // ---- queues ----
    internal static void Defer(Action action) => _deferred.Enqueue(action);
    internal static void QueueDelete(Node node) => _deleteQueue.Add(node);

    internal static void FlushDeferred()
    {
        while (_deferred.Count > 0)
            Guard(_deferred.Dequeue());
    }

    private static void FlushDeleteQueue()
    {
        while (_deleteQueue.Count > 0)
        {
            var batch = _deleteQueue.ToArray();
            _deleteQueue.Clear();
            foreach (var n in batch)
                if (IsInstanceValid(n)) Guard(n.Free);
        }
    }

    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.ReportException(e); }
    }

    // ---- the frame loop (host side) ----
    /// <summary>Enters root into the tree: _EnterTree top-down on everything, then _Ready bottom-up.</summary>
    internal void Start()
    {
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    /// <summary>One physics step then one idle step. delta is already scaled; unscaled is the raw step.</summary>
    internal void Iterate(double delta, double unscaled)
    {
        // Exactly one physics tick runs per call, unlike Godot, which runs zero or several physics
        // ticks per idle frame depending on elapsed time and the physics tick rate.
        PhysicsDelta = delta;
        InPhysics = true;
        EmitSignal(SignalName.PhysicsFrame);
        foreach (var n in Processing(physics: true)) Guard(() => n._PhysicsProcess(delta));
        foreach (var n in AllNodes().Where(n => n.CanProcess()).ToList()) Guard(() => n.EnginePhysicsProcess(delta));
        FlushDeferred();
        StepTimers(true, delta, unscaled);
        FlushDeleteQueue();
        InPhysics = false;

        EmitSignal(SignalName.ProcessFrame);
        FlushDeferred();
        foreach (var n in Processing(physics: false)) Guard(() => n._Process(delta));
        foreach (var n in AllNodes().Where(n => n.CanProcess()).ToList()) Guard(() => n.EngineProcess(delta));
        FlushDeferred();
        if (_hasPendingScene)
        {
            _hasPendingScene = false;
            Root.AddChild(_pendingScene);
            CurrentScene = _pendingScene;
            _pendingScene = null;
        }
        StepTimers(false, delta, unscaled);
        StepTweens(delta, unscaled);
        FlushDeleteQueue();
    }

    private List<Node> Processing(bool physics)
    {
        var list = AllNodes().Where(n => (physics ? n.IsPhysicsProcessing() : n.IsProcessing()) && n.CanProcess()).ToList();
        return list.OrderBy(n => n.ProcessPriority).ToList(); // stable: tree order within a priority
    }

    private void StepTimers(bool physics, double delta, double unscaled)
    {
        foreach (var t in _timers.Where(t => t.InPhysics == physics).ToArray())
        {
            if (Paused && !t.ProcessAlways) continue;
            t.TimeLeft -= t.IgnoreScale ? unscaled : delta;
            if (t.TimeLeft <= 1e-9) // sums of 1/60 steps land a hair above the mark
            {
                t.TimeLeft = 0;
                _timers.Remove(t);
                t.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
        }
    }

    private void StepTweens(double delta, double unscaled)
    {
        foreach (var t in _tweens.ToArray())
        {
            bool alive = false;
            Guard(() => alive = t.Step(delta, unscaled));
            if (!alive) _tweens.Remove(t);
        }
    }

    /// <summary>Leaves the tree (the main scene first, autoloads in reverse) and frees everything.</summary>
    internal void Finish()
    {
        if (Root.IsInsideTree()) Root.PropagateExitTree();
        FlushDeleteQueue();
        Root.Free();
    }

    /// <summary>Clears the static queues so a new tree starts clean.</summary>
    internal static void Reset()
    {
        _deferred.Clear();
        _deleteQueue.Clear();
        Current = null;
    }
}

public class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action Timeout;
    public double TimeLeft { get; set; }
    internal bool ProcessAlways, InPhysics, IgnoreScale;

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.Timeout) return base.RaiseGodotSignal(signal, args);
        Timeout?.Invoke();
        return true;
    }
}
