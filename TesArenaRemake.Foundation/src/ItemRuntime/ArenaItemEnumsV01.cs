/*
 * Declares the item slot, family and transaction-kind enums. Members number from zero in
 * declaration order, so inserting or reordering members changes the numeric value any stored or
 * compared item keeps.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// None is zero, so a default slot value means no slot.
/// </summary>
public enum ArenaEquipmentSlotV01
{
    None,
    WeaponHand,
    Shield,
    Head,
    Torso,
    Hands,
    Legs,
    Feet,
    LeftPauldron,
    RightPauldron,
    Cloak,
    Belt,
    BraceletLeft,
    BraceletRight,
    RingLeft,
    RingRight,
    Amulet,
    Torc
}

public enum ArenaItemFamilyV01
{
    Weapon,
    Ammunition,
    Armor,
    Shield,
    Clothing,
    Potion,
    Key,
    QuestItem,
    Gold,
    Miscellaneous,
    Artifact,
    MagicalItem,
    ChargedItem,
    Material,
    Jewelry
}

/// <summary>
/// Add is zero, so an unset transaction kind reads as Add.
/// </summary>
public enum ArenaItemTransactionKindV01
{
    Add,
    Remove,
    PickupWorldItem,
    TransferFromContainer,
    TransferToContainer,
    Drop,
    SplitQuantity,
    MergeQuantity,
    UseConsumable,
    Equip,
    Unequip,
    Destroy,
    GainGold,
    SpendGold,
    ModifyCondition,
    ModifyCharges
}
