/*
 * Describes placed population data as mutable classes. One base class holds what actors, entities,
 * containers, fixed items and encounter regions all share, and each subclass adds its own fields.
 * Guaranteed content stands apart and carries only an id. Strings, lists and arrays start empty,
 * so a new instance holds no nulls except in its nullable members.
 */
using System.Text.Json;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// What every placed population instance carries: identity, map, cell and elevation, its
/// disposition, where its values come from and which fields are still unresolved.
/// </summary>
public abstract class ArenaPopulationInstanceBase
{
    public string SchemaId { get; set; } = "";
    public string StableInstanceId { get; set; } = "";
    public string SourceRecordId { get; set; } = "";
    public string MapId { get; set; } = "";
    public int Level { get; set; }
    /// <summary>
    /// Cell and subcell start as new objects rather than null.
    /// </summary>
    public ArenaPopulationCell Cell { get; set; } = new();
    public ArenaPopulationSubcell SubcellPosition { get; set; } = new();
    public float Elevation { get; set; }
    public string Disposition { get; set; } = "";
    /// <summary>
    /// Both lists start empty rather than null, so a reader can enumerate them without checking for
    /// null.
    /// </summary>
    public IReadOnlyList<string> AuthorityProvenance { get; set; } = [];
    public IReadOnlyList<string> UnresolvedFields { get; set; } = [];
}

public sealed class ArenaActorInstance : ArenaPopulationInstanceBase
{
    public string? ActorTemplateId { get; set; }
    public string ActorKind { get; set; } = "";
    /// <summary>
    /// Class id and code stay null until set, so an unset class is never mistaken for class 0.
    /// </summary>
    public int? OriginalClassId { get; set; }
    public int? OriginalClassCode { get; set; }
    public string PresentationResolverId { get; set; } = "";
    public string PresentationSourceAssetId { get; set; } = "";
    public string PresentationAuthorityStatus { get; set; } = "";
    public string CombatGenerationProfileId { get; set; } = "";
    public int? SourceActorLevel { get; set; }
    public string SourceActorLevelAuthority { get; set; } = "";
    /// <summary>
    /// These stay null until set; ArenaHumanoidCombatProfileV01 holds values of the same types (a
    /// uint prestate, a uint poststate and a ulong consumption count).
    /// </summary>
    public uint? CombatGenerationRngPrestate { get; set; }
    public uint? CombatGenerationRngPoststate { get; set; }
    public ulong? CombatGenerationRngConsumptionCount { get; set; }
    public string CombatGenerationAuthorityStatus { get; set; } = "";
    public float InitialFacingDegrees { get; set; }
    public string InitialFacingAuthority { get; set; } = "";
    public string SpawnMode { get; set; } = "";
    public string ActivationState { get; set; } = "";
    public string HostilityFaction { get; set; } = "";
    public string PersistenceProfileId { get; set; } = "";
    public string? LootTableReference { get; set; }
    public string RespawnAuthorityState { get; set; } = "";
    /// <summary>
    /// These are names only; FixedEquipmentItems holds the generated item records. Both lists start
    /// empty.
    /// </summary>
    public IReadOnlyList<string> FixedEquipmentReferences { get; set; } = [];
    public IReadOnlyList<ArenaGeneratedHumanoidItemV01> FixedEquipmentItems { get; set; } = [];
    /// <summary>
    /// Null until set, so an unset amount is never read as 0 gold.
    /// </summary>
    public int? GeneratedGoldAmount { get; set; }
    public string? GeneratedEquipmentAuthorityStatus { get; set; }
    public IReadOnlyList<string> GuaranteedDropReferences { get; set; } = [];
}

public sealed class ArenaEntityInstance : ArenaPopulationInstanceBase
{
    public string EntityTemplateId { get; set; } = "";
    public int? OriginalEntityIndex { get; set; }
    public string SemanticRole { get; set; } = "";
    public string SourceVisualId { get; set; } = "";
    public string PresentationDisposition { get; set; } = "";
    public string ActivationState { get; set; } = "";
    public string PersistenceProfileId { get; set; } = "";
    public string RuntimeAction { get; set; } = "";
}

public sealed class ArenaContainerInstance : ArenaPopulationInstanceBase
{
    public string ContainerFamilyId { get; set; } = "";
    public string InventoryBackend { get; set; } = "";
    /// <summary>
    /// Contents are kept as raw JsonElement values rather than typed items, and the array starts
    /// empty.
    /// </summary>
    public JsonElement[] RuntimeContents { get; set; } = [];
    public string? LootTableReference { get; set; }
    public string LootAuthorityStatus { get; set; } = "";
    public bool OneTimeState { get; set; }
    public string PersistenceProfileId { get; set; } = "";
}

public sealed class ArenaFixedItemInstance : ArenaPopulationInstanceBase
{
    public string ItemId { get; set; } = "";
    public int Quantity { get; set; }
    public string PickupState { get; set; } = "";
    public string PersistenceProfileId { get; set; } = "";
    public string QuestProgressionHook { get; set; } = "";
}

/// <summary>
/// Adds no fields: a region is described only by the shared base members.
/// </summary>
public sealed class ArenaEncounterRegion : ArenaPopulationInstanceBase
{
}

/// <summary>
/// This class does not derive from the base, so guaranteed content has no cell, map or elevation of
/// its own, only its id.
/// </summary>
public sealed class ArenaGuaranteedContent
{
    public string StableContentId { get; set; } = "";
}
