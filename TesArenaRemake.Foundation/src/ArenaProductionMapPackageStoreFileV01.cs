namespace TesArenaRemake.Foundation;

/// <summary>
/// One payload file of a production package store: its path relative to the store root (always
/// with '/'), its length, its lowercase SHA-256 and its role.
/// </summary>
public sealed record ArenaProductionMapPackageStoreFileV01(
    string RelativePath,
    long Bytes,
    string Sha256,
    string Role);

/// <summary>
/// ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json: every payload file of the store (the
/// manifest does not list itself), their count and their byte total.
/// </summary>
public sealed record ArenaProductionMapPackageStoreFileManifestV01(
    string Schema,
    string Result,
    string CompilerId,
    int PayloadFileCount,
    long PayloadBytes,
    IReadOnlyList<ArenaProductionMapPackageStoreFileV01> Files);
