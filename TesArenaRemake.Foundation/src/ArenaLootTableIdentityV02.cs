/*
 * Maps a MIF file name to one of five fixed loot table identifiers, and validates identifiers
 * against that set. Matching strips any directory, upper-cases the name and tests the rules in a
 * fixed order, so the first rule that matches decides the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

public static class ArenaLootTableIdentityV02
{
    public const string GenericTableId = "ARENA-LOOT-ZONE-0-GENERIC-V01";
    public const string PalaceTableId = "ARENA-LOOT-ZONE-1-PALACE-V01";
    public const string NobleTableId = "ARENA-LOOT-ZONE-2-NOBLE-V01";
    public const string DungeonTableId = "ARENA-LOOT-ZONE-3-DUNGEON-V01";
    public const string CryptTowerTableId = "ARENA-LOOT-ZONE-4-CRYPT_TOWER-V01";
    /// <summary>
    /// Listed in zone order 0 through 4; Require accepts only values in this list.
    /// </summary>
    public static IReadOnlyList<string> AllTableIds { get; } = new[]
    {
        GenericTableId, PalaceTableId, NobleTableId, DungeonTableId, CryptTowerTableId
    };

    public static string Require(string lootTableId)
    {
        // An ordinal, case-sensitive match returns the stored constant; any other input throws.
        return AllTableIds.SingleOrDefault(value => string.Equals(value, lootTableId, StringComparison.Ordinal))
               ?? throw new InvalidOperationException("SOURCE_LOOT_TABLE_IDENTITY_NOT_FOUND");
    }

    public static string ResolveMapLootTableId(string mifName, string mapFamily)
    {
        if (string.IsNullOrWhiteSpace(mifName) || string.IsNullOrWhiteSpace(mapFamily))
        {
            throw new InvalidOperationException("SOURCE_MAP_LOOT_CONTEXT_REQUIRED");
        }
        var name = Path.GetFileName(mifName).ToUpperInvariant();
        var stem = Path.GetFileNameWithoutExtension(name);
        // An eight-digit stem, such as 12345678 from 12345678.MIF, counts as a generated dungeon.
        var random = stem.Length == 8 && stem.All(char.IsDigit);
        if (name is "START.MIF" or "RANDOM1.MIF" or "BLANK.MIF" || random)
        {
            return DungeonTableId;
        }
        // Crypt and tower prefixes are checked before palace and noble ones, and anything
        // unmatched gets the generic table; for example townpal3.mif gives stem TOWNPAL3 and the
        // palace table.
        if (stem.StartsWith("WCRYPT", StringComparison.Ordinal) || stem.StartsWith("TOWER", StringComparison.Ordinal))
        {
            return CryptTowerTableId;
        }
        if (stem.StartsWith("PALACE", StringComparison.Ordinal)
            || stem.StartsWith("TOWNPAL", StringComparison.Ordinal)
            || stem.StartsWith("VILPAL", StringComparison.Ordinal)
            || stem == "IMPPAL")
        {
            return PalaceTableId;
        }
        if (stem.StartsWith("NOBLE", StringComparison.Ordinal) || stem.StartsWith("NBBD", StringComparison.Ordinal))
        {
            return NobleTableId;
        }
        return GenericTableId;
    }
}
