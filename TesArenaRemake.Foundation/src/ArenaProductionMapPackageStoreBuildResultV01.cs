namespace TesArenaRemake.Foundation;

/// <summary>
/// Summary of one production package-store build (V01 direct maps, V02 direct maps plus shared
/// settlement interiors). The store file count includes the file manifest itself.
/// </summary>
public sealed record ArenaProductionMapPackageStoreBuildResultV01(
    string Schema,
    string Result,
    string CompilerId,
    string MapCompilerId,
    string PresentationProfile,
    int ExpectedMapCount,
    int PackagedMapCount,
    int ArtifactHashReplayCount,
    int StoreFileCount,
    long PackageUncompressedBytes,
    long PackageStoredBytes,
    long ManifestBytes,
    string CatalogSha256,
    string FileManifestSha256,
    bool DeterministicCompression,
    bool OutputHashReplay,
    string OutputRoot)
{
    public int DirectMapCount { get; init; }
    public int MaterializedMapCount { get; init; }
    public int StoredPackageIdentityCount { get; init; }
}
