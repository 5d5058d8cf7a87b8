/*
 * Bundles a humanoid's original class ID and sex with optional armor, weapon overlay, shield and
 * action inputs, which default to an unequipped walking pose.
 */
namespace TesArenaRemake.Foundation.Population;

public sealed record ArenaHumanoidPresentationInputV01(
    int OriginalClassId,
    ArenaHumanoidSexV01 Sex,
    bool PlateArmorEquipped = false,
    bool ChainArmorEquipped = false,
    bool LeatherArmorEquipped = false,
    ArenaHumanoidWeaponOverlayV01 Weapon = ArenaHumanoidWeaponOverlayV01.None,
    bool ShieldEquipped = false,
    ArenaHumanoidActionFamilyV01 Action = ArenaHumanoidActionFamilyV01.Walk);
