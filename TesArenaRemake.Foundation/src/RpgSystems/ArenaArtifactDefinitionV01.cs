/*
 * Holds one artifact's id and authority status, both init-only.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaArtifactDefinitionV01
{
    public int ArtifactId { get; init; }
    public string AuthorityStatus { get; init; } = "";
}
