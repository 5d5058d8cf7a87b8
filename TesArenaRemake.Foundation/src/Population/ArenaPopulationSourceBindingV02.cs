/*
 * Immutable record tying a population anchor to its source asset, original entity index and
 * templates.
 */
#nullable disable
namespace TesArenaRemake.Foundation.Population;

public sealed record ArenaPopulationSourceBindingV02(
    string SourceAssetId, int? OriginalEntityIndex, ArenaPopulationAnchorKindV02 Kind,
    string SemanticRole, string ActorTemplateId, string EntityTemplateId, string ImportDisposition, string Authority);
