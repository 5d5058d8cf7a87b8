using System.Text.Json;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>One RPG data JSON file as ArenaRpgDataLoader reads it.</summary>
public sealed record ArenaRpgDataDocument(string SourcePath, string Schema, string Notes, IReadOnlyList<ArenaRpgDataRow> Rows);

/// <summary>Values holds every property of the row, the typed ones included, by JSON name.</summary>
public sealed record ArenaRpgDataRow(
    string Id,
    string? DisplayName,
    string SourceReference,
    string Confidence,
    string Notes,
    string RawSourcePath,
    string ExternalSourceUrl,
    IReadOnlyList<string> UnresolvedFields,
    IReadOnlyDictionary<string, ArenaRpgDataValue> Values)
{
    public bool IsUnresolved(string field) => UnresolvedFields.Contains(field, StringComparer.Ordinal);

    public bool TryGetValue(string field, out ArenaRpgDataValue value)
    {
        var found = Values.TryGetValue(field, out var stored);
        value = stored!;
        return found;
    }
}

public sealed record ArenaRpgDataValue(
    string Name,
    JsonValueKind Kind,
    string? Text,
    long? Integer,
    double? Number,
    bool? Boolean,
    bool IsNull,
    string? RawJson);
