/*
 * Builds throwaway package stores on disk and runs the built compiler as a child process, so tests
 * can exercise it without any real game files. WriteStores calls WriteStore once per store and
 * passes the same registry and target lists to both calls; each call appends to those lists. Only
 * after both calls does WriteStores write the lists out as the registry and hydrator manifest at
 * the root. WriteStore gzips each map's JSON, adds the catalog, and then writes a file manifest
 * that hashes every payload file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ArenaRebuilt.MapCompiler.Tests;

/// <summary>Synthetic stores, folders and compiler runs for the tests; no original game file is used.</summary>
internal static class MapCompilerTestFiles
{
    /// <summary>
    /// Tests use these names both to write a store and to find its files afterwards.
    /// </summary>
    internal const string CatalogName = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json";
    internal const string FileManifestName = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json";

    /// <summary>
    /// The GUID in "N" form has no hyphens, so each call gets a new, empty folder under the temp
    /// path; nothing here deletes it.
    /// </summary>
    internal static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "map-compiler-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Starts the built compiler the way the README does: dotnet ArenaRebuilt.MapCompiler.dll ARGS.</summary>
    internal static (int ExitCode, string Output, string Error) RunCompiler(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The compiler DLL is expected to sit beside the test assembly in
        // AppContext.BaseDirectory.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ArenaRebuilt.MapCompiler.dll"));
        foreach (string value in args) start.ArgumentList.Add(value);
        using Process process = Process.Start(start)!;
        // Both streams are drained asynchronously before WaitForExit, so a child that fills one
        // pipe's buffer cannot block while the test waits for it to exit.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>
    /// A consistent pair of stores with the registry and target manifest that describe them: the
    /// world store holds one direct map and two interior instances sharing one stored template,
    /// the quest store one direct map.
    /// </summary>
    internal static (string World, string Quest, string Registry, string Manifest) WriteStores(string root)
    {
        // Both stores append to these shared lists, so the registry ends with four entries and the
        // manifest with three targets.
        var registry = new List<object>();
        var targets = new List<object>();
        // I1 and I2 name the same relative path and JSON, so they share one package file.
        string world = WriteStore(Path.Combine(root, "world"), "world", registry, targets,
            ("ARENA-MAP-A", "maps/ARENA-MAP-A.json.gz", "{\"map\":\"A\"}", false),
            ("ARENA-MAP-I1", "shared/settlement-interiors/T.json.gz", "{\"template\":\"T\"}", true),
            ("ARENA-MAP-I2", "shared/settlement-interiors/T.json.gz", "{\"template\":\"T\"}", true));
        string quest = WriteStore(Path.Combine(root, "quest"), "quest", registry, targets,
            ("ARENA-MAP-Q", "maps/ARENA-MAP-Q.json.gz", "{\"map\":\"Q\"}", false));
        string registryPath = WriteJson(Path.Combine(root, "PUBLIC_RUNTIME_CONTENT_ID_REGISTRY.json"),
            new { schema = "ARENA_REBUILT_PUBLIC_RUNTIME_CONTENT_ID_REGISTRY_V01", entries = registry });
        string manifestPath = WriteJson(Path.Combine(root, "PUBLIC_HYDRATOR_CONTENT_MANIFEST.json"),
            new { schema = "ARENA_REBUILT_PUBLIC_HYDRATOR_CONTENT_MANIFEST_V01", targets });
        return (world, quest, registryPath, manifestPath);
    }

    /// <summary>
    /// A store laid out as the foundation's package-store commands write it: gzip packages, the
    /// catalog, and a file manifest listing every file with its size and SHA-256.
    /// </summary>
    internal static string WriteStore(string store, string role, List<object> registry, List<object> targets,
        params (string MapId, string Relative, string Json, bool Shared)[] maps)
    {
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        var entries = new List<object>();
        foreach (var map in maps)
        {
            // This hash covers the uncompressed UTF-8 JSON; the manifest rows further down hash
            // the gzip bytes instead.
            string normalized = Sha256(Encoding.UTF8.GetBytes(map.Json));
            // TryAdd returns false on a repeated relative path, so a shared template is written
            // once and gets one target row. Each map still gets a registry entry and a catalog
            // entry.
            if (files.TryAdd(map.Relative, Gzip(map.Json)))
                targets.Add(new { store = role, relative_path = map.Relative, normalized_sha256 = normalized });
            registry.Add(new { content_id = map.MapId, store = role });
            entries.Add(new
            {
                map_id = map.MapId,
                package_relative_path = map.Relative,
                package_sha256 = map.Shared ? "" : normalized,
                materialization = map.Shared ? new { stored_package_content_sha256 = normalized } : null,
            });
        }
        // The catalog is added after the loop so it is listed and hashed like any package. With
        // ordinal order, the world store's rows run catalog, maps/ARENA-MAP-A.json.gz,
        // shared/settlement-interiors/T.json.gz, giving a count of 3; the quest store gives 2.
        files[CatalogName] = JsonSerializer.SerializeToUtf8Bytes(new { schema_id = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01", entries });
        var rows = files.Select(pair => new { relative_path = pair.Key, bytes = pair.Value.LongLength, sha256 = Sha256(pair.Value) }).ToArray();
        foreach (var (relative, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(store, relative))!);
            File.WriteAllBytes(Path.Combine(store, relative), bytes);
        }
        // The file manifest is written last and is not in files, so it never lists itself.
        WriteJson(Path.Combine(store, FileManifestName), new
        {
            schema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01",
            result = "PASS",
            payload_file_count = rows.Length,
            payload_bytes = rows.Sum(row => row.bytes),
            files = rows,
        });
        return store;
    }

    internal static string WriteJson(string path, object value)
    {
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value));
        return path;
    }

    internal static JsonElement ReadJson(string path) => JsonDocument.Parse(File.ReadAllBytes(path)).RootElement;

    internal static byte[] Gzip(string text)
    {
        using var output = new MemoryStream();
        // The gzip stream is disposed before ToArray so its footer is flushed into output; reading
        // earlier would return truncated data.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) gzip.Write(Encoding.UTF8.GetBytes(text));
        return output.ToArray();
    }

    /// <summary>
    /// Lowercase hex of a SHA-256 digest, always 64 characters.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
