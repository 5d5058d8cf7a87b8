/*
 * Main drives a Linux launcher: it checks the OS, creates any XDG directories the environment
 * names, then picks a source folder from --source, then TES_ARENA_DIR, then a saved settings file.
 * With a display and no --validate-only it hands control to LinuxLauncherWindow.Run; otherwise it
 * auto-detects or asks for a folder, validates it through DirectSourcePreparation, saves the
 * chosen root, prepares the session and starts the game. Exceptions inside Main's try block end
 * with exit code 3 and, where kdialog is found, an error dialog. The classes at the end carry the
 * preparation report, the validation outcome and two JSON records with fixed property names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace FenviZa.ArenaRebuilt.Bootstrap;

internal static class Program
{
    /// <summary>
    /// Used as the --help header and as the title of the kdialog error box.
    /// </summary>
    private const string ProductTitle = "Arena Unity 0.9.9 LINUX";

    public static int Main(string[] args)
    {
        // Returns 2 before any environment or file work, so callers can tell a wrong platform from
        // a failed start (3).
        if (!OperatingSystem.IsLinux())
        {
            Console.Error.WriteLine("This launcher is for Linux x86-64.");
            return 2;
        }

        try
        {
            // Runs before the --help check, so a relative XDG_* value makes even --help fail with
            // exit code 3.
            EnsureExplicitXdgRoots();
            // Flags are matched case-insensitively anywhere in args, so "--HELP" after other
            // arguments still counts.
            if (args.Contains("--help", StringComparer.OrdinalIgnoreCase))
            {
                PrintHelp();
                return 0;
            }

            string packageRoot = DirectSourcePreparation.ResolvePackageRoot(AppContext.BaseDirectory);
            // Order of precedence is the --source value, then TES_ARENA_DIR; a bare trailing
            // "--source" yields null here and falls through to the environment variable.
            string? sourceArgument = Value(args, "--source") ?? Environment.GetEnvironmentVariable("TES_ARENA_DIR");
            bool chooseSource = args.Contains("--choose-source", StringComparer.OrdinalIgnoreCase);
            bool validateOnly = args.Contains("--validate-only", StringComparer.OrdinalIgnoreCase);
            // --choose-source skips the saved folder so the user is always asked afresh instead of
            // reusing the last choice.
            if (string.IsNullOrWhiteSpace(sourceArgument) && !chooseSource)
            {
                sourceArgument = ReadSavedSource();
            }

            // Normal opening uses the graphical picker even when the saved
            // source validates instantly. A terminal must explicitly request
            // validation only, otherwise the window opener appears to return to
            // the shell and the game never starts.
            if (!validateOnly && HasGraphicalSession())
            {
                // The window receives the possibly null source and the choose flag;
                // auto-detection, validation and launch are not run here, and the window's return
                // value becomes the process exit code.
                return LinuxLauncherWindow.Run(packageRoot, sourceArgument, chooseSource);
            }

            // Headless path: auto-detection is tried only when arguments, the environment and the
            // saved file all gave nothing.
            if (string.IsNullOrWhiteSpace(sourceArgument) && !chooseSource)
            {
                sourceArgument = DirectSourcePreparation.AutoDetectArenaDirectory();
            }
            // With a display this point is reached only under --validate-only, so the kdialog
            // picker can still appear there.
            if (chooseSource || string.IsNullOrWhiteSpace(sourceArgument))
            {
                sourceArgument = SelectSourceInteractively();
            }
            // A cancelled picker, redirected input or a blank answer ends with 0, treated as a
            // user choice rather than a failure.
            if (string.IsNullOrWhiteSpace(sourceArgument))
            {
                return 0;
            }

            Console.WriteLine("Arena Unity 0.9.9 LINUX: validating original files...");
            DirectSourceValidationOutcomeV01 validationOutcome = DirectSourcePreparation.ValidateCurrentSourceSession(
                sourceArgument,
                packageRoot,
                ShowValidationProgress);
            var validation = validationOutcome.Report;
            // Both a PASS result and a receipt are required; if the report has no Error text a
            // generic message is thrown instead.
            if (validation.Result != "PASS" || validationOutcome.Receipt is null)
                throw new InvalidDataException(validation.Error ?? "Original Arena files were not accepted.");
            // The durable directory is the root chosen by the user. The
            // authoritative Arena.exe/Arena.INI location may be much deeper
            // for GOG/FoggyFinder distributions; future launches must validate
            // the chosen directory again and rediscover that subtree.
            SaveSource(validationOutcome.Receipt.SourceRoot);

            // Preparation runs even under --validate-only, so the PASS marker below means
            // validation and preparation both succeeded.
            DirectSourcePreparationReport prepared = DirectSourcePreparation.Prepare(
                validationOutcome.Receipt,
                packageRoot,
                ShowPreparationProgress);
            if (prepared.Result != "PASS")
                throw new InvalidDataException(prepared.Error ?? "The secure on-demand game session could not be prepared.");
            if (validateOnly)
            {
                Console.WriteLine("LINUX_LAUNCHER_VALIDATE_ONLY PASS");
                return 0;
            }

            Console.WriteLine("Original files validated. Starting Arena Unity...");
            // Exit code 0 is returned once LaunchGame returns; failures it throws are reported by
            // the catch below.
            DirectSourcePreparation.LaunchGame(packageRoot, validationOutcome.Receipt);
            return 0;
        }
        catch (Exception exception)
        {
            // The same text goes to stderr and to the dialog; exit code 3 separates a failed start
            // from the non-Linux case.
            string message = "Arena Unity could not start: " + exception.Message;
            Console.Error.WriteLine(message);

            ShowError(message);
            return 3;
        }
    }

    /// <summary>Honors XDG Base Directory explicit roots while allowing standalone Unity scratch data when absent.</summary>
    private static void EnsureExplicitXdgRoots()
    {
        // Blank or unset variables are skipped, so defaults apply; a set but relative value is
        // rejected, and an existing directory is left unchanged by CreateDirectory.
        foreach (string name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME" })
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
                continue;
            if (!Path.IsPathFullyQualified(value))
                throw new InvalidDataException(name + " must be an absolute path.");
            Directory.CreateDirectory(Path.GetFullPath(value));
        }
    }

    private static void ShowValidationProgress(int completed, int expected, string identity)
    {
        // Integer percent of completed checks: 3 of 8 gives 300 / 8 = 37; an expected count of 0
        // or less prints 0 instead of dividing, and the clamp keeps overshoot at 100.
        int percent = expected <= 0 ? 0 : System.Math.Clamp(completed * 100 / expected, 0, 100);
        Console.WriteLine($"{percent}% - validating {identity}");
    }

    private static void ShowPreparationProgress(int percent, string phase, string detail)
    {
        // The clamp only affects the printed value; the phase and detail text are shown as given.
        Console.WriteLine($"{System.Math.Clamp(percent, 0, 100)}% - {phase}: {detail}");
    }



    private static string? SelectSourceInteractively()
    {
        // Without a display, or when kdialog is not on PATH, the console prompt below is used
        // instead.
        if (HasGraphicalSession())
        {
            string? kdialog = FindOnPath("kdialog");
            if (kdialog is not null)
            {
                using var process = new Process() { StartInfo = new ProcessStartInfo(kdialog) { UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true } };
                process.StartInfo.ArgumentList.Add("--getexistingdirectory");

                // Open from the user's profile root deliberately. Opening from
                // an Arena candidate directly can hide it because KDE then
                // resolves that directory as dot-directory navigation state
                // instead of its parent. FoggyFinder/GOG candidates are
                // commonly nested under Roaming/GOG.com/, so validation resolves
                // the authoritative Arena.exe/Arena.INI subtree after selection.
                process.StartInfo.ArgumentList.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                process.StartInfo.ArgumentList.Add("--title"); process.StartInfo.ArgumentList.Add("Select the folder containing original Arena files");
                // A process that does not start counts as no selection.
                if (!process.Start()) return null;
                // Standard output is read to the end before waiting, so the child cannot stall on
                // a full pipe while this method waits for it to exit.
                string selected=process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                // A non-zero exit code, as when the dialog is cancelled, or an empty path gives
                // null.
                return process.ExitCode==0&&selected.Length>0?selected:null;
            }
        }
        // With piped or redirected input there is no one to answer, so null is returned instead of
        // reading; ReadLine also gives null at end of input.
        if (Console.IsInputRedirected) return null;
        Console.Write("Original Arena folder: ");
        return Console.ReadLine()?.Trim();
    }

    private static void ShowError(string message)
    {
        // No dialog is shown without a display or without kdialog; the console message has already
        // been written by the caller.
        string? kdialog = HasGraphicalSession() ? FindOnPath("kdialog") : null;
        if (kdialog is null) return;
        // Any failure here is swallowed because this already runs inside the error handler and
        // must not replace the original message.
        try { using var process = Process.Start(new ProcessStartInfo(kdialog) { UseShellExecute=false,ArgumentList={"--error",message,"--title",ProductTitle} }); process?.WaitForExit(); }
        catch { }
    }

    /// <summary>
    /// Either an X11 DISPLAY or a WAYLAND_DISPLAY value counts as a graphical session.
    /// </summary>
    internal static bool HasGraphicalSession() => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")) || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
    internal static string? FindOnPath(string name)
    {
        // Returns the first PATH directory holding a file of that name; only existence is checked,
        // and an unset PATH gives null.
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = Path.Combine(directory, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static string? ReadSavedSource()
    {
        string path = SourceSettingsPath();
        // A missing or unreadable file and blank content both give null; other exception types
        // propagate to Main's handler.
        try { string text = File.ReadAllText(path).Trim(); return text.Length == 0 ? null : text; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static void SaveSource(string source)
    {
        string path = SourceSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The process id in the temporary name keeps two launchers from writing the same scratch
        // file.
        string temporary = path + "." + Environment.ProcessId + ".tmp";
        // The full path is stored with a trailing newline, which ReadSavedSource removes with
        // Trim.
        File.WriteAllText(temporary, Path.GetFullPath(source) + "\n");
        // Moving the finished file over the old one with overwrite means readers see either the
        // old or the complete new content.
        File.Move(temporary, path, true);
        // The file is limited to owner read and write after the move.
        try { if (OperatingSystem.IsLinux()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch (PlatformNotSupportedException) { }
    }

    private static string SourceSettingsPath()
    {
        string config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(config))
            config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(config, "FenviZa", "Arena Rebuilt", "arena-linux-launcher-source-v01.txt");
    }

    private static string? Value(string[] args, string name)
    {
        int index=Array.FindIndex(args,value=>string.Equals(value,name,StringComparison.OrdinalIgnoreCase));
        // The element after the first case-insensitive match is returned whatever it is; a missing
        // flag or a flag in last position gives null.
        return index<0||index+1>=args.Length?null:args[index+1];
    }

    private static void PrintHelp()
    {
        System.Console.WriteLine(ProductTitle);
        System.Console.WriteLine("  ArenaUnityLauncher [--source PATH] [--choose-source] [--validate-only]");
        System.Console.WriteLine("  TES_ARENA_DIR may provide the original Arena folder.");
    }
}

/// <summary>
/// Main only reads Result, compared with "PASS", and Error, used as the exception message; the
/// other fields are filled by the preparation code.
/// </summary>
internal sealed class DirectSourcePreparationReport
{
    public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_DIRECT_SOURCE_PREPARATION_RESULTS_V01";
    public string Result { get; set; } = string.Empty;
    public string Disposition { get; set; } = string.Empty;
    public string PackageRoot { get; set; } = string.Empty;
    public string LocalSourceRoot { get; set; } = string.Empty;
    public string RuntimeRoot { get; set; } = string.Empty;
    public string OriginalSourceRoot { get; set; } = string.Empty;
    public string ExternalSourceRoot { get; set; } = string.Empty;
    public string OnDemandCacheRoot { get; set; } = string.Empty;
    public string SourceSessionIdentity { get; set; } = string.Empty;
    public string PreparedState { get; set; } = string.Empty;
    public string? PreparedStateError { get; set; }
    public int ValidationChecksExpected { get; set; }
    public int ValidationChecksCompleted { get; set; }
    public int SourceFiles { get; set; }
    public long SourceBytes { get; set; }
    public long TotalMilliseconds { get; set; }
    public bool SourceReadOnly { get; set; }
    public bool SourceModified { get; set; }
    public bool PrehydratedContentUsed { get; set; }
    public string RetentionPolicy { get; set; } = "INDEFINITE";
    public int PermanentlyDeleted { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// A null Receipt means the source was not accepted, and Main treats that as failure even when
/// Report.Result is PASS.
/// </summary>
internal sealed record DirectSourceValidationOutcomeV01(
    DirectSourcePreparationReport Report,
    LauncherValidatedSourceReceiptV01? Receipt);

internal sealed class DirectSourcePointerV01
{
    /// <summary>
    /// JsonPropertyName fixes the snake_case keys, so renaming these C# properties does not change
    /// the serialized format.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_DIRECT_SOURCE_POINTER_V07";
    [System.Text.Json.Serialization.JsonPropertyName("version")] public string Version { get; set; } = "0.9.0";
    [System.Text.Json.Serialization.JsonPropertyName("architecture")] public string Architecture { get; set; } = "DIRECT_CLASSIC_SOURCE_WITH_ON_DEMAND_CACHE_V04";
    [System.Text.Json.Serialization.JsonPropertyName("cache_relative_path")] public string CacheRelativePath { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("external_source_role")] public string ExternalSourceRole { get; set; } = "VALIDATED_EXTERNAL_ORIGINAL_ARENA_REQUIRED_EVERY_LAUNCH";
    [System.Text.Json.Serialization.JsonPropertyName("cache_role")] public string CacheRole { get; set; } = "USER_LOCAL_OWNED_DERIVED_ON_DEMAND_CACHE_EMPTY_ALLOWED";
    [System.Text.Json.Serialization.JsonPropertyName("source_identity_role")] public string SourceIdentityRole { get; set; } = "PINNED_MANIFEST_AND_CRITICAL_FILE_HASHES";
    [System.Text.Json.Serialization.JsonPropertyName("source_session_identity")] public string SourceSessionIdentity { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("source_manifest_sha256")] public string SourceManifestSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("start_mif_sha256")] public string StartMifSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("global_bsa_sha256")] public string GlobalBsaSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("acd_exe_sha256")] public string AcdExeSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("runtime_registry_sha256")] public string RuntimeRegistrySha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("target_manifest_sha256")] public string TargetManifestSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("routing_index_relative_path")] public string RoutingIndexRelativePath { get; set; } = "Runtime/hydrator-runtime/manifests/ARENA_ON_DEMAND_ROUTING_INDEX_V01.json";
    [System.Text.Json.Serialization.JsonPropertyName("routing_index_sha256")] public string RoutingIndexSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("source_files")] public int SourceFiles { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("source_bytes")] public long SourceBytes { get; set; }
}

internal sealed class DirectLaunchReceiptV01
{
    [System.Text.Json.Serialization.JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_DIRECT_LAUNCH_RECEIPT_V02";
    [System.Text.Json.Serialization.JsonPropertyName("version")] public string Version { get; set; } = "0.9.0";
    [System.Text.Json.Serialization.JsonPropertyName("nonce_sha256")] public string NonceSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("original_source_root")] public string OriginalSourceRoot { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("source_manifest_sha256")] public string SourceManifestSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("source_session_identity")] public string SourceSessionIdentity { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("on_demand_cache_relative_path")] public string OnDemandCacheRelativePath { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("routing_index_sha256")] public string RoutingIndexSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("start_mif_sha256")] public string StartMifSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("global_bsa_sha256")] public string GlobalBsaSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("acd_exe_sha256")] public string AcdExeSha256 { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("engine_sha256")] public string EngineSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Issue and expiry times are held as strings; no parsing or expiry check happens in this
    /// class.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("issued_utc")] public string IssuedUtc { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("expires_utc")] public string ExpiresUtc { get; set; } = string.Empty;
}
