using System.Diagnostics;
using FenviZa.ArenaRebuilt.Bootstrap;

// The launcher reads process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace FenviZa.ArenaRebuilt.Launcher.Tests;

/// <summary>Synthetic folders and launcher runs for the tests; no original game file is used.</summary>
internal static class LauncherTestFiles
{
    internal static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        return Directory.CreateDirectory(path).FullName;
    }

    /// <summary>A made-up install: a parent folder with an ARENA child holding a fake GLOBAL.BSA and one more file.</summary>
    internal static string MadeUpInstall()
    {
        string root = NewFolder();
        string arena = Directory.CreateDirectory(Path.Combine(root, "ARENA")).FullName;
        File.WriteAllText(Path.Combine(arena, "GLOBAL.BSA"), "not the original archive");
        File.WriteAllText(Path.Combine(arena, "START.MIF"), "not the original map");
        return root;
    }

    /// <summary>
    /// The receipt that validation would hand on for an install, built by the test itself because
    /// the made-up GLOBAL.BSA cannot pass the pinned check.
    /// </summary>
    internal static LauncherValidatedSourceReceiptV01 ReceiptFor(string root)
    {
        string arena = Path.Combine(root, "ARENA");
        string Hash(string name) => DirectSourcePreparation.Sha256IfPresent(Path.Combine(arena, name));
        return new LauncherValidatedSourceReceiptV01(root, arena, new string('a', 64), new string('b', 64),
            Hash("START.MIF"), Hash("GLOBAL.BSA"), Hash("ACD.EXE"), 2, 44);
    }

    /// <summary>
    /// A package root laid out as the README says: Runtime/ with the engine stand-in from stubs/.
    /// </summary>
    internal static string PackageWithEngine()
    {
        string package = NewFolder();
        string engine = Path.Combine(package, DirectSourcePreparation.EngineRelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(engine)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "ArenaUnity.x86_64"), engine);
        File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return package;
    }

    /// <summary>
    /// Starts the built launcher with no display, a fresh home and the given environment; with
    /// terminal, it runs on a pseudo-terminal (util-linux script) and receives one empty line.
    /// </summary>
    internal static (int ExitCode, string Output) RunLauncher(string home, string[] args, bool terminal = false, params (string Name, string Value)[] environment)
    {
        string launcher = Path.Combine(AppContext.BaseDirectory, "ArenaUnityLauncher");
        ProcessStartInfo start = new(terminal ? "script" : launcher)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (terminal)
        {
            foreach (string value in new[] { "-qec", launcher, "/dev/null" }) start.ArgumentList.Add(value);
        }
        else
        {
            foreach (string value in args) start.ArgumentList.Add(value);
        }
        foreach (string name in new[] { "DISPLAY", "WAYLAND_DISPLAY", "TES_ARENA_DIR" }) start.Environment.Remove(name);
        start.Environment["HOME"] = home;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        start.Environment["XDG_CACHE_HOME"] = Path.Combine(home, "cache");
        foreach ((string name, string value) in environment) start.Environment[name] = value;
        using Process process = Process.Start(start)!;
        process.StandardInput.WriteLine();
        process.StandardInput.Close();
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "the launcher did not exit");
        return (process.ExitCode, output + error.Result);
    }
}
