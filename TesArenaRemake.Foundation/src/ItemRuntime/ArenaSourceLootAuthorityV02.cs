namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// Joins the five map loot table ids of ArenaLootTableIdentityV02 to the five source loot zones,
/// in the same order. The zones' chance percentages are not part of this code: RequireZone
/// refuses (fails closed) instead of handing out chances it does not have. Callers that hold a
/// zone's chances pass an ArenaSourceLootZoneV01 to ArenaSourceEquipmentLootCompilerV01.Generate.
/// </summary>
public static class ArenaSourceLootAuthorityV02
{
    private static readonly IReadOnlyDictionary<string, ArenaSourceLootZoneKindV01> ZoneByTableId = new Dictionary<string, ArenaSourceLootZoneKindV01>(StringComparer.Ordinal)
    {
        [ArenaLootTableIdentityV02.GenericTableId] = ArenaSourceLootZoneKindV01.Generic,
        [ArenaLootTableIdentityV02.PalaceTableId] = ArenaSourceLootZoneKindV01.Palace,
        [ArenaLootTableIdentityV02.NobleTableId] = ArenaSourceLootZoneKindV01.Noble,
        [ArenaLootTableIdentityV02.DungeonTableId] = ArenaSourceLootZoneKindV01.Dungeon,
        [ArenaLootTableIdentityV02.CryptTowerTableId] = ArenaSourceLootZoneKindV01.CryptTower,
    };

    /// <summary>Every table id maps to exactly one zone kind, and every zone kind is used once.</summary>
    public static void Validate()
    {
        if (!ArenaLootTableIdentityV02.AllTableIds.All(ZoneByTableId.ContainsKey)
            || ZoneByTableId.Count != ArenaLootTableIdentityV02.AllTableIds.Count
            || ZoneByTableId.Values.Distinct().Count() != Enum.GetValues<ArenaSourceLootZoneKindV01>().Length)
            throw new InvalidOperationException("SOURCE_LOOT_ZONE_AUTHORITY_INVALID");
    }

    /// <summary>An unknown table id throws SOURCE_LOOT_TABLE_IDENTITY_NOT_FOUND first.</summary>
    public static ArenaSourceLootZoneV01 RequireZone(string lootTableId)
    {
        _ = ZoneByTableId[ArenaLootTableIdentityV02.Require(lootTableId)];
        throw new InvalidOperationException("SOURCE_LOOT_ZONE_CHANCES_UNRESOLVED_FAIL_CLOSED");
    }
}
