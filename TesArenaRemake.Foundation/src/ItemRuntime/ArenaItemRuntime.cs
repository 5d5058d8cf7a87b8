/*
 * Defines the item model for a game runtime: catalog definitions, per-instance item state,
 * inventory, equipment, world items, containers and the session state that bundles them. A catalog
 * is filled with definitions and checked by Validate before use. Instances point back to a
 * definition through ItemDefinitionId. Artifacts get their instances only through the acquisition
 * factory, which checks the pairing of artifact and definition first. ArenaItemRuntimeStateV01
 * holds everything for one session, and ArenaItemTransactionRequestV01 describes a single change
 * to apply to it.
 */
using System.Text.Json.Serialization;
namespace TesArenaRemake.Foundation.ItemRuntime;
/// <summary>
/// Static description of one item kind, shared by every instance of it. IsEquippable is derived
/// from EquipmentSlot and is left out of JSON, so it is recomputed after loading rather than
/// stored.
/// </summary>
public sealed class ArenaItemDefinitionV01{public string ItemDefinitionId{get;set;}=""; public int OriginalCategory{get;set;} public int OriginalItemId{get;set;} public string OriginalRecordIdentity{get;set;}=""; public string SourceName{get;set;}=""; public ArenaItemFamilyV01 Family{get;set;} public string Subtype{get;set;}=""; public string Material{get;set;}=""; public int Hands{get;set;} public int? WeightRaw{get;set;} public int? Value{get;set;} public bool Stackable{get;set;} public int MaximumQuantity{get;set;}=1; public int? MinimumGenerationLevel{get;set;} public int? ConditionMaximum{get;set;} public int? MaximumCharges{get;set;} public List<string> AllowedClassIds{get;set;}=new(); public List<string> ForbiddenClassIds{get;set;}=new(); public List<string> AllowedRaceIds{get;set;}=new(); public List<string> ForbiddenRaceIds{get;set;}=new(); public string CurrentConditionRule{get;set;}=""; public ArenaEquipmentSlotV01 EquipmentSlot{get;set;} public string WorldSpriteId{get;set;}=""; public string InventorySpriteId{get;set;}=""; public string PaletteId{get;set;}=""; public string CombatReferenceId{get;set;}=""; public string StatReferenceId{get;set;}=""; public int? TransparencyIndex{get;set;} public string MagicQualityReferenceId{get;set;}=""; public string SourceProvenance{get;set;}=""; public List<string> UnresolvedAuthority{get;set;}=new(); public int? DamageMinimum{get;set;} public int? DamageMaximum{get;set;} public int? CombatQuality{get;set;} [JsonIgnore] public bool IsEquippable => EquipmentSlot!=ArenaEquipmentSlotV01.None;}
/// <summary>
/// ById rebuilds a dictionary on every access, and ToDictionary throws on duplicate ids. Require
/// scans with SingleOrDefault, which also throws if two definitions share an id. Validate stops at
/// the first failing rule. A non-stackable item must have MaximumQuantity exactly 1. A weapon needs
/// both damage bounds, a minimum of at least 0 and a maximum strictly above it, so 3..3 fails. The
/// last check builds keys such as "2:5:Sword:Iron" and rejects the catalog if two definitions
/// produce the same key.
/// </summary>
public sealed class ArenaItemCatalogV01{public string RegistryId{get;set;}="ARENA_ITEM_DEFINITION_REGISTRY_V01"; public List<ArenaItemDefinitionV01> Definitions{get;set;}=new(); [JsonIgnore] public IReadOnlyDictionary<string,ArenaItemDefinitionV01> ById=>Definitions.ToDictionary(x=>x.ItemDefinitionId,StringComparer.Ordinal); public ArenaItemDefinitionV01 Require(string id)=>Definitions.SingleOrDefault(x=>x.ItemDefinitionId==id)??throw new InvalidOperationException("Unknown item definition: "+id); public void Validate(){if(Definitions.Count==0)throw new InvalidOperationException("Item registry is empty."); if(Definitions.Any(x=>string.IsNullOrWhiteSpace(x.ItemDefinitionId)||string.IsNullOrWhiteSpace(x.SourceName)))throw new InvalidOperationException("Item registry contains an incomplete identity."); if(Definitions.Select(x=>x.ItemDefinitionId).Distinct(StringComparer.Ordinal).Count()!=Definitions.Count)throw new InvalidOperationException("Item definition IDs are duplicated."); if(Definitions.Any(x=>x.MaximumQuantity<1||(!x.Stackable&&x.MaximumQuantity!=1)))throw new InvalidOperationException("Item stack rules are inconsistent."); if(Definitions.Any(x=>x.Family==ArenaItemFamilyV01.Weapon&&(x.DamageMinimum is null||x.DamageMaximum is null||x.DamageMinimum<0||x.DamageMaximum<=x.DamageMinimum)))throw new InvalidOperationException("Weapon combat ranges are incomplete."); if(Definitions.Select(x=>$"{x.OriginalCategory}:{x.OriginalItemId}:{x.Subtype}:{x.Material}").Distinct(StringComparer.Ordinal).Count()!=Definitions.Count)throw new InvalidOperationException("Distinct original items were collapsed.");}}

