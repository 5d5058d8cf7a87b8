/*
 * Runs the built launcher as a child process through RunLauncher, with a fresh home folder each
 * time, and checks its exit code and combined output. The cases cover the help text, refusal of a
 * made-up install with exit code 3, the terminal prompt when no source is given, and whether
 * TES_ARENA_DIR or the saved source file is used.
 */
using static FenviZa.ArenaRebuilt.Launcher.Tests.LauncherTestFiles;

namespace FenviZa.ArenaRebuilt.Launcher.Tests;

public sealed class ConsoleLauncherTests
{
    [Fact]
    public void HelpPrintsTheUsage()
    {
        var (exitCode, output) = RunLauncher(NewFolder(), ["--help"]);

        Assert.Equal(0, exitCode);
        Assert.Contains("ArenaUnityLauncher [--source PATH] [--choose-source] [--validate-only]", output);
    }

    [Fact]
    public void ValidateOnlyRefusesAMadeUpFolder()
    {
        string install = MadeUpInstall();

        var (exitCode, output) = RunLauncher(NewFolder(), ["--validate-only", "--source", install]);

        Assert.Equal(3, exitCode);
        Assert.Contains("validating GLOBAL.BSA", output);
        // The install is passed as its parent folder, yet the message names its ARENA child, so
        // the launcher resolves the source to the folder holding GLOBAL.BSA.
        Assert.Contains("Arena Unity could not start: GLOBAL.BSA in " + Path.Combine(install, "ARENA") + " is not the supported original", output);
        Assert.DoesNotContain("PASS", output);
    }

    [Fact]
    public void WithNoSourceAndNoDisplayThePromptAppearsAndAnEmptyAnswerExits()
    {
        // With terminal set, RunLauncher passes no launcher arguments and sends one empty line, so
        // the prompt gets an empty answer.
        var (exitCode, output) = RunLauncher(NewFolder(), [], terminal: true);

        Assert.Equal(0, exitCode);
        Assert.Contains("Original Arena folder: ", output);
        Assert.DoesNotContain("validating", output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TesArenaDirOrElseTheSavedSourceIsValidated(bool fromEnvironment)
    {
        string home = NewFolder(), install = MadeUpInstall();
        string saved = Path.Combine(home, "config", "FenviZa", "Arena Rebuilt", "arena-linux-launcher-source-v01.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        // When the variable is under test, the saved file points at an empty folder, so a message
        // naming the install shows that the variable was used; otherwise the saved path is used
        // despite its trailing newline.
        File.WriteAllText(saved, (fromEnvironment ? NewFolder() : install) + "\n");

        var (exitCode, output) = fromEnvironment
            ? RunLauncher(home, ["--validate-only"], false, ("TES_ARENA_DIR", install))
            : RunLauncher(home, ["--validate-only"]);

        Assert.Equal(3, exitCode);
        Assert.Contains("GLOBAL.BSA in " + Path.Combine(install, "ARENA"), output);
    }
}
