namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>Committed is false whenever the state was left untouched; Code then gives the reason.</summary>
public sealed record ArenaItemTransactionResultV01(string TransactionId, bool Committed, string Code);

/// <summary>
/// Applies one inventory change at a time to an item runtime state. Inventory.Gold is the gold
/// balance. Each committed change advances TransactionSequence. Kinds that need a world or
/// container context are not handled here and are refused without a change.
/// </summary>
public sealed class ArenaInventoryTransactionRuntimeV01
{
    private readonly ArenaItemCatalogV01 catalog;
    private readonly IArenaEquipmentPermissionAuthorityV01 equipmentAuthority;

    public ArenaInventoryTransactionRuntimeV01(ArenaItemCatalogV01 catalog, IArenaEquipmentPermissionAuthorityV01 equipmentAuthority)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.equipmentAuthority = equipmentAuthority ?? throw new ArgumentNullException(nameof(equipmentAuthority));
    }

    public ArenaItemTransactionResultV01 Execute(ArenaItemRuntimeStateV01 state, ArenaItemTransactionRequestV01 request)
    {
        var code = request.Kind switch
        {
            ArenaItemTransactionKindV01.Add => Add(state.Inventory, request.Item),
            ArenaItemTransactionKindV01.Remove => Remove(state, request.ItemInstanceId, request.Amount),
            ArenaItemTransactionKindV01.Equip => Equip(state, request.ItemInstanceId, request.Slot),
            ArenaItemTransactionKindV01.Unequip => state.Equipment.EquippedInstanceBySlot.Remove(request.Slot) ? null : "SLOT_EMPTY",
            ArenaItemTransactionKindV01.GainGold => request.Amount <= 0 ? "GOLD_AMOUNT_INVALID"
                : state.Inventory.Gold > int.MaxValue - request.Amount ? "GOLD_LIMIT_EXCEEDED" : Gold(state.Inventory, request.Amount),
            ArenaItemTransactionKindV01.SpendGold => request.Amount <= 0 ? "GOLD_AMOUNT_INVALID"
                : state.Inventory.Gold < request.Amount ? "INSUFFICIENT_GOLD" : Gold(state.Inventory, -request.Amount),
            _ => "TRANSACTION_KIND_NOT_SUPPORTED",
        };
        if (code is not null) return new ArenaItemTransactionResultV01(request.TransactionId, false, code);
        state.TransactionSequence++;
        return new ArenaItemTransactionResultV01(request.TransactionId, true, "COMMITTED");
    }

    private static string? Gold(ArenaInventoryStateV01 inventory, int delta)
    {
        inventory.Gold += delta;
        return null;
    }

    /// <summary>
    /// A stackable item first fills a compatible stack that has room for the whole quantity;
    /// anything else needs a free record, of which the inventory holds Capacity.
    /// </summary>
    private string? Add(ArenaInventoryStateV01 inventory, ArenaItemInstanceV01? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.ItemInstanceId)) return "ITEM_REQUIRED";
        var definition = catalog.Definitions.SingleOrDefault(value => value.ItemDefinitionId == item.ItemDefinitionId);
        if (definition is null) return "UNKNOWN_ITEM_DEFINITION";
        if (item.Quantity < 1 || item.Quantity > definition.MaximumQuantity) return "ITEM_QUANTITY_INVALID";
        if (inventory.Items.Any(value => value.ItemInstanceId == item.ItemInstanceId)) return "ITEM_INSTANCE_ID_DUPLICATE";
        var stack = definition.Stackable
            ? inventory.Items.FirstOrDefault(value => value.StackCompatible(item) && value.Quantity + item.Quantity <= definition.MaximumQuantity)
            : null;
        if (stack is not null)
        {
            stack.Quantity += item.Quantity;
            return null;
        }
        if (inventory.Items.Count >= inventory.Capacity) return "INVENTORY_FULL";
        inventory.Items.Add(item.Clone());
        return null;
    }

    private static string? Remove(ArenaItemRuntimeStateV01 state, string itemInstanceId, int amount)
    {
        var item = state.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == itemInstanceId);
        if (item is null) return "ITEM_NOT_FOUND";
        if (amount < 1 || amount > item.Quantity) return "ITEM_QUANTITY_INVALID";
        if (state.Equipment.IsEquipped(itemInstanceId)) return "ITEM_EQUIPPED";
        item.Quantity -= amount;
        if (item.Quantity == 0) state.Inventory.Items.Remove(item);
        return null;
    }

    /// <summary>The item replaces whatever held the slot; the permission authority may refuse it.</summary>
    private string? Equip(ArenaItemRuntimeStateV01 state, string itemInstanceId, ArenaEquipmentSlotV01 slot)
    {
        var item = state.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == itemInstanceId);
        if (item is null) return "ITEM_NOT_FOUND";
        if (!equipmentAuthority.CanEquip(catalog.Require(item.ItemDefinitionId), slot, out var rejection)) return rejection;
        foreach (var held in state.Equipment.EquippedInstanceBySlot.Where(value => value.Value == itemInstanceId).ToArray())
            state.Equipment.EquippedInstanceBySlot.Remove(held.Key);
        state.Equipment.EquippedInstanceBySlot[slot] = itemInstanceId;
        return null;
    }
}
