/*
 * Maps a MIF filename to one of five fixed loot table identifiers, and checks identifiers against
 * that set. ResolveMapLootTableId tests name patterns in a fixed order, so the first rule that
 * matches decides the table. Require returns an identifier only when it exactly equals one of
 * AllTableIds.
 */
namespace TesArenaRemake.Foundation;

public static class ArenaLootTableIdentityV02
{
    public const string GenericTableId = "ARENA-LOOT-ZONE-0-GENERIC-V01";
    public const string PalaceTableId = "ARENA-LOOT-ZONE-1-PALACE-V01";
    public const string NobleTableId = "ARENA-LOOT-ZONE-2-NOBLE-V01";
    public const string DungeonTableId = "ARENA-LOOT-ZONE-3-DUNGEON-V01";
    public const string CryptTowerTableId = "ARENA-LOOT-ZONE-4-CRYPT_TOWER-V01";

    public static IReadOnlyList<string> AllTableIds { get; } = new[] { GenericTableId, PalaceTableId, NobleTableId, DungeonTableId, CryptTowerTableId };

    /// <summary>
    /// The match is ordinal and case-sensitive, so an ID that differs only in letter case throws.
    /// </summary>
    public static string Require(string lootTableId) =>
        AllTableIds.SingleOrDefault(value => string.Equals(value, lootTableId, StringComparison.Ordinal)) ?? throw new InvalidOperationException("SOURCE_LOOT_TABLE_IDENTITY_NOT_FOUND");

    public static string ResolveMapLootTableId(string mifName, string mapFamily)
    {
        // mapFamily is only checked for presence and has no effect on which table is chosen.
        if (string.IsNullOrWhiteSpace(mifName) || string.IsNullOrWhiteSpace(mapFamily)) throw new InvalidOperationException("SOURCE_MAP_LOOT_CONTEXT_REQUIRED");
        // Directories are stripped and the name is upper-cased, so the prefix tests below act
        // case-insensitively.
        var normalized = Path.GetFileName(mifName).ToUpperInvariant();
        var stem = Path.GetFileNameWithoutExtension(normalized);
        // A stem of exactly eight digits, such as "12345678.MIF", counts as a dungeon map.
        var numeric = stem.Length == 8 && stem.All(char.IsDigit);
        if ((normalized is "START.MIF" or "RANDOM1.MIF" or "BLANK.MIF") || numeric) return DungeonTableId;
        // These rules run in order: dungeon, then crypt/tower, palace and noble. Any name that
        // matches none of them gets the generic table.
        if (stem.StartsWith("WCRYPT", StringComparison.Ordinal) || stem.StartsWith("TOWER", StringComparison.Ordinal)) return CryptTowerTableId;
        if (stem.StartsWith("PALACE", StringComparison.Ordinal) || stem.StartsWith("TOWNPAL", StringComparison.Ordinal) || stem.StartsWith("VILPAL", StringComparison.Ordinal) || stem == "IMPPAL") return PalaceTableId;
        if (stem.StartsWith("NOBLE", StringComparison.Ordinal) || stem.StartsWith("NBBD", StringComparison.Ordinal)) return NobleTableId;
        return GenericTableId;
    }
}
