/*
 * Records of one composed settlement map. Overlays list each building detail copied onto the base
 * map with its macro cell, destination and source template. Layer summaries hash each decoded
 * layer. The manifest adds the exterior origin, the macro dimension and the totals. The result
 * pairs the manifest with the prepared import, and a separate record reports the palace and gate
 * rewrite of MAP1.
 */
namespace TesArenaRemake.Foundation;

/// <summary>One 20x20 building detail copied onto the settlement base map.</summary>
public sealed record ArenaSettlementCompositeOverlayV01(
    string StableInstanceId,
    int CellIndex,
    int MacroX,
    int MacroY,
    int DestinationX,
    int DestinationY,
    int Width,
    int Height,
    int SourceLogicalWidth,
    int SourceLogicalHeight,
    int IgnoredTrailingSourceRows,
    string SourceTemplateMifName,
    string SourceTemplateRecordId,
    string SourceTemplateSha256,
    int SubstitutedFloorCueCount,
    string CopyDisposition);

/// <summary>
/// Size, word count and hash of one decoded layer of the composed settlement, one per LayerTag.
/// </summary>
public sealed record ArenaSettlementCompositeLayerSummaryV01(
    string LayerTag,
    int Width,
    int Height,
    int WordCount,
    string DecodedSha256);

/// <summary>
/// Manifest of a settlement build: the base map's size and row stride, the exterior origin both as
/// X and Y and as a byte offset, and counts of reserved cells, overlays, distinct detail sources
/// and substituted floor cues.
/// </summary>
public sealed record ArenaSettlementCompositeManifestV01(
    string Schema,
    string Result,
    string CompilerId,
    string MapId,
    string LocationId,
    string BaseMifName,
    string BaseMifSha256,
    int Width,
    int Height,
    int RowStride,
    int ExteriorOriginX,
    int ExteriorOriginY,
    int ExteriorOriginByteOffset,
    int MacroDimension,
    int ReservedCellCount,
    int DetailOverlayCount,
    int UniqueDetailSourceCount,
    int SubstitutedFloorCueCount,
    string BaseMap1PostprocessDisposition,
    string FloorRuntimeOffsetDisposition,
    IReadOnlyList<ArenaSettlementCompositeOverlayV01> Overlays,
    IReadOnlyList<ArenaSettlementCompositeLayerSummaryV01> Layers,
    IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthorities);

public sealed record ArenaSettlementCompositeResultV01(
    ArenaSettlementCompositeManifestV01 Manifest,
    ArenaPreparedMapImportV01 PreparedImport);

/// <summary>What PreparePalaceAndGateMap1 found and rewrote in a settlement MAP1 layer.</summary>
public sealed record ArenaSettlementPalaceGatePreparationResultV01(
    string Disposition,
    string PalaceSide,
    int PalaceCardCount,
    int RewrittenCellCount,
    int GateCellCount,
    int RewrittenGateCellCount,
    int GateDistance);
