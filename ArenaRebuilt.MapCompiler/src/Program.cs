/*
 * Reads the first argument as a command, dispatches the rest to a handler for version, compile,
 * audit, materialization, snapshot runs or self-test, and prints each handler's result as UTF-8
 * JSON on standard output. Handlers parse their own options with CommandLine.Parse and pass the
 * work to MapPipeline, MapStoreValidator, SnapshotRuntime or SelfTest. An exception thrown
 * anywhere under Run becomes a JSON error object on standard error with exit code 2. A completed
 * audit whose validation failed also exits 2, and other completed commands return 0.
 */
using System.Text;
using System.Linq;

namespace ArenaRebuilt.MapCompiler;

internal static class MapCompilerApplication
{
    private const string HelpText = "ArenaRebuilt.MapCompiler 0.9.0 Beta\n\nCommands:\n  compile\n    --source <validated Arena directory>\n    --runtime-root <directory containing the four source-built snapshot assemblies>\n    --stage <new transaction directory>\n    --runtime-registry <PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json>\n    --target-manifest <PUBLIC_HYDRATOR_CONTENT_MANIFEST.json>\n    --proof <new proof-fragment path beneath stage>\n    --result <new result path beneath stage>\n    --transaction-id <stable transaction identifier>\n    [--existing-empty-stage]\n\n    With --existing-empty-stage, the supplied stage must already exist and be\n    empty. Outputs are fixed to PrivateWork/map-compiler and PrivateWork/proofs.\n\n  audit-existing\n    --world-store <accepted world store> --quest-store <accepted quest store>\n    --runtime-registry <registry> --target-manifest <manifest> --result <new result>\n\n  materialize-existing\n    --world-store <accepted world store> --quest-store <accepted quest store>\n    --runtime-registry <registry> --target-manifest <manifest>\n    --stage <new stage> --proof <new proof beneath stage>\n    --result <new result beneath stage> --transaction-id <identifier>\n\n  run-snapshot --runtime-root <runtime> --role <July29|QuestAug1|R37|PostR46> -- <tool args>\n  self-test --output <new output directory>\n  version";
    public static int Run(string[] arguments)
    {
        try
        {
            // The help flags are matched only as the first argument and only in this exact case,
            // while command names are lowercased first.
            if (arguments.Length == 0 || arguments[0] is "--help" or "-h" or "help")
            {
                Console.WriteLine(HelpText);
                return 0;
            }
            // Lowercasing lets "Compile" and "COMPILE" reach the same handler, but an unknown
            // command is reported in its original spelling.
            var command = arguments[0].ToLowerInvariant();
            return command switch
            {
                "version" => Version(),
                "compile" => Compile(arguments[1..]),
                "audit-existing" => AuditExisting(arguments[1..]),
                "materialize-existing" => MaterializeExisting(arguments[1..]),
                "run-snapshot" => RunSnapshot(arguments[1..]),
                "self-test" => RunSelfTest(arguments[1..]),
                _ => throw new MapCompilerFailure($"COMMAND_UNKNOWN:{arguments[0]}"),
            };
        }
        catch (Exception error)
        {
            // Only the exception's type name and message are reported, and the exit code is the
            // same 2 that a failed audit returns.
            Print(new { schema = "ARENA_REBUILT_0_9_0_SELF_CONTAINED_MAP_COMPILER_ERROR_V01", status = "FAIL", error = error.GetType().Name, message = error.Message }, Console.Error);
            return 2;
        }
    }
    /// <summary>
    /// Assembly names are sorted ordinally so the printed list keeps the same order whatever order
    /// the dictionary holds them in.
    /// </summary>
    private static int Version() { Print(new { schema = "ARENA_REBUILT_0_9_0_SELF_CONTAINED_MAP_COMPILER_VERSION_V01", status = "PASS", compilerVersion = "0.9.0", compilerMaturity = "BETA", generator = "ARENA_REBUILT_SELF_CONTAINED_MAP_COMPILER_V01", snapshotAssemblies = SnapshotRuntime.RequiredAssemblies.Keys.OrderBy(x => x, StringComparer.Ordinal) }); return 0; }
    private static int Compile(string[] arguments)
    {
        var options = CommandLine.Parse(arguments);
        // Every option read through Required must be supplied, and --existing-empty-stage is the
        // only flag that takes no value.
        Print(MapPipeline.Compile(new MapCompileRequest(options.Required("--source"), options.Required("--runtime-root"), options.Required("--stage"), options.Required("--runtime-registry"), options.Required("--target-manifest"), options.Required("--proof"), options.Required("--result"), options.Required("--transaction-id"), options.HasSwitch("--existing-empty-stage"))));
        return 0;
    }

