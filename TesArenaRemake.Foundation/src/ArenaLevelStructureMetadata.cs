/*
 * Metadata for a level's decoded layers and for the markers that a navigation plan is built from.
 * Texture references hang off layer references, and the FLOR, MAP1 and MAP2 cell lists make up a
 * level's structure. Spawn, transition and item markers are gathered per level into a navigation
 * plan that also records the starting level.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// ClampedTextureId is TextureId modulo 64, or null when TextureId is negative; Entry is null when
/// the INF has no such texture.
/// </summary>
public sealed record TextureReferenceMetadata(
    string Role,
    int TextureId,
    int? ClampedTextureId,
    TextureEntryMetadata? Entry,
    string? Note);

/// <summary>
/// One value of a layer on one level, with its count and what it resolves to: textures, a flat, or
/// a door type with its facing.
/// </summary>
public sealed record LayerReferenceMetadata(
    int LevelIndex,
    string LayerTag,
    int Value,
    string HexValue,
    int Count,
    string Kind,
    IReadOnlyList<TextureReferenceMetadata> Textures,
    FlatReferenceMetadata? Flat,
    string? DoorType,
    string? Facing,
    string? Note);

public sealed record ArenaLevelStructureMetadata(
    int LevelIndex,
    int Width,
    int Height,
    IReadOnlyList<LayerCellReferenceMetadata> FlorCells,
    IReadOnlyList<LayerCellReferenceMetadata> Map1Cells,
    IReadOnlyList<LayerCellReferenceMetadata> Map2Cells);

public sealed record ArenaSpawnMarkerMetadata(
    int LevelIndex,
    int StartPointIndex,
    int X,
    int Y,
    double UnityX,
    double UnityY,
    bool HasRawCoordinates,
    bool WithinStructureBounds,
    bool IsPrimarySpawn);

public sealed record ArenaTransitionMarkerMetadata(
    int LevelIndex,
    string Kind,
    int X,
    int Y,
    string SourceLayer,
    string SourceKind,
    int SourceValue,
    string SourceHexValue);

public sealed record ArenaItemMarkerMetadata(int LevelIndex, int X, int Y, int FlatIndex, int ItemId);

public sealed record ArenaNavigationPlanMetadata(
    int LevelIndex,
    int StartingLevelIndex,
    IReadOnlyList<ArenaSpawnMarkerMetadata> SpawnMarkers,
    IReadOnlyList<ArenaTransitionMarkerMetadata> TransitionMarkers,
    IReadOnlyList<ArenaItemMarkerMetadata> ItemMarkers);
