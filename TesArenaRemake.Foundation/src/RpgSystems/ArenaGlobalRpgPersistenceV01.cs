using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Saves the RPG state as JSON and loads it back. A load builds new objects throughout, so
/// Load(Save(state)) is a deep copy that shares nothing with the state.
/// </summary>
public static class ArenaGlobalRpgPersistenceV01
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Save(ArenaGlobalRpgStateV01 state)
    {
        RequireSchema(state);
        return JsonSerializer.Serialize(state, Options);
    }

    public static ArenaGlobalRpgStateV01 Load(string json)
    {
        var state = JsonSerializer.Deserialize<ArenaGlobalRpgStateV01>(json, Options)
            ?? throw new InvalidDataException("EMPTY_RPG_SAVE");
        RequireSchema(state);
        return state;
    }

    private static void RequireSchema(ArenaGlobalRpgStateV01 state)
    {
        if (state.SchemaId != ArenaGlobalRpgAuthorityV01.SaveSchema) throw new InvalidDataException("RPG_SAVE_SCHEMA_MISMATCH");
    }
}
