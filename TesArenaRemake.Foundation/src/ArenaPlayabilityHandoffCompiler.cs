/*
 * Describes the entries of a production map package catalog. Each entry holds the map and location
 * ids, the package and manifest paths, the compression, the hashes, the level and arrival anchor
 * ids, and an optional materialization.
 */
namespace TesArenaRemake.Foundation;

public sealed record ArenaProductionMapPackageMaterializationBuildV01(
    string Kind,
    string StoredPackageContentSha256,
    string StoredManifestSha256,
    ArenaSettlementInteriorPackageMaterializationDescriptorV01 Descriptor);

/// <summary>
/// Materialization defaults to null, so an entry can be built without one.
/// </summary>
public sealed record ArenaProductionMapPackageCatalogBuildEntryV01(
    string MapId,
    string LocationId,
    string PackageRelativePath,
    string ManifestRelativePath,
    string Compression,
    string PackageSha256,
    string StoredPackageSha256,
    string ManifestSha256,
    IReadOnlyList<string> LevelIds,
    IReadOnlyList<string> ArrivalAnchorIds,
    ArenaProductionMapPackageMaterializationBuildV01? Materialization = null);
