using System.Diagnostics;

namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// Runs the foundation tool, the snapshot assembly that carries out each build step. The runtime
/// root is the built foundation tool folder; its one assembly, the foundation project's own, serves
/// all four roles that the pipeline names. A step is started as "dotnet &lt;assembly&gt;
/// &lt;arguments&gt;" with its output captured, so tool output (which names source paths) stays
/// out of the compiler's log; a non-zero exit is a failure carrying the tool's message.
/// </summary>
internal static class SnapshotRuntime
{
    public static IReadOnlyDictionary<string, string[]> RequiredAssemblies { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["TesArenaRemake.Foundation.dll"] = ["July29", "QuestAug1", "R37", "PostR46"],
    };

    public static void ValidateRuntimeRoot(string runtimeRoot)
    {
        string root = Safety.ExistingDirectory(runtimeRoot, "RUNTIME_ROOT");
        foreach (string assembly in RequiredAssemblies.Keys)
            Safety.ExistingFile(Path.Combine(root, assembly), "SNAPSHOT_ASSEMBLY");
    }

    public static void Run(string runtimeRoot, string role, string[] arguments)
    {
        ValidateRuntimeRoot(runtimeRoot);
        string? assembly = RequiredAssemblies.FirstOrDefault(pair => pair.Value.Contains(role, StringComparer.Ordinal)).Key;
        Safety.Require(assembly is not null, "SNAPSHOT_ROLE_UNKNOWN:" + role);
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Path.GetFullPath(runtimeRoot), assembly!));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new MapCompilerFailure("SNAPSHOT_START_FAILED:" + role);
        // Both streams are drained at once, so a tool that fills one pipe cannot block on it.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        string message = error.Result.Trim() is { Length: > 0 } text ? text : output.Result.Trim();
        Safety.Require(process.ExitCode == 0,
            $"SNAPSHOT_COMMAND_FAILED:{role}:{string.Join(' ', arguments.Take(2))}:exit {process.ExitCode}:{message}");
    }
}