public static class ArenaArtifactAcquisitionRuntimeV01
{
    /// <summary>
    /// Both values seed CurrentCondition on newly created artifact instances.
    /// </summary>
    public const int OriginalArtifactCondition=25000;
    public const int OriginalCofferUseState=10000;
    public const string ConstructionAuthority="ACD.UNPACKED.EXE:1000:EB31-EC2B";
    /// <summary>
    /// Builds the single canonical instance for an artifact, with quantity 1 and already
    /// identified.
    /// </summary>
    public static ArenaItemInstanceV01 CreateCanonicalItem(
        TesArenaRemake.Foundation.RpgSystems.ArenaArtifactDefinitionV01 artifact,
        ArenaItemDefinitionV01 itemDefinition,
        string stableInstanceId)
    {
        // Every mismatch between the artifact and its definition, or a blank instance id, raises
        // the same error code, so callers cannot tell which check failed.
        if(artifact is null||itemDefinition is null||string.IsNullOrWhiteSpace(stableInstanceId)
            ||itemDefinition.Family!=ArenaItemFamilyV01.Artifact
            ||itemDefinition.OriginalItemId!=artifact.ArtifactId
            ||itemDefinition.CurrentConditionRule!="ARTIFACT_RUNTIME"
            ||artifact.AuthorityStatus!="IMPLEMENTED_EXACT")
            throw new InvalidDataException("ARTIFACT_ACQUISITION_AUTHORITY_MISMATCH");
        // Artifact 141 is given the use-state value as its condition and no maximum; every other
        // artifact gets equal current and maximum condition.
        bool coffer=artifact.ArtifactId==141;
        // ArtifactId is stored as two-digit uppercase hex, so 141 becomes "0x8D".
        return new ArenaItemInstanceV01{
            ItemInstanceId=stableInstanceId,ItemDefinitionId=itemDefinition.ItemDefinitionId,Quantity=1,
            CurrentCondition=coffer?OriginalCofferUseState:OriginalArtifactCondition,
            MaximumCondition=coffer?null:OriginalArtifactCondition,GeneratedValue=itemDefinition.Value,
            ArtifactId=$"0x{artifact.ArtifactId:X2}",Identified=true};
    }
}
/// <summary>
/// Clone is shallow, but every member is a string, number or bool, so the copy shares no mutable
/// state. StackCompatible compares every field except ItemInstanceId, Quantity and GeneratedValue,
/// so two instances that differ only in those fields count as stackable together.
/// </summary>
public sealed class ArenaItemInstanceV01{public string ItemInstanceId{get;set;}=""; public string ItemDefinitionId{get;set;}=""; public int Quantity{get;set;}=1; public int? CurrentCondition{get;set;} public int? MaximumCondition{get;set;} public int? CurrentCharges{get;set;} public int? MaximumCharges{get;set;} public string QualityId{get;set;}=""; public string MagicEffectId{get;set;}=""; public string ArtifactId{get;set;}=""; public bool Identified{get;set;}=true; public int? GeneratedValue{get;set;} public bool ReviewOnly{get;set;} public ArenaItemInstanceV01 Clone()=>(ArenaItemInstanceV01)MemberwiseClone(); public bool StackCompatible(ArenaItemInstanceV01 other)=>ItemDefinitionId==other.ItemDefinitionId&&CurrentCondition==other.CurrentCondition&&MaximumCondition==other.MaximumCondition&&CurrentCharges==other.CurrentCharges&&MaximumCharges==other.MaximumCharges&&QualityId==other.QualityId&&MagicEffectId==other.MagicEffectId&&ArtifactId==other.ArtifactId&&Identified==other.Identified&&ReviewOnly==other.ReviewOnly;}
/// <summary>
/// Quantity adds up the quantities of all instances of one definition across separate stacks and
/// returns 0 when there are none. Capacity only stores a limit; nothing here enforces it.
/// </summary>
public sealed class ArenaInventoryStateV01{public const int OriginalRecordCapacity=40; public int Capacity{get;set;}=OriginalRecordCapacity; public int Gold{get;set;} public List<ArenaItemInstanceV01> Items{get;set;}=new(); public int Quantity(string definitionId)=>Items.Where(x=>x.ItemDefinitionId==definitionId).Sum(x=>x.Quantity);}
/// <summary>
/// Each slot maps to an instance id. IsEquipped searches all slots by ordinal comparison, so one
/// instance found in any slot counts.
/// </summary>
public sealed class ArenaEquipmentStateV01{public Dictionary<ArenaEquipmentSlotV01,string> EquippedInstanceBySlot{get;set;}=new(); public bool IsEquipped(string instanceId)=>EquippedInstanceBySlot.Values.Contains(instanceId,StringComparer.Ordinal);}
public sealed class ArenaWorldItemInstanceV01{public string StableInstanceId{get;set;}=""; public long WorldGenerationId{get;set;} public long MapGenerationId{get;set;} public string MapId{get;set;}=""; public string LevelId{get;set;}=""; public int X{get;set;} public int Y{get;set;} public int Z{get;set;} public string SourceRecord{get;set;}=""; public ArenaItemInstanceV01 Item{get;set;}=new(); public string VisualAssetId{get;set;}=""; public string InteractionBoundsId{get;set;}=""; public int? DoorKeyId{get;set;} public bool Collected{get;set;} public string RespawnPolicy{get;set;}="NEVER_WITHIN_MAP_INSTANCE";}
public sealed class ArenaContainerInstanceV01{public string StableInstanceId{get;set;}=""; public long WorldGenerationId{get;set;} public long MapGenerationId{get;set;} public string MapId{get;set;}=""; public string LevelId{get;set;}=""; public string SourceRecord{get;set;}=""; public ArenaContainerKindV01 Kind{get;set;} public bool Opened{get;set;} public bool Looted{get;set;} public List<ArenaItemInstanceV01> Contents{get;set;}=new(); public string LootTableId{get;set;}=""; public bool LootGenerated{get;set;} public ulong LootSeed{get;set;} public string RespawnPolicy{get;set;}="NEVER_WITHIN_MAP_INSTANCE";}
/// <summary>
/// Clone makes an independent copy by saving this state through ArenaItemPersistenceV01 and loading
/// it back. CopyFrom does not copy: it assigns the other state's Inventory, Equipment, lists and
/// set by reference, so later changes to either object show up in both.
/// </summary>
public sealed class ArenaItemRuntimeStateV01{public string SchemaId{get;set;}="ARENA_INVENTORY_PERSISTENCE_V01"; public long GameSessionGenerationId{get;set;} public long CharacterGenerationId{get;set;} public long WorldGenerationId{get;set;} public long MapGenerationId{get;set;} public ArenaInventoryStateV01 Inventory{get;set;}=new(); public ArenaEquipmentStateV01 Equipment{get;set;}=new(); public List<ArenaWorldItemInstanceV01> WorldItems{get;set;}=new(); public List<ArenaContainerInstanceV01> Containers{get;set;}=new(); public HashSet<string> ArtifactIdentities{get;set;}=new(StringComparer.Ordinal); public ulong RngState{get;set;}=0x1357_9BDFUL; public ulong RngConsumptionCount{get;set;} public long TransactionSequence{get;set;} public ArenaItemRuntimeStateV01 Clone()=>ArenaItemPersistenceV01.Load(ArenaItemPersistenceV01.Save(this, false)); public void CopyFrom(ArenaItemRuntimeStateV01 other){SchemaId=other.SchemaId;GameSessionGenerationId=other.GameSessionGenerationId;CharacterGenerationId=other.CharacterGenerationId;WorldGenerationId=other.WorldGenerationId;MapGenerationId=other.MapGenerationId;Inventory=other.Inventory;Equipment=other.Equipment;WorldItems=other.WorldItems;Containers=other.Containers;ArtifactIdentities=other.ArtifactIdentities;RngState=other.RngState;RngConsumptionCount=other.RngConsumptionCount;TransactionSequence=other.TransactionSequence;}}
/// <summary>
/// Which fields matter depends on Kind; Item has no default and must be set by the caller when it
/// is needed.
/// </summary>
public sealed class ArenaItemTransactionRequestV01{public string TransactionId{get;set;}=""; public ArenaItemTransactionKindV01 Kind{get;set;} public ArenaItemInstanceV01 Item{get;set;}=default!; public int Amount{get;set;} public ArenaEquipmentSlotV01 Slot{get;set;} public string ItemInstanceId{get;set;}=""; public string SecondItemInstanceId{get;set;}=""; public string OwnerInstanceId{get;set;}="";}
