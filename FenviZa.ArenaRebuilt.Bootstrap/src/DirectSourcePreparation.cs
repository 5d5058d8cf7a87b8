/*
 * Turns a folder the user picks into a runnable session. ValidateCurrentSourceSession hashes every
 * file of the original folder it locates and returns a receipt only on PASS. Prepare takes that
 * receipt, opens a cache folder keyed by its identity and writes the source pointer. LaunchGame
 * also takes the receipt, recomputes the same cache path, writes a short-lived launch receipt and
 * starts the engine. The receipt is the only state carried between these calls. The pointer and
 * the launch receipt sit at fixed names in the session root, so each write replaces the previous
 * one.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenviZa.ArenaRebuilt.Tool;
using FenviZa.ArenaRebuilt.Tool.Game;

namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// Finds and validates the original Arena folder, prepares the user-local on-demand session for it
/// and starts the engine player. Package layout: the launcher sits in the package root or below it,
/// and the root holds Runtime/ with the engine player (Runtime/ArenaUnity.x86_64) and the
/// hydrator manifests. The session (pointer, launch receipt and on-demand cache) lives under
/// $XDG_CACHE_HOME/FenviZa/Arena Rebuilt.
/// </summary>
internal static class DirectSourcePreparation
{
    internal const string EngineRelativePath = "Runtime/ArenaUnity.x86_64";
    internal const string PointerFileName = "ARENA_REBUILT_DIRECT_SOURCE_POINTER_V01.json";
    internal const string LaunchReceiptFileName = "ARENA_REBUILT_DIRECT_LAUNCH_RECEIPT_V01.json";
    /// <summary>
    /// The child process gets the raw nonce only through this environment variable; the receipt
    /// file on disk holds just its SHA-256.
    /// </summary>
    internal const string LaunchNonceVariable = "ARENA_REBUILT_LAUNCH_NONCE";
    /// <summary>
    /// Added to the issue time to give ExpiresUtc; both times are written as round-trip ("O") UTC
    /// strings.
    /// </summary>
    private static readonly TimeSpan LaunchReceiptLifetime = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The nearest folder at or above the launcher that holds Runtime/, else the launcher's own folder.</summary>
    internal static string ResolvePackageRoot(string baseDirectory)
    {
        // FullRoot trims whitespace and any trailing separator first, so "/pkg/bin/" and
        // "/pkg/bin" start the walk from the same folder.
        string start = FullRoot(baseDirectory);
        for (DirectoryInfo? folder = new(start); folder is not null; folder = folder.Parent)
        {
            // The first ancestor holding Runtime/ wins. For a launcher in /pkg/bin with
            // /pkg/Runtime present, the result is /pkg, even if a folder higher up also has
            // Runtime/.
            if (Directory.Exists(Path.Combine(folder.FullName, "Runtime"))) return folder.FullName;
        }
        // If no folder up to the filesystem root has Runtime/, the launcher folder is returned,
        // and LaunchGame's engine check will then fail there.
        return start;
    }

    /// <summary>
    /// Discovery over the user's home folder (whose layouts NormalizeArenaDirectory probes), the
    /// Steam library and TES_ARENA_DIR.
    /// </summary>
    internal static string? AutoDetectArenaDirectory()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        SourceDiscoveryReport report = ArenaSourceDiscovery.Discover(
        [
            home,
            Path.Combine(data, "Steam", "steamapps", "common", "The Elder Scrolls Arena"),
        ]);
        // Takes the first candidate that has GLOBAL.BSA, in discovery order, so candidates from
        // the home folder come before the library folder; returns null if no candidate has it.
        return report.Candidates.FirstOrDefault(static candidate => candidate.GlobalBsaPresent)?.NormalizedRoot;
    }

    internal static string ResolveArenaDirectory(string chosenFolder) =>
        ArenaSourceDiscovery.NormalizeArenaDirectory(chosenFolder)
        ?? throw new DirectoryNotFoundException("No original Arena files (GLOBAL.BSA) were found in " + chosenFolder + ".");

    /// <summary>
    /// Hashes every file of the original folder into the source manifest, one check per file and the
    /// critical files first. GLOBAL.BSA must match its pinned digest; a receipt is issued only on PASS.
    /// </summary>
    internal static DirectSourceValidationOutcomeV01 ValidateCurrentSourceSession(string source, string packageRoot, Action<int, int, string> progress)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Normalized with FullRoot because MatchesSelectedSource later compares FullRoot of the
        // selection against this exact string.
        string chosen = FullRoot(source);
        DirectSourcePreparationReport report = NewReport(packageRoot);
        report.ExternalSourceRoot = chosen;
        string? original = ArenaSourceDiscovery.NormalizeArenaDirectory(chosen);
        if (original is null)
        {
            report.Error = "No original Arena files (GLOBAL.BSA) were found in " + chosen + ".";
            return new DirectSourceValidationOutcomeV01(report, null);
        }
        // Both fields get the folder that holds GLOBAL.BSA, which may lie below the chosen folder.
        report.OriginalSourceRoot = report.LocalSourceRoot = original;

        string[] critical = ["GLOBAL.BSA", "START.MIF", "ACD.EXE"];
        // Ranks are GLOBAL.BSA 0, START.MIF 1, ACD.EXE 2 and 3 for everything else. Names are
        // case-sensitive relative paths, so "sub/GLOBAL.BSA" ranks 3. For example, [ACD.EXE,
        // A.DAT, GLOBAL.BSA] sorts to GLOBAL.BSA, ACD.EXE, A.DAT.
        int Rank(string name) => Array.IndexOf(critical, name) is int index and >= 0 ? index : critical.Length;
        List<string> files = Directory.GetFiles(original, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(original, file).Replace('\\', '/'))
            .OrderBy(Rank)
            .ThenBy(name => name, StringComparer.Ordinal)
            .ToList();
        report.ValidationChecksExpected = files.Count;
        Dictionary<string, string> hashes = new(StringComparer.Ordinal);
        StringBuilder manifest = new();
        // Starts true and is ANDed with each file's read-only flag, so one writable file makes it
        // false.
        report.SourceReadOnly = true;
        foreach (string name in files)
        {
            string path = Path.Combine(original, name);
            string hash = ArenaGameFiles.Sha256(path);
            FileInfo info = new(path);
            long length = info.Length;
            report.SourceReadOnly &= info.IsReadOnly;
            hashes[name] = hash;
            // Each manifest line is name, tab, length, tab, hash, newline, in the ranked order, so
            // the manifest digest depends on that order as well as on the contents.
            manifest.Append(name).Append('\t').Append(length).Append('\t').Append(hash).Append('\n');
            report.SourceFiles++;
            report.SourceBytes += length;
            report.ValidationChecksCompleted++;
            // Reports progress after each file as completed count, expected count and relative
            // name.
            progress(report.ValidationChecksCompleted, report.ValidationChecksExpected, name);
            // GLOBAL.BSA is hashed first, so a wrong copy fails after one file instead of after
            // the whole tree; no receipt is issued and the checks completed stay at 1.
            if (name == "GLOBAL.BSA" && hash != ArenaGameFiles.GlobalBsaSha256)
            {
                report.SourceModified = true;
                report.Error = "GLOBAL.BSA in " + original + " is not the supported original (SHA-256 " + hash + ").";
                report.TotalMilliseconds = watch.ElapsedMilliseconds;
                return new DirectSourceValidationOutcomeV01(report, null);
            }
        }

        string manifestSha256 = Sha256Hex(manifest.ToString());
        // Binds the folder path to its contents: identical files at another path give another
        // identity, and therefore another cache folder.
        report.SourceSessionIdentity = Sha256Hex(original + "\n" + manifestSha256);
        report.Result = "PASS";
        report.Disposition = "ORIGINAL_SOURCE_VALIDATED";
        report.TotalMilliseconds = watch.ElapsedMilliseconds;
        // GLOBAL.BSA is read with the indexer. START.MIF and ACD.EXE default to empty, which
        // TryRecheckFast matches against Sha256IfPresent's empty result for an absent file.
        return new DirectSourceValidationOutcomeV01(report, new LauncherValidatedSourceReceiptV01(
            chosen, original, manifestSha256, report.SourceSessionIdentity,
            hashes.GetValueOrDefault("START.MIF", string.Empty), hashes["GLOBAL.BSA"], hashes.GetValueOrDefault("ACD.EXE", string.Empty),
            report.SourceFiles, report.SourceBytes));
    }

    /// <summary>
    /// Opens the user-local on-demand cache for the validated source and writes the source pointer
    /// that names it; the cache may stay empty.
    /// </summary>
    internal static DirectSourcePreparationReport Prepare(LauncherValidatedSourceReceiptV01 receipt, string packageRoot, Action<int, string, string> progress)
    {
        Stopwatch watch = Stopwatch.StartNew();
        DirectSourcePreparationReport report = NewReport(packageRoot);
        // Everything is copied from the receipt and nothing is re-hashed here; rechecking the
        // files is up to TryRecheckFast before this call.
        report.ExternalSourceRoot = receipt.SourceRoot;
        report.OriginalSourceRoot = report.LocalSourceRoot = receipt.OriginalSourceRoot;
        report.SourceSessionIdentity = receipt.SourceSessionIdentity;
        report.SourceFiles = receipt.SourceFiles;
        report.SourceBytes = receipt.SourceBytes;
        try
        {
            string sessionRoot = SessionRoot();
            string cacheRelativePath = CacheRelativePath(receipt);
            // For example, the session root followed by on-demand-cache/ and the first 16 hex
            // digits of the identity.
            report.OnDemandCacheRoot = Path.Combine(sessionRoot, cacheRelativePath);
            progress(10, "Opening the on-demand cache", report.OnDemandCacheRoot);
            Directory.CreateDirectory(report.OnDemandCacheRoot);
            // True when the folder already has entries, such as an earlier session with the same
            // identity left behind; an empty cache is still accepted.
            report.PrehydratedContentUsed = Directory.EnumerateFileSystemEntries(report.OnDemandCacheRoot).Any();

            DirectSourcePointerV01 pointer = new()
            {
                CacheRelativePath = cacheRelativePath,
                SourceSessionIdentity = receipt.SourceSessionIdentity,
                SourceManifestSha256 = receipt.SourceManifestSha256,
                StartMifSha256 = receipt.StartMifSha256,
                GlobalBsaSha256 = receipt.GlobalBsaSha256,
                AcdExeSha256 = receipt.AcdExeSha256,
                SourceFiles = receipt.SourceFiles,
                SourceBytes = receipt.SourceBytes,
            };
            // A missing manifest or routing index records an empty digest instead of failing the
            // preparation.
            string manifests = Path.Combine(packageRoot, "Runtime", "hydrator-runtime", "manifests");
            pointer.RuntimeRegistrySha256 = Sha256IfPresent(Path.Combine(manifests, "PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json"));
            pointer.TargetManifestSha256 = Sha256IfPresent(Path.Combine(manifests, "PUBLIC_HYDRATOR_CONTENT_MANIFEST.json"));
            pointer.RoutingIndexSha256 = Sha256IfPresent(Path.Combine(packageRoot, pointer.RoutingIndexRelativePath));

            string pointerPath = Path.Combine(sessionRoot, PointerFileName);
            progress(60, "Writing the source pointer", pointerPath);
            WritePrivateJson(pointerPath, pointer);
            report.PreparedState = pointerPath;
            report.Result = "PASS";
            report.Disposition = "ON_DEMAND_SESSION_READY";
            progress(100, "On-demand session ready", receipt.SourceSessionIdentity);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            report.Result = "FAIL";
            report.Error = report.PreparedStateError = "DIRECT_SOURCE_ON_DEMAND_CACHE_UNAVAILABLE: " + exception.Message;
        }
        // Set on both the PASS and the FAIL path.
        report.TotalMilliseconds = watch.ElapsedMilliseconds;
        return report;
    }

    /// <summary>
    /// Writes a short-lived launch receipt and starts the engine player with its path, handing the
    /// nonce (whose SHA-256 the receipt holds) in the environment. Returns without waiting.
    /// </summary>
    internal static void LaunchGame(string packageRoot, LauncherValidatedSourceReceiptV01 receipt)
    {
        string engine = Path.Combine(packageRoot, EngineRelativePath);
        // Checked before anything is written, so a missing engine leaves the previous launch
        // receipt untouched.
        if (!File.Exists(engine)) throw new FileNotFoundException("ARENA_RUNTIME_ENGINE_MISSING: " + engine, engine);
        // 32 random bytes give a 64-character hex nonce.
        string nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        DateTimeOffset issued = DateTimeOffset.UtcNow;
        DirectLaunchReceiptV01 launch = new()
        {
            NonceSha256 = Sha256Hex(nonce),
            OriginalSourceRoot = receipt.OriginalSourceRoot,
            SourceManifestSha256 = receipt.SourceManifestSha256,
            SourceSessionIdentity = receipt.SourceSessionIdentity,
            OnDemandCacheRelativePath = CacheRelativePath(receipt),
            RoutingIndexSha256 = Sha256IfPresent(Path.Combine(packageRoot, new DirectSourcePointerV01().RoutingIndexRelativePath)),
            StartMifSha256 = receipt.StartMifSha256,
            GlobalBsaSha256 = receipt.GlobalBsaSha256,
            AcdExeSha256 = receipt.AcdExeSha256,
            EngineSha256 = ArenaGameFiles.Sha256(engine),
            IssuedUtc = issued.ToString("O"),
            ExpiresUtc = issued.Add(LaunchReceiptLifetime).ToString("O"),
        };
        string receiptPath = Path.Combine(SessionRoot(), LaunchReceiptFileName);
        WritePrivateJson(receiptPath, launch);

        // UseShellExecute must be false for ArgumentList and Environment to apply; the working
        // directory is Runtime/.
        ProcessStartInfo start = new(engine) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(engine)! };
        start.ArgumentList.Add("-arenaLaunchReceipt");
        start.ArgumentList.Add(receiptPath);
        start.Environment[LaunchNonceVariable] = nonce;
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("ARENA_RUNTIME_ENGINE_NOT_STARTED: " + engine);
    }

    /// <summary>
    /// Whitespace is trimmed before resolving, e.g. " /games/arena/ " gives "/games/arena"; a
    /// filesystem root keeps its separator.
    /// </summary>
    internal static string FullRoot(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

    /// <summary>$XDG_CACHE_HOME (else ~/.cache)/FenviZa/Arena Rebuilt, created on use.</summary>
    internal static string SessionRoot()
    {
        string? cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        // An empty or whitespace variable counts as unset.
        if (string.IsNullOrWhiteSpace(cache))
            cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
        // The folder is created on each call, so callers never see it missing; creation failures
        // surface as the IO errors Prepare catches.
        return Directory.CreateDirectory(Path.Combine(cache, "FenviZa", "Arena Rebuilt")).FullName;
    }

    private static string CacheRelativePath(LauncherValidatedSourceReceiptV01 receipt) =>
        "on-demand-cache/" + receipt.SourceSessionIdentity[..Math.Min(16, receipt.SourceSessionIdentity.Length)];

    private static DirectSourcePreparationReport NewReport(string packageRoot) => new()
    {
        Result = "FAIL",
        PackageRoot = packageRoot,
        RuntimeRoot = Path.Combine(packageRoot, "Runtime"),
    };

    private static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// An absent file gives an empty string, never an exception.
    /// </summary>
    internal static string Sha256IfPresent(string path) => File.Exists(path) ? ArenaGameFiles.Sha256(path) : string.Empty;

    /// <summary>Written through a per-process temporary file and moved into place, owner read/write only, as SaveSource does.</summary>
    private static void WritePrivateJson<T>(string path, T value)
    {
        // A per-process temporary name keeps two launchers from writing into the same temporary
        // file.
        string temporary = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json));
        // The owner-only mode is set before the move, so the file never sits at its final path
        // with wider permissions on Linux; on other systems the mode is left as is.
        if (OperatingSystem.IsLinux()) File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Overwrite is true, so an existing pointer or receipt is replaced.
        File.Move(temporary, path, true);
    }
}
