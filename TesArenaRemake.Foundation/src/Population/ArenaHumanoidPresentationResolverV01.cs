/*
 * Maps a humanoid's class, sex, armour, weapon, shield and action to filename templates for a body
 * animation and optional weapon and shield overlays. Resolve turns the class index into a class
 * code, picks a body family (armour first, then class code), derives a sex digit and composes each
 * template from it. ResolveCombatBundle reads the Resolve inputs from a generated combat profile
 * and resolves a walk selection first. It uses that selection's body family to choose the attack
 * action, then resolves again for that action. The only state is the read-only tables, so calls
 * are independent.
 */
using System;
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Resolves the fielded Arena combat body/action/equipment for the original
/// 18-class table.
/// </summary>
public static class ArenaHumanoidPresentationResolverV01
{
    /// <summary>
    /// Stamped into every selection and bundle this class returns.
    /// </summary>
    public const string ResolverId = "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01";
    public const string SourceModuleSha256 = "8999c88aef7a55c7d45b0da7383457b2d81e1824509036a8f9032be80ae981ca";

    /// <summary>
    /// Indexed by class ID 0..17. Entries 0 to 6 are the only ones with bit 0x20 set, which
    /// SelectBody reads as the unarmoured mage body; 0x4C (ID 12) and 0x0F (ID 15) are matched by
    /// value there.
    /// </summary>
    private static readonly int[] FullClassCodes =
    [
        0x20, 0x21, 0x22, 0x23, 0x24, 0xE5,
        0xE6, 0xC7, 0xC8, 0xC9, 0xCA, 0xCB,
        0x4C, 0x4D, 0x0E, 0x0F, 0x10, 0x11
    ];
    /// <summary>
    /// Indexed by the body family's integer value, so the order must stay in step with the body
    /// family enum: Plate, Chain, Leather, Unarmored, Mage, Monk, Barbarian.
    /// </summary>
    private static readonly string[] BodyTokens =
    [
        "plt", "chn", "ltr", "una", "mag", "mnk", "bar"
    ];

    public static int FullClassCode(int originalClassId)
    {
        // Rejects anything outside the 18-entry table before indexing, so callers get a named
        // argument error instead of an index error.
        if (originalClassId is < 0 or >= 18)
        {
            throw new ArgumentOutOfRangeException(
                nameof(originalClassId),
                "Arena humanoid class ID must be 0..17.");
        }

        return FullClassCodes[originalClassId];
    }

    public static ArenaHumanoidPresentationSelectionV01 Resolve(
        ArenaHumanoidPresentationInputV01 input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Validates the class ID before any other work, so a bad ID throws before any template is
        // built.
        int fullClassCode = FullClassCode(input.OriginalClassId);
        ArenaHumanoidBodyFamilyV01 body = SelectBody(input, fullClassCode);
        // The sex digit is 1 only for a female in a non-plate body; plate bodies always use 0, so
        // male and female plate wearers share files.
        int sexPrefix = input.Sex == ArenaHumanoidSexV01.Female &&
            body != ArenaHumanoidBodyFamilyV01.Plate ? 1 : 0;
        string bodyToken = BodyTokens[(int)body];
        string bodyTemplate = BodyTemplate(
            sexPrefix,
            bodyToken,
            body,
            input.Action);
        string? weaponTemplate = WeaponTemplate(
            sexPrefix,
            body,
            input.Weapon);
        string? shieldTemplate = ShieldTemplate(
            sexPrefix,
            body,
            input.ShieldEquipped);

        return new ArenaHumanoidPresentationSelectionV01(
            ResolverId,
            input.OriginalClassId,
            fullClassCode,
            body,
            bodyToken,
            sexPrefix,
            bodyTemplate,
            weaponTemplate,
            shieldTemplate,
            "EXACT_UNPACKED_ACD_SELECTOR_SEMANTICS",
            [
                "normalized.module.raw.bin@0x26D19-0x26D72 body selector",
                "normalized.module.raw.bin@0x26D73-0x26DA0 shield selector",
                "normalized.module.raw.bin@0x26DA1-0x26DFC weapon selector",
                "normalized.module.raw.bin@0x26DFD-0x26E42 action selector",
                "normalized.module.raw.bin@0x26E43-0x26EA4 filename composition",
                "normalized.module.raw.bin@0x42397 weapon remap bytes 01 05 02",
                "normalized.module.raw.bin@0x4239A-0x4249A exact filename tables"
            ]);
    }

