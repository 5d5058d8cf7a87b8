/*
 * Saves and loads the item runtime state as JSON with a two-tier check: a catalog-free shape
 * check, run by Save before writing and by Load after parsing, and a full check of quantities,
 * condition, charges and equipment against the item catalog.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.ItemRuntime;

public static class ArenaItemPersistenceV01
{
    /// <summary>
    /// Shared by Save and Load, so camelCase property names and string enums written by one read
    /// back in the other.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Save(ArenaItemRuntimeStateV01 state, bool production)
    {
        ValidateShape(state, production);
        return JsonSerializer.Serialize(state, Options);
    }

    public static ArenaItemRuntimeStateV01 Load(string json)
    {
        // Deserialize returns null for the JSON literal null, which becomes EMPTY_ITEM_SAVE rather
        // than a null state.
        var state = JsonSerializer.Deserialize<ArenaItemRuntimeStateV01>(json, Options)
            ?? throw new InvalidOperationException("EMPTY_ITEM_SAVE");
        // Always checked as non-production, so review-only items load; they are rejected only by
        // Save or Validate with production set.
        ValidateShape(state, false);
        return state;
    }

    public static void Validate(ArenaItemRuntimeStateV01 state, ArenaItemCatalogV01 catalog, bool production)
    {
        catalog.Validate();
        ValidateShape(state, production);
        foreach (var item in AllItems(state))
        {
            var definition = catalog.Require(item.ItemDefinitionId);
            // Quantity must lie in 1..MaximumQuantity and be exactly 1 when the item is not
            // stackable, so a non-stackable item with quantity 2 fails.
            if (item.Quantity < 1 || item.Quantity > definition.MaximumQuantity || (!definition.Stackable && item.Quantity != 1))
            { throw new InvalidOperationException("ITEM_QUANTITY_INVALID"); }
            // A condition needs a maximum and must lie in 0..maximum, except an artifact's runtime
            // state (the coffer's use state), which has no maximum. Charges follow the same rule.
            if (item.CurrentCondition is not null && ((item.MaximumCondition is null && definition.CurrentConditionRule != "ARTIFACT_RUNTIME") || item.CurrentCondition < 0 || item.CurrentCondition > item.MaximumCondition))
            { throw new InvalidOperationException("ITEM_CONDITION_INVALID"); }
            // Unlike condition, charges have no artifact exception: any current charges need a
            // maximum.
            if (item.CurrentCharges is not null && (item.MaximumCharges is null || item.CurrentCharges < 0 || item.CurrentCharges > item.MaximumCharges))
            { throw new InvalidOperationException("ITEM_CHARGES_INVALID"); }
        }
        // Only the inventory is searched, so an equipped id held in a container or the world
        // fails; the shape check already made ids unique, so at most one item matches.
        foreach (var (slot, instanceId) in state.Equipment.EquippedInstanceBySlot)
        {
            var item = state.Inventory.Items.SingleOrDefault(x => x.ItemInstanceId == instanceId)
                ?? throw new InvalidOperationException("EQUIPPED_ITEM_NOT_IN_INVENTORY");
            if (catalog.Require(item.ItemDefinitionId).EquipmentSlot != slot)
            { throw new InvalidOperationException("EQUIPMENT_SLOT_INVALID"); }
        }
    }

    private static void ValidateShape(ArenaItemRuntimeStateV01 state, bool production)
    {
        if (state.SchemaId != "ARENA_INVENTORY_PERSISTENCE_V01")
        { throw new InvalidOperationException("ITEM_SCHEMA_MISMATCH"); }
        // Capacity must equal the fixed record capacity exactly, not merely bound the item count.
        if (state.Inventory.Capacity != ArenaInventoryStateV01.OriginalRecordCapacity || state.Inventory.Items.Count > state.Inventory.Capacity)
        { throw new InvalidOperationException("INVENTORY_CAPACITY_INVALID"); }
        var items = AllItems(state).ToArray();
        // Instance ids must be nonblank and unique across the inventory, the loose world items and
        // all container contents taken together.
        if (items.Any(x => string.IsNullOrWhiteSpace(x.ItemInstanceId)) || items.Select(x => x.ItemInstanceId).Distinct(StringComparer.Ordinal).Count() != items.Length)
        { throw new InvalidOperationException("ITEM_INSTANCE_IDS_INVALID"); }
        var worldIds = state.WorldItems.Select(x => x.StableInstanceId).Concat(state.Containers.Select(x => x.StableInstanceId)).ToArray();
        if (worldIds.Any(string.IsNullOrWhiteSpace) || worldIds.Distinct(StringComparer.Ordinal).Count() != worldIds.Length)
        { throw new InvalidOperationException("WORLD_INSTANCE_IDS_INVALID"); }
        // A door-key record needs DoorKeyId in 0..11 and blank item ids; a null DoorKeyId matches
        // neither range pattern, so ordinary world items pass.
        if (state.WorldItems.Any(x => x.DoorKeyId is < 0 or >= 12 || (x.DoorKeyId is not null && (!string.IsNullOrWhiteSpace(x.Item.ItemDefinitionId) || !string.IsNullOrWhiteSpace(x.Item.ItemInstanceId)))))
        { throw new InvalidOperationException("WORLD_DOOR_KEY_RECORD_INVALID"); }
        if (production && items.Any(x => x.ReviewOnly)) { throw new InvalidOperationException("REVIEW_ONLY_ITEM_IN_PRODUCTION"); }
    }

    /// <summary>
    /// Collected world items and door-key records are left out, so their item fields escape the id
    /// and catalog checks.
    /// </summary>
    private static IEnumerable<ArenaItemInstanceV01> AllItems(ArenaItemRuntimeStateV01 s) =>
        s.Inventory.Items
        .Concat(s.WorldItems.Where(x => !x.Collected && x.DoorKeyId is null).Select(x => x.Item))
        .Concat(s.Containers.SelectMany(x => x.Contents));
}
