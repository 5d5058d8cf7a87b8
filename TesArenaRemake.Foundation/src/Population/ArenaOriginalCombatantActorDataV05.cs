/*
 * Declares humanoid body, sex, action and weapon-overlay enums, each with explicit values that fix
 * their numbers even if members are reordered.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.Population;

public enum ArenaHumanoidBodyFamilyV01
{
    Plate = 0,
    Chain = 1,
    Leather = 2,
    Unarmored = 3,
    Mage = 4,
    Monk = 5,
    Barbarian = 6
}

public enum ArenaHumanoidSexV01
{
    Male = 0,
    Female = 1
}

public enum ArenaHumanoidActionFamilyV01
{
    Walk = 0,
    Attack = 1,
    Bow = 2,
    MageSword = 3,
    MageStaff = 4,
    MageSpell = 5,
    MonkKick = 6
}

public enum ArenaHumanoidWeaponOverlayV01
{
    None = 0,
    Sword = 1,
    Axe = 2,
    Mace = 3
}
