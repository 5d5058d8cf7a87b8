/*
 * Classifies a placed source entity into a population binding record, given its asset name and an
 * optional original entity index. The binding carries an anchor kind, export role, optional actor
 * template, entity type, generation status and an authority note. Resolve tests the pair in a
 * fixed order: the monster table by asset, then the index bands, then the guard assets, then the
 * single-index cases. An inconsistent pair or an unknown index yields an UnresolvedBlocking
 * binding rather than an exception. SourceAssetForActorTemplate runs the monster table in reverse.
 * All tables are static and are only read after type initialization.
 */
using System; using System.Collections.Generic; using System.Linq; namespace TesArenaRemake.Foundation.Population { public static class ArenaPopulationSourceRegistryV02 {
public const string RegistryId="ARENA_POPULATION_SOURCE_ENTITY_CROSSWALK_V02";
/// <summary>
/// Each binding's last field is built from these authority strings. Placement-based bindings start
/// with PlacementAuthority and append more specific notes or a blocking reason, separated by "; ".
/// </summary>
public const string CreatureAuthority="exact INF *ITEM entity-index/asset crosswalk plus accepted P2.7 ARENA.EXE creature table";
public const string PlacementAuthority="exact MIF entity/flat word joined to referenced INF flat-table entry";
public const string HumanoidClassAuthority="exact INF *ITEM 55..72 to original class ID 0..17 plus verified unpacked ACD class order";
public const string CityExteriorNpcAuthority="exact settlement climate-INF *ITEM 16..31 exterior-populace table joined to its source DFA identity";
/// <summary>
/// Keys match regardless of case, and each asset owns one index in the contiguous band 32..54.
/// Resolve's later 32..54 check depends on this band. Actor template IDs are distinct, so the
/// reverse lookup finds at most one entry.
/// </summary>
static readonly IReadOnlyDictionary<string,ArenaPopulationSourceBindingV02>MonstersByAsset=new Dictionary<string,ArenaPopulationSourceBindingV02>(StringComparer.OrdinalIgnoreCase){["RAT.DFA"]=Monster("RAT.DFA",32,"ARENA-ACTOR-RAT-V01"),["GOBLIN.DFA"]=Monster("GOBLIN.DFA",33,"ARENA-ACTOR-GOBLIN-V01"),["LIZRDMAN.DFA"]=Monster("LIZRDMAN.DFA",34,"ARENA-ACTOR-LIZARD_MAN-V01"),["WOLF.DFA"]=Monster("WOLF.DFA",35,"ARENA-ACTOR-WOLF-V01"),["SNOWWOLF.DFA"]=Monster("SNOWWOLF.DFA",36,"ARENA-ACTOR-SNOW_WOLF-V01"),["ORC.DFA"]=Monster("ORC.DFA",37,"ARENA-ACTOR-ORC-V01"),["SKELETON.DFA"]=Monster("SKELETON.DFA",38,"ARENA-ACTOR-SKELETON-V01"),["OGRE.DFA"]=Monster("OGRE.DFA",39,"ARENA-ACTOR-MINOTAUR-V01"),["SPIDER.DFA"]=Monster("SPIDER.DFA",40,"ARENA-ACTOR-SPIDER-V01"),["GHOUL.DFA"]=Monster("GHOUL.DFA",41,"ARENA-ACTOR-GHOUL-V01"),["HELLHOUN.DFA"]=Monster("HELLHOUN.DFA",42,"ARENA-ACTOR-HELL_HOUND-V01"),["GHOST.DFA"]=Monster("GHOST.DFA",43,"ARENA-ACTOR-GHOST-V01"),["ZOMBIE.DFA"]=Monster("ZOMBIE.DFA",44,"ARENA-ACTOR-ZOMBIE-V01"),["TROLL.DFA"]=Monster("TROLL.DFA",45,"ARENA-ACTOR-TROLL-V01"),["WRAITH.DFA"]=Monster("WRAITH.DFA",46,"ARENA-ACTOR-WRAITH-V01"),["BEHOLDER.DFA"]=Monster("BEHOLDER.DFA",47,"ARENA-ACTOR-HOMONCULUS-V01"),["ICEGOLEM.DFA"]=Monster("ICEGOLEM.DFA",48,"ARENA-ACTOR-ICE_GOLEM-V01"),["STONEGOL.DFA"]=Monster("STONEGOL.DFA",49,"ARENA-ACTOR-STONE_GOLEM-V01"),["IRONGOLE.DFA"]=Monster("IRONGOLE.DFA",50,"ARENA-ACTOR-IRON_GOLEM-V01"),["FIREDAEM.DFA"]=Monster("FIREDAEM.DFA",51,"ARENA-ACTOR-FIRE_DAEMON-V01"),["MEDUSA.DFA"]=Monster("MEDUSA.DFA",52,"ARENA-ACTOR-MEDUSA-V01"),["VAMPIRE.DFA"]=Monster("VAMPIRE.DFA",53,"ARENA-ACTOR-VAMPIRE-V01"),["LICH.DFA"]=Monster("LICH.DFA",54,"ARENA-ACTOR-LICH-V01")};
/// <summary>
/// Indexed by class ID, which is the entity index minus 55. The eighteen names cover indices 55..72
/// exactly.
/// </summary>
static readonly string[]HumanoidClassNames={"MAGE","SPELLSWORD","BATTLEMAGE","SORCEROR","HEALER","NIGHTBLADE","BARD","BURGLAR","ROGUE","ACROBAT","THIEF","ASSASSIN","MONK","ARCHER","RANGER","BARBARIAN","WARRIOR","KNIGHT"};
/// <summary>
/// Keyed by entity index. Indices 21 and 27 are absent here and fall to the service branch; 24 and
/// 25 fall to the script/ambient case.
/// </summary>
static readonly IReadOnlyDictionary<int,(string Asset,string ExportRole)>CityExteriorNpcs=new Dictionary<int,(string,string)>{[16]=("BEG#1.DFA","CITY_BEGGAR_NPC_ANCHOR"),[17]=("FIREMN.DFA","CITY_FIRE_PERFORMER_NPC_ANCHOR"),[18]=("HOKER1.DFA","CITY_HAWKER_VARIANT_1_NPC_ANCHOR"),[19]=("HOKER2.DFA","CITY_HAWKER_VARIANT_2_NPC_ANCHOR"),[20]=("HOKER3.DFA","CITY_HAWKER_VARIANT_3_NPC_ANCHOR"),[22]=("MERCH1.DFA","CITY_MERCHANT_VARIANT_1_NPC_ANCHOR"),[23]=("MERCH2.DFA","CITY_MERCHANT_VARIANT_2_NPC_ANCHOR"),[26]=("PREST1.DFA","CITY_PRIEST_NPC_ANCHOR"),[28]=("SHADY1.DFA","CITY_SHADY_FIGURE_NPC_ANCHOR"),[29]=("SNAKTM.DFA","CITY_SNAKE_TAMER_NPC_ANCHOR"),[30]=("VENDER.DFA","CITY_VENDOR_NPC_ANCHOR"),[31]=("WIZZ1.DFA","CITY_WIZARD_NPC_ANCHOR")};
/// <summary>
/// Guard images are matched by asset name alone, but only after every index-based branch ahead of
/// that check has missed.
/// </summary>
static readonly HashSet<string>GuardAssets=new(StringComparer.OrdinalIgnoreCase){"GUARD1D.IMG","GUARD1M.IMG"};

/// <summary>
/// Exposes the monster bindings built at type initialization.
/// </summary>
public static IReadOnlyCollection<ArenaPopulationSourceBindingV02>MonsterBindings=>(IReadOnlyCollection<ArenaPopulationSourceBindingV02>)MonstersByAsset.Values;
/// <summary>
/// Reverse lookup by exact, case-sensitive template ID; for example "ARENA-ACTOR-MINOTAUR-V01"
/// yields "OGRE.DFA". Jagar Tharn is not in the table, so it is answered separately with "JTHARN",
/// matching Resolve's index-73 branch. A blank input throws ArgumentException, and an unknown ID
/// throws InvalidOperationException.
/// </summary>
public static string SourceAssetForActorTemplate(string actorTemplateId){if(string.IsNullOrWhiteSpace(actorTemplateId))throw new ArgumentException("Actor template identity is required.",nameof(actorTemplateId));var monster=MonstersByAsset.Values.SingleOrDefault(value=>string.Equals(value.ActorTemplateId,actorTemplateId,StringComparison.Ordinal));if(monster is not null)return monster.SourceAssetId;return string.Equals(actorTemplateId,"ARENA-ACTOR-JAGAR_THARN-V01",StringComparison.Ordinal)?"JTHARN":throw new InvalidOperationException("Actor template has no source presentation asset crosswalk: "+actorTemplateId);}
/// <summary>
/// Upper-casing here lets ServiceRole's ordinal switch match. A monster asset with a null index is
/// accepted, but "RAT.DFA" with index 33 blocks. An index in 32..54 paired with a non-monster asset
/// also blocks.
/// </summary>
public static ArenaPopulationSourceBindingV02 Resolve(string sourceAssetId,int? originalEntityIndex){if(string.IsNullOrWhiteSpace(sourceAssetId))throw new ArgumentException("Source asset identity is required.",nameof(sourceAssetId));var asset=sourceAssetId.ToUpperInvariant();if(MonstersByAsset.TryGetValue(asset,out var monster)){if(originalEntityIndex is not null&&originalEntityIndex!=monster.OriginalEntityIndex)return Blocking(asset,originalEntityIndex,"creature asset/entity-index mismatch");return monster;}if(originalEntityIndex is >=32 and <=54)return Blocking(asset,originalEntityIndex,"creature entity index resolved to an unexpected asset");
// Index 73 is valid only with the bare asset "JTHARN". It reuses the creature entity type and
// creature authority.
if(originalEntityIndex==73){if(!string.Equals(asset,"JTHARN",StringComparison.OrdinalIgnoreCase))return Blocking(asset,originalEntityIndex,"Jagar Tharn entity index resolved to an unexpected asset");return new(asset,73,ArenaPopulationAnchorKindV02.SpecialBoss,"SPECIAL_BOSS_SPAWN","ARENA-ACTOR-JAGAR_THARN-V01","ARENA-ENTITY-CREATURE-V01","GENERATED_EXACT",CreatureAuthority);}
// The asset must equal the table entry; index 17 with "FIREMN.DFA" gives the fire-performer role.
// No actor template is bound.
if(originalEntityIndex is int cityNpcIndex&&CityExteriorNpcs.TryGetValue(cityNpcIndex,out var cityNpc)){if(!string.Equals(asset,cityNpc.Asset,StringComparison.OrdinalIgnoreCase))return Blocking(asset,originalEntityIndex,"city exterior NPC index resolved to an unexpected asset");return new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.CitizenNpc,cityNpc.ExportRole,null,"ARENA-ENTITY-CITY-EXTERIOR-NPC-V01","ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",PlacementAuthority+"; "+CityExteriorNpcAuthority+"; dialogue and service behavior remain deferred without removing the source NPC");}
// For example, index 60 gives class ID 5, role "HUMANOID_ACTOR_CLASS_005_NIGHTBLADE" and template
// "ARENA-HUMANOID-CLASS-005-V01". D3 pads the ID to three digits.
if(originalEntityIndex is >=55 and <=72){int classId=(int)originalEntityIndex-55;return new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.HumanoidActor,"HUMANOID_ACTOR_CLASS_"+classId.ToString("D3")+"_"+HumanoidClassNames[classId],"ARENA-HUMANOID-CLASS-"+classId.ToString("D3")+"-V01","ARENA-ENTITY-HUMANOID-CLASS-ACTOR-V01","GENERATED_BOUNDED",PlacementAuthority+"; "+HumanoidClassAuthority+"; equipment/material presentation selection remains explicit and fail-closed");}
// Any asset is accepted for citizen indices 83..90.
if(originalEntityIndex is >=83 and <=90)return new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.CitizenNpc,"CITIZEN_NPC_SPAWN",null,"ARENA-ENTITY-CITIZEN-NPC-V01","ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",PlacementAuthority+"; accepted P2.7 citizen-generation authority");
// The role comes from the asset, not the index. "SMITH.DFA" at index 21 gives
// SMITH_SERVICE_NPC_ANCHOR, and unknown assets get the generic role.
if(originalEntityIndex is 15 or 21 or 27)return new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.ServiceNpc,ServiceRole(asset),null,"ARENA-ENTITY-SERVICE-NPC-V01","ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",PlacementAuthority+"; service behavior deferred without removing source NPC");
// Because this check follows the index branches, a guard asset at index 60 becomes a humanoid
// actor. A guard asset with a null index becomes a guard rather than a decorative fixture.
if(GuardAssets.Contains(asset))return new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.GuardNpc,"GUARD_NPC_ANCHOR",null,"ARENA-ENTITY-GUARD-NPC-V01","ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",PlacementAuthority+"; accepted P2.7 guard authority; unresolved lifecycle branches fail closed");
// Index checks here are exact. A null index with an unmatched asset becomes a decorative fixture,
// and any unlisted index, such as 9, blocks.
return originalEntityIndex switch {1=>new(asset,1,ArenaPopulationAnchorKindV02.FixedItem,"PROGRESSION_ITEM_ANCHOR",null,"ARENA-ENTITY-FIXED-ITEM-V01","GENERATED_EXACT",PlacementAuthority),2=>new(asset,2,ArenaPopulationAnchorKindV02.Corpse,"CORPSE_CONTAINER_ANCHOR",null,"ARENA-ENTITY-CORPSE-V01","GENERATED_EXACT",PlacementAuthority),3=>new(asset,3,ArenaPopulationAnchorKindV02.Container,"EQUIPMENT_REMNANT_CONTAINER",null,"ARENA-ENTITY-CONTAINER-V01","GENERATED_EXACT",PlacementAuthority),4 or 5 or 6=>new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.Container,"TREASURE_NODE_ANCHOR",null,"ARENA-ENTITY-TREASURE-NODE-V01","GENERATED_EXACT",PlacementAuthority),7 or 8=>new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.Container,"CHEST_CONTAINER_ANCHOR",null,"ARENA-ENTITY-CHEST-CONTAINER-V01","GENERATED_EXACT",PlacementAuthority),13 or 14 or 24 or 25=>new(asset,originalEntityIndex,ArenaPopulationAnchorKindV02.ScriptOrAmbient,"SCRIPT_OR_AMBIENT_ANCHOR",null,"ARENA-ENTITY-SCRIPT-ANCHOR-V01","ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",PlacementAuthority+"; content trigger binding deferred"),null=>new(asset,null,ArenaPopulationAnchorKindV02.DecorativeFixture,"DECORATIVE_FIXTURE",null,"ARENA-ENTITY-STATIC-FIXTURE-V01","GENERATED_EXACT",PlacementAuthority),_=>Blocking(asset,originalEntityIndex,"unregistered INF entity index")};}
/// <summary>
/// Builds one monster table entry; every monster shares the creature entity type, the
/// GENERATED_EXACT status and the creature authority.
/// </summary>
static ArenaPopulationSourceBindingV02 Monster(string asset,int entityIndex,string actorTemplateId)=>new(asset,entityIndex,ArenaPopulationAnchorKindV02.Monster,"MONSTER_SPAWN",actorTemplateId,"ARENA-ENTITY-CREATURE-V01","GENERATED_EXACT",CreatureAuthority);
/// <summary>
/// The offending asset and index are kept on the binding, and the reason is appended to the
/// placement authority.
/// </summary>
static ArenaPopulationSourceBindingV02 Blocking(string asset,int? entityIndex,string reason)=>new(asset,entityIndex,ArenaPopulationAnchorKindV02.UnresolvedBlocking,"UNRESOLVED_BLOCKING",null,"ARENA-ENTITY-UNRESOLVED-V01","SOURCE_DAMAGED_BLOCKING",PlacementAuthority+"; "+reason);
/// <summary>
/// Compares ordinally against upper-case names, so it relies on Resolve having upper-cased the
/// asset.
/// </summary>
static string ServiceRole(string asset)=>asset switch {"BARTEND.DFA"=>"INNKEEPER_OR_BARTENDER_NPC_ANCHOR","PREST1.DFA" or "PREST2.DFA"=>"TEMPLE_PRIEST_NPC_ANCHOR","SMITH.DFA"=>"SMITH_SERVICE_NPC_ANCHOR","WIZZ1.DFA"=>"MAGE_SERVICE_NPC_ANCHOR","JSTER1.DFA"=>"JESTER_NPC_ANCHOR",_=>"SERVICE_NPC_ANCHOR"};
}}
