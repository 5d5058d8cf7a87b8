namespace TesArenaRemake.Foundation;

/// <summary>
/// The scene objects and mesh chunks of a graybox scene plan (ArenaMapDocument.cs); only the
/// members that the plan's summary reads.
/// </summary>
public sealed record ArenaUnitySceneObjectMetadata(string Kind, IReadOnlyList<string> ComponentKinds);

public sealed record ArenaMeshChunkMetadata;
