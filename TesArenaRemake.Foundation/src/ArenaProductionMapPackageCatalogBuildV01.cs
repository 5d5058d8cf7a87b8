namespace TesArenaRemake.Foundation;

/// <summary>
/// ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json: the runtime catalog of a production package store,
/// one entry per map id in ordinal order.
/// </summary>
public sealed record ArenaProductionMapPackageCatalogBuildV01(
    string SchemaId,
    string CompilerId,
    string PresentationProfile,
    IReadOnlyList<ArenaProductionMapPackageCatalogBuildEntryV01> Entries);
