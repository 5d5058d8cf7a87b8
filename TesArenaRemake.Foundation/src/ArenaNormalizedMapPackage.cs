/*
 * The normalized map package and every record nested in it. Identity, provenance, levels and a
 * coordinate system frame the package. Cells, a topology graph of regions and edges, surfaces,
 * doors, transitions, anchors, collision, interactions and automaps describe each level, and every
 * per-level record carries a LevelId that matches an ArenaNormalizedLevel. Descriptors, edges,
 * doors and automaps point to bindings, cells, regions and doors by string id rather than by
 * reference. The package ends with the unresolved source fields and a certification record.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// The normalized map package. The 28 positional members follow the importer's schema list of
/// top-level collections, so the canonical JSON keys come out in that order.
/// </summary>
public sealed record ArenaNormalizedMapPackage(
    ArenaNormalizedMapIdentity Identity,
    ArenaNormalizedMapProvenance Provenance,
    IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords,
    IReadOnlyList<ArenaNormalizedLevel> Levels,
    IReadOnlyList<ArenaNormalizedDimensions> Dimensions,
    ArenaNormalizedCoordinateSystem CoordinateSystem,
    IReadOnlyList<ArenaNormalizedCell> TileGrid,
    IReadOnlyList<ArenaNormalizedCell> CellRegistry,
    ArenaNormalizedTopologyGraph TopologyGraph,
    IReadOnlyList<ArenaNormalizedSurfaceBinding> SurfaceBindings,
    IReadOnlyList<ArenaNormalizedSurfaceDescriptor> WallDescriptors,
    IReadOnlyList<ArenaNormalizedSurfaceDescriptor> FloorDescriptors,
    IReadOnlyList<ArenaNormalizedCeilingDescriptor> CeilingDescriptors,
    IReadOnlyList<ArenaNormalizedDoor> DoorDescriptors,
    IReadOnlyList<ArenaNormalizedTransition> EntrancesAndExits,
    IReadOnlyList<ArenaNormalizedTransition> LevelTransitions,
    IReadOnlyList<ArenaNormalizedAnchor> PlayerStartAnchors,
    IReadOnlyList<ArenaNormalizedAnchor> MonsterSpawnAnchors,
    IReadOnlyList<ArenaNormalizedAnchor> NpcAnchors,
    IReadOnlyList<ArenaNormalizedAnchor> ItemAnchors,
    IReadOnlyList<ArenaNormalizedAnchor> LootAnchors,
    IReadOnlyList<ArenaNormalizedAnchor> QuestAnchors,
    IReadOnlyList<ArenaNormalizedAnchor> TriggerAnchors,
    IReadOnlyList<ArenaNormalizedCollision> CollisionDescriptors,
    IReadOnlyList<ArenaNormalizedInteraction> InteractionDescriptors,
    IReadOnlyList<ArenaNormalizedAutomap> AutomapTopology,
    IReadOnlyList<ArenaNormalizedUnresolvedField> UnresolvedRawFieldDescriptors,
    ArenaNormalizedCertification CertificationStatus)
{
    // Sits outside the positional list, so it is not one of the 28 ordered collections and stays
    // null unless an initializer sets it.
    public IReadOnlyList<ArenaTemplatePopulationBindingV01>? TemplatePopulationBindings { get; init; }
}

/// <summary>
/// Map id, schema, display name and package version are positional; source kind, family, loot table
/// and profiles follow the import request's init members of the same names.
/// </summary>
public sealed record ArenaNormalizedMapIdentity(string MapId, string SchemaId, string DisplayName, string PackageVersion)
{
    public string SourceKind { get; init; } = "";
    public string MapFamily { get; init; } = "";
    public string LootTableReference { get; init; } = "";
    /// <summary>
    /// Stays null unless an initializer sets it, despite the non-nullable type.
    /// </summary>
    public ArenaNormalizedEncounterEnvironmentProfileV01 EncounterEnvironmentProfile { get; init; } = null!;
    public ArenaSettlementDistantLandProfileV01? DistantLandProfile { get; init; }
}

/// <summary>
/// The archive fields default to a null index and an offset of 0, so the offset alone does not tell
/// a record built without them from one whose offset really is 0.
/// </summary>
public sealed record ArenaNormalizedSourceRecord(
    string SourceId, string Role, string Sha256, long Bytes, int? ArchiveRecordIndex = null, long ArchiveOffset = 0);

public sealed record ArenaNormalizedMapProvenance(
    string DecoderId, string PrimarySource, string PrimarySha256,
    IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords, string DataBoundary);

public sealed record ArenaNormalizedLevel(string LevelId, int LevelIndex, int Width, int Height, bool IsStartingLevel);

/// <summary>
/// Repeats the Width and Height of the level with the same LevelId, held in a separate collection
/// of the package.
/// </summary>
public sealed record ArenaNormalizedDimensions(string LevelId, int Width, int Height);

public sealed record ArenaNormalizedCoordinateSystem(string Unit, string Origin, string XAxis, string YAxis, double ArenaUnitsPerCell);

/// <summary>
/// WalkableWhenWet is never set by the importer; it defaults to false.
/// </summary>
public sealed record ArenaNormalizedCell(
    string CellId, string LevelId, int X, int Y, string FloorKind, string MapKind, string FloorWord, string MapWord,
    bool WalkableWithoutDoors, bool WalkableWhenDoorOpen, bool Solid, string? RegionId)
{
    public bool WalkableWhenWet { get; init; }
}

/// <summary>
/// A region of one level, which cells name through ArenaNormalizedCell.RegionId; CellCount and
/// RepresentativeCellId summarize the region without listing its cells.
/// </summary>
public sealed record ArenaNormalizedRegion(
    string RegionId, string LevelId, int CellCount, string RepresentativeCellId, bool ContainsPlayerStart,
    bool ReachableWhenDoorsOpen, string Classification);

/// <summary>
/// An edge between two cells of one level; DoorId is nullable and stays null when the edge names no
/// door.
/// </summary>
public sealed record ArenaNormalizedTopologyEdge(
    string EdgeId, string LevelId, string FromCellId, string ToCellId, string EdgeKind, string TraversalState, string? DoorId);

public sealed record ArenaNormalizedTopologyGraph(
    IReadOnlyList<ArenaNormalizedRegion> Regions, IReadOnlyList<ArenaNormalizedTopologyEdge> Edges);

/// <summary>
/// One layer source word bound to an asset; surface descriptors point to it through
/// SurfaceBindingId, TopSurfaceBindingId or BottomSurfaceBindingId.
/// </summary>
public sealed record ArenaNormalizedSurfaceBinding(
    string SurfaceBindingId, string LevelId, string SurfaceRole, string SourceLayer, string SourceWord,
    string SourceAssetId, string Authority)
{
    public string? TextureIdentity { get; init; }
    public string? TransparencyMode { get; init; }
}

/// <summary>
/// One surface in one cell; only the positional members are always present, and every init member
/// is either nullable or defaults to 0 or false.
/// </summary>
public sealed record ArenaNormalizedSurfaceDescriptor(
    string SurfaceId, string LevelId, int X, int Y, string Role, string Kind, string SurfaceBindingId, string CollisionRole)
{
    public string? OriginalSourceWord { get; init; }
    public string? SourceLayer { get; init; }
    public string? SourceFacing { get; init; }
    public string? SourceHandedness { get; init; }
    public bool ColliderEnabled { get; init; }
    public string? TopSurfaceBindingId { get; init; }
    public string? BottomSurfaceBindingId { get; init; }
    public int? UpperBlockBaseTier { get; init; }
    public int? UpperBlockCount { get; init; }
    public int? EdgeVerticalOffsetArenaUnits { get; init; }
    public int? RaisedHeightIndex { get; init; }
    public int? RaisedThicknessIndex { get; init; }
    public int? OriginalVerticalOffsetArenaUnits { get; init; }
    public int? OriginalVerticalSizeArenaUnits { get; init; }
    /// <summary>
    /// This member is not nullable, so a descriptor that never sets it reads as elevation 0 rather
    /// than as unknown.
    /// </summary>
    public int FloorElevationArenaUnits { get; init; }
    public string? LiquidRegionId { get; init; }
    public string? LiquidFamilyId { get; init; }
    public int? LiquidSurfaceElevationArenaUnits { get; init; }
    public int? LiquidBottomElevationArenaUnits { get; init; }
    public string? SurfaceAnimationFamilyId { get; init; }
    public IReadOnlyList<string>? PresentationFlags { get; init; }
}

public sealed record ArenaNormalizedCeilingDescriptor(string SurfaceId, string LevelId, int Height, string TextureFilename, string Authority);

/// <summary>
/// A door whose EndpointA and EndpointB members each name a cell and a region, one on each side.
/// </summary>
public sealed record ArenaNormalizedDoor(
    string DoorId, string LevelId, int X, int Y, string DoorType, string Orientation,
    string EndpointACellId, string EndpointBCellId, string EndpointARegionId, string EndpointBRegionId,
    string InitialState, int? SourceLockLevel, string Authority)
{
    public string? OriginalSourceWord { get; init; }
    public string? VisualFamilyId { get; init; }
    public string? MovementFamilyId { get; init; }
    public string? HingeEndpoint { get; init; }
}

/// <summary>
/// The package keeps two lists of this same type, EntrancesAndExits and LevelTransitions.
/// </summary>
public sealed record ArenaNormalizedTransition(
    string TransitionId, string LevelId, int X, int Y, string Kind, string DestinationId, string SourceAssetId, string Authority)
{
    /// <summary>
    /// Same policy defaults as ArenaNormalizedTransitionRule and the map-build transition binding.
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
/// Role, Family and SourceRecordId are read by the loader, the manifest builder and the population
/// compiler; the subcell position is a fraction of the cell.
/// </summary>
public sealed record ArenaNormalizedAnchor(
    string AnchorId, string LevelId, int X, int Y, string Role, string Family, string SourceRecordId, string Authority,
    bool FixtureOrRuntimeEligible, string Disposition)
{
    public int? OriginalEntityIndex { get; init; }
    public string? EntityTemplateId { get; init; }
    public string? ImportDisposition { get; init; }
    public string? FixtureFamilyId { get; init; }
    /// <summary>
    /// Defaults to 0 on both axes when an initializer sets neither.
    /// </summary>
    public float SubcellX { get; init; }
    public float SubcellY { get; init; }
    public string? AttachmentMode { get; init; }
    public string? BillboardMode { get; init; }
    public string? CollisionMode { get; init; }
    public int? SourceFlatProperties { get; init; }
    public int? SourceLightIntensity { get; init; }
    public int? SourceYOffsetArenaUnits { get; init; }
    public bool SourceFilenamePrefixedWithMinus { get; init; }
    public int? SourceTriggerCallbackASelector { get; init; }
    public int? SourceTriggerCallbackBSelector { get; init; }
    public string? SourceTriggerBindingDisposition { get; init; }
}

public sealed record ArenaNormalizedCollision(string CollisionId, string LevelId, int X, int Y, string Role, string CollisionRole, string Authority);

public sealed record ArenaNormalizedInteraction(
    string InteractionId, string LevelId, int X, int Y, string Kind, string SourceReference, string Behavior, string Authority);

/// <summary>
/// The automap of one level: the ids of cells, doors, transitions and regions defined elsewhere in
/// the package, plus one start anchor id and one first exit transition id.
/// </summary>
public sealed record ArenaNormalizedAutomap(
    string LevelId, IReadOnlyList<string> WalkableCellIds, IReadOnlyList<string> WallCellIds, IReadOnlyList<string> DoorIds,
    IReadOnlyList<string> TransitionIds, IReadOnlyList<string> RegionIds, string PlayerStartAnchorId, string FirstExitTransitionId);

/// <summary>
/// A source field left unresolved, kept with its raw value, the reason, and the evidence needed to
/// resolve it.
/// </summary>
public sealed record ArenaNormalizedUnresolvedField(
    string FieldId, string SourceReference, string FieldName, string RawValue, string Reason, string RequiredEvidence);

/// <summary>
/// One status string for each certified aspect of the package.
/// </summary>
public sealed record ArenaNormalizedCertification(
    string Identity, string DualExport, string Provenance, string Topology, string Surfaces, string Doors,
    string Interactions, string PlayerStart, string Transitions, string RawOriginalPayloadIncluded);

/// <summary>
/// A population binding tied to a cell and to the flat index of a source word; the package holds
/// these only through TemplatePopulationBindings.
/// </summary>
public sealed record ArenaTemplatePopulationBindingV01(
    string BindingId, string LevelId, int X, int Y, string SourceLayer, string SourceWord, int FlatIndex,
    string BindingKind, string ContextRequirement, string Authority);

/// <summary>
/// The file name, expected SHA-256 and role of one source that the import must find.
/// </summary>
public sealed record ArenaNormalizedSourceExpectation(string Filename, string Sha256, string Role);

/// <summary>
/// A null level, X or Y matches any value. Rules that set no policies get the contact trigger
/// with a required reciprocal marker, which the importer accepts.
/// </summary>
public sealed record ArenaNormalizedTransitionRule(
    string SourceAssetId, string Kind, string DestinationId, string Authority, int? LevelIndex, int? X, int? Y)
{
    public string ActivationPolicy { get; init; } = ArenaTransitionActivationPolicyV01.ContactTriggerOnEnter;
    public int? SourceApproachX { get; init; }
    public int? SourceApproachY { get; init; }
    public string? SourceApproachDirection { get; init; }
    public int HeadingDelta512 { get; init; }
    public string ReciprocityPolicy { get; init; } = ArenaTransitionReciprocityPolicyV01.ReciprocalMarkerRequired;
}

/// <summary>
/// Lists of asset ids by class; nothing here stops the same asset id from appearing in more than
/// one list.
/// </summary>
public sealed record ArenaNormalizedEntityClassificationProfile(
    IReadOnlyList<string> MonsterAssetIds, IReadOnlyList<string> ItemAssetIds, IReadOnlyList<string> ContainerAssetIds,
    IReadOnlyList<string> FixtureEligibleAssetIds, IReadOnlyList<string> RuntimeEligibleAssetIds);
