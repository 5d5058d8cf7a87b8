namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Which service a service NPC's semantic role (from the population source registry) offers.
/// Roles it does not know, such as the generic SERVICE_NPC_ANCHOR, do not resolve.
/// </summary>
public static class ArenaServiceNpcAuthorityV01
{
    public static bool TryResolve(string semanticRole, out ArenaServiceFamilyV01 family)
    {
        ArenaServiceFamilyV01? resolved = semanticRole switch
        {
            "INNKEEPER_OR_BARTENDER_NPC_ANCHOR" => ArenaServiceFamilyV01.Inn,
            "TEMPLE_PRIEST_NPC_ANCHOR" => ArenaServiceFamilyV01.Temple,
            "SMITH_SERVICE_NPC_ANCHOR" => ArenaServiceFamilyV01.EquipmentStore,
            "MAGE_SERVICE_NPC_ANCHOR" => ArenaServiceFamilyV01.MagesGuild,
            "JESTER_NPC_ANCHOR" => ArenaServiceFamilyV01.NonCommercial,
            _ => null,
        };
        family = resolved.GetValueOrDefault(ArenaServiceFamilyV01.NonCommercial);
        return resolved is not null;
    }
}
