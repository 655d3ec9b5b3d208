using System.Reflection;
using System.Runtime.Loader;
using CortexZero.Core;
using CortexZero.Hub;
using CortexZero.UI;
using Godot;
using Godot.StandIn;
using Xunit;
using FileAccess = Godot.FileAccess;

namespace CortexZero.Tests;

/// <summary>Jobs 2-5: the command line (GameManager._Ready); job 1 is in BootTests.</summary>
public class StartTests
{
    [Fact]
    public void Job02_MissionArgJumpsToMission()
    {
        using var game = GameHost.Boot("--mission=act1_m01");
        // The scene is registered after Boot but before any frame runs, so the jump resolves while
        // stepping.
        var mission = Screens.RegisterMission("act1_m01");
        game.Step(2);

        Assert.Same(mission, GameManager.Instance.ActiveMission);
        Assert.Equal("Mission", game.Tree.CurrentScene?.Name.ToString());
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void MissionArgIgnoresUnknownIdsAndWarnsOnUnplayable()
    {
        // Two cases are checked. An id that matches no mission is dropped with no warning line. A
        // known id with no registered scene (act1_m02 here) prints a warning and leaves both the
        // active mission and the current scene empty.
        using (var game = GameHost.Boot("--mission=act9_m99"))
        {
            game.Step(2);
            Assert.Null(GameManager.Instance.ActiveMission);
            Assert.DoesNotContain(Host.Output, l => l.StartsWith("WARNING:"));
        }
        using (var game = GameHost.Boot("--mission=act1_m02"))
        {
            game.Step(2);
            Assert.Null(GameManager.Instance.ActiveMission);
            Assert.Null(game.Tree.CurrentScene);
            Assert.Contains("WARNING: Mission act1_m02 has no playable scene in this build.", Host.Output);
        }
    }

    [Fact]
    public void Job03_IntroHubAndStoryReviewArgs()
    {
        using (var game = GameHost.Boot("--intro"))
        {
            Screens.RegisterIntro();
            game.Step(2);
            Assert.IsType<IntroController>(game.Tree.CurrentScene);
            Assert.Equal("NEW MERIDIAN · 2124", game.Tree.Find<Label>("Kicker").Text);
        }
        using (var game = GameHost.Boot("--hub"))
        {
            Screens.RegisterHub();
            Screens.RegisterCityHologram();
            game.Step(2);
            Assert.IsType<SanctuaryController>(game.Tree.CurrentScene);
            Assert.Equal(CampaignScreen.Hub, GameManager.Instance.State.CurrentScreen);
        }
        // Story review is a static flag that outlives the game host, so the finally block clears
        // it even when an assertion fails.
        try
        {
            using var game = GameHost.Boot();
            var gm = GameManager.Instance;
            gm.NewCampaign();
            // The save file written by NewCampaign is the baseline that proves review mode never
            // overwrites it.
            var saved = FileAccess.GetFileAsString(SaveSystem.SavePath);

            // Reviewing act1_m03 marks the two missions before it as completed and queues
            // act1_m02's outro as pending.
            game.Restart("--story-review=act1_m03");
            gm = GameManager.Instance;
            var outro = gm.GetMission("act1_m02");
            Screens.RegisterIntro();
            game.Step(2);

            Assert.True(GameManager.StoryReview);
            Assert.Equal(new[] { "act1_m01", "act1_m02" }, gm.State.CompletedMissions);
            Assert.Same(outro, gm.PendingOutro);
            // Each StoryOutro entry is split on "::", and its fourth field is the text expected in
            // the LyraText label.
            Assert.Equal(outro.StoryOutro[0].Split("::")[3], game.Tree.Find<Label>("LyraText").Text);
            // Save returns false during review, and the file contents stay equal to the baseline.
            Assert.False(SaveSystem.Instance.Save(gm.State));
            Assert.Equal(saved, FileAccess.GetFileAsString(SaveSystem.SavePath));

            // Loading the campaign afterwards leaves review, so its progress saves again.
            Assert.True(gm.LoadCampaign(SaveSystem.Instance.ActiveSlot));
            Assert.True(SaveSystem.Instance.Save(gm.State));
            Assert.Empty(game.Errors);
        }
        finally { EndStoryReview(); }
    }

    [Fact]
    public void Job04_GhostTouchUiAndDumpUiArgs()
    {
        // A fresh load of the game: TouchUiTranslation.IsTouch reads the command line once per process.
        using var run = new FreshProcess("--ghost", "--touch-ui", "--dump-ui");
        // GhostMode is read as a static from the fresh context's copy, and an agent created there
        // starts cloaked.
        Assert.True((bool)run.Static("CortexZero.Squad.EnforcerAgent", "GhostMode"));
        dynamic agent = run.New("CortexZero.Squad.EnforcerAgent");
        Assert.True((bool)agent.IsCloaked);
        Assert.True((bool)run.Static("CortexZero.UI.TouchUiTranslation", "IsTouch"));
        // Touch UI scales the root content by 1.3, compared to three decimal places.
        Assert.Equal(1.3f, (float)run.Tree.Root.ContentScaleFactor, 3);
        Assert.Equal("Tap a guard to attack", run.Translate("Click a guard to attack [Q]"));

        dynamic probe = run.New("Godot.Label");
        probe.Name = "DumpProbe";
        run.Tree.Root.AddChild(probe);
        // No dump line has named the probe after 170 frames. After 20 more (190 in total) it
        // appears, so the dump runs within that window.
        run.Step(170);
        Assert.DoesNotContain(run.Output, l => l.Contains("DumpProbe"));
        run.Step(20);
        // Dump lines start with two spaces, then the node name, its visibility and its rect.
        Assert.Contains(run.Output, l => l.StartsWith("  DumpProbe vis=True rect="));
        Assert.Empty(run.Errors);
    }

    [Fact]
    public void Job05_AutotestArgAddsDevAutopilot()
    {
        try
        {
            // The finally block puts DevTimeMultiplier and SkipBriefings back to 1 and false, so
            // later tests start from the defaults.
            using var game = GameHost.Boot("--autotest=m01");
            var pilot = Assert.Single(GameManager.Instance.GetChildren().OfType<DevAutopilot>());
            Assert.Equal("m01", pilot.Scenario);
            Assert.True(SaveSystem.IsAutotest);
            // After 30 frames the autopilot has tried to start act1_m01 and logged the
            // missing-scene warning, but it has not yet asked to quit.
            game.Step(30);
            Assert.Contains("WARNING: Mission act1_m01 has no playable scene in this build.", Host.Output);
            Assert.False(Host.QuitRequested);

            // With no mission scene the navmesh never bakes: the run fails on its 20 s wait and quits.
            game.Seconds(21);
            Assert.Contains(Host.Output, l => l.StartsWith("[autotest] AUTOTEST FAIL: System.TimeoutException: timed out waiting for navmesh bake"));
            Assert.True(Host.QuitRequested);
            Assert.Empty(game.Errors);
        }
        finally
        {
            TimeScaleController.DevTimeMultiplier = 1f;
            GameManager.SkipBriefings = false;
        }
    }

    /// <summary>Story review lasts for the rest of a run (a process); the next test starts without it.</summary>
    internal static void EndStoryReview() =>
        typeof(GameManager).GetProperty(nameof(GameManager.StoryReview))!.SetValue(null, false);

    /// <summary>
    /// The game and the stand-in loaded again in a load context of their own, booted with the autoloads as the
    /// runner does: what a new process started with these game args sees, statics included.
    /// </summary>
    private sealed class FreshProcess : AssemblyLoadContext, IDisposable
    {
        /// <summary>
        /// These are the copies loaded into this context, distinct from the test's own Godot and
        /// game types. Host calls go through reflection on _host for that reason.
        /// </summary>
        private readonly Assembly _game, _godot;
        private readonly Type _host;
        /// <summary>
        /// A unique folder under the temp path serves as the user directory, so saves from this run
        /// never touch another test's files. Dispose deletes it.
        /// </summary>
        private readonly string _userDir = Path.Combine(Path.GetTempPath(), "cortexzero-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The context is collectible so that Unload in Dispose can release the loaded copies.
        /// </summary>
        public FreshProcess(params string[] gameArgs) : base(isCollectible: true)
        {
            _godot = LoadFromAssemblyName(new AssemblyName("GodotSharp"));
            _game = LoadFromAssemblyName(new AssemblyName("CortexZero"));
            _host = _godot.GetType("Godot.StandIn.Host")!;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "project.godot"))) dir = dir.Parent;
            Call("LoadProject", Path.Combine(dir.FullName, "project.godot"));
            // UserRoot and UserArgs are set before the tree and autoloads are created, so anything
            // that reads them at startup sees this run's values.
            _host.GetProperty("UserRoot")!.SetValue(null, _userDir);
            _host.GetProperty("UserArgs")!.SetValue(null, gameArgs);
            Call("CreateTree");
            Call("AddAutoloads");
            Call("Start");
        }

