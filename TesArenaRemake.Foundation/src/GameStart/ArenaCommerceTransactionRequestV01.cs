namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One trade as the player asked for it. The expected versions and QuotedPrice are those the
/// player saw; a request whose versions or quote no longer match is refused as stale.
/// ItemInstanceId also names the repair job when a repaired item is retrieved.
/// </summary>
public sealed class ArenaCommerceTransactionRequestV01
{
    public string TransactionId { get; init; } = "";
    public long GameSessionGenerationId { get; init; }
    public string ServiceStableId { get; init; } = "";
    public ArenaServiceFamilyV01 ServiceFamily { get; init; }
    public ArenaCommerceTransactionKindV01 Kind { get; init; }
    public long ExpectedPlayerStateVersion { get; init; }
    public long ExpectedServiceStateVersion { get; init; }
    public string NegotiationId { get; init; } = "";
    public uint QuotedPrice { get; init; }
    public string StockEntryId { get; init; } = "";
    public int Quantity { get; init; }
    public string ItemInstanceId { get; init; } = "";
    public byte SpellId { get; init; }
    public string CustomSpellRecordBase64 { get; init; } = "";
    /// <summary>World time in minutes.</summary>
    public uint WorldTime { get; init; }
    public int RoomIndex { get; init; }
    public ushort DurationDays { get; init; }
    public byte CureMask { get; init; }
}

public sealed class ArenaCommerceTransactionReceiptV01
{
    public string TransactionId { get; set; } = "";
    public long GameSessionGenerationId { get; set; }
    public string ServiceStableId { get; set; } = "";
    public ArenaCommerceTransactionKindV01 Kind { get; set; }
    public ArenaCommerceDispositionV01 Disposition { get; set; }
    public string ResultCode { get; set; } = "";
    public uint GoldBefore { get; set; }
    public uint GoldAfter { get; set; }
    public string ItemOrServiceBeforeHash { get; set; } = "";
    public string ItemOrServiceAfterHash { get; set; } = "";
    public long PlayerStateVersionBefore { get; set; }
    public long PlayerStateVersionAfter { get; set; }
    public long ServiceStateVersionBefore { get; set; }
    public long ServiceStateVersionAfter { get; set; }
    public long CommittedStateVersion { get; set; }
    public bool Committed { get; set; }
}

public sealed record ArenaCommerceTransactionPreviewV01(
    ArenaCommerceDispositionV01 Disposition,
    string ResultCode,
    uint GoldBefore,
    uint GoldAfter,
    long PlayerStateVersionBefore,
    long ServiceStateVersionBefore,
    bool Committed);
