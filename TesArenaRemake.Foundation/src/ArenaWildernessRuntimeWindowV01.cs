/*
 * Records for a streaming wilderness and for moves into, across and out of it. A request picks one
 * window of a settlement's wilderness by block coordinates. The compiled window carries its
 * package as an object, as compressed JSON with the uncompressed size and as a fingerprint, along
 * with its composition manifest and interior entrances. The streaming source holds the
 * whole-wilderness composition and the INF metadata. Exit plans, gate arrivals and window shifts
 * give the positions for crossing from settlement to wilderness and between neighbouring windows,
 * and interior records bind each entrance to its own map.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>Which wilderness window of which settlement to compile, and the settlement's source identity.</summary>
public sealed record ArenaWildernessRuntimeWindowRequestV01(
    string LocationId,
    uint GeneratorSeed,
    string SettlementBaseMifContext,
    int ClimateClass,
    int WindowBlockX,
    int WindowBlockY);

/// <summary>A compiled 128x128 wilderness window: its package, manifest and interior entrances.</summary>
public sealed record ArenaWildernessRuntimeWindowV01(
    string MapId,
    string LocationId,
    string StartLevelId,
    string StartAnchorId,
    int WindowBlockX,
    int WindowBlockY,
    string SettlementBaseMifContext,
    int ClimateClass,
    ArenaNormalizedMapPackage Package,
    ArenaMapPackageManifestV01 PackageManifest,
    byte[] CompressedPackageJson,
    int UncompressedPackageBytes,
    string PackageFingerprint,
    ArenaWildernessCompositeManifestV01 CompositionManifest,
    IReadOnlyList<ArenaWildernessInteriorEntranceV01> Entrances)
{
    /// <summary>
    /// Set only through init and empty by default, so a window built without it reports an empty
    /// disposition.
    /// </summary>
    public string PackagePayloadDisposition { get; init; } = "";
}

/// <summary>The whole-wilderness source a streaming runtime composes its windows from.</summary>
public sealed record ArenaWildernessStreamingSourceV02(
    string Schema,
    string Result,
    string RuntimeId,
    string LocationId,
    uint GeneratorSeed,
    string SettlementBaseMifContext,
    int ClimateClass,
    string InfName,
    string InfSha256,
    InfMetadata Info,
    ArenaWildernessStreamingCompositionV02 Composition,
    string SourceAuthority);

/// <summary>Where a player leaving a settlement through a gate arrives in the wilderness.</summary>
public sealed record ArenaWildernessSettlementExitPlanV01(
    string BoundarySide,
    int GateX,
    int GateY,
    int SourcePlayerCellX,
    int SourcePlayerCellY,
    int GatePointer,
    int PlayerPointer,
    int PointerDelta,
    int WindowBlockX,
    int WindowBlockY,
    ArenaMapPositionV01 ArrivalPoint);

/// <summary>
/// Where the player lands for a gate on one boundary side: the arrival cell by coordinates and by
/// id, and the exact position.
/// </summary>
public sealed record ArenaWildernessGateArrivalV01(
    string BoundarySide,
    int GateX,
    int GateY,
    int ArrivalCellX,
    int ArrivalCellY,
    string ArrivalCellId,
    ArenaMapPositionV01 ArrivalPoint);

/// <summary>A move from one wilderness window to its neighbour.</summary>
public sealed record ArenaWildernessWindowShiftV01(
    string SourceMapId,
    string DestinationMapId,
    string LocationId,
    int SourceBlockX,
    int SourceBlockY,
    int DestinationBlockX,
    int DestinationBlockY,
    ArenaMapPositionV01 DestinationPosition);

/// <summary>A building or den entrance found in a wilderness window.</summary>
public sealed record ArenaWildernessInteriorEntranceV01(
    string EntranceId,
    string WindowMapId,
    string ParentLocationId,
    int WindowBlockX,
    int WindowBlockY,
    int WindowX,
    int WindowY,
    int AbsoluteX,
    int AbsoluteY,
    int? MenuSlot,
    string InteriorKind,
    string InteriorFamily,
    string SourceMifName,
    int? InteriorVariant,
    string SourceAssetId,
    string DestinationMapId,
    string DestinationLocationId,
    string ArrivalAnchorId,
    string Authority);

/// <summary>
/// The prepared import after entrances were bound, with the entrances found in it.
/// </summary>
public sealed record ArenaWildernessEntranceBindingResultV01(
    ArenaPreparedMapImportV01 PreparedImport,
    IReadOnlyList<ArenaWildernessInteriorEntranceV01> Entrances);

/// <summary>
/// The interior map reached from a wilderness entrance: its package as an object, manifest, JSON
/// text and that text's SHA-256, with its parent map and the entrance that leads to it.
/// </summary>
public sealed record ArenaWildernessInteriorRuntimeMapV01(
    string MapId,
    string LocationId,
    string ParentMapId,
    string ArrivalAnchorId,
    ArenaNormalizedMapPackage Package,
    ArenaMapPackageManifestV01 PackageManifest,
    string PackageJson,
    string PackageSha256,
    ArenaWildernessInteriorEntranceV01 Entrance);