    /// <summary>
    /// Resolves the exact equipment/action bundle retained by the source-derived
    /// constructor entry. This only consumes the already-generated canonical
    /// combat profile and does not alter class, equipment, or item generation.
    /// </summary>
    public static ArenaHumanoidPresentationBundleV01 ResolveCombatBundle(
        ArenaHumanoidCombatProfileV01 generated)
    {
        ArgumentNullException.ThrowIfNull(generated);
        // Single throws unless the profile holds exactly one WEAPON item, so a profile with zero
        // or several weapons is rejected here.
        ArenaGeneratedHumanoidItemV01 weapon = generated.GeneratedEquipment
            .Single(value => string.Equals(value.ItemFamily, "WEAPON", StringComparison.Ordinal));
        // The three armour flags can all be true at once; SelectBody gives plate priority over
        // chain, and chain over leather.
        bool plate = generated.GeneratedEquipment.Any(value =>
            value.ItemFamily == "ARMOR" && value.Material == "PLATE");
        bool chain = generated.GeneratedEquipment.Any(value =>
            value.ItemFamily == "ARMOR" && value.Material == "CHAIN");
        bool leather = generated.GeneratedEquipment.Any(value =>
            value.ItemFamily == "ARMOR" && value.Material == "LEATHER");
        bool shieldEquipped = generated.GeneratedEquipment.Any(value =>
            value.ItemFamily == "SHIELD");
        ArenaHumanoidWeaponOverlayV01 overlay =
            ArenaHumanoidCombatProfileGeneratorV01.PresentationWeapon(
                weapon.OriginalItemId);
        // The walk pass runs first because the attack action depends on the body family it
        // selects. SelectBody ignores the action, so the second pass lands on the same body.
        ArenaHumanoidPresentationSelectionV01 walk = Resolve(
            new ArenaHumanoidPresentationInputV01(
                generated.OriginalClassId,
                generated.Sex,
                plate,
                chain,
                leather,
                overlay,
                shieldEquipped,
                ArenaHumanoidActionFamilyV01.Walk));
        // Because the body comes from the same Resolve logic, mage and monk actions are only
        // chosen for those bodies, and BodyTemplate never hits its mismatch exception from this
        // path.
        ArenaHumanoidActionFamilyV01 equippedAction = SourceAttackAction(
            walk.BodyFamily,
            weapon.OriginalItemId);
        ArenaHumanoidPresentationSelectionV01 action = Resolve(
            new ArenaHumanoidPresentationInputV01(
                generated.OriginalClassId,
                generated.Sex,
                plate,
                chain,
                leather,
                overlay,
                shieldEquipped,
                equippedAction));
        // The walk selection's body asset is resolved for arguments 1 through 5; the action's
        // body, weapon and shield assets are resolved for argument 1 only.
        return new ArenaHumanoidPresentationBundleV01(
            ResolverId,
            walk,
            action,
            equippedAction,
            weapon.OriginalItemId,
            Enumerable.Range(1, 5).Select(walk.ResolveBodyAsset).ToArray(),
            action.ResolveBodyAsset(1),
            action.ResolveWeaponOverlayAsset(1),
            action.ResolveShieldOverlayAsset(1),
            "EXACT_UNPACKED_ACD_WALK_ACTION_EQUIPMENT_BUNDLE",
            [
                "normalized.module.raw.bin@0x14D4E constructor bundle call",
                "normalized.module.raw.bin@0x18C56-0x18CAE equipped-action selector",
                "normalized.module.raw.bin@0x1A452-0x1A4AE product action-resource loader",
                "normalized.module.raw.bin@0x26C83-0x26D18 walk/action/overlay bundle builder",
                "normalized.module.raw.bin@0x26DFD-0x26E42 action-family selector"
            ]);
    }

    /// <summary>
    /// A male with no armour, weapon or shield, walking. The body comes from the class code alone,
    /// the weapon and shield templates are null, and the sex digit is 0.
    /// </summary>
    public static ArenaHumanoidPresentationSelectionV01 ResolveSourceBoundedSpawnDefault(
        int originalClassId) => Resolve(new ArenaHumanoidPresentationInputV01(
            originalClassId,
            ArenaHumanoidSexV01.Male,
            false,
            false,
            false,
            ArenaHumanoidWeaponOverlayV01.None,
            false,
            ArenaHumanoidActionFamilyV01.Walk));

    /// <summary>
    /// Checked in order: a monk body always kicks, whatever the weapon ID. A mage body uses the
    /// staff for ID 0 and the sword for IDs 1..10. Any body with ID 16 or 17 uses the bow, and
    /// everything else uses the generic attack, including a mage with IDs 11..15.
    /// </summary>
    private static ArenaHumanoidActionFamilyV01 SourceAttackAction(
        ArenaHumanoidBodyFamilyV01 body,
        int originalWeaponId)
    {
        if (body == ArenaHumanoidBodyFamilyV01.Monk)
        {
            return ArenaHumanoidActionFamilyV01.MonkKick;
        }
        if (body == ArenaHumanoidBodyFamilyV01.Mage &&
            originalWeaponId == 0)
        {
            return ArenaHumanoidActionFamilyV01.MageStaff;
        }
        if (body == ArenaHumanoidBodyFamilyV01.Mage &&
            originalWeaponId is >= 1 and <= 10)
        {
            return ArenaHumanoidActionFamilyV01.MageSword;
        }
        return originalWeaponId is 16 or 17
            ? ArenaHumanoidActionFamilyV01.Bow
            : ArenaHumanoidActionFamilyV01.Attack;
    }

