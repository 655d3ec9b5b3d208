// Stand-in for the Godot engine: the host side that Godot has no public API for (not Godot API).
// Used only by the runner and the tests: paths, project.godot, user args, the tree with its autoloads, frame steps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot.StandIn;

public static class Host
{
    private static StandInSynchronizationContext _context;
    private static SynchronizationContext _previousContext;

    /// <summary>The folder res:// maps to (the project folder).</summary>
    public static string ResRoot { get => ProjectSettings.ResRoot; set => ProjectSettings.ResRoot = value; }
    /// <summary>The folder user:// maps to; created when set.</summary>
    public static string UserRoot { get => ProjectSettings.UserRoot; set { ProjectSettings.UserRoot = value; Directory.CreateDirectory(value); } }
    /// <summary>The arguments after "--" (OS.GetCmdlineUserArgs). Set before game types are touched.</summary>
    public static string[] UserArgs { get => OS.UserArgs; set => OS.UserArgs = value ?? Array.Empty<string>(); }

    public static SceneTree Tree { get; private set; }
    public static bool QuitRequested => Tree?.QuitRequested == true;
    public static int ExitCode => Tree?.ExitCode ?? 0;
    /// <summary>Exceptions that escaped game callbacks (printed as ERROR lines, as Godot does).</summary>
    public static IReadOnlyList<Exception> Errors => Engine.Errors;
    /// <summary>Every line printed through GD (stdout and stderr), in order.</summary>
    public static List<string> Output { get; } = new();

    /// <summary>Reads project.godot into ProjectSettings and InputMap; ResRoot becomes its folder.</summary>
    public static void LoadProject(string projectFile)
    {
        ResRoot = Path.GetDirectoryName(Path.GetFullPath(projectFile));
        ProjectSettings.LoadProject(projectFile);
    }

    /// <summary>Creates the SceneTree with its root Window and installs the frame loop's SynchronizationContext.</summary>
    public static SceneTree CreateTree()
    {
        GD.Out = line => { Output.Add(line); Console.WriteLine(line); };
        GD.Err = line => { Output.Add(line); Console.Error.WriteLine(line); };
        _previousContext = SynchronizationContext.Current;
        _context = new StandInSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(_context);
        Tree = new SceneTree();
        return Tree;
    }

    /// <summary>Adds the [autoload] entries of project.godot under root, in order (call before Start).</summary>
    public static void AddAutoloads()
    {
        foreach (var (name, value) in ProjectSettings.All.Where(p => p.Key.StartsWith("autoload/")).ToList())
        {
            var path = value.AsString().TrimStart('*');
            Node node = path.EndsWith(".cs")
                ? ResourceLoader.ScriptType(path) is { } type ? (Node)Activator.CreateInstance(type) : null
                : ResourceLoader.Load<PackedScene>(path)?.Instantiate();
            if (node == null) { GD.PushError($"Failed to instantiate an autoload, can't load from path: {path}."); continue; }
            node.Name = name["autoload/".Length..];
            Tree.Root.AddChild(node);
        }
    }

    /// <summary>Adds application/run/main_scene as the current scene; false (with one line) when it can't be loaded.</summary>
    public static bool AddMainScene()
    {
        var path = ProjectSettings.GetSetting("application/run/main_scene", "").AsString();
        if (!ResourceLoader.Exists(path)) { GD.PrintErr($"Main scene \"{path}\" is missing; the autoloads run without it."); return false; }
        var scene = ResourceLoader.Load<PackedScene>(path)?.Instantiate();
        if (scene == null) return false;
        Tree.Root.AddChild(scene);
        Tree.CurrentScene = scene;
        return true;
    }

    /// <summary>Lets root enter the tree: _EnterTree top-down on every node, then _Ready bottom-up.</summary>
    public static void Start()
    {
        Tree.Start();
        _context.Drain();
    }

    /// <summary>Runs frames on the fixed game clock (one physics and one idle step each, Engine.TimeScale applied).</summary>
    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames && !QuitRequested; i++)
        {
            double step = 1.0 / Math.Max(1, Engine.PhysicsTicksPerSecond);
            Engine.ProcessFrames++;
            Time.Usec += (ulong)(step * 1_000_000);
            Tree.Iterate(step * Engine.TimeScale, step);
            _context.Drain();
        }
    }

    /// <summary>Steps until the game quits or maxFrames have run (negative: no limit); returns the exit code.</summary>
    public static int Run(int maxFrames = -1)
    {
        for (int n = 0; !QuitRequested && (maxFrames < 0 || n < maxFrames); n++) Step();
        return QuitRequested ? ExitCode : 0;
    }

    /// <summary>Makes ResourceLoader/GD.Load return a scene built in code for this path (there are no .tscn files).</summary>
    public static void RegisterScene(string path, Func<Node> factory) => ResourceLoader.Scenes[path] = factory;

    /// <summary>The tree leaves (main scene first, autoloads in reverse), everything is freed, every static of the
    /// stand-in is reset (each class's internal static Reset()), and the previous SynchronizationContext returns.</summary>
    public static void Reset()
    {
        if (Tree != null)
        {
            try { Tree.Finish(); } catch (Exception e) { GD.ReportException(e); }
            _context?.Drain();
        }
        Tree = null;
        foreach (var type in typeof(Host).Assembly.GetTypes())
            type.GetMethod("Reset", BindingFlags.Static | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(null, null);
        Output.Clear();
        if (_context != null) SynchronizationContext.SetSynchronizationContext(_previousContext);
        _context = null;
    }
}

/// <summary>Single-threaded context: continuations posted by async game code run during the frame steps.</summary>
internal sealed class StandInSynchronizationContext : SynchronizationContext
{
    private readonly Queue<(SendOrPostCallback, object)> _queue = new();

    public override void Post(SendOrPostCallback d, object state) { lock (_queue) _queue.Enqueue((d, state)); }
    public override void Send(SendOrPostCallback d, object state) => d(state);
    public override SynchronizationContext CreateCopy() => this;

    internal void Drain()
    {
        while (true)
        {
            (SendOrPostCallback d, object state) item;
            lock (_queue) { if (_queue.Count == 0) return; item = _queue.Dequeue(); }
            SceneTree.Guard(() => item.d(item.state));
        }
    }
}
