namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// One map's compiled population. Both compilers write 0 to the three trailing counts; their
/// names follow the random-loot, random-content and blocking-exception rules of the V01 compiler.
/// </summary>
public sealed record ArenaPopulationCompilationPlanV01(
    string MapId,
    IReadOnlyList<ArenaActorInstance> Actors,
    IReadOnlyList<ArenaEntityInstance> Entities,
    IReadOnlyList<ArenaContainerInstance> Containers,
    IReadOnlyList<ArenaEncounterRegion> EncounterRegions,
    IReadOnlyList<ArenaFixedItemInstance> FixedItems,
    IReadOnlyList<ArenaGuaranteedContent> GuaranteedContents,
    int RandomLootCount,
    int RandomEncounterCount,
    int BlockingExceptionCount);

/// <summary>A map's population package as its schema names it.</summary>
public sealed class ArenaNormalizedPopulationPackageV01
{
    public string SchemaId { get; set; } = ArenaPopulationSchemas.Population;
    public string MapId { get; set; } = "";
    public ArenaRandomLootPolicyV01 RandomLootPolicy { get; set; } = new();
    public List<ArenaActorInstance> ActorInstances { get; set; } = new();
    public List<ArenaEntityInstance> EntityInstances { get; set; } = new();
    public List<ArenaContainerInstance> ContainerInstances { get; set; } = new();
    public List<ArenaEncounterRegion> EncounterRegions { get; set; } = new();
}

public sealed class ArenaRandomLootPolicyV01
{
    public bool AllDisabled { get; set; } = true;
}

/// <summary>A map's fixed items and guaranteed content.</summary>
public sealed class ArenaNormalizedFixedContentPackageV01
{
    public string SchemaId { get; set; } = ArenaPopulationSchemas.FixedContent;
    public string MapId { get; set; } = "";
    public string RandomizedContentGeneration { get; set; } = "DISABLED";
    public List<ArenaFixedItemInstance> FixedItemInstances { get; set; } = new();
    public List<ArenaGuaranteedContent> GuaranteedContents { get; set; } = new();
}
