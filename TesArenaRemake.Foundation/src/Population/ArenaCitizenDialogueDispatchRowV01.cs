namespace TesArenaRemake.Foundation.Population;

/// <summary>One exact `%` token row: the token, its handler and the row's own offset.</summary>
public sealed record ArenaCitizenDialogueDispatchRowV01(string Token, ushort HandlerOffset, ushort RowOffset);

/// <summary>The fallback row for one initial letter.</summary>
public sealed record ArenaCitizenDialogueTerminalFallbackRowV01(char Initial, ushort HandlerOffset, ushort RowOffset);

/// <summary>
/// One `%` token found in a template: where it starts, the table token it matched, the text it
/// consumes (with any numeric suffix) and whether it fell back to the unknown-token handler.
/// </summary>
public sealed record ArenaCitizenDialogueDispatchMatchV01(
    int PercentOffset,
    string NormalizedToken,
    string ConsumedText,
    ushort HandlerOffset,
    int TokenLength,
    int NumericSuffixLength,
    bool Fallback);