    private static int AuditExisting(string[] arguments)
    {
        var options = CommandLine.Parse(arguments);
        var registry = options.Required("--runtime-registry");
        var manifest = options.Required("--target-manifest");
        var validation = MapStoreValidator.Validate(registry, manifest, options.Required("--world-store"), options.Required("--quest-store"));
        var audit = validation.Evidence(registry, manifest);
        // The audit evidence is written before the exit code is chosen, so a failing audit still
        // leaves its result file.
        Safety.AtomicWriteNew(options.Required("--result"), Safety.JsonBytes(audit));
        Print(audit);
        return validation.Passed ? 0 : 2;
    }

    private static int MaterializeExisting(string[] arguments)
    {
        var options = CommandLine.Parse(arguments);
        var registry = options.Required("--runtime-registry");
        var manifest = options.Required("--target-manifest");
        var stage = options.Required("--stage");
        var proof = options.Required("--proof");
        var result = options.Required("--result");
        var validation = MapStoreValidator.Validate(registry, manifest, options.Required("--world-store"), options.Required("--quest-store"));
        // Materialization goes ahead only when validation has passed, so a failing store gets no
        // stage, proof or result.
        Safety.Require(validation.Passed, "EXISTING_MAP_STORE_VALIDATION_FAILED");
        var stagePath = Path.GetFullPath(stage);
        var resultPath = Path.GetFullPath(result);
        // Both paths are made absolute before the result is expressed relative to the stage. For
        // example, stage /w/s and result /w/s/out/r.json give out/r.json, and backslashes become
        // forward slashes before the check.
        Safety.PortableRelative(Path.GetRelativePath(stagePath, resultPath).Replace('\\', '/'), "MAP_RESULT_PATH");
        var evidence = MapStoreValidator.MaterializeValidated(validation, stage, proof, options.Required("--transaction-id"), registry, manifest);
        Safety.AtomicWriteNew(resultPath, Safety.JsonBytes(evidence));
        Print(evidence);
        return 0;
    }
    private static int RunSnapshot(string[] arguments)
    {
        // Only the first "--" splits the arguments. For example, "--runtime-root r --role R37 -- a
        // b c" parses the two options and hands a, b and c to the tool untouched.
        var separator = Array.IndexOf(arguments, "--");
        Safety.Require(separator >= 0, "RUN_SNAPSHOT_ARGUMENT_DELIMITER_REQUIRED");
        var options = CommandLine.Parse(arguments[..separator]);
        var toolArgs = arguments[(separator + 1)..];
        // The tool needs at least two arguments, and the first two, joined by a space, are echoed
        // as the command in the printed result.
        Safety.Require(toolArgs.Length >= 2, "RUN_SNAPSHOT_COMMAND_REQUIRED");
        SnapshotRuntime.Run(options.Required("--runtime-root"), options.Required("--role"), toolArgs);
        Print(new { schema = "ARENA_REBUILT_0_9_0_MAP_SNAPSHOT_COMMAND_RESULTS_V01", result = "PASS", role = options.Required("--role"), command = string.Join(' ', toolArgs.Take(2)) });
        return 0;
    }
    private static int RunSelfTest(string[] arguments) { Print(SelfTest.Run(CommandLine.Parse(arguments).Required("--output"))); return 0; }
    /// <summary>
    /// Serializes through Safety.JsonBytes and decodes the bytes as UTF-8 text, writing to standard
    /// output unless another writer is given.
    /// </summary>
    private static void Print(object value, TextWriter? writer = null) { (writer ?? Console.Out).Write(Encoding.UTF8.GetString(Safety.JsonBytes(value))); }
}

internal static class Program
{
    /// <summary>
    /// Run's return value becomes the process exit code.
    /// </summary>
    private static int Main(string[] arguments) => MapCompilerApplication.Run(arguments);
}