    private static ArenaHumanoidBodyFamilyV01 SelectBody(
        ArenaHumanoidPresentationInputV01 input,
        int fullClassCode)
    {
        // Armour outranks class, so any armoured character uses an armour body even if its class
        // would give a mage, monk or barbarian body.
        if (input.PlateArmorEquipped)
        {
            return ArenaHumanoidBodyFamilyV01.Plate;
        }
        if (input.ChainArmorEquipped)
        {
            return ArenaHumanoidBodyFamilyV01.Chain;
        }
        if (input.LeatherArmorEquipped)
        {
            return ArenaHumanoidBodyFamilyV01.Leather;
        }
        // Tests a bit rather than a value, so all seven codes from 0x20 through 0xE6 qualify.
        if ((fullClassCode & 0x20) != 0)
        {
            return ArenaHumanoidBodyFamilyV01.Mage;
        }
        if (fullClassCode == 0x4C)
        {
            return ArenaHumanoidBodyFamilyV01.Monk;
        }
        if (fullClassCode == 0x0F)
        {
            return ArenaHumanoidBodyFamilyV01.Barbarian;
        }
        // Class codes not caught above, such as 0xC7..0xCB, 0x4D, 0x0E, 0x10 and 0x11, fall to the
        // unarmoured body when no armour is worn.
        return ArenaHumanoidBodyFamilyV01.Unarmored;
    }

    private static string BodyTemplate(
        int sexPrefix,
        string bodyToken,
        ArenaHumanoidBodyFamilyV01 body,
        ArenaHumanoidActionFamilyV01 action)
    {
        string prefix = sexPrefix.ToString() + "@";
        // Walk and Bow use the body token. The mage and monk actions use fixed names and need the
        // matching body, and any other action uses the token plus "att".
        return action switch
        {
            ArenaHumanoidActionFamilyV01.Walk => prefix + bodyToken + "wlk.cfa",
            ArenaHumanoidActionFamilyV01.Bow => prefix + bodyToken + "bow.cfa",
            ArenaHumanoidActionFamilyV01.MageSword when body == ArenaHumanoidBodyFamilyV01.Mage =>
                prefix + "magswd.cfa",
            ArenaHumanoidActionFamilyV01.MageStaff when body == ArenaHumanoidBodyFamilyV01.Mage =>
                prefix + "magstf.cfa",
            ArenaHumanoidActionFamilyV01.MageSpell when body == ArenaHumanoidBodyFamilyV01.Mage =>
                prefix + "magspl.cfa",
            ArenaHumanoidActionFamilyV01.MonkKick when body == ArenaHumanoidBodyFamilyV01.Monk =>
                prefix + "mnkkic.cfa",
            ArenaHumanoidActionFamilyV01.MageSword or
            ArenaHumanoidActionFamilyV01.MageStaff or
            ArenaHumanoidActionFamilyV01.MageSpell or
            ArenaHumanoidActionFamilyV01.MonkKick =>
                throw new InvalidOperationException(
                    "Special humanoid action is incompatible with the selected body family."),
            _ => prefix + bodyToken + "att.cfa"
        };
    }

    private static string? WeaponTemplate(
        int sexPrefix,
        ArenaHumanoidBodyFamilyV01 body,
        ArenaHumanoidWeaponOverlayV01 weapon)
    {
        // Mage and monk bodies never get a weapon overlay, even when a weapon is set; this check
        // runs before the name switch, so an unknown overlay value on those bodies returns null
        // rather than throwing.
        if (weapon == ArenaHumanoidWeaponOverlayV01.None ||
            body is ArenaHumanoidBodyFamilyV01.Mage or
                ArenaHumanoidBodyFamilyV01.Monk)
        {
            return null;
        }
        string weaponName = weapon switch
        {
            ArenaHumanoidWeaponOverlayV01.Sword => "sword",
            ArenaHumanoidWeaponOverlayV01.Axe => "axe",
            ArenaHumanoidWeaponOverlayV01.Mace => "mace",
            _ => throw new ArgumentOutOfRangeException(nameof(weapon))
        };
        if (body == ArenaHumanoidBodyFamilyV01.Plate)
        {
            weaponName = "p" + weaponName;
        }
        else if (body == ArenaHumanoidBodyFamilyV01.Barbarian)
        {
            weaponName = "b" + weaponName;
        }
        return sexPrefix.ToString() + "@" + weaponName + ".cfa";
    }

    private static string? ShieldTemplate(
        int sexPrefix,
        ArenaHumanoidBodyFamilyV01 body,
        bool shieldEquipped)
    {
        // Relies on Mage, Monk and Barbarian being the highest body values, so only plate, chain,
        // leather and unarmoured bodies can show a shield.
        if (!shieldEquipped || body >= ArenaHumanoidBodyFamilyV01.Mage)
        {
            return null;
        }
        string shieldName = body == ArenaHumanoidBodyFamilyV01.Plate
            ? "pshld"
            : "shield";
        return sexPrefix.ToString() + "@" + shieldName + ".cfa";
    }
}
