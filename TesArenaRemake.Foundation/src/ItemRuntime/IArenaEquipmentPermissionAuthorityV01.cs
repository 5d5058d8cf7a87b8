/*
 * Declares a single check of an item definition against a slot.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;

public interface IArenaEquipmentPermissionAuthorityV01
{
    bool CanEquip(ArenaItemDefinitionV01 definition, ArenaEquipmentSlotV01 slot, out string rejection);
}
