// Does the engine's part (what `godot --headless` would): reads project.godot, passes the game args after "--",
// adds the autoloads, asks for the main scene and runs frames on a 60 Hz game clock on the Godot stand-in.
// Usage: dotnet run --project stubs/Runner -- [--quit-after FRAMES] [-- GAME ARGS]
using System;
using System.IO;
using System.Linq;
using Godot.StandIn;

namespace CortexZero.Runner;

public static class Program
{
    public static int Main(string[] args)
    {
        int split = Array.IndexOf(args, "--");
        var own = split < 0 ? args : args[..split];
        Host.UserArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
        int quitAfter = -1;
        int at = Array.IndexOf(own, "--quit-after");
        if (at >= 0 && at + 1 < own.Length) quitAfter = int.Parse(own[at + 1]);

        var project = FindProject();
        if (project == null) { Console.Error.WriteLine("project.godot not found in this folder or above it."); return 1; }
        Host.LoadProject(project);
        var name = Godot.ProjectSettings.GetSetting("application/config/name", "CortexZero").AsString();
        Host.UserRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", name);

        Host.CreateTree();
        Host.AddAutoloads();
        Host.AddMainScene();
        Host.Start();
        int code = Host.Run(quitAfter);
        Host.Reset();
        return code;
    }

    /// <summary>project.godot in the current folder or the nearest one above it.</summary>
    private static string FindProject()
    {
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
        {
            var file = Path.Combine(dir.FullName, "project.godot");
            if (File.Exists(file)) return file;
        }
        return null;
    }
}
