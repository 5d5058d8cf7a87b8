/*
 * Declares RPG constants and small enums: contract and profile strings, fixed counts and sizes,
 * and attribute, element, target and category values. All constants are compiled into callers, so
 * a changed value takes effect only when dependent code is rebuilt.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaGlobalRpgAuthorityV01
{
    public const string Contract = "ARENA_MAGIC_AND_RPG_RUNTIME_CONTRACT_V01";
    public const string SaveSchema = "ARENA_GLOBAL_RPG_SAVE_SCHEMA_V01";
    public const string Profile = "CLASSIC_ORIGINAL";
    public const int OriginalSpellCount = 64;
    public const int OriginalEffectCount = 25;
    public const int CustomSpellCapacity = 32;
    public const int SpellRecordSize = 85;
    /// <summary>
    /// This and RandomMagicQualitySelection share one string, so the two cannot be told apart by
    /// value.
    /// </summary>
    public const string RandomConditionSelection = "SOURCE_PROVEN_ITEM_RUNTIME_V02";
    public const string RandomMagicQualitySelection = "SOURCE_PROVEN_ITEM_RUNTIME_V02";
    public const string DynamicLoot = "SOURCE_PROVEN_ACD_LOCATION_LOOT_RUNTIME_V02";
}

public enum ArenaAttributeIdV01 { Strength, Intelligence, Willpower, Agility, Speed, Endurance, Personality, Luck }
public enum ArenaSpellElementV01 : byte { Fire, Cold, Poison, Shock, Magic, None }
/// <summary>
/// DestroySentinel sits at 255, the byte maximum, apart from the 0 to 4 run of targets.
/// </summary>
public enum ArenaSpellTargetV01 : byte { Caster, Touch, Ranged, AreaCaster, AreaRanged, DestroySentinel = 255 }
public enum ArenaRpgItemCategoryV01 : byte { ArmorShield, Weapon, ConstructedMagicItem, PotionOrMiscellaneous }
