namespace TesArenaRemake.Foundation;

/// <summary>
/// One normalized package after its encounter profile upgrade: the canonical JSON, its content
/// hash, the resolved profile, and whether the profile or the exact text changed.
/// </summary>
public sealed record ArenaProductionMapPackageProfileUpgradeV01(
    string PackageJson,
    string PackageSha256,
    ArenaNormalizedEncounterEnvironmentProfileV01 Profile,
    bool DisclosedProfileChanged,
    bool CanonicalBytesChanged);

/// <summary>
/// Summary of one encounter-profile upgrade of a whole production package store. The mode counts
/// are the rewritten physical packages that resolved encounter mode 0, 3 and 4.
/// </summary>
public sealed record ArenaProductionMapPackageStoreProfileUpgradeResultV01(
    string Schema,
    string Result,
    string CompilerId,
    string BaseCompilerId,
    int CatalogEntryCount,
    int MaterializedEntryCount,
    int RewrittenPackageCount,
    int ChangedPackageCount,
    int ModePackageCount,
    int RoomPackageCount,
    int InteriorPackageCount,
    int BasePayloadHashReplayCount,
    int MaterializationProbeCount,
    int ManifestedFileCount,
    int StoreFileCount,
    string CatalogSha256,
    string FileManifestSha256,
    bool CanonicallyStable,
    bool OutputHashReplay,
    string OutputRoot);
