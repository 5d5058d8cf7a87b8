/*
 * Holds world-wide runtime state: the current map, location, level and arrival anchor, a lifecycle
 * flag, a load counter, each map's persistent state keyed by map id, and return contexts keyed by
 * destination map id. Validate checks the schema id and key-to-value identity, runs each map's and
 * context's own checks, then enforces the loaded-map rule. RequireCurrent hands out the current
 * map's state only while Active. The request record bundles ids, package hash, generation counters
 * and flags for a map load.
 */
namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaWorldRuntimeStateV01
{
    public const string RequiredSchema = "ARENA_WORLD_RUNTIME_STATE_V01";
    public string SchemaId { get; set; } = RequiredSchema;
    public string CurrentMapId { get; set; } = "";
    public string CurrentLocationId { get; set; } = "";
    public string CurrentLevelId { get; set; } = "";
    public string CurrentArrivalAnchorId { get; set; } = "";
    public ArenaProductionMapLifecycleV01 Lifecycle { get; set; }
    public long LoadSequence { get; set; }
    public Dictionary<string, ArenaPersistentMapStateV01> Maps { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, ArenaMapReturnContextV01> ReturnContextByDestinationMapId { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Throws instead of returning null; it does not check IsLoaded, which only Validate enforces.
    /// </summary>
    public ArenaPersistentMapStateV01 RequireCurrent()
    {
        if (Lifecycle != ArenaProductionMapLifecycleV01.Active || string.IsNullOrWhiteSpace(CurrentMapId) ||
            !Maps.TryGetValue(CurrentMapId, out var m)) throw new InvalidOperationException("NO_ACTIVE_CANONICAL_MAP_STATE");
        return m;
    }

    public void Validate()
    {
        if (!string.Equals(SchemaId, RequiredSchema, StringComparison.Ordinal))
            throw new InvalidOperationException("WORLD_RUNTIME_SCHEMA_MISMATCH");
        // Keys compare ordinally, so key "a" holding MapId "A" fails.
        if (Maps.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null ||
                             !string.Equals(pair.Key, pair.Value.MapId, StringComparison.Ordinal)))
            throw new InvalidOperationException("WORLD_RUNTIME_MAP_IDENTITY_INVALID");
        foreach (var value in Maps.Values) value.ValidateStoredState();
        if (ReturnContextByDestinationMapId == null || ReturnContextByDestinationMapId.Any(pair =>
            string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null ||
            !string.Equals(pair.Key, pair.Value.DestinationMapId, StringComparison.Ordinal)))
            throw new InvalidOperationException("WORLD_RUNTIME_RETURN_CONTEXT_IDENTITY_INVALID");
        // Runs after every map passes, and each context receives this whole state.
        foreach (var (destinationId, context) in ReturnContextByDestinationMapId) context.Validate(destinationId, this);
        // Active needs exactly one loaded map and it must be the current one, so two loaded maps
        // fail even if one is current; any other lifecycle must have none loaded.
        var loadedCount = Maps.Count(pair => pair.Value.IsLoaded);
        if (Lifecycle == ArenaProductionMapLifecycleV01.Active)
        {
            if (loadedCount != 1 || !Maps.TryGetValue(CurrentMapId, out var active) || !active.IsLoaded ||
                !string.Equals(CurrentLocationId, active.LocationId, StringComparison.Ordinal) ||
                !string.Equals(CurrentLevelId, active.LastLevelId, StringComparison.Ordinal))
                throw new InvalidOperationException("WORLD_RUNTIME_ACTIVE_MAP_INVARIANT_FAILED");
        }
        else if (loadedCount != 0) throw new InvalidOperationException("WORLD_RUNTIME_UNLOADED_STATE_HAS_LOADED_MAP");
    }
}

public sealed record ArenaProductionMapLoadRequestV01(string MapId, string LocationId, string LevelId, string ArrivalAnchorId,
    string PackageSha256, long GameSessionGenerationId, long WorldGenerationId, long MapGenerationId,
    bool RestoreExistingState, bool PlacePlayerAtArrival, ArenaMapPositionV01? ExplicitArrivalPoint = null,
    string? SuppressTransitionCellId = null);
