namespace TesArenaRemake.Foundation;

/// <summary>A request to compose one 128x128 wilderness window from WILD.MIF and the RMD templates.</summary>
public sealed record ArenaWildernessCompositionRequestV01(
    string Schema,
    string MapId,
    string LocationId,
    string BaseMifName,
    string BaseMifSha256,
    uint GeneratorSeed,
    string SettlementBaseMifContext,
    int WindowBlockX,
    int WindowBlockY);

/// <summary>One weighted bucket of the template selector and the template ids it draws from.</summary>
public sealed record ArenaWildernessSelectorBucketV01(
    int BucketIndex,
    int UnsignedThreshold,
    int PoolDataOffset,
    int PoolCount,
    IReadOnlyList<int> TemplateIds);

public sealed record ArenaWildernessBucketSelectionCountV01(int BucketIndex, int SelectionCount);

public sealed record ArenaWildernessTemplateSelectionCountV01(int TemplateId, int SelectionCount);

/// <summary>A grid cell whose template is fixed by the source rather than drawn.</summary>
public sealed record ArenaWildernessForcedTemplateV01(int BlockX, int BlockY, int TemplateId, string Evidence);

/// <summary>The 64x64 wilderness template grid generated from a seed and a settlement context.</summary>
public sealed record ArenaWildernessTemplateGridV01(
    string Schema,
    string Result,
    string GeneratorId,
    int Width,
    int Height,
    uint Seed,
    uint FinalRngState,
    int RngDrawCount,
    string SettlementBaseMifContext,
    int WallMask,
    int WallFilledCellCount,
    int WallFillTemplateId,
    string TemplateIdsSha256,
    IReadOnlyList<int> TemplateIds,
    IReadOnlyList<ArenaWildernessBucketSelectionCountV01> BucketSelectionCounts,
    IReadOnlyList<ArenaWildernessTemplateSelectionCountV01> FinalTemplateCounts,
    IReadOnlyList<ArenaWildernessForcedTemplateV01> ForcedTemplates,
    string SourceAuthority);

/// <summary>One 64x64 quadrant of a window and the template block copied into it.</summary>
public sealed record ArenaWildernessWindowOverlayV01(
    int QuadrantIndex,
    int SourceBlockX,
    int SourceBlockY,
    int TargetX,
    int TargetY,
    int TemplateId,
    string SourceFilename,
    string SourceSha256,
    string CopyMethod);

public sealed record ArenaWildernessRmdCatalogEntryV01(
    int TemplateId,
    string SourceFilename,
    string SourceSha256,
    int SourceByteCount,
    string Encoding,
    int ConsumedByteCount,
    int TrailingByteCount,
    string TrailingBytesSha256,
    IReadOnlyList<string> PlaneSha256);

public sealed record ArenaWildernessCompositeLayerSummaryV01(
    string LayerTag,
    int Width,
    int Height,
    int WordCount,
    string DecodedSha256);

public sealed record ArenaWildernessGeneratedSettlementQuarterV01(
    int TemplateId,
    int SourceX,
    int SourceY,
    IReadOnlyList<string> PlaneSha256,
    string CombinedSha256);

/// <summary>The city skeleton cut from a settlement package into the four centre template blocks.</summary>
public sealed record ArenaWildernessGeneratedSettlementV01(
    string Schema,
    string Result,
    string GeneratorId,
    string SettlementMapId,
    string SettlementPackageSha256,
    string SettlementLevelId,
    int SettlementWidth,
    int SettlementHeight,
    int SourceCellCount,
    int PopulatedFloorCount,
    int RetainedATypeWallCount,
    int RetainedOrdinaryWallCount,
    int RetainedGateHalfCount,
    int ClearedMapCellCount,
    IReadOnlyList<ArenaWildernessGeneratedSettlementQuarterV01> Quarters,
    string SourceAuthority);

public sealed record ArenaWildernessCompositeManifestV01(
    string Schema,
    string Result,
    string CompilerId,
    string MapId,
    string LocationId,
    string BaseMifName,
    string BaseMifSha256,
    string BaseMifDisposition,
    uint GeneratorSeed,
    int WindowBlockX,
    int WindowBlockY,
    int WindowWidth,
    int WindowHeight,
    string PlaneMapping,
    string RuntimeFloorOffsetDisposition,
    ArenaWildernessTemplateGridV01 TemplateGrid,
    IReadOnlyList<ArenaWildernessSelectorBucketV01> SelectorBuckets,
    IReadOnlyList<ArenaWildernessRmdCatalogEntryV01> TemplateCatalog,
    IReadOnlyList<ArenaWildernessWindowOverlayV01> Overlays,
    IReadOnlyList<ArenaWildernessCompositeLayerSummaryV01> Layers,
    ArenaWildernessGeneratedSettlementV01? GeneratedSettlement,
    IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthorities);

public sealed record ArenaWildernessCompositeResultV01(
    ArenaWildernessCompositeManifestV01 Manifest,
    ArenaPreparedMapImportV01 PreparedImport);

/// <summary>
/// What a streaming wilderness needs before any window is composed: the template grid of the
/// whole wilderness, the decoded template catalog and the settlement's city skeleton.
/// </summary>
public sealed record ArenaWildernessStreamingCompositionV02(
    string Result,
    ArenaWildernessTemplateGridV01 TemplateGrid,
    IReadOnlyList<ArenaWildernessRmdCatalogEntryV01> Templates,
    ArenaWildernessGeneratedSettlementV01 GeneratedSettlement);
