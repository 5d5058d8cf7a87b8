/*
 * Reduces a graybox scene plan to a summary of counts. ToSummary classifies each scene object by
 * its component-kind strings and its Kind string, using case-sensitive ordinal matching. It also
 * totals an implied object hierarchy: one level root, one root per mesh chunk, and one child per
 * scene object.
 */
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The two list properties are left out of JSON serialization, so their contents reach JSON only as
/// the counts that ToSummary produces.
/// </summary>
public sealed record ArenaGrayboxScenePlanMetadata(
    int LevelIndex,
    int ChunkSize,
    string GenerationScheme,
    [property: JsonIgnore] IReadOnlyList<ArenaUnitySceneObjectMetadata> SceneObjects,
    [property: JsonIgnore] IReadOnlyList<ArenaMeshChunkMetadata> MeshChunks)
{
    public ArenaGrayboxSceneSummaryMetadata ToSummary()
    {
        // ItemSpawn and the two level transitions count as primitive cubes even without a
        // MeshIntent component, and an object that meets both conditions is counted once.
        var primitiveCubeObjectCount = SceneObjects.Count(sceneObject =>
            sceneObject.ComponentKinds.Contains("MeshIntent", StringComparer.Ordinal) ||
            sceneObject.Kind is "ItemSpawn" or "LevelUpTransition" or "LevelDownTransition");
        var colliderObjectCount = SceneObjects.Count(sceneObject =>
            sceneObject.ComponentKinds.Contains("ColliderIntent", StringComparer.Ordinal));
        var doorInteractionObjectCount = SceneObjects.Count(sceneObject =>
            sceneObject.ComponentKinds.Contains("DoorInteraction", StringComparer.Ordinal));
        var traversalHazardObjectCount = SceneObjects.Count(sceneObject =>
            sceneObject.ComponentKinds.Contains("TraversalHazard", StringComparer.Ordinal));
        var playerSpawnMarkerCount = SceneObjects.Count(sceneObject => sceneObject.Kind == "PlayerSpawn");
        var itemSpawnMarkerCount = SceneObjects.Count(sceneObject => sceneObject.Kind == "ItemSpawn");
        var entityPlaceholderCount = SceneObjects.Count(sceneObject => sceneObject.Kind == "EntityPlaceholder");

        // The generated-object total is 1 + chunks + scene objects, so 3 mesh chunks and 10
        // objects give 14. The per-kind dictionary groups Kind strings case-sensitively.
        return new ArenaGrayboxSceneSummaryMetadata(
            LevelIndex,
            ChunkSize,
            GenerationScheme,
            SceneObjects.Count,
            1,
            MeshChunks.Count,
            1 + MeshChunks.Count + SceneObjects.Count,
            primitiveCubeObjectCount,
            colliderObjectCount,
            doorInteractionObjectCount,
            traversalHazardObjectCount,
            playerSpawnMarkerCount,
            itemSpawnMarkerCount,
            entityPlaceholderCount,
            SceneObjects
                .GroupBy(sceneObject => sceneObject.Kind, StringComparer.Ordinal)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal));
    }
}

/// <summary>
/// Every field is a plain count or copied value, and ObjectKindCounts keys are the exact Kind
/// strings.
/// </summary>
public sealed record ArenaGrayboxSceneSummaryMetadata(
    int LevelIndex,
    int ChunkSize,
    string GenerationScheme,
    int SourceSceneObjectCount,
    int LevelRootObjectCount,
    int ChunkRootObjectCount,
    int GeneratedChildObjectCount,
    int PrimitiveCubeObjectCount,
    int ColliderObjectCount,
    int DoorInteractionObjectCount,
    int TraversalHazardObjectCount,
    int PlayerSpawnMarkerCount,
    int ItemSpawnMarkerCount,
    int EntityPlaceholderCount,
    IReadOnlyDictionary<string, int> ObjectKindCounts);
