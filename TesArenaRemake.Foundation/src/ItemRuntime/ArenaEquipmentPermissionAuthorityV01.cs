using System.Globalization;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// Decides what a character may equip: the slot must be the item's own equipment slot, and the
/// character's class and race (read when asked, as their ids in invariant text) must not be
/// forbidden and, where the item lists allowed ones, must be listed.
/// </summary>
public sealed class ArenaEquipmentPermissionAuthorityV01 : IArenaEquipmentPermissionAuthorityV01
{
    private readonly ArenaGlobalRpgStateV01 character;

    public ArenaEquipmentPermissionAuthorityV01(ArenaGlobalRpgStateV01 character) =>
        this.character = character ?? throw new ArgumentNullException(nameof(character));

    public bool CanEquip(ArenaItemDefinitionV01 definition, ArenaEquipmentSlotV01 slot, out string rejection)
    {
        var classId = character.ClassId.ToString(CultureInfo.InvariantCulture);
        var raceId = character.RaceId.ToString(CultureInfo.InvariantCulture);
        rejection = !definition.IsEquippable || definition.EquipmentSlot != slot ? "EQUIPMENT_SLOT_INVALID"
            : definition.ForbiddenClassIds.Contains(classId) || (definition.AllowedClassIds.Count > 0 && !definition.AllowedClassIds.Contains(classId)) ? "CLASS_CANNOT_EQUIP"
            : definition.ForbiddenRaceIds.Contains(raceId) || (definition.AllowedRaceIds.Count > 0 && !definition.AllowedRaceIds.Contains(raceId)) ? "RACE_CANNOT_EQUIP"
            : "";
        return rejection.Length == 0;
    }
}
