/*
 * Records that pass through one map package build. A world-catalog source record with its levels
 * and policies goes in, options steer the build, and each map yields a result while each run
 * yields an atlas summary. A manifest describes the built package for the loader, and separate
 * transition-binding and loot-binding packages carry each map's transitions and loot containers.
 * These records refer to each other by string ids such as MapId and LocationId, not by object
 * references.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// The extent of one level and the info references it reads; InfoReferences is a list, so one level
/// can name several.
/// </summary>
public sealed record ArenaWorldMapSourceLevelV01(int LevelIndex, int Width, int Height, IReadOnlyList<string> InfoReferences);

/// <summary>
/// One source map of the world catalog and the package policy it is compiled with. The last four
/// positional values may be left out and set in an initializer instead.
/// </summary>
public sealed record ArenaWorldMapSourceRecordV01(
    string SourceRecordId,
    string MapId,
    string LocationId,
    string DisplayName,
    string MifName,
    string MifSha256,
    string SourceContainer,
    int? ArchiveRecordIndex,
    long? ArchiveOffset,
    string MapFamily,
    string SourceKind,
    string SourceDisposition,
    string PresentationProfile,
    string PackageVersion,
    string LocationBindingDisposition,
    IReadOnlyList<ArenaNormalizedSourceExpectation> InfSources,
    IReadOnlyList<ArenaWorldMapSourceLevelV01> Levels,
    IReadOnlyList<ArenaNormalizedTransitionRule> TransitionRules,
    ArenaNormalizedEntityClassificationProfile EntityClassification,
    IReadOnlyList<ArenaNormalizedUnresolvedField>? AdditionalUnresolvedFields = null,
    bool RequirePlayerStart = false,
    IReadOnlyList<string>? RequiredTransitionKinds = null,
    string TransitionCertification = "")
{
    public string LootTableReference { get; init; } = "";
    /// <summary>
    /// An initializer has to set this value: the null! default only silences the nullable warning
    /// and leaves the value null.
    /// </summary>
    public ArenaNormalizedEncounterEnvironmentProfileV01 EncounterEnvironmentProfile { get; init; } = null!;
    public string PlayerStartAnchorId { get; init; } = "";
    public bool PreservePlayerStartSubcell { get; init; }
    public string? PlayerStartFacingAuthority { get; init; }
    public string? PlayerStartFacingCertification { get; init; }
    public bool AllowImplicitSingleLevelAsConcreteLocation { get; init; }
}

/// <summary>
/// Options of one map package build. ProductionCompact writes only the gzip normalized package
/// and the manifest into each attempt folder.
/// </summary>
public sealed record ArenaMapBuildOptionsV01(
    string SourceRoot, string NormalizedRoot, string OutputRoot, string RunId, string Profile,
    bool Resume, bool Validate, bool CreateReview)
{
    /// <summary>
    /// Defaults to false, so a build writes its full artifact set unless an initializer turns this
    /// on.
    /// </summary>
    public bool ProductionCompact { get; init; }
}

/// <summary>
/// The outcome of one map attempt, identified by RunId, AttemptId and MapId; PackageBytes is
/// outside the positional list, so it stays 0 unless an initializer sets it.
/// </summary>
public sealed record ArenaMapBuildResultV01(
    string Schema,
    string Result,
    string Disposition,
    string CompilerId,
    string RunId,
    string AttemptId,
    string MapId,
    string LocationId,
    string InputFingerprint,
    string CatalogSourceRecordSha256,
    string PackageSha256,
    string ArtifactDirectory,
    IReadOnlyDictionary<string, string> ArtifactHashes,
    int LevelCount,
    int CellCount,
    int PopulationAnchorCount,
    int TransitionCount,
    bool DualExportByteMatch,
    bool HashReplay,
    bool ReviewCreated,
    bool Resumed)
{
    public long PackageBytes { get; init; }
}

/// <summary>
/// Summary of one atlas run; the succeeded, resumed and failed counts are stored as they are given
/// and are not checked against SelectedMapCount here.
/// </summary>
public sealed record ArenaMapAtlasBuildSummaryV01(
    string Schema, string Result, string CompilerId, string RunId, int SelectedMapCount, int SucceededMapCount,
    int ResumedMapCount, int FailedMapCount, IReadOnlyList<string> FailedMapIds, string ProgressJournalPath,
    int FamilySpecificCount);

/// <summary>The runtime manifest that the production loader checks a package against.</summary>
public sealed record ArenaMapPackageManifestV01(
    string Schema,
    string CompilerId,
    string MapId,
    string LocationId,
    string SourceRecordId,
    string SourceKind,
    string MapFamily,
    string PresentationProfile,
    string LocationBindingDisposition,
    IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords,
    IReadOnlyList<ArenaNormalizedLevel> Levels,
    IReadOnlyDictionary<string, int> StructuralCounts,
    IReadOnlyList<string> PopulationReferences,
    IReadOnlyList<string> ContainerReferences,
    IReadOnlyList<string> FixedItemReferences,
    IReadOnlyList<string> LootReferences,
    IReadOnlyList<string> QuestAnchors,
    IReadOnlyList<string> ServiceNpcAnchors,
    IReadOnlyList<string> NpcAnchors,
    IReadOnlyList<string> ReservedReferences,
    IReadOnlyList<string> TransitionIds,
    IReadOnlyList<string> UnresolvedFieldIds,
    string PersistentStateOwner,
    bool RawOriginalPayloadEmbedded);

/// <summary>
/// One transition of a built map, with its destination split into kind, map, level and arrival id.
/// </summary>
public sealed record ArenaMapTransitionBindingV01(
    string TransitionId,
    string MapId,
    string LevelId,
    int X,
    int Y,
    string Kind,
    string DestinationId,
    string DestinationKind,
    string DestinationMapId,
    string DestinationLevelId,
    string DestinationArrivalId,
    string ArrivalResolution,
    string SourceAssetId,
    string ActivationPolicy,
    string ActivationRuntime,
    string PersistenceScope,
    string Authority)
{
    public int? SourceApproachX { get; init; }
    public int? SourceApproachY { get; init; }
    public string? SourceApproachDirection { get; init; }
    public int HeadingDelta512 { get; init; }
    /// <summary>
    /// When unset, each binding gets the required-reciprocal-marker policy, the same default as the
    /// prepared and normalized transition records.
    /// </summary>
    public string ReciprocityPolicy { get; init; } = ArenaTransitionReciprocityPolicyV01.ReciprocalMarkerRequired;
    public ArenaBuildingAccessBindingV01? BuildingAccess { get; init; }
}

/// <summary>
/// The bindings of one map with its reciprocal-pair and unresolved-destination tallies;
/// SourceValidOneWayTransitionCount stays 0 unless an initializer sets it.
/// </summary>
public sealed record ArenaMapTransitionBindingPackageV01(
    string Schema, string CompilerId, string MapId, string MapFamily, IReadOnlyList<ArenaMapTransitionBindingV01> Bindings,
    int ReciprocalPairCount, int UnresolvedDestinationCount, string PersistenceScope, string ReconstructionAction, int FailureCount)
{
    public int SourceValidOneWayTransitionCount { get; init; }
}

/// <summary>
/// One loot container on one map level, tied to a loot table reference and a persistence profile.
/// </summary>
public sealed record ArenaMapLootBindingV02(
    string StableInstanceId, string SourceRecordId, string MapId, int Level, string ContainerFamilyId,
    string LootTableReference, string LootAuthorityStatus, string RollPolicy, string PersistenceProfileId);

/// <summary>
/// The loot containers of one map; LootTableReference is held both here and on each container.
/// </summary>
public sealed record ArenaMapLootBindingPackageV02(
    string Schema, string CompilerId, string MapId, string MapFamily, string LootTableReference, string Authority,
    IReadOnlyList<ArenaMapLootBindingV02> Containers, string PersistenceScope, string ReconstructionAction, int FailureCount);
