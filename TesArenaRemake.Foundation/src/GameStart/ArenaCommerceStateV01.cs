using System.Text.Json;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.P27;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The player's dealings with every service: the services, open negotiations and receipts.
/// PlayerStateVersion advances with every change the player can see; requests name the version
/// they were built against.
/// </summary>
public sealed class ArenaCommerceStateV01
{
    public string SchemaId { get; set; } = "ARENA_COMMERCE_STATE_V01";
    public long PlayerStateVersion { get; set; }
    public long TransactionSequence { get; set; }
    public uint TempleBlessingDonationTimestamp { get; set; }
    public ushort TempleBlessingDonationAmount { get; set; }
    public Dictionary<string, ArenaServiceInstanceStateV01> Services { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, ArenaCommerceNegotiationSessionV01> Negotiations { get; set; } = new(StringComparer.Ordinal);
    public List<ArenaCommerceTransactionReceiptV01> ReceiptHistory { get; set; } = new();

    /// <summary>A deep copy, made by a JSON round trip, that shares nothing with this state.</summary>
    public ArenaCommerceStateV01 Clone() =>
        JsonSerializer.Deserialize<ArenaCommerceStateV01>(JsonSerializer.Serialize(this))!;
}

/// <summary>One service (a shop, inn, temple or guild) with its stock and its own version.</summary>
public sealed class ArenaServiceInstanceStateV01
{
    public string ServiceStableId { get; set; } = "";
    public string ServiceNpcStableId { get; set; } = "";
    public ArenaServiceFamilyV01 Family { get; set; }
    public List<ArenaCommerceStockEntryV01> Stock { get; set; } = new();
    public bool StockInitialized { get; set; }
    public uint StockRefreshTimestamp { get; set; }
    public byte VenueValue { get; set; }
    public int StockGenerationCount { get; set; }
    public string StockAuthority { get; set; } = "";
    public uint StockRngPrestate { get; set; }
    public uint StockRngPoststate { get; set; }
    public ulong StockRngConsumptionCount { get; set; }
    public long Version { get; set; }
    public List<ArenaCommerceRepairJobV01> RepairJobs { get; set; } = new();
    /// <summary>The last room's length in hours, saturated at 255.</summary>
    public byte RoomDurationBound { get; set; }
    public uint RoomPaidUntil { get; set; }
}

public sealed class ArenaCommerceStockEntryV01
{
    public string StockEntryId { get; set; } = "";
    public ArenaItemInstanceV01 Item { get; set; } = new();
    public uint UnitPrice { get; set; }
    public int Quantity { get; set; }
    public bool ReplenishesOnPurchase { get; set; }
    public ArenaCommerceStockKindV01 StockKind { get; set; }
    public string SourceAuthority { get; set; } = "";
}

/// <summary>An item in a smith's custody until CompletionTime (world minutes).</summary>
public sealed class ArenaCommerceRepairJobV01
{
    public string RepairJobId { get; set; } = "";
    public ArenaItemInstanceV01 Item { get; set; } = new();
    public uint PricePaid { get; set; }
    public ushort DurationDays { get; set; }
    public uint CompletionTime { get; set; }
    public bool Retrieved { get; set; }
}

/// <summary>A haggle over one price; an accepted price is used by one matching Commit.</summary>
public sealed class ArenaCommerceNegotiationSessionV01
{
    public string NegotiationId { get; set; } = "";
    public string ServiceStableId { get; set; } = "";
    public ArenaCommerceTransactionKindV01 TransactionKind { get; set; }
    public string StockEntryId { get; set; } = "";
    public uint BasePrice { get; set; }
    public ArenaP27NegotiationState State { get; set; } = new();
    public bool Accepted { get; set; }
    public uint AcceptedPrice { get; set; }
}
