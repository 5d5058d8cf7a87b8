using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// The outcome of checking a world store and a quest store against the runtime content-id
/// registry and the hydrator target manifest. Problems are collected, not thrown, so that
/// audit-existing can still write its evidence for a failing pair of stores.
/// </summary>
internal sealed record MapValidation(
    string WorldStore,
    string QuestStore,
    string WorldFileManifestSha256,
    string QuestFileManifestSha256,
    IReadOnlyList<string> RuntimeContentIds,
    IReadOnlyList<string> PhysicalTargets,
    IReadOnlyList<string> NormalizedHashMismatchIds,
    IReadOnlyList<string> Failures)
{
    public bool Passed => Failures.Count == 0 && NormalizedHashMismatchIds.Count == 0;

    public object Evidence(string runtimeRegistry, string targetManifest) => new
    {
        schema = "ARENA_REBUILT_0_9_0_EXISTING_MAP_STORE_AUDIT_V01",
        result = Passed ? "PASS" : "FAIL",
        runtime_registry_sha256 = Safety.Sha256File(runtimeRegistry),
        target_manifest_sha256 = Safety.Sha256File(targetManifest),
        world_store = WorldStore,
        quest_store = QuestStore,
        world_file_manifest_sha256 = WorldFileManifestSha256,
        quest_file_manifest_sha256 = QuestFileManifestSha256,
        runtime_content_id_count = RuntimeContentIds.Count,
        physical_target_count = PhysicalTargets.Count,
        normalized_replay_mismatch_ids = NormalizedHashMismatchIds,
        failures = Failures,
    };
}

/// <summary>
/// Checks accepted package stores before anything is built on them, and copies validated stores
/// into a transaction stage with a proof file. Each store is read through its catalog and file
/// manifest (see MapPipeline.VerifyPackageStore). The registry must name exactly the map ids of
/// the two catalogs, and the target manifest exactly their stored package files, each with the
/// SHA-256 of its normalized (decompressed) package, which is replayed from the stored bytes.
/// </summary>
internal static class MapStoreValidator
{
    private const string CatalogName = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json";
    private const string FileManifestName = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json";
    // The places where compile leaves its final stores; a fixed transaction layout copies validated
    // stores to the same places.
    private const string WorldStoreRelativePath = MapPipeline.WorkRelativePath + "/store/world-final-post-r46";
    private const string QuestStoreRelativePath = MapPipeline.WorkRelativePath + "/store/quest-final-1";

    private sealed record StoreEntry(string PackageRelativePath, string NormalizedSha256);

    /// <summary>
    /// The two counts, when given, are the number of runtime content ids and of physical targets
    /// that the two stores must hold together; without them the registry and manifest set the
    /// denominators.
    /// </summary>
    public static MapValidation Validate(string runtimeRegistry, string targetManifest, string worldStore, string questStore,
        int? expectedRuntimeContentIds = null, int? expectedPhysicalTargets = null)
    {
        var stores = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["world"] = Safety.ExistingDirectory(worldStore, "WORLD_STORE"),
            ["quest"] = Safety.ExistingDirectory(questStore, "QUEST_STORE"),
        };
        var failures = new List<string>();
        var manifestSha256 = new Dictionary<string, string>(StringComparer.Ordinal);
        var catalogs = new Dictionary<string, Dictionary<string, StoreEntry>>(StringComparer.Ordinal);
        foreach (var (role, root) in stores)
        {
            string label = role.ToUpperInvariant() + "_STORE";
            manifestSha256[role] = "";
            catalogs[role] = new Dictionary<string, StoreEntry>(StringComparer.Ordinal);
            Collect(failures, () =>
            {
                MapPipeline.VerifyPackageStore(root, label);
                manifestSha256[role] = Safety.Sha256File(Path.Combine(root, FileManifestName));
            });
            Collect(failures, () => catalogs[role] = ReadCatalog(root, label));
        }

