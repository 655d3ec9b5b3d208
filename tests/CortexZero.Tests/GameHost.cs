using Godot;
using Godot.StandIn;
using Xunit;

// The stand-in engine has one scene tree and static state, as Godot does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CortexZero.Tests;

/// <summary>
/// Starts the game on the engine stand-in as the runner does: project.godot from the repository, a fresh
/// temporary user:// folder, the game args, the autoloads in project order. Dispose leaves the tree and resets
/// the stand-in so the next test starts clean.
/// </summary>
public sealed class GameHost : IDisposable
{
    private readonly string _userDir;

    public SceneTree Tree => Host.Tree;
    public Window Root => Host.Tree.Root;
    public string UserDir => _userDir;

    private GameHost(bool autoloads, string[] gameArgs)
    {
        Host.Reset();
        _userDir = Path.Combine(Path.GetTempPath(), "cortexzero-tests", Guid.NewGuid().ToString("N"));
        Start(autoloads, gameArgs);
    }

    private void Start(bool autoloads, string[] gameArgs)
    {
        Host.LoadProject(Path.Combine(RepoRoot(), "project.godot"));
        Host.UserRoot = _userDir;
        Host.UserArgs = gameArgs;
        Host.CreateTree();
        if (autoloads) Host.AddAutoloads();
        Host.Start();
    }

    /// <summary>Quits and starts the game again with the autoloads on the same user:// folder (saves and settings kept).</summary>
    public void Restart(params string[] gameArgs)
    {
        Host.Reset();
        Start(true, gameArgs);
    }

    /// <summary>The autoloads of project.godot, started as the engine starts them (no main scene: there are none).</summary>
    public static GameHost Boot(params string[] gameArgs) => new(true, gameArgs);

    /// <summary>An empty tree (root only) with project settings and input actions loaded.</summary>
    public static GameHost Empty() => new(false, Array.Empty<string>());

    /// <summary>Adds a node under the parent (root by default), as a scene would hold it.</summary>
    public T Add<T>(T node, Node? parent = null) where T : Node
    {
        (parent ?? Root).AddChild(node);
        return node;
    }

    /// <summary>Runs frames on the 60 Hz game clock.</summary>
    public void Step(int frames = 1) => Host.Step(frames);

    /// <summary>Runs frames for the given game seconds.</summary>
    public void Seconds(double seconds) => Host.Step((int)Math.Ceiling(seconds * 60));

    public IReadOnlyList<Exception> Errors => Host.Errors;

    public void Dispose()
    {
        Host.Reset();
        try { Directory.Delete(_userDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static string RepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        throw new FileNotFoundException("project.godot not found above " + AppContext.BaseDirectory);
    }
}
