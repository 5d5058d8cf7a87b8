/*
 * Inputs of one normalized map import and the outputs it names. The request carries the source
 * files with their expected hashes, and init-only members carry the policies. The artifact naming
 * and artifact set describe which files are written and their hashes. The prepared records let a
 * map composed outside the MIF replace the MIF's grids, header, interactions and transitions,
 * while each supplemental source keeps its own blob and hash.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// What ArenaNormalizedMapImporterV02 imports: the source files with their expected hashes and the
/// policies that shape the package. ValidateRequest rejects the empty defaults.
/// </summary>
public sealed record ArenaNormalizedMapImportRequestV02(
    string ArenaDirectory,
    string MapId,
    string DisplayName,
    string PackageVersion,
    string MifName,
    string ExpectedMifSha256,
    string ExpectedGlobalBsaSha256,
    IReadOnlyList<ArenaNormalizedSourceExpectation> InfSources,
    ArenaNormalizedEntityClassificationProfile EntityClassification,
    IReadOnlyList<ArenaNormalizedTransitionRule> TransitionRules)
{
    public string SourceKind { get; init; } = "";
    public string MapFamily { get; init; } = "";
    public string LootTableReference { get; init; } = "";
    /// <summary>
    /// Uses the same null! default as the other records: if no initializer sets it, the value is
    /// null despite the non-nullable type.
    /// </summary>
    public ArenaNormalizedEncounterEnvironmentProfileV01 EncounterEnvironmentProfile { get; init; } = null!;
    public ArenaSettlementDistantLandProfileV01? DistantLandProfile { get; init; }
    public bool RequirePlayerStart { get; init; }
    public string PlayerStartAnchorId { get; init; } = "";
    public bool PreservePlayerStartSubcell { get; init; }
    public string? PlayerStartFacingAuthority { get; init; }
    public string? PlayerStartFacingCertification { get; init; }
    public bool AllowImplicitSingleLevelAsConcreteLocation { get; init; }
    /// <summary>
    /// Empty by default, so a request that sets nothing requires no transition kinds.
    /// </summary>
    public IReadOnlyList<string> RequiredTransitionKinds { get; init; } = [];
    public string TransitionCertification { get; init; } = "";
    public IReadOnlyList<ArenaNormalizedUnresolvedField> AdditionalUnresolvedFields { get; init; } = [];
    public string DataBoundary { get; init; } = "PRIVATE_INPUT_SOURCE_SAFE_DERIVED_OUTPUT";
}

/// <summary>The written artifacts: file name to lowercase SHA-256 of the bytes on disk.</summary>
public sealed record ArenaNormalizedMapArtifactSet(string OutputDirectory, IReadOnlyDictionary<string, string> Sha256ByFilename);

/// <summary>
/// One file name per artifact kind, nine in all.
/// </summary>
public sealed record ArenaNormalizedMapArtifactNaming(
    string SourceDescriptorFilename,
    string NormalizedMapFilename,
    string CellRegistryFilename,
    string TopologyGraphFilename,
    string SurfaceBindingsFilename,
    string DoorRegistryFilename,
    string TransitionRegistryFilename,
    string RuntimeAnchorsFilename,
    string UnresolvedFieldsFilename);

/// <summary>
/// Ties a level index of a composed map to the info reference and source identity it is built from.
/// </summary>
public sealed record ArenaPreparedLogicalLevelV01(int LevelIndex, string InfoReference, string SourceIdentity);

/// <summary>A composed map's header: extent, start points and levels replace those of the MIF.</summary>
public sealed record ArenaPreparedLogicalMapV01(
    int Width, int Height, int StartingLevelIndex, IReadOnlyList<MifStartPointMetadata> StartPoints,
    IReadOnlyList<ArenaPreparedLogicalLevelV01> Levels, string Authority);

/// <summary>
/// A file used beside the MIF, kept together with its role, its hash and the blob it was read from.
/// </summary>
public sealed record ArenaPreparedMapSupplementalSourceV01(string Filename, string Role, string Sha256, ArenaFileBlob Blob);

public sealed record ArenaPreparedTransitionV01(
    int LevelIndex, int X, int Y, string Kind, string DestinationId, string SourceAssetId, string Authority)
{
    /// <summary>
    /// The defaults match ArenaNormalizedTransition and ArenaNormalizedTransitionRule, so a
    /// prepared transition that sets no policy carries the contact trigger with a required
    /// reciprocal marker.
    /// </summary>
    public string ActivationPolicy { get; init; } = ArenaTransitionActivationPolicyV01.ContactTriggerOnEnter;
    public int? SourceApproachX { get; init; }
    public int? SourceApproachY { get; init; }
    public string? SourceApproachDirection { get; init; }
    public int HeadingDelta512 { get; init; }
    public string ReciprocityPolicy { get; init; } = ArenaTransitionReciprocityPolicyV01.ReciprocalMarkerRequired;
    public ArenaBuildingAccessBindingV01? BuildingAccess { get; init; }
}

/// <summary>
/// Layers composed outside the MIF. The grids replace the MIF's; a null logical map or null
/// interaction overrides keep the MIF's own.
/// </summary>
public sealed record ArenaPreparedMapImportV01(
    string CompilerId, string Authority, IReadOnlyList<MifLayerGridMetadata> LayerGrids,
    IReadOnlyList<ArenaPreparedMapSupplementalSourceV01> SupplementalSources)
{
    public ArenaPreparedLogicalMapV01? LogicalMap { get; init; }
    public IReadOnlyList<MifInteractionMetadata>? InteractionOverrides { get; init; }
    /// <summary>
    /// Unlike LogicalMap and InteractionOverrides, this defaults to an empty list rather than null,
    /// so having no transition overrides shows up as an empty list.
    /// </summary>
    public IReadOnlyList<ArenaPreparedTransitionV01> TransitionOverrides { get; init; } = [];
}
