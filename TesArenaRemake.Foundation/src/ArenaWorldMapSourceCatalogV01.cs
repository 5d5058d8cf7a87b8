/*
 * Holds a world map source catalog: header identity fields, declared counts and the per-map source
 * records. Validate checks the catalog in a fixed order and throws InvalidDataException at the
 * first rule that fails. Checks over the whole catalog run first. Per-record checks come next,
 * then each record's loot table reference and encounter environment profile run their own checks.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public sealed record ArenaWorldMapSourceCatalogV01(
    string Schema, string Result, string CatalogBuilderId, string GlobalBsaSha256,
    int SourceRecordCount, int FixedMapCount, int TemplateCount, int FamilyCount,
    IReadOnlyList<ArenaWorldMapSourceRecordV01> Records)
{
    public void Validate()
    {
        if (Schema != "ARENA_WORLD_MAP_SOURCE_CATALOG_V01" || Result != "PASS")
            throw new InvalidDataException("World map source catalog identity is invalid.");
        // An empty catalog is rejected even when SourceRecordCount is also zero.
        if (SourceRecordCount != Records.Count || Records.Count == 0)
            throw new InvalidDataException("World map source catalog count is invalid.");
        // Ordinal comparison, so IDs that differ only in letter case count as distinct.
        if (Records.Select(static record => record.MapId).Distinct(StringComparer.Ordinal).Count() != Records.Count)
            throw new InvalidDataException("World map source catalog contains duplicate MapIds.");
        if (Records.Select(static record => record.SourceRecordId).Distinct(StringComparer.Ordinal).Count() != Records.Count)
            throw new InvalidDataException("World map source catalog contains duplicate source record IDs.");
        // Each record needs at least one level with no repeated LevelIndex; indexes 0, 1, 1 give 2
        // distinct against 3 levels and fail.
        if (Records.Any(static record => record.Levels.Count == 0 || record.Levels.Select(static level => level.LevelIndex).Distinct().Count() != record.Levels.Count))
            throw new InvalidDataException("World map source catalog contains an invalid level set.");
        // A SHA-256 hash in hex is 64 characters; Uri.IsHexDigit accepts both upper and lower
        // case.
        if (Records.Any(static record => record.InfSources.Any(static source => source.Sha256.Length != 64 || !source.Sha256.All(Uri.IsHexDigit))))
            throw new InvalidDataException("World map source catalog contains an invalid INF hash.");
        if (Records.Any(static record => string.IsNullOrWhiteSpace(record.PackageVersion) || record.EntityClassification is null
            || record.AdditionalUnresolvedFields is null || record.RequiredTransitionKinds is null
            || string.IsNullOrWhiteSpace(record.TransitionCertification) || string.IsNullOrWhiteSpace(record.LootTableReference)
            || record.EncounterEnvironmentProfile is null))
            throw new InvalidDataException("World map source catalog contains an incomplete package policy.");
        // An empty anchor is allowed; otherwise it must start with "MapId:", so map "A" accepts
        // "A:start" but rejects "AB:start".
        if (Records.Any(static record => record.PlayerStartAnchorId.Length > 0
            && !record.PlayerStartAnchorId.StartsWith(record.MapId + ":", StringComparison.Ordinal)))
            throw new InvalidDataException("World map source catalog contains a player-start anchor owned by another map.");
        // Facing authority and certification must be both blank or both present.
        if (Records.Any(static record => string.IsNullOrWhiteSpace(record.PlayerStartFacingAuthority)
            != string.IsNullOrWhiteSpace(record.PlayerStartFacingCertification)))
            throw new InvalidDataException("World map source catalog contains incomplete player-start facing authority.");
        // These checks run only after every earlier rule has passed.
        foreach (var record in Records)
        {
            ArenaLootTableIdentityV02.Require(record.LootTableReference);
            record.EncounterEnvironmentProfile.Validate();
        }
    }
}