        using JsonDocument registry = ReadDocument(runtimeRegistry, "RUNTIME_REGISTRY", "ARENA_REBUILT_PUBLIC_RUNTIME_CONTENT_ID_REGISTRY_V01");
        var contentIds = new List<string>();
        var registered = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement entry in registry.RootElement.GetProperty("entries").EnumerateArray())
        {
            string role = Text(entry, "store"), id = Text(entry, "content_id");
            if (!registered.Add(role + ":" + id)) failures.Add("RUNTIME_CONTENT_ID_DUPLICATE:" + role + ":" + id);
            else if (!catalogs.TryGetValue(role, out var catalog) || !catalog.ContainsKey(id)) failures.Add("RUNTIME_CONTENT_ID_UNRESOLVED:" + role + ":" + id);
            else contentIds.Add(id);
        }
        failures.AddRange(catalogs.SelectMany(pair => pair.Value.Keys.Select(id => pair.Key + ":" + id))
            .Where(id => !registered.Contains(id)).Order(StringComparer.Ordinal).Select(id => "RUNTIME_CONTENT_ID_UNREGISTERED:" + id));

        using JsonDocument manifest = ReadDocument(targetManifest, "TARGET_MANIFEST", "ARENA_REBUILT_PUBLIC_HYDRATOR_CONTENT_MANIFEST_V01");
        var packages = catalogs.ToDictionary(pair => pair.Key, pair => pair.Value.Values.ToLookup(entry => entry.PackageRelativePath, StringComparer.Ordinal));
        var targets = new HashSet<string>(StringComparer.Ordinal);
        var mismatches = new List<string>();
        foreach (JsonElement target in manifest.RootElement.GetProperty("targets").EnumerateArray())
        {
            string role = Text(target, "store"), relative = Text(target, "relative_path"), expected = Text(target, "normalized_sha256");
            string id = role + ":" + relative;
            if (targets.Contains(id)) { failures.Add("PHYSICAL_TARGET_DUPLICATE:" + id); continue; }
            StoreEntry[] entries = packages.TryGetValue(role, out var lookup) ? [.. lookup[relative]] : [];
            if (entries.Length == 0) { failures.Add("PHYSICAL_TARGET_UNRESOLVED:" + id); continue; }
            targets.Add(id);
            // The catalog's normalized hash and the hash of the decompressed stored bytes must both
            // equal the target's; a file that cannot be decompressed counts as a mismatch.
            string? replayed = null;
            Collect(failures, () => replayed = NormalizedSha256(Safety.SafeChild(stores[role], relative, "PHYSICAL_TARGET")));
            if (replayed != expected || entries.Any(entry => entry.NormalizedSha256 != expected)) mismatches.Add(id);
        }
        failures.AddRange(packages.SelectMany(pair => pair.Value.Select(group => pair.Key + ":" + group.Key))
            .Where(id => !targets.Contains(id)).Order(StringComparer.Ordinal).Select(id => "PHYSICAL_TARGET_UNLISTED:" + id));

        if (expectedRuntimeContentIds is int contentCount && contentIds.Count != contentCount)
            failures.Add($"RUNTIME_CONTENT_ID_COUNT_MISMATCH:{contentIds.Count}:{contentCount}");
        if (expectedPhysicalTargets is int targetCount && targets.Count != targetCount)
            failures.Add($"PHYSICAL_TARGET_COUNT_MISMATCH:{targets.Count}:{targetCount}");
        return new MapValidation(stores["world"], stores["quest"], manifestSha256["world"], manifestSha256["quest"],
            [.. contentIds.Order(StringComparer.Ordinal)], [.. targets.Order(StringComparer.Ordinal)], [.. mismatches.Order(StringComparer.Ordinal)], failures);
    }

    /// <summary>
    /// Writes the proof of a passed validation at <paramref name="proof"/>, beneath the stage. With
    /// a fixed transaction layout (materialize-existing) the stage must be new: it is created and the
    /// validated stores are copied into it where compile leaves its final stores, and each copy must
    /// replay and carry the file manifest that was validated. Without it (compile) the stores already
    /// lie in the existing stage.
    /// </summary>
    public static object MaterializeValidated(MapValidation validation, string stage, string proof, string transactionId,
        string runtimeRegistry, string targetManifest, bool fixedTransactionLayout = true)
    {
        Safety.ValidateTransactionId(transactionId);
        string stageRoot = fixedTransactionLayout ? Safety.NewDirectory(stage, "MAP_STAGE") : Safety.ExistingDirectory(stage, "MAP_STAGE");
        string proofPath = Path.GetFullPath(proof);
        string proofRelative = Safety.PortableRelative(Path.GetRelativePath(stageRoot, proofPath).Replace('\\', '/'), "MAP_PROOF");
        string worldStore = validation.WorldStore, questStore = validation.QuestStore;
        if (fixedTransactionLayout)
        {
            Directory.CreateDirectory(stageRoot);
            worldStore = CopyStore(worldStore, Safety.SafeChild(stageRoot, WorldStoreRelativePath, "MAP_WORLD_STORE"), "MAP_WORLD_STORE", validation.WorldFileManifestSha256);
            questStore = CopyStore(questStore, Safety.SafeChild(stageRoot, QuestStoreRelativePath, "MAP_QUEST_STORE"), "MAP_QUEST_STORE", validation.QuestFileManifestSha256);
        }
        string worldRelative = Path.GetRelativePath(stageRoot, worldStore).Replace('\\', '/');
        string questRelative = Path.GetRelativePath(stageRoot, questStore).Replace('\\', '/');
        Safety.AtomicWriteNew(proofPath, Safety.JsonBytes(new
        {
            schema = "ARENA_REBUILT_0_9_0_MAP_NORMALIZED_PROOF_FRAGMENT_V01",
            result = "PASS",
            transaction_id = transactionId,
            runtime_registry_sha256 = Safety.Sha256File(runtimeRegistry),
            target_manifest_sha256 = Safety.Sha256File(targetManifest),
            world_store_relative_path = worldRelative,
            quest_store_relative_path = questRelative,
            world_file_manifest_sha256 = validation.WorldFileManifestSha256,
            quest_file_manifest_sha256 = validation.QuestFileManifestSha256,
            runtime_content_id_count = validation.RuntimeContentIds.Count,
            physical_target_count = validation.PhysicalTargets.Count,
            normalized_replay_mismatch_count = validation.NormalizedHashMismatchIds.Count,
        }));
        return new
        {
            schema = "ARENA_REBUILT_0_9_0_MAP_MATERIALIZATION_RESULTS_V01",
            result = "PASS",
            transaction_id = transactionId,
            fixed_transaction_layout = fixedTransactionLayout,
            proof_relative_path = proofRelative,
            proof_sha256 = Safety.Sha256File(proofPath),
            world_store_relative_path = worldRelative,
            quest_store_relative_path = questRelative,
        };
    }

    private static void Collect(List<string> failures, Action check)
    {
        try
        {
            check();
        }
        catch (Exception error) when (error is MapCompilerFailure or JsonException or IOException or InvalidDataException or InvalidOperationException or KeyNotFoundException)
        {
            failures.Add(error.Message);
        }
    }

    private static JsonDocument ReadDocument(string path, string label, string schema)
    {
        JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(Safety.ExistingFile(path, label)));
        Safety.Require(Text(document.RootElement, "schema") == schema, label + "_SCHEMA_MISMATCH");
        return document;
    }

    /// <summary>
    /// Map id to stored package path and normalized hash. A materialized entry (a settlement
    /// interior instance sharing a stored template) has an empty package hash and carries the
    /// template's normalized hash in its materialization record.
    /// </summary>
    private static Dictionary<string, StoreEntry> ReadCatalog(string root, string label)
    {
        using JsonDocument catalog = JsonDocument.Parse(File.ReadAllBytes(Safety.ExistingFile(Path.Combine(root, CatalogName), label + "_CATALOG")));
        var entries = new Dictionary<string, StoreEntry>(StringComparer.Ordinal);
        foreach (JsonElement entry in catalog.RootElement.GetProperty("entries").EnumerateArray())
        {
            string normalized = Text(entry, "package_sha256");
            if (normalized.Length == 0 && entry.TryGetProperty("materialization", out JsonElement materialization) && materialization.ValueKind == JsonValueKind.Object)
                normalized = Text(materialization, "stored_package_content_sha256");
            Safety.Require(entries.TryAdd(Text(entry, "map_id"), new StoreEntry(Text(entry, "package_relative_path"), normalized)),
                label + "_CATALOG_DUPLICATE_MAP_ID:" + Text(entry, "map_id"));
        }
        return entries;
    }

    private static string NormalizedSha256(string storedPackage)
    {
        using var input = new GZipStream(File.OpenRead(storedPackage), CompressionMode.Decompress);
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }

    private static string CopyStore(string source, string destination, string label, string validatedManifestSha256)
    {
        using (JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(source, FileManifestName))))
            foreach (JsonElement row in manifest.RootElement.GetProperty("files").EnumerateArray())
                CopyNew(Safety.SafeChild(source, Text(row, "relative_path"), label), Safety.SafeChild(destination, Text(row, "relative_path"), label));
        CopyNew(Path.Combine(source, FileManifestName), Path.Combine(destination, FileManifestName));
        MapPipeline.VerifyPackageStore(destination, label);
        Safety.Require(Safety.Sha256File(Path.Combine(destination, FileManifestName)) == validatedManifestSha256, label + "_CHANGED_SINCE_VALIDATION");
        return destination;
    }

    private static void CopyNew(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: false);
    }

    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? "";
}
