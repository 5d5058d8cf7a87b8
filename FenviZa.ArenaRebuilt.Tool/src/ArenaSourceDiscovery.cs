/*
 * Gathers candidate directories for the Arena files from explicit input, the TES_ARENA_DIR
 * variable and, on Windows, fixed install folders, Steam registry values and library files, GOG
 * registry entries and uninstall entries. Each source appends (method, path) pairs to one shared
 * list in a fixed order. Discover then expands and normalizes every path, drops duplicates and
 * records whether the resolved root holds GLOBAL.BSA. Registry and file read failures of three
 * exception types are swallowed, so an unavailable source simply adds nothing.
 */
using Microsoft.Win32;

using System.Security;
using System.Text.RegularExpressions;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Searches known Windows locations for candidate retail Arena roots. Detection is only candidate discovery;
/// candidates still require exact hash validation before the path is used.
/// </summary>
public static partial class ArenaSourceDiscovery
{
    /// <summary>
    /// Sources are queued in priority order: explicit, then environment, then Windows lookups.
    /// Deduplication keeps the first hit, so the earliest source owns the method label. For
    /// example, an explicit "D:\Arena" and a Steam path resolving to the same root yield a single
    /// EXPLICIT_OR_MANUAL report.
    /// </summary>
    public static SourceDiscoveryReport Discover(IEnumerable<string> explicitCandidates)
    {
        List<(string Method, string Candidate)> attempts = [];
        foreach (string candidate in explicitCandidates.Where(static value => !string.IsNullOrWhiteSpace(value)))
        {
            attempts.Add(("EXPLICIT_OR_MANUAL", candidate));
        }

        string? env = Environment.GetEnvironmentVariable("TES_ARENA_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            attempts.Add(("TES_ARENA_DIR", env));
        }

        if (OperatingSystem.IsWindows())
        {
            AddWindowsCandidates(attempts);
        }

        List<SourceCandidate> reports = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string method, string value) in attempts)
        {
            string full;
            try
            {
                // Expands %VAR% tokens, then resolves relative paths against the current
                // directory. Any exception, such as invalid characters or an empty result, skips
                // this attempt without reporting it.
                full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
            }
            catch
            {
                continue;
            }

            string? normalized = NormalizeArenaDirectory(full);
            // The dedupe key is the resolved Arena root when one was found, otherwise the full
            // path, compared case-insensitively. With GLOBAL.BSA in C:\Games\Arena, the inputs
            // "C:\Games" and "C:\Games\Arena" both key to C:\Games\Arena, so only the first is
            // reported.
            string dedupe = normalized ?? full;
            if (!seen.Add(dedupe)) continue;
            // Normalization only returns roots that held GLOBAL.BSA, so this re-check is normally
            // true whenever normalized is set, unless the file changed in between.
            bool bsa = normalized is not null && File.Exists(Path.Combine(normalized, "GLOBAL.BSA"));
            reports.Add(new SourceCandidate(
                method,
                full,
                normalized,
                bsa,
                bsa ? "CANDIDATE_REQUIRES_EXACT_HASH_VALIDATION" : "NOT_AN_ARENA_SOURCE_ROOT"));
        }

        // Result depends only on whether some report found GLOBAL.BSA, while CandidateCount also
        // includes unique entries that were not Arena roots.
        return new SourceDiscoveryReport
        {
            Result = reports.Any(static value => value.GlobalBsaPresent) ? "CANDIDATES_FOUND" : "NO_CANDIDATE_FOUND",
            CandidateCount = reports.Count,
            Candidates = reports
        };
    }

    /// <summary>
    /// Accepts a directory or a file path and tries the input, then fixed subfolders in order,
    /// returning the first one that contains GLOBAL.BSA. For "C:\ArenaSetup" with the file in
    /// "C:\ArenaSetup\ARENA", the second expansion matches. On a case-insensitive file system
    /// "ARENA" and "Arena" reach the same folder, and the earlier spelling is returned.
    /// </summary>
    public static string? NormalizeArenaDirectory(string candidate)
    {
        string input;
        try { input = Path.GetFullPath(candidate); }
        catch { return null; }
        // A file path is replaced by its parent folder; for a root path GetDirectoryName gives
        // null and the input is kept.
        if (File.Exists(input)) input = Path.GetDirectoryName(input) ?? input;

        string[] expansions =
        [
            input,
            Path.Combine(input, "ARENA"),
            Path.Combine(input, "Arena"),
            Path.Combine(input, "ArenaSetup"),
            Path.Combine(input, "ArenaSetup", "ARENA"),
            Path.Combine(input, "Bethesda Softworks", "Arena"),
            Path.Combine(input, "Games", "Bethesda Softworks", "Arena")
        ];

        foreach (string root in expansions)
        {
            if (File.Exists(Path.Combine(root, "GLOBAL.BSA")))
            {
                // Re-canonicalizes the combined path so the caller receives an absolute path.
                return Path.GetFullPath(root);
            }
        }

        return null;
    }

    /// <summary>
    /// Appends Windows sources in a fixed order, which fixes their priority during deduplication in
    /// Discover.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void AddWindowsCandidates(List<(string Method, string Candidate)> candidates)
    {
        AddKnownWindowsPaths(candidates);
        AddSteamRegistryAndLibraries(candidates);
        AddGogRegistry(candidates);
        AddUninstallRegistry(candidates);
    }

    private static void AddKnownWindowsPaths(List<(string Method, string Candidate)> candidates)
    {
        // Uses the drive that holds the system directory, falling back to C:\ when no root can be
        // derived.
        string driveRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        candidates.Add(("ARENASETUP_DEFAULT", Path.Combine(driveRoot, "Games", "Bethesda Softworks", "Arena")));
        candidates.Add(("ARENASETUP_DEFAULT", Path.Combine(driveRoot, "Bethesda Softworks", "Arena")));

        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            candidates.Add(("ARENASETUP_USER", Path.Combine(userProfile, "Games", "Bethesda Softworks", "Arena")));
            candidates.Add(("ARENASETUP_USER", Path.Combine(userProfile, "Downloads", "ArenaSetup", "Arena")));
        }

        // These variables can name the same folder, which queues identical paths; Discover removes
        // the repeats.
        foreach (string envName in new[] { "ProgramFiles(x86)", "ProgramFiles", "ProgramW6432" })
        {
            string? root = Environment.GetEnvironmentVariable(envName);
            if (string.IsNullOrWhiteSpace(root)) continue;

            candidates.Add(("STEAM_DEFAULT", Path.Combine(root, "Steam", "steamapps", "common", "The Elder Scrolls Arena", "ARENA")));
            candidates.Add(("GOG_DEFAULT", Path.Combine(root, "GOG Galaxy", "Games", "Arena")));
            candidates.Add(("GOG_DEFAULT", Path.Combine(root, "GOG Games", "Arena")));
            candidates.Add(("GOG_DEFAULT", Path.Combine(root, "GOG Galaxy", "Games", "Arena", "ARENA")));
            candidates.Add(("GOG_DEFAULT", Path.Combine(root, "GOG Games", "Arena", "ARENA")));
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void AddSteamRegistryAndLibraries(List<(string Method, string Candidate)> candidates)
    {
        // All four view and hive combinations are queried separately, so the same install can be
        // queued more than once before deduplication.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                // Only IOException, UnauthorizedAccessException and SecurityException are
                // swallowed here; any other exception propagates out of Discover.
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? steam = baseKey.OpenSubKey(@"Software\Valve\Steam");
                    // SteamPath is preferred over InstallPath, and the "as string" casts discard
                    // values that are not strings.
                    string? steamPath = steam?.GetValue("SteamPath") as string
                        ?? steam?.GetValue("InstallPath") as string;
                    // Skipping to the next combination still disposes both keys through the using
                    // declarations.
                    if (string.IsNullOrWhiteSpace(steamPath)) continue;

                    // Steam's own folder is queued as a library before the extra libraries listed
                    // in libraryfolders.vdf.
                    AddSteamLibrary(candidates, steamPath, "STEAM_REGISTRY");
                    string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;

                    foreach (Match match in VdfPathRegex().Matches(File.ReadAllText(vdf)))
                    {
                        // The VDF text escapes backslashes, so doubled ones are collapsed. For
                        // example, "path" "D:\\SteamLibrary" becomes D:\SteamLibrary, which queues
                        // D:\SteamLibrary\steamapps\common\The Elder Scrolls Arena\ARENA.
                        string library = match.Groups[1].Value.Replace("\\\\", "\\");
                        AddSteamLibrary(candidates, library, "STEAM_LIBRARY_VDF");
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // Registry/VDF discovery is optional.
                }
            }
        }
    }

    private static void AddSteamLibrary(List<(string Method, string Candidate)> candidates, string library, string method)
    {
        // Appends the fixed game subfolder to any library root, whether it came from the registry
        // or from the VDF.
        candidates.Add((method, Path.Combine(library, "steamapps", "common", "The Elder Scrolls Arena", "ARENA")));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void AddGogRegistry(List<(string Method, string Candidate)> candidates)
    {
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? games = baseKey.OpenSubKey(@"Software\GOG.com\Games");
                    if (games is null) continue;
                    foreach (string name in games.GetSubKeyNames())
                    {
                        using RegistryKey? item = games.OpenSubKey(name);
                        // Registry values are converted to text, and a missing value becomes
                        // empty, so the filter below rejects it.
                        string gameName = Convert.ToString(item?.GetValue("gameName")) ?? string.Empty;
                        string path = Convert.ToString(item?.GetValue("path")) ?? string.Empty;
                        // Any game whose name contains "Arena" in any case qualifies. The path is
                        // queued as stored, and NormalizeArenaDirectory later searches its
                        // subfolders.
                        if (gameName.Contains("Arena", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(path))
                        {
                            candidates.Add(("GOG_REGISTRY", path));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // Optional discovery only.
                }
            }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void AddUninstallRegistry(List<(string Method, string Candidate)> candidates)
    {
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null) continue;

                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using RegistryKey? item = uninstall.OpenSubKey(name);
                        string display = Convert.ToString(item?.GetValue("DisplayName")) ?? string.Empty;
                        string install = Convert.ToString(item?.GetValue("InstallLocation")) ?? string.Empty;
                        // The display name must contain both "Elder Scrolls" and "Arena", and an
                        // install location must be set.
                        if (display.Contains("Elder Scrolls", StringComparison.OrdinalIgnoreCase) &&
                            display.Contains("Arena", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrWhiteSpace(install))
                        {
                            candidates.Add(("UNINSTALL_REGISTRY", install));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    // Optional discovery only.
                }
            }
        }
    }

    /// <summary>
    /// Captures the quoted value that follows each "path" key, case-insensitively, with no quote
    /// allowed inside the value.
    /// </summary>
    [GeneratedRegex(@"\""path\""\s+\""([^\""]+)\""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VdfPathRegex();
}
