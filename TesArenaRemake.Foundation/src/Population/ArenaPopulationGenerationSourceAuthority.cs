/*
 * Builds a deterministic combat profile for an Arena humanoid from a class ID, an actor level and
 * a 32-bit RNG prestate. Generate drives a single SourceRng through a fixed sequence: sex, race,
 * attributes, health, gold, armor, weapon and shield. Every helper that takes the generator
 * advances the same state, so adding, removing or reordering any draw shifts every later value.
 * The returned profile records the starting state, a snapshot taken after health and before gold,
 * and the final state with draw counts.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// One generated item. Weapons carry MaterialIndex -1 and "NOT_APPLICABLE", while armor and shields
/// carry an index into ArmorMaterials and its name.
/// </summary>
public sealed record ArenaGeneratedHumanoidItemV01(string SourceSlotId, string ItemDefinitionId, string ItemFamily, int OriginalItemId, int MaterialIndex, string Material, int Quantity, int ConditionPercent, bool Magical, string? QualityId, string? MagicEffectId, string AuthorityStatus);

public static class ArenaHumanoidCombatProfileGeneratorV01
{
    public const string GeneratorId = "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01";
    public const string SourceModuleSha256 = "8999c88aef7a55c7d45b0da7383457b2d81e1824509036a8f9032be80ae981ca";
    public const int AttributeCount = 8;
    public const int SpeedAttributeIndex = 4;
    /// <summary>
    /// Eighteen entries indexed by class ID. HitDieForClass reads them only after checking that the
    /// masked class code still equals the ID.
    /// </summary>
    private static readonly byte[] HitDieTable = [6,12,10,6,8,8,10,10,8,12,14,8,14,16,18,30,20,18];
    /// <summary>
    /// Laid out as 8 races by 2 sexes by 8 attributes (128 entries), and read only through
    /// BaseAttribute.
    /// </summary>
    private static readonly byte[] RaceSexAttributeBases = [77,128,128,102,102,77,102,102,77,128,128,102,102,77,102,102,102,77,77,102,128,128,102,102,77,77,77,128,128,128,102,102,128,77,77,77,102,128,102,102,102,77,102,102,102,102,102,128,128,128,77,128,128,102,102,102,102,128,77,102,102,102,102,102,77,128,128,102,102,77,102,102,77,128,102,102,102,77,128,102,102,102,102,128,128,77,102,77,102,102,102,102,102,102,102,102,102,102,77,128,102,77,102,128,102,102,77,102,128,77,102,128,102,102,102,128,128,77,102,77,102,102,102,102,102,102,102,102];
    /// <summary>
    /// Only the value 3 is tested, and it makes a class get no body armor at all.
    /// </summary>
    private static readonly byte[] ClassArmorThresholds = [3,1,2,1,1,2,1,2,1,2,2,2,3,1,0,1,0,0];
    /// <summary>
    /// Per-class weapon choices. An empty list makes SelectWeapon roll 2..16 instead, and class 13
    /// bypasses the list entirely.
    /// </summary>
    private static readonly int[][] AllowedWeaponIds = [[1,0],[],[],[],[1,0,11,12],[1,0,16,2,4],[1,2,3,4,11,14,16],[1,2,7,16],[],[1,2,3,7,16],[1,2,3,4,14,16],[],[],[],[],[],[],[]];
    private static readonly int[][] AllowedShieldIds = [[7],[7,8,9],[7,8],[],[7,8],[7],[7,8,9],[],[7,8,9],[],[7],[],[],[],[7,8,9],[7,8,9,10],[7,8,9,10],[7,8,9,10]];
    /// <summary>
    /// These three arrays are indexed by weapon ID 0..17. A hands value of 2 blocks the shield, and
    /// the damage pair goes into the profile as minimum and exclusive maximum.
    /// </summary>
    private static readonly int[] WeaponHands = [2,1,1,1,1,1,2,1,1,1,2,1,2,2,2,2,2,2];
    private static readonly int[] WeaponDamageMinimum = [1,1,1,1,3,2,2,1,1,3,3,1,2,3,2,2,2,2];
    private static readonly int[] WeaponDamageMaximumExclusive = [8,6,8,12,12,16,18,8,10,16,21,12,14,18,12,16,8,12];
    private static readonly string[] WeaponDefinitionIds = ["ARENA-ITEM-WEAPON-00-STAFF","ARENA-ITEM-WEAPON-01-DAGGER","ARENA-ITEM-WEAPON-02-SHORTSWORD","ARENA-ITEM-WEAPON-03-BROADSWORD","ARENA-ITEM-WEAPON-04-SABER","ARENA-ITEM-WEAPON-05-LONGSWORD","ARENA-ITEM-WEAPON-06-CLAYMORE","ARENA-ITEM-WEAPON-07-TANTO","ARENA-ITEM-WEAPON-08-WAKIZASHI","ARENA-ITEM-WEAPON-09-KATANA","ARENA-ITEM-WEAPON-10-DAI-KATANA","ARENA-ITEM-WEAPON-11-MACE","ARENA-ITEM-WEAPON-12-FLAIL","ARENA-ITEM-WEAPON-13-WAR-HAMMER","ARENA-ITEM-WEAPON-14-WAR-AXE","ARENA-ITEM-WEAPON-15-BATTLE-AXE","ARENA-ITEM-WEAPON-16-SHORT-BOW","ARENA-ITEM-WEAPON-17-LONG-BOW"];
    private static readonly int[] ArmorPieceIds = [0,1,2,6];
    private static readonly string[] ArmorMaterials = ["PLATE","CHAIN","LEATHER"];
    /// <summary>
    /// Ascending cut-offs. Counting how many a roll reaches gives an index into the eight
    /// MagicQualityNames entries.
    /// </summary>
    private static readonly int[] MagicQualityThresholds = [11,60,76,86,92,96,98];
    private static readonly string[] MagicQualityNames = ["IRON","STEEL","SILVER","ELVEN","DWARVEN","MITHRIL","ADAMANTIUM","EBONY"];

    public static int HitDieForClass(int originalClassId)
    {
        if (originalClassId is < 0 or >= 18) throw new ArgumentOutOfRangeException(nameof(originalClassId), "Arena humanoid class ID must be 0..17.");
        // Masking keeps the low five bits of the full code, so high flag bits such as the 0x80
        // tested in GenerateGold do not break the check.
        int code = ArenaHumanoidPresentationResolverV01.FullClassCode(originalClassId) & 0x1F; if (code != originalClassId) throw new InvalidOperationException("Arena class code no longer indexes the source hit-die table by class ID."); return HitDieTable[code];
    }

    public static uint StableSeed(string stableInstanceId)
    {
        if (string.IsNullOrWhiteSpace(stableInstanceId)) throw new ArgumentException("Stable actor identity is required for deterministic bounded generation.", nameof(stableInstanceId));
        // FNV-1a over UTF-16 code units. A zero hash is replaced by 1, because SourceRng
        // multiplies its state and a zero state would stay zero forever.
        uint h = 0x811C9DC5; foreach (char c in stableInstanceId) { h ^= c; unchecked { h *= 16777619u; } } return h != 0 ? h : 1u;
    }

    public static ArenaHumanoidCombatProfileV01 Generate(string stableInstanceId, int originalClassId, int sourceActorLevel, uint rngPrestate, string levelAuthorityStatus)
    {
        if (string.IsNullOrWhiteSpace(stableInstanceId)) throw new ArgumentException("Stable actor identity is required.", nameof(stableInstanceId));
        if (sourceActorLevel is < 1 or > 255) throw new ArgumentOutOfRangeException(nameof(sourceActorLevel), "Source humanoid actor level must be 1..255.");
        if (string.IsNullOrWhiteSpace(levelAuthorityStatus)) throw new ArgumentException("Actor-level authority status is required.", nameof(levelAuthorityStatus));
        int classCode = ArenaHumanoidPresentationResolverV01.FullClassCode(originalClassId); int hitDie = HitDieForClass(originalClassId);
        var rng = new SourceRng(rngPrestate);
        // A draw of 0..24 gives Female, which is 25 of the 100 outcomes.
        var sex = rng.NextBelow(100) < 25 ? ArenaHumanoidSexV01.Female : ArenaHumanoidSexV01.Male;
        int race = rng.NextBelow(8);
        // This roll comes before the eight attribute rolls and is separate from the one used for
        // baseAttributes[1]. The bonus is PercentToRaw of 1..21, which comes to 3..54.
        int derivedBase = checked(BaseAttribute(race, sex, 1) + PercentToRaw(RollBoundedMaximum(rng, 20) + 1));
        var baseAttributes = new byte[AttributeCount];
        // The checked cast throws rather than wraps if a base plus bonus exceeds 255.
        for (int i = 0; i < AttributeCount; i++) { int raw = checked(BaseAttribute(race, sex, i) + PercentToRaw(RollBoundedMaximum(rng, 20) + 1)); baseAttributes[i] = checked((byte)raw); }
        // Health is 25 plus level+1 hit-die rolls, each floored at 1. For example, level 1 adds
        // two rolls.
        int health = 25; for (int level = 0; level < sourceActorLevel + 1; level++) health = checked(health + Math.Max(1, RollBoundedMaximum(rng, hitDie)));
        // For example, level 1 gives PercentToRaw(12) = 31 added to each attribute, and the sum is
        // clamped to 255.
        int boost = PercentToRaw(sourceActorLevel + 11); var effectiveAttributes = new byte[AttributeCount]; for (int i = 0; i < AttributeCount; i++) effectiveAttributes[i] = (byte)Math.Min(0xff, baseAttributes[i] + boost);
        // Thresholds use the full class code including any flag bits. For example, level 10 with a
        // code below 6 gives 100 × 15 = 1500.
        int divisor = classCode < 6 ? 15 : classCode < 12 ? 20 : 25; uint experience = checked((uint)(sourceActorLevel * sourceActorLevel * divisor));
        // Snapshot taken after attribute and health draws, before any gold or equipment draw.
        uint prestateAfterAttributes = rng.State; ulong prestateDraws = rng.ConsumptionCount;
        int gold = GenerateGold(classCode, rng);
        var (equipment, deferred, weapon) = GenerateEquipment(originalClassId, classCode, sourceActorLevel, rng);
        int minimum = weapon >= 0 ? WeaponDamageMinimum[weapon] : 1; int maximum = weapon >= 0 ? WeaponDamageMaximumExclusive[weapon] : 2;
        string status = deferred.Length == 0 ? "SOURCE_CONSTRUCTOR_GOLD_EQUIPMENT_AND_BASE_WEAPON_DAMAGE_EXACT_GLOBAL_MAGIC_UNIQUENESS_BOUNDED" : "SOURCE_CONSTRUCTOR_GOLD_AND_ORDINARY_EQUIPMENT_EXACT_MAGIC_WEAPON_FAIL_CLOSED";
        return new ArenaHumanoidCombatProfileV01(
            GeneratorId, stableInstanceId, originalClassId, classCode, hitDie, sourceActorLevel, sex, race,
            derivedBase, baseAttributes, effectiveAttributes, effectiveAttributes[SpeedAttributeIndex], health, experience, minimum, maximum,
            gold, equipment, deferred, rngPrestate, prestateAfterAttributes, prestateDraws, rng.State, rng.ConsumptionCount, levelAuthorityStatus, status,
            [
            "normalized.module.raw.bin@0x1504C-0x1508D race/sex attribute generation","normalized.module.raw.bin@0x150BB-0x150DE source hit-die roll","normalized.module.raw.bin@0x151A9-0x151F8 attribute/health construction and +25","normalized.module.raw.bin@0x151F9-0x1525E class/level/sex/race construction order","normalized.module.raw.bin@0x152DA-0x1530C source experience calculation","normalized.module.raw.bin@0x161D2-0x1621A bounded dice routine","normalized.module.raw.bin@0x16E97-0x16EAD percent comparison","normalized.module.raw.bin@0x16EE7-0x16EF1 range wrapper","normalized.module.raw.bin@0x17474-0x17497 percent-to-raw rounding","normalized.module.raw.bin@0x1A5E5-0x1A61E level attribute boost","normalized.module.raw.bin@0x24FED-0x25028 class gold chance and amount","normalized.module.raw.bin@0x252B3-0x25428 class equipment constructor","normalized.module.raw.bin@0x1955D-0x195A8 class/level armor material selector","normalized.module.raw.bin@0x201F2-0x20261 ordinary fixed weapon constructor","normalized.module.raw.bin@0x20262-0x2028D magical fixed weapon constructor","normalized.module.raw.bin@0x20542-0x2062C magical weapon generation","normalized.module.raw.bin@0x361C3-0x36242 race/sex attribute base table","normalized.module.raw.bin@0x3E450-0x3E461 full class codes","normalized.module.raw.bin@0x3E5D5-0x3E5E6 hit-die table","normalized.module.raw.bin@0x3FB9D-0x3FB9F experience multipliers"]);
    }

    public static ArenaHumanoidWeaponOverlayV01 PresentationWeapon(int originalWeaponId) => originalWeaponId switch { >=1 and <=10 => ArenaHumanoidWeaponOverlayV01.Sword, >=11 and <=13 => ArenaHumanoidWeaponOverlayV01.Mace, >=14 and <=15 => ArenaHumanoidWeaponOverlayV01.Axe, _ => ArenaHumanoidWeaponOverlayV01.None };

    /// <summary>
    /// Rolls above the chance give no gold and skip the second draw. For example, with bit 0x80
    /// clear a roll of 80 yields 0, while a roll of 0..75 yields 1..50.
    /// </summary>
    private static int GenerateGold(int fullClassCode, SourceRng rng) { int chance = (fullClassCode & 0x80) != 0 ? 85 : 75; return rng.NextBelow(100) > chance ? 0 : 1 + rng.NextBelow(50); }

    private static (ArenaGeneratedHumanoidItemV01[] Equipment, string[] Deferred, int Weapon) GenerateEquipment(int originalClassId, int fullClassCode, int sourceActorLevel, SourceRng rng)
    {
        var equipment = new List<ArenaGeneratedHumanoidItemV01>(10); var deferred = new List<string>();
        // Armor pieces 0, 1, 2 and 6 always come first, then pieces 3, 4 and 5 unlock at levels 5,
        // 10 and 15, so at most seven pieces are added.
        if (ClassArmorThresholds[originalClassId] != 3)
        {
            int material = SelectArmorMaterial(fullClassCode, sourceActorLevel, rng);
            foreach (int itemId in ArmorPieceIds) AddOrdinaryArmor(equipment, rng, material, itemId, "ARMOR");
            if (sourceActorLevel >= 5) AddOrdinaryArmor(equipment, rng, material, 3, "ARMOR");
            if (sourceActorLevel >= 10) AddOrdinaryArmor(equipment, rng, material, 4, "ARMOR");
            if (sourceActorLevel >= 15) AddOrdinaryArmor(equipment, rng, material, 5, "ARMOR");
        }
        int weapon = SelectWeapon(originalClassId, rng); int magicRoll = rng.NextBelow(100);
        // Magic rolls of 0..2 (3 of 100) produce a magical weapon, whose own draws follow
        // immediately.
        equipment.Add(magicRoll <= 2 ? GenerateMagicalWeapon(rng, weapon) : OrdinaryWeapon(weapon));
        // Only one-handed weapons get a shield, and only if the class lists any. The pick and
        // AddOrdinaryArmor each consume a draw, and shields always use material index 0.
        if (WeaponHands[weapon] != 2 && AllowedShieldIds[originalClassId].Length != 0) { int shield = AllowedShieldIds[originalClassId][rng.NextBelow(AllowedShieldIds[originalClassId].Length)]; AddOrdinaryArmor(equipment, rng, 0, shield, "SHIELD"); }
        return (equipment.ToArray(), deferred.ToArray(), weapon);
    }

    private static int SelectArmorMaterial(int fullClassCode, int sourceActorLevel, SourceRng rng)
    {
        // Codes 16 and 17 start at index 1 and others at index 2. Only the listed codes roll, and
        // because of the && short-circuit no draw is made otherwise.
        bool preferredPlate = fullClassCode is 16 or 17, preferredChain = fullClassCode is 14 or 33 or 77 or 230; int material = preferredPlate ? 1 : 2;
        // A roll at or below level × 10 moves one step down the material list. For example, level
        // 3 succeeds on 0..30, and level 10 or above always succeeds.
        if ((preferredPlate || preferredChain) && rng.NextBelow(100) <= sourceActorLevel * 10) material--; return material;
    }
    private static void AddOrdinaryArmor(List<ArenaGeneratedHumanoidItemV01> equipment, SourceRng rng, int materialIndex, int originalItemId, string family)
    {
        // The discarded draw keeps the sequence aligned for every later roll.
        _ = rng.NextBelow(100); string material = ArmorMaterials[materialIndex];
        // IDs are zero-padded to two digits. For example, piece 6 in LEATHER gives "ARMOR-06" and
        // "ARENA-ITEM-ARMOR-LEATHER-06-V01".
        equipment.Add(new ArenaGeneratedHumanoidItemV01(family + "-" + originalItemId.ToString("D2"), "ARENA-ITEM-ARMOR-" + material + "-" + originalItemId.ToString("D2") + "-V01", family, originalItemId, materialIndex, material, 1, 100, false, null, null, "SOURCE_ORDINARY_ARMOR_CONSTRUCTOR_EXACT_UNREACHABLE_MAGIC_BRANCH_PRESERVED"));
    }
    /// <summary>
    /// Every path returns 0..17, which keeps the weapon tables indexable.
    /// </summary>
    private static int SelectWeapon(int originalClassId, SourceRng rng) { if (originalClassId == 13) return 17; var allowed = AllowedWeaponIds[originalClassId]; return allowed.Length == 0 ? 2 + rng.NextBelow(15) : allowed[rng.NextBelow(allowed.Length)]; }
    private static ArenaGeneratedHumanoidItemV01 OrdinaryWeapon(int weaponId) => new("WEAPON-" + weaponId.ToString("D2"), WeaponDefinitionIds[weaponId], "WEAPON", weaponId, -1, "NOT_APPLICABLE", 1, 100, false, null, null, "SOURCE_ORDINARY_FIXED_WEAPON_CONSTRUCTOR_EXACT");
    private static ArenaGeneratedHumanoidItemV01 GenerateMagicalWeapon(SourceRng rng, int weaponId)
    { int power = 1 + rng.NextBelow(10); string? quality = null, effect = null; if (power <= 5 || power >= 9) { int q = 1 + rng.NextBelow(99); int index = 0; while (index < MagicQualityThresholds.Length && q >= MagicQualityThresholds[index]) index++; quality = MagicQualityNames[index]; } if (power >= 6) effect = "SOURCE-WEAPON-EFFECT-ROW-" + rng.NextBelow(14).ToString("D2"); return new ArenaGeneratedHumanoidItemV01("WEAPON-" + weaponId.ToString("D2"), WeaponDefinitionIds[weaponId], "WEAPON", weaponId, -1, "NOT_APPLICABLE", 1, 100, true, quality, effect, "SOURCE_MAGICAL_FIXED_WEAPON_LEVEL20_EXACT_GLOBAL_UNIQUENESS_COLLISION_BOUNDED"); }

    private static int BaseAttribute(int raceId, ArenaHumanoidSexV01 sex, int attribute)
    { if (raceId is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(raceId)); if (attribute is < 0 or >= AttributeCount) throw new ArgumentOutOfRangeException(nameof(attribute)); int index = raceId * 16 + (sex == ArenaHumanoidSexV01.Female ? 8 : 0) + attribute; return RaceSexAttributeBases[index]; }
    /// <summary>
    /// Scales a percentage to a 0..256 scale, rounding half up. For example, 21 gives 5376 / 100 =
    /// 53 remainder 76, so the result is 54, and 1 gives 3.
    /// </summary>
    private static int PercentToRaw(int value) { int raw = checked(value * 256), quotient = raw / 100; return raw % 100 < 50 ? quotient : quotient + 1; }
    private static int RollBoundedMaximum(SourceRng rng, int maximum)
    { if (maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum)); if (maximum <= 8) return rng.NextBelow(maximum); while (true) { int sides = maximum, dice; while (true) { dice = 6; while (sides % dice != 0 && dice > 4) dice--; if (sides % dice == 0) break; sides++; } int per = sides / dice, total = 0; for (int i = 0; i < per; i++) total = checked(total + rng.NextBelow(dice + 1)); if (total <= maximum) return total; } }

    private sealed class SourceRng
    {
        public uint State { get; private set; } public ulong ConsumptionCount { get; private set; }
        public SourceRng(uint state) => State = state;
        /// <summary>
        /// Each call multiplies the state modulo 2^32, counts one draw, and reduces the high 16
        /// bits modulo the bound.
        /// </summary>
        public int NextBelow(int upperExclusive) { if (upperExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(upperExclusive)); unchecked { State *= 7143469u; } ConsumptionCount++; return (ushort)(State >> 16) % upperExclusive; }
    }
}
