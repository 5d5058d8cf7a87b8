/*
 * Reads RPG data from strict JSON files into row objects and checks them against data rules.
 * LoadDirectory loads every top-level .json file in a stable order through LoadDocument.
 * LoadDocument throws as soon as it finds structural problems such as a missing schema, a missing
 * rows array, non-object rows or wrongly typed properties. Validate then runs on a loaded document
 * and collects rule violations as messages instead of throwing. ThrowIfFailed on the result turns
 * those messages into one exception.
 */
using System.Text.Json;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaRpgDataLoader
{
    public static IReadOnlyList<ArenaRpgDataDocument> LoadDirectory(string dataRoot)
    {
        if (!Directory.Exists(dataRoot))
        {
            throw new DirectoryNotFoundException(dataRoot);
        }

        // Ordering by file name with ordinal comparison gives the same document order on every
        // file system. ToArray loads every file right away, so any parse error is raised from this
        // call.
        return Directory.EnumerateFiles(dataRoot, "*.json", SearchOption.TopDirectoryOnly)
            .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
            .Select(LoadDocument)
            .ToArray();
    }

    /// <summary>
    /// Trailing commas and comments are rejected, and JsonDocument raises a JsonException if it
    /// finds either.
    /// </summary>
    public static ArenaRpgDataDocument LoadDocument(string jsonPath)
    {
        using FileStream stream = File.OpenRead(jsonPath);
        using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow
        });
        // The document is disposed when this method returns, so every value kept from it must be
        // copied out as strings or numbers, which ReadRow and ConvertValue do.
        JsonElement root = document.RootElement;
        string schema = ReadRequiredString(root, "schema", jsonPath);
        string notes = ReadOptionalString(root, "notes") ?? string.Empty;
        if (!root.TryGetProperty("rows", out JsonElement rows) || rows.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("RPG data document '" + jsonPath + "' must contain a rows array.");
        }

        List<ArenaRpgDataRow> converted = new();
        foreach (JsonElement rowElement in rows.EnumerateArray())
        {
            converted.Add(ReadRow(rowElement, jsonPath));
        }

        return new ArenaRpgDataDocument(jsonPath, schema, notes, converted);
    }

    /// <summary>
    /// Errors accumulate across all rows so that one pass reports every problem.
    /// </summary>
    public static ArenaRpgDataValidationResult Validate(ArenaRpgDataDocument document)
    {
        List<string> errors = new();
        if (!string.Equals(document.Schema, "arena-rpg-data-v1", StringComparison.Ordinal))
        {
            errors.Add($"{document.SourcePath}: schema '{document.Schema}' does not match 'arena-rpg-data-v1'.");
        }

        HashSet<string> identifiers = new(StringComparer.Ordinal);
        foreach (ArenaRpgDataRow row in document.Rows)
        {
            // The local function captures the current row so its messages carry the row id.
            void AddRequired(string value, string fieldName)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    errors.Add($"{document.SourcePath}:{row.Id}: required field '{fieldName}' is missing or empty.");
                }
            }

            AddRequired(row.Id, "id");
            // A blank display name is allowed only when the row lists it in its unresolved fields.
            if (string.IsNullOrWhiteSpace(row.DisplayName) && !row.IsUnresolved("display_name"))
            {
                errors.Add(document.SourcePath + ":" + row.Id + ": nullable field 'display_name' must be named in unresolved_fields.");
            }

            AddRequired(row.SourceReference, "source_reference");
            AddRequired(row.Confidence, "confidence");
            AddRequired(row.RawSourcePath, "raw_source_path");
            // HashSet.Add returns false on a repeat, so each later duplicate of an id is reported
            // once.
            if (!identifiers.Add(row.Id))
            {
                errors.Add(document.SourcePath + ": duplicate row id '" + row.Id + "'.");
            }

            foreach (string unresolved in row.UnresolvedFields)
            {
                if (string.IsNullOrWhiteSpace(unresolved))
                {
                    errors.Add(document.SourcePath + ":" + row.Id + ": unresolved_fields contains an empty field name.");
                    continue;
                }

                // An unresolved field may be absent or explicitly null; a real value contradicts
                // the marker.
                if (row.TryGetValue(unresolved, out ArenaRpgDataValue value) && !value.IsNull)
                {
                    errors.Add($"{document.SourcePath}:{row.Id}: unresolved field '{unresolved}' is present but not null.");
                }
            }
        }

        return new ArenaRpgDataValidationResult(errors.Count == 0, errors);
    }

    private static ArenaRpgDataRow ReadRow(JsonElement rowElement, string jsonPath)
    {
        if (rowElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("RPG data document '" + jsonPath + "' has a non-object row.");
        }

        // Every property is kept, including the ones also read into named fields below. A repeated
        // property name overwrites the earlier entry.
        Dictionary<string, ArenaRpgDataValue> values = new(StringComparer.Ordinal);
        foreach (JsonProperty property in rowElement.EnumerateObject())
        {
            values[property.Name] = ConvertValue(property);
        }

        return new ArenaRpgDataRow(
            ReadRequiredString(rowElement, "id", jsonPath),
            ReadOptionalString(rowElement, "display_name"),
            ReadRequiredString(rowElement, "source_reference", jsonPath),
            ReadRequiredString(rowElement, "confidence", jsonPath),
            ReadOptionalString(rowElement, "notes") ?? string.Empty,
            ReadRequiredString(rowElement, "raw_source_path", jsonPath),
            ReadOptionalString(rowElement, "external_source_url") ?? string.Empty,
            ReadStringArray(rowElement, "unresolved_fields"),
            values);
    }

    /// <summary>
    /// Only the slot that matches the JSON kind is filled. A null value leaves every slot empty and
    /// sets only the null flag.
    /// </summary>
    private static ArenaRpgDataValue ConvertValue(JsonProperty property)
    {
        JsonElement element = property.Value;
        string? text = null;
        long? integer = null;
        double? real = null;
        bool? boolean = null;
        string? raw = null;

        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                text = element.GetString();
                break;
            // The real slot is always filled, and the integer slot only when the number fits in a
            // long. So 3 gives 3 and 3.0, while 2.5 or 1e30 give only a real.
            case JsonValueKind.Number:
                if (element.TryGetInt64(out long integerValue))
                {
                    integer = integerValue;
                }

                real = element.GetDouble();
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                boolean = element.GetBoolean();
                break;
            // Nested objects and arrays are kept as their raw JSON text and are not parsed
            // further.
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                raw = element.GetRawText();
                break;
        }

        return new ArenaRpgDataValue(
            property.Name,
            element.ValueKind,
            text,
            integer,
            real,
            boolean,
            element.ValueKind == JsonValueKind.Null,
            raw);
    }

    /// <summary>
    /// A string that is present but only whitespace counts as missing.
    /// </summary>
    private static string ReadRequiredString(JsonElement element, string propertyName, string jsonPath)
    {
        string? value = ReadOptionalString(element, propertyName);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"RPG data document '{jsonPath}' is missing required string property '{propertyName}'.");
        }

        return value;
    }

    /// <summary>
    /// A property that is absent or null returns null. Any other non-string kind throws, and that
    /// message does not include the file path.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Property '" + propertyName + "' must be a string.");
        }

        return value.GetString();
    }

    /// <summary>
    /// An absent or null property gives an empty list; an array that holds any non-string element
    /// throws.
    /// </summary>
    private static IReadOnlyList<string> ReadStringArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return Array.Empty<string>();
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Property '" + propertyName + "' must be an array.");
        }

        List<string> values = new();
        foreach (JsonElement entry in value.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException("Property '" + propertyName + "' must contain only strings.");
            }

            values.Add(entry.GetString() ?? string.Empty);
        }

        return values;
    }
}

public sealed record ArenaRpgDataValidationResult(
    bool Passed,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Joins all collected errors into a single exception message, one error per line.
    /// </summary>
    public void ThrowIfFailed()
    {
        if (!Passed)
        {
            throw new InvalidDataException(string.Join(Environment.NewLine, Errors));
        }
    }
}
