/*
 * Immutable records describing a parsed MIF map file: the MHDR header with its start points and
 * map size, each level with its tags and decoded layer statistics, full decoded layer grids, and
 * per-level lock, trigger and target records. ParsedLevelCount is held apart from the header's
 * LevelCountInHeader, and Errors lists what went wrong while reading.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// Each start point keeps both its raw map X,Y and a Unity position as doubles.
/// </summary>
public sealed record MifStartPointMetadata(int Index, int X, int Y, double UnityX, double UnityY);

/// <summary>
/// HeaderSize is the u16 at offset 4: the MHDR payload length, after which the first LEVL begins.
/// </summary>
public sealed record MifHeaderMetadata(
    string Tag,
    int HeaderSize,
    int Unknown1,
    int EntryCount,
    IReadOnlyList<MifStartPointMetadata> StartPoints,
    int StartingLevelIndex,
    int LevelCountInHeader,
    int Unknown2,
    int MapWidth,
    int MapHeight);

/// <summary>
/// One word value and how many times it occurs, the element type of LayerMetadata.TopWords.
/// </summary>
public sealed record WordCountMetadata(int Value, int Count);

/// <summary>
/// Compressed and uncompressed sizes sit next to ExpectedVoxelBytes, DecodedSha256 identifies the
/// decoded bytes, and the rest summarizes those bytes read as words.
/// </summary>
public sealed record LayerMetadata(
    int CompressedSize,
    int UncompressedSize,
    int ExpectedVoxelBytes,
    string DecodedSha256,
    int WordCount,
    int UniqueWordCount,
    int NonzeroWordCount,
    int MinimumWord,
    int MaximumWord,
    IReadOnlyList<WordCountMetadata> TopWords,
    IReadOnlyDictionary<string, int> ClassCounts);

/// <summary>
/// Every field after TotalSize is optional and defaults to null, so only the ones that fit a given
/// tag need be set.
/// </summary>
public sealed record MifTagMetadata(
    string Tag,
    int Offset,
    int Size,
    int TotalSize,
    string? Text = null,
    int? NameLength = null,
    int? NumericValue = null,
    int? RecordCount = null,
    int? RecordSize = null,
    LayerMetadata? Layer = null);

/// <summary>
/// DeclaredSize and ParsedSize are stored separately, so a level whose parsed length differs from
/// its declared one is still recorded.
/// </summary>
public sealed record MifLevelMetadata(
    int Index,
    int Offset,
    int DeclaredSize,
    int ParsedSize,
    IReadOnlyList<string> InfoReferences,
    IReadOnlyList<MifTagMetadata> Tags);

public sealed record MifMetadata(
    string Filename,
    MifHeaderMetadata Header,
    int ParsedLevelCount,
    IReadOnlyDictionary<string, int> TagCounts,
    IReadOnlyList<MifLevelMetadata> Levels,
    IReadOnlyList<string> Errors);

/// <summary>
/// One decoded FLOR, MAP1 or MAP2 layer: row-major words, index y * Width + x.
/// </summary>
public sealed record MifLayerGridMetadata(
    int LevelIndex,
    string LayerTag,
    int Width,
    int Height,
    int WordCount,
    string DecodedSha256,
    IReadOnlyList<int> Words);

public sealed record MifLockRecordMetadata(int X, int Y, int LockLevel);

public sealed record MifTargetRecordMetadata(int X, int Y);

public sealed record MifTriggerRecordMetadata(int X, int Y, int TextIndex, int SoundIndex);

public sealed record MifInteractionMetadata(
    int LevelIndex,
    IReadOnlyList<MifLockRecordMetadata> Locks,
    IReadOnlyList<MifTriggerRecordMetadata> Triggers)
{
    /// <summary>
    /// Targets defaults to an empty list, so an instance built through the constructor alone has no
    /// targets rather than null.
    /// </summary>
    public IReadOnlyList<MifTargetRecordMetadata> Targets { get; init; } = [];
}
