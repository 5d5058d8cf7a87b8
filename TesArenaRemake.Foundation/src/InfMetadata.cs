/*
 * Immutable records that hold what was read from one INF file: the voxel and flat texture lists,
 * sound filenames, the ceiling line, box, menu and text ids, and the key, riddle and lore entries
 * of its text blocks. Per-section and per-directive line counts are kept as dictionaries keyed by
 * name.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// SetIndex is the position inside an expanded "NAME.SET #n" line, null for a single texture.
/// </summary>
public sealed record TextureEntryMetadata(int Index, string Filename, int? SetIndex);

/// <summary>
/// ItemId and the Source properties are nullable, so a flat without them stays null rather than
/// zero.
/// </summary>
public sealed record FlatEntryMetadata(int Index, string Filename, int? ItemId)
{
    /// <summary>
    /// These are init-only and not part of the positional constructor, so they are set in an object
    /// initializer after construction.
    /// </summary>
    public int? SourceFlatProperties { get; init; }
    public int? SourceLightIntensity { get; init; }
    public int? SourceYOffsetArenaUnits { get; init; }
    public bool SourceFilenamePrefixedWithMinus { get; init; }
}

public sealed record InfCeilingMetadata(int Height, int? BoxScale, bool OutdoorDungeon, string? TextureFilename);

/// <summary>
/// A "+n" key line of a *TEXT block; KeySlot is (KeyIndex - 1) % 12.
/// </summary>
public sealed record InfKeyMetadata(int TextId, int KeyIndex, int KeySlot);

/// <summary>
/// Each Count field is kept beside the list it counts rather than computed from it, and
/// SpecialTextureIds and SoundFilenames map names or ids to what the file assigned them.
/// </summary>
public sealed record InfMetadata(
    string Filename,
    FileMetadata File,
    string Sha256,
    int NonEmptyLineCount,
    IReadOnlyDictionary<string, int> SectionLineCounts,
    IReadOnlyDictionary<string, int> DirectiveCounts,
    int VoxelTextureEntryCount,
    IReadOnlyList<TextureEntryMetadata> VoxelTextureEntries,
    IReadOnlyList<string> VoxelTextureFilenames,
    IReadOnlyDictionary<string, int> SpecialTextureIds,
    int FlatTextureEntryCount,
    IReadOnlyList<FlatEntryMetadata> FlatEntries,
    IReadOnlyList<string> FlatTextureFilenames,
    IReadOnlyDictionary<int, string> SoundFilenames,
    InfCeilingMetadata Ceiling,
    IReadOnlyList<int> BoxCapIds,
    IReadOnlyList<int> BoxSideIds,
    IReadOnlyList<int> MenuIds,
    int TextBlockCount,
    IReadOnlyList<int> TextIds,
    IReadOnlyList<int> KeyTextIds,
    IReadOnlyList<InfKeyMetadata> KeyDefinitions,
    IReadOnlyList<int> RiddleTextIds,
    IReadOnlyList<int> LoreTextIds,
    int KeyCount,
    int RiddleCount,
    int LoreTextCount);
