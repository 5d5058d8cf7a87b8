/*
 * Checks source discovery and folder normalization directly on made-up folders, without starting
 * the launcher.
 */
using FenviZa.ArenaRebuilt.Tool;
using static FenviZa.ArenaRebuilt.Launcher.Tests.LauncherTestFiles;

namespace FenviZa.ArenaRebuilt.Launcher.Tests;

public sealed class DiscoveryTests
{
    [Fact]
    public void DiscoverKeepsOneCandidateForAFolderAndItsArenaChild()
    {
        Environment.SetEnvironmentVariable("TES_ARENA_DIR", null);
        string install = MadeUpInstall(), empty = NewFolder();

        // The root and its ARENA child collapse into one candidate kept under the first path, the
        // blank entry is dropped, and the empty folder stays as a candidate that is not a source
        // root, giving 2.
        SourceDiscoveryReport report = ArenaSourceDiscovery.Discover([install, Path.Combine(install, "ARENA"), " ", empty]);

        Assert.Equal("CANDIDATES_FOUND", report.Result);
        Assert.Equal(2, report.CandidateCount);
        Assert.Equal(new SourceCandidate("EXPLICIT_OR_MANUAL", install, Path.Combine(install, "ARENA"), true, "CANDIDATE_REQUIRES_EXACT_HASH_VALIDATION"), report.Candidates[0]);
        Assert.Equal(new SourceCandidate("EXPLICIT_OR_MANUAL", empty, null, false, "NOT_AN_ARENA_SOURCE_ROOT"), report.Candidates[1]);
    }

    [Fact]
    public void NormalizeFindsTheNestedRootOrTheFoldersOfAFile()
    {
        string parent = NewFolder();
        string nested = Directory.CreateDirectory(Path.Combine(parent, "ArenaSetup", "ARENA")).FullName;
        File.WriteAllText(Path.Combine(nested, "GLOBAL.BSA"), "not the original archive");

        // The parent is resolved to the ARENA folder nested under ArenaSetup, a file path gives
        // the folder holding it, and the fake GLOBAL.BSA contents do not matter here.
        Assert.Equal(nested, ArenaSourceDiscovery.NormalizeArenaDirectory(parent));
        Assert.Equal(nested, ArenaSourceDiscovery.NormalizeArenaDirectory(Path.Combine(nested, "GLOBAL.BSA")));
        Assert.Null(ArenaSourceDiscovery.NormalizeArenaDirectory(NewFolder()));
    }
}
