/*
 * Holds population schema identifiers and enums for placed anchors, actor simulation states, and
 * humanoid sex, action, body and weapon overlay.
 */
using System.Collections.Generic; using System.Linq;
namespace TesArenaRemake.Foundation.Population;
/// <summary>
/// There are six schema identifiers. With ==, a schema text matches one only on an exact ordinal
/// comparison.
/// </summary>
public static class ArenaPopulationSchemas { public const string Population="ARENA_NORMALIZED_POPULATION_PACKAGE_SCHEMA_V01"; public const string Entity="ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01"; public const string Container="ARENA_NORMALIZED_CONTAINER_INSTANCE_SCHEMA_V01"; public const string FixedContent="ARENA_NORMALIZED_FIXED_CONTENT_PACKAGE_SCHEMA_V01"; public const string FixedItem="ARENA_NORMALIZED_FIXED_ITEM_INSTANCE_SCHEMA_V01"; public const string Encounter="ARENA_NORMALIZED_ENCOUNTER_REGION_SCHEMA_V01"; }
/// <summary>
/// There are twelve anchor kinds, and UnresolvedBlocking, declared last, has value 11.
/// </summary>
public enum ArenaPopulationAnchorKindV02 { Monster, SpecialBoss, HumanoidActor, CitizenNpc, ServiceNpc, GuardNpc, Corpse, Container, FixedItem, ScriptOrAmbient, DecorativeFixture, UnresolvedBlocking }
public enum ArenaActorSimulationState { Frozen, Idle, Pursuit, Attack, Pain, Death, Corpse }
public enum ArenaHumanoidSexV01 { Male, Female }
public enum ArenaHumanoidActionFamilyV01 { Walk, Attack, Bow, MageSword, MageStaff, MageSpell, MonkKick }
public enum ArenaHumanoidBodyFamilyV01 { Plate, Chain, Leather, Unarmored, Mage, Monk, Barbarian }
/// <summary>
/// None comes first, so an unset overlay defaults to None.
/// </summary>
public enum ArenaHumanoidWeaponOverlayV01 { None, Sword, Axe, Mace }
