/*
 * Calls DirectSourcePreparation and the validated-source receipt directly in this process, setting
 * HOME, TES_ARENA_DIR or XDG_CACHE_HOME process-wide where a test needs it. It covers finding an
 * install under the home folder, the fast recheck that notices a changed file, writing the cache
 * pointer while reporting progress, and starting the engine with a launch receipt or refusing when
 * the engine file is absent.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FenviZa.ArenaRebuilt.Bootstrap;
using static FenviZa.ArenaRebuilt.Launcher.Tests.LauncherTestFiles;

namespace FenviZa.ArenaRebuilt.Launcher.Tests;

/// <summary>
/// Preparation and launch begin behind the pinned GLOBAL.BSA check: the tests build the receipt
/// that validation would hand on.
/// </summary>
public sealed class SourcePreparationTests
{
    [Fact]
    public void AutoDetectFindsAnInstallUnderTheHomeFolder()
    {
        string home = MadeUpInstall();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("TES_ARENA_DIR", null);

        // With HOME set to the made-up install, auto-detection and resolution both return its
        // ARENA child.
        Assert.Equal(Path.Combine(home, "ARENA"), DirectSourcePreparation.AutoDetectArenaDirectory());
        Assert.Equal(Path.Combine(home, "ARENA"), DirectSourcePreparation.ResolveArenaDirectory(home));
        // A folder with no Arena source throws rather than returning null.
        Assert.Throws<DirectoryNotFoundException>(() => DirectSourcePreparation.ResolveArenaDirectory(NewFolder()));
    }

    [Fact]
    public void FastRecheckFailsAfterACriticalFileChanges()
    {
        string install = MadeUpInstall();
        LauncherValidatedSourceReceiptV01 receipt = ReceiptFor(install);
        // A trailing slash still matches the receipt's root, while a different folder does not.
        Assert.True(receipt.TryRecheckFast(NewFolder(), install + "/", out _));
        Assert.False(receipt.MatchesSelectedSource(NewFolder()));

        // The receipt holds START.MIF's hash from before this append, so the recheck sees the
        // change.
        File.AppendAllText(Path.Combine(install, "ARENA", "START.MIF"), "changed");

        Assert.False(receipt.TryRecheckFast(NewFolder(), install, out string invalid));
        Assert.Contains("START.MIF changed since validation", invalid);
    }

    [Fact]
    public void PrepareWritesTheSourcePointerAndOpensTheCache()
    {
        string cache = NewFolder();
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", cache);
        LauncherValidatedSourceReceiptV01 receipt = ReceiptFor(MadeUpInstall());
        List<int> percents = [];

        // The callback gets a percent and two more values; only the percents are kept, and the
        // last must be 100.
        DirectSourcePreparationReport report = DirectSourcePreparation.Prepare(receipt, NewFolder(), (percent, _, _) => percents.Add(percent));

        Assert.Equal("PASS", report.Result);
        Assert.Equal(100, percents[^1]);
        Assert.True(Directory.Exists(report.OnDemandCacheRoot));
        using JsonDocument pointer = JsonDocument.Parse(File.ReadAllText(Path.Combine(cache, "FenviZa", "Arena Rebuilt", DirectSourcePreparation.PointerFileName)));
        Assert.Equal(receipt.SourceSessionIdentity, pointer.RootElement.GetProperty("source_session_identity").GetString());
        Assert.Equal(receipt.GlobalBsaSha256, pointer.RootElement.GetProperty("global_bsa_sha256").GetString());
        // cache_relative_path is relative to the FenviZa/Arena Rebuilt folder under the cache root
        // and resolves to the report's cache root.
        Assert.Equal(report.OnDemandCacheRoot, Path.Combine(cache, "FenviZa", "Arena Rebuilt", pointer.RootElement.GetProperty("cache_relative_path").GetString()!));
    }

    [Fact]
    public void LaunchGameStartsTheEngineWithALaunchReceipt()
    {
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", NewFolder());
        string package = PackageWithEngine();
        LauncherValidatedSourceReceiptV01 receipt = ReceiptFor(MadeUpInstall());

        DirectSourcePreparation.LaunchGame(package, receipt);

        string recorded = Path.Combine(package, "Runtime", "received-launch-receipt.json");
        // Waits up to 200 times 50 ms, about 10 seconds, for the started engine to write its
        // record; if it never appears, the read below throws.
        for (int wait = 0; wait < 200 && !File.Exists(recorded); wait++) Thread.Sleep(50);
        using JsonDocument launch = JsonDocument.Parse(File.ReadAllText(recorded));
        Assert.Equal(receipt.OriginalSourceRoot, launch.RootElement.GetProperty("original_source_root").GetString());
        // engine_sha256 must be the lowercase hex SHA-256 of the engine file in the package.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(package, DirectSourcePreparation.EngineRelativePath)))),
            launch.RootElement.GetProperty("engine_sha256").GetString());
        // The nonce hash the engine wrote to its own file must equal the one carried in the launch
        // receipt.
        Assert.Equal(File.ReadAllText(Path.Combine(package, "Runtime", "received-nonce-sha256.txt")).Trim(), launch.RootElement.GetProperty("nonce_sha256").GetString());
    }

    [Fact]
    public void LaunchGameRefusesAMissingEngine()
    {
        // A fresh package folder has no engine file.
        var error = Assert.Throws<FileNotFoundException>(() => DirectSourcePreparation.LaunchGame(NewFolder(), ReceiptFor(MadeUpInstall())));

        Assert.Contains("ARENA_RUNTIME_ENGINE_MISSING", error.Message);
    }
}
