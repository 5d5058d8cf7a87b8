namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaEquipmentRuntimeV01
{
    /// <summary>
    /// Armor points an item gives before quality or magic: plate 3, chain 2, leather 1 and any other
    /// material 0, in the order of the projected armor subtypes. A shield adds one point on top of
    /// its material, since it guards beside the armor piece behind it.
    /// </summary>
    public static int BaseArmorContribution(int originalItemId, string material, bool shield)
    {
        if (originalItemId < 0) throw new ArgumentOutOfRangeException(nameof(originalItemId));
        var rank = material.ToUpperInvariant() switch { "PLATE" => 3, "CHAIN" => 2, "LEATHER" => 1, _ => 0 };
        return shield && rank > 0 ? rank + 1 : rank;
    }
}
