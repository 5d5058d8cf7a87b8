/*
 * Runs the compiler's run-snapshot and compile commands against the foundation tool built beside
 * the tests, using a small Arena folder made in a temporary root. MadeUpArena writes a GLOBAL.BSA
 * archive holding a minimal TEST.MIF and its TEST.INF, next to a zero-filled CITYDATA.65 of the
 * decoder's length. Message reads the message field from the JSON error that a failing run prints
 * on standard error.
 */
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using static ArenaRebuilt.MapCompiler.Tests.MapCompilerTestFiles;

namespace ArenaRebuilt.MapCompiler.Tests;

/// <summary>
/// The compiler runs the real foundation tool: the foundation project is referenced, so the built
/// tool (TesArenaRemake.Foundation.dll with its runtimeconfig) sits beside the tests and that folder
/// is the runtime root.
/// </summary>
public sealed class FoundationToolRunTests
{
    private static readonly string ToolFolder = AppContext.BaseDirectory;

    /// <summary>
    /// A made-up Arena folder: GLOBAL.BSA holding a 4x4 one-level TEST.MIF (header and INFO tag only)
    /// and its scrambled TEST.INF, beside a CITYDATA.65 of the original's length.
    /// </summary>
    private static string MadeUpArena(string root)
    {
        // A tag is its four ASCII letters, then a 16-bit payload length in machine byte order,
        // then the payload; LEVL nests an INFO tag naming TEST.INF with a closing NUL.
        static byte[] Tag(string name, byte[] payload) => [.. Encoding.ASCII.GetBytes(name), .. BitConverter.GetBytes((ushort)payload.Length), .. payload];
        byte[] mif = [.. Tag("MHDR", [0, 1, .. new byte[16], 0, 1, 0, 4, 0, 4, 0]), .. Tag("LEVL", Tag("INFO", Encoding.ASCII.GetBytes("TEST.INF\0")))];
        // Each byte is XORed with its position in the text.
        byte[] inf = Encoding.ASCII.GetBytes("@FLOORS\nFLOOR.IMG\n").Select((value, index) => (byte)(value ^ index)).ToArray();
        using var bsa = new MemoryStream();
        using (var writer = new BinaryWriter(bsa))
        {
            // The archive holds the file count, then the file bodies in order, then one table
            // entry per file in the same order: a 12-byte NUL-padded name, a 16-bit zero and the
            // 32-bit length.
            writer.Write((ushort)2);
            writer.Write(mif);
            writer.Write(inf);
            foreach (var (name, length) in new[] { ("TEST.MIF", mif.Length), ("TEST.INF", inf.Length) })
            {
                writer.Write(Encoding.ASCII.GetBytes(name.PadRight(12, '\0')));
                writer.Write((ushort)0);
                writer.Write((uint)length);
            }
        }
        string arena = Directory.CreateDirectory(Path.Combine(root, "arena")).FullName;
        File.WriteAllBytes(Path.Combine(arena, "GLOBAL.BSA"), bsa.ToArray());
        // Only the length matches FileLength; every byte is zero.
        File.WriteAllBytes(Path.Combine(arena, "CITYDATA.65"), new byte[ArenaCityData65DecoderV01.FileLength]);
        return arena;
    }

    private static string Message(string error) => JsonDocument.Parse(error).RootElement.GetProperty("message").GetString()!;

    [Fact]
    public void RunSnapshotRunsTheFoundationToolAndPrintsPass()
    {
        string root = NewFolder();
        string catalog = Path.Combine(root, "catalog.json");

        // The words after -- form the foundation tool's own command line.
        var (exitCode, output, error) = RunCompiler("run-snapshot", "--runtime-root", ToolFolder, "--role", "PostR46", "--",
            "catalog", "build", "--source-root", MadeUpArena(root), "--output", catalog);

        Assert.True(exitCode == 0, error);
        JsonElement result = JsonDocument.Parse(output).RootElement;
        Assert.Equal(("PASS", "catalog build"), (result.GetProperty("result").GetString(), result.GetProperty("command").GetString()));
        // The catalog's first record is the one MIF in the archive.
        Assert.Equal("TEST.MIF", ReadJson(catalog).GetProperty("records")[0].GetProperty("mif_name").GetString());
    }

    [Fact]
    public void RunSnapshotRefusesAnUnknownRoleAndAMissingDelimiter()
    {
        // July30 is not an accepted role, and the second call leaves out the -- delimiter.
        var unknownRole = RunCompiler("run-snapshot", "--runtime-root", ToolFolder, "--role", "July30", "--", "catalog", "build");
        var noDelimiter = RunCompiler("run-snapshot", "--runtime-root", ToolFolder, "--role", "PostR46", "catalog", "build");

        Assert.Equal((2, "SNAPSHOT_ROLE_UNKNOWN:July30"), (unknownRole.ExitCode, Message(unknownRole.Error)));
        Assert.Equal((2, "RUN_SNAPSHOT_ARGUMENT_DELIMITER_REQUIRED"), (noDelimiter.ExitCode, Message(noDelimiter.Error)));
    }

    [Fact]
    public void CompileOnAMadeUpFolderStopsAtTheFirstOriginalFilePinAndLeavesTheSourceUnchanged()
    {
        string root = NewFolder();
        string arena = MadeUpArena(root);
        var stores = WriteStores(root);
        string stage = Path.Combine(root, "stage");
        // Every source file's bytes are recorded so the test can show that compile changed nothing
        // in the source folder.
        var before = Directory.GetFiles(arena).ToDictionary(path => path, File.ReadAllBytes);

        var (exitCode, output, error) = RunCompiler("compile", "--source", arena, "--runtime-root", ToolFolder, "--stage", stage,
            "--runtime-registry", stores.Registry, "--target-manifest", stores.Manifest, "--proof", Path.Combine(stage, "PROOF.json"),
            "--result", Path.Combine(stage, "RESULT.json"), "--transaction-id", "TX-0001");

        // The three catalog builds pass; the settlement build stops at the CITYDATA.65 pin.
        Assert.Equal(2, exitCode);
        // Passing tool commands are counted by their MAP_SNAPSHOT_COMMAND_PASSED lines on standard
        // output.
        Assert.Equal(3, output.Split('\n').Count(line => line.Contains("MAP_SNAPSHOT_COMMAND_PASSED", StringComparison.Ordinal)));
        // The message names the role, the tool command, its exit code and the tool's exception.
        Assert.StartsWith("SNAPSHOT_COMMAND_FAILED:July29:settlement build:exit 1:InvalidDataException: Settlement compiler CITYDATA.65 identity mismatch.",
            Message(error));
        // The catalog written before the failure stays in the stage's private work folder, but no
        // result is written.
        Assert.True(File.Exists(Path.Combine(stage, "PrivateWork", "map-compiler", "catalogs", "ARENA_WORLD_MAP_SOURCE_CATALOG_V01.json")));
        Assert.False(File.Exists(Path.Combine(stage, "RESULT.json")));
        // The source holds the same file names, and each file the same bytes, as before the run.
        Assert.Equal(before.Keys.Order(), Directory.GetFiles(arena).Order());
        Assert.All(before, pair => Assert.Equal(pair.Value, File.ReadAllBytes(pair.Key)));
    }
}