        /// <summary>
        /// Only the two named assemblies are loaded fresh from the output folder. Returning null
        /// for any other name lets the default context supply it, so it is shared with the test.
        /// </summary>
        protected override Assembly Load(AssemblyName name) => name.Name is "GodotSharp" or "CortexZero"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

        private object Call(string method, params object[] args) => _host.GetMethod(method)!.Invoke(null, args);
        private Type Type(string name) => _game.GetType(name) ?? _godot.GetType(name)!;

        /// <summary>
        /// Tree is dynamic because its type comes from this context's Godot copy and cannot be cast
        /// to the test's Godot types. Output and Errors use core-library types, so they cast
        /// normally.
        /// </summary>
        public dynamic Tree => _host.GetProperty("Tree")!.GetValue(null)!;
        public IEnumerable<string> Output => (IEnumerable<string>)_host.GetProperty("Output")!.GetValue(null)!;
        public IEnumerable<Exception> Errors => (IEnumerable<Exception>)_host.GetProperty("Errors")!.GetValue(null)!;
        public void Step(int frames) => Call("Step", frames);
        public object Static(string type, string property) => Type(type).GetProperty(property)!.GetValue(null)!;
        public dynamic New(string type) => Activator.CreateInstance(Type(type))!;
        public string Translate(string text)
        {
            var stringName = Type("Godot.StringName");
            var message = Activator.CreateInstance(stringName, text);
            // TranslationServer.Translate is invoked with the message and a null context, and the
            // result is converted to a plain string.
            return Type("Godot.TranslationServer").GetMethod("Translate")!.Invoke(null, new[] { message, null })!.ToString()!;
        }

        public void Dispose()
        {
            // Host statics are reset before Unload. Deleting the user folder ignores IOException,
            // so cleanup never fails the test.
            Call("Reset");
            Unload();
            try { Directory.Delete(_userDir, true); } catch (IOException) { }
        }
    }
}
