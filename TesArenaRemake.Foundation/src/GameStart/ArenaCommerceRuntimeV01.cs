/*
 * Prices and carries out trades and services for equipment stores, inns, temples and mages guilds,
 * over three pieces of player state: commerce state, item runtime state and RPG state.
 * EnsureServiceReady finds or creates a service and rolls its stock from the shared RPG random
 * stream. BeginNegotiation and SubmitNegotiationOffer run a haggling session, and a later request
 * can cite that session's accepted price. Commit is the entry point that moves gold, items, spells
 * and service records: it checks replay and version stamps, runs the handler for the request kind
 * on cloned state, and copies the clones back only when the handler reports Committed. The Quote
 * methods compute the same prices the handlers demand, so a caller quotes first and then commits
 * with the quoted value.
 */
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>Runtime for shared shops, negotiations, Inn, Temple and Mages Guild services.</summary>
public sealed class ArenaCommerceRuntimeV01
{
    /// <summary>
    /// Item definitions used for pricing, baseline stock rows and every inventory transaction;
    /// validated once in the constructor.
    /// </summary>
    private readonly ArenaItemCatalogV01 catalog;
    /// <summary>
    /// Handed to each inventory transaction runtime that Apply builds.
    /// </summary>
    private readonly IArenaEquipmentPermissionAuthorityV01 equipmentAuthority;
    /// <summary>
    /// Optional. While it is null, spell quotes, spell lists, spell purchases and spellmaker
    /// requests fail with SPELL_REGISTRY_REQUIRED.
    /// </summary>
    private readonly ArenaGlobalRpgRegistryV01? rpgRegistry;

    public ArenaCommerceRuntimeV01(
        ArenaItemCatalogV01 catalog,
        IArenaEquipmentPermissionAuthorityV01 equipmentAuthority,
        ArenaGlobalRpgRegistryV01? rpgRegistry = null)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.equipmentAuthority = equipmentAuthority ?? throw new ArgumentNullException(nameof(equipmentAuthority));
        this.rpgRegistry = rpgRegistry;
        // Validate runs here once, before any stock roll or price lookup uses the catalog.
        catalog.Validate();
    }

    /// <summary>
    /// Finds or creates the service record for an id and keeps its family and NPC binding fixed. A
    /// new record takes the given family and NPC id. An empty NPC id skips the NPC check. A record
    /// created without an NPC id binds to the first non-empty one passed later, and after that a
    /// different id throws SERVICE_NPC_IDENTITY_MISMATCH.
    /// </summary>
    public ArenaServiceInstanceStateV01 RequireService(
        ArenaCommerceStateV01 commerce,
        string serviceStableId,
        ArenaServiceFamilyV01 family,
        string serviceNpcStableId = "")
    {
        if (string.IsNullOrWhiteSpace(serviceStableId))
        {
            throw new InvalidOperationException("SERVICE_STABLE_ID_REQUIRED");
        }
        if (!commerce.Services.TryGetValue(serviceStableId, out var service))
        {
            service = new ArenaServiceInstanceStateV01 { ServiceStableId = serviceStableId, ServiceNpcStableId = serviceNpcStableId, Family = family };
            commerce.Services.Add(serviceStableId, service);
        }
        if (service.Family != family)
        {
            throw new InvalidOperationException("SERVICE_FAMILY_IDENTITY_MISMATCH");
        }
        if (!string.IsNullOrWhiteSpace(serviceNpcStableId))
        {
            if (string.IsNullOrWhiteSpace(service.ServiceNpcStableId))
            {
                service.ServiceNpcStableId = serviceNpcStableId;
            }
            else if (!string.Equals(service.ServiceNpcStableId, serviceNpcStableId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("SERVICE_NPC_IDENTITY_MISMATCH");
            }
        }
        return service;
    }

    /// <summary>
    /// Rolls stock the first time a service is seen. Equipment stores and mages guilds roll again
    /// whenever ShouldRefreshEquipmentShop says the stock is due at worldTime. Otherwise the
    /// service comes back untouched and no random words are used. Inn, temple and other families
    /// still draw a venue value on their first call, but their stock list is empty.
    /// </summary>
    public ArenaServiceInstanceStateV01 EnsureServiceReady(
        ArenaCommerceStateV01 commerce,
        ArenaGlobalRpgStateV01 rpg,
        string serviceStableId,
        ArenaServiceFamilyV01 family,
        uint worldTime,
        string serviceNpcStableId = "")
    {
        ArenaServiceInstanceStateV01 service = RequireService(commerce, serviceStableId, family, serviceNpcStableId);
        bool refreshRequired = !service.StockInitialized || ((family is ArenaServiceFamilyV01.EquipmentStore or ArenaServiceFamilyV01.MagesGuild) && ArenaP27ServiceAuthorityV01.ShouldRefreshEquipmentShop(worldTime, service.StockRefreshTimestamp));
        if (!refreshRequired)
        {
            return service;
        }

        // Works on a copy of the shared random stream, and rpg is written back only at the end. An
        // exception during generation therefore leaves the stream and the service's stock fields
        // unchanged.
        ArenaRpgRngV01 stockRng = new(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
        uint stockInitialState = stockRng.State;
        ulong stockInitialConsumptionCount = stockRng.ConsumptionCount;
        // Two words feed the venue value. That value then bounds the stock roll, the mages guild
        // spell ceiling and later negotiation profiles.
        byte venueValue = ArenaP27ServiceAuthorityV01.GenerateOrdinaryServiceVenueValue(stockRng.NextUInt16(), stockRng.NextUInt16());
        List<ArenaCommerceStockEntryV01> stock = family switch
        {
            ArenaServiceFamilyV01.EquipmentStore => GenerateEquipmentStoreStock(serviceStableId, venueValue, stockRng),
            ArenaServiceFamilyV01.MagesGuild => GenerateMagesGuildStock(serviceStableId, venueValue, stockRng),
            _ => [],
        };
        service.Stock = stock;
        service.StockInitialized = true;
        service.StockRefreshTimestamp = worldTime;
        // Pre-state, post-state and word count record which slice of the random stream produced
        // this stock. The count is the difference between the copy's counter after generation and
        // before it.
        service.StockRngPrestate = stockInitialState;
        service.StockRngPoststate = stockRng.State;
        service.StockRngConsumptionCount = stockRng.ConsumptionCount - stockInitialConsumptionCount;
        service.VenueValue = venueValue;
        // Bumping the service Version makes any request stamped with the old service version
        // stale. Bumping PlayerStateVersion does the same for the old player version.
        service.StockGenerationCount++;
        // Records one label per family for the rule that produced the stock.
        service.StockAuthority = family switch
        {
            ArenaServiceFamilyV01.EquipmentStore => "ACD.EXE:3000:0166/0542/062D:13-BYTE-SHOP-RECORD-V01",
            ArenaServiceFamilyV01.MagesGuild => "ACD.EXE:2000:C7CF/C939:MAGIC-AND-15-POTION-STOCK-V01",
            _ => "ACD.EXE:ORDINARY-SERVICE-VENUE-V01",
        };
        service.Version++;
        commerce.PlayerStateVersion++;
        // Writes the advanced stream back so the next consumer continues after these draws.
        rpg.RngState = stockRng.State;
        rpg.RngConsumptionCount = stockRng.ConsumptionCount;
        return service;
    }

    /// <summary>
    /// Opens a haggling session keyed by negotiationId, seeded from the venue value, the player's
    /// Personality and two random words. For Buy, the stock entry must exist and be a negotiable
    /// kind, and basePrice must equal its unit price. Any other kind must pass an empty
    /// stockEntryId. All checks, including the family and kind pairing in ModeForNegotiation, run
    /// before the stream is written back, so a failed call consumes nothing.
    /// </summary>
    public ArenaCommerceNegotiationSessionV01 BeginNegotiation(
        ArenaCommerceStateV01 commerce,
        ArenaGlobalRpgStateV01 rpg,
        string negotiationId,
        string serviceStableId,
        ArenaCommerceTransactionKindV01 transactionKind,
        uint basePrice,
        string stockEntryId = "")
    {
        if (string.IsNullOrWhiteSpace(negotiationId))
        {
            throw new InvalidOperationException("NEGOTIATION_ID_REQUIRED");
        }
        if (commerce.Negotiations.ContainsKey(negotiationId))
        {
            throw new InvalidOperationException("NEGOTIATION_ID_ALREADY_ACTIVE");
        }
        // The service must already exist, normally from EnsureServiceReady; this method never
        // creates one.
        ArenaServiceInstanceStateV01 service = commerce.Services.GetValueOrDefault(serviceStableId)
            ?? throw new InvalidOperationException("SERVICE_NOT_INITIALIZED");
        if (transactionKind == ArenaCommerceTransactionKindV01.Buy)
        {
            ArenaCommerceStockEntryV01 stock = service.Stock.SingleOrDefault(value => string.Equals(value.StockEntryId, stockEntryId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("BARGAIN_STOCK_ENTRY_REQUIRED");
            if (!CanNegotiateStockPurchase(service, stock))
            {
                throw new InvalidOperationException("SERVICE_ENTRY_NOT_BARGAINABLE");
            }
            // The session's BasePrice is one unit's price, while Buy compares it against unit
            // price times amount. A negotiated purchase therefore only settles for an amount of 1.
            if (basePrice != stock.UnitPrice)
            {
                throw new InvalidOperationException("BARGAIN_BASE_PRICE_MISMATCH");
            }
        }
        else if (!string.IsNullOrWhiteSpace(stockEntryId))
        {
            throw new InvalidOperationException("BARGAIN_STOCK_ENTRY_NOT_APPLICABLE");
        }
        P27.ArenaP27ServiceMode mode = ModeForNegotiation(service.Family, transactionKind);
        // An attribute missing from the map reads as the default encoding. The clamp to 0..255
        // keeps the checked byte cast from throwing.
        int personalityPercent = ArenaGlobalRpgMathV01.EncodedToPercentSigned(rpg.AttributesEncoded.GetValueOrDefault("Personality"));
        ArenaRpgRngV01 negotiationRng = new(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
        P27.ArenaP27NegotiationProfile profile = ArenaP27ServiceAuthorityV01.GenerateNegotiationProfile(
            mode,
            service.VenueValue,
            checked((byte)Math.Clamp(personalityPercent, 0, 255)),
            negotiationRng.NextUInt16(),
            negotiationRng.NextUInt16());
        ArenaCommerceNegotiationSessionV01 session = new()
        {
            NegotiationId = negotiationId,
            ServiceStableId = serviceStableId,
            TransactionKind = transactionKind,
            StockEntryId = stockEntryId,
            BasePrice = basePrice,
            State = ArenaP27ServiceAuthorityV01.BeginNegotiation(mode, basePrice, profile),
        };
        commerce.Negotiations.Add(negotiationId, session);
        // A transaction request must carry the PlayerStateVersion read after this bump, or Commit
        // reports it stale.
        commerce.PlayerStateVersion++;
        rpg.RngState = negotiationRng.State;
        rpg.RngConsumptionCount = negotiationRng.ConsumptionCount;
        return session;
    }

    /// <summary>
    /// Feeds one offer to an open session. A reaction word is always drawn from a copy of the
    /// stream, but it is kept only when the outcome reports it was consumed. In that case the
    /// stream and PlayerStateVersion both advance.
    /// </summary>
    public P27.ArenaP27NegotiationOutcome SubmitNegotiationOffer(
        ArenaCommerceStateV01 commerce,
        ArenaGlobalRpgStateV01 rpg,
        string negotiationId,
        ushort displayedOffer)
    {
        ArenaCommerceNegotiationSessionV01 session = commerce.Negotiations.GetValueOrDefault(negotiationId)
            ?? throw new InvalidOperationException("NEGOTIATION_NOT_FOUND");
        ArenaRpgRngV01 negotiationRng = new(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
        ushort reactionWord = negotiationRng.NextUInt16();
        P27.ArenaP27NegotiationOutcome outcome = ArenaP27ServiceAuthorityV01.SubmitNegotiationOffer(
            session.State,
            displayedOffer,
            reactionWord);
        if (outcome.ConsumedRandomWord)
        {
            rpg.RngState = negotiationRng.State;
            rpg.RngConsumptionCount = negotiationRng.ConsumptionCount;
            commerce.PlayerStateVersion++;
        }
        // An accepted session stays in the map, holding its price for ResolveTransactionPrice. A
        // rejected one is removed. Any other disposition leaves the session open for another
        // offer.
        if (outcome.Disposition == P27.ArenaP27NegotiationDisposition.Accepted)
        {
            session.Accepted = true;
            session.AcceptedPrice = outcome.TransactionPrice;
        }
        else if (outcome.Disposition == P27.ArenaP27NegotiationDisposition.Rejected)
        {
            commerce.Negotiations.Remove(negotiationId);
        }
        return outcome;
    }

    public P27.ArenaP27NegotiationOutcome CancelNegotiation(
        ArenaCommerceStateV01 commerce,
        string negotiationId)
    {
        ArenaCommerceNegotiationSessionV01 session = commerce.Negotiations.GetValueOrDefault(negotiationId)
            ?? throw new InvalidOperationException("NEGOTIATION_NOT_FOUND");
        // Asks the negotiation authority for the cancellation outcome and then drops the session.
        // Neither the random stream nor PlayerStateVersion changes.
        P27.ArenaP27NegotiationOutcome outcome = ArenaP27ServiceAuthorityV01.CancelNegotiation(session.State);
        commerce.Negotiations.Remove(negotiationId);
        return outcome;
    }

    /// <summary>Engine-level cancellation cleanup without consuming negotiation RNG or advancing state identity.</summary>
    public bool AbandonNegotiation(ArenaCommerceStateV01 commerce, string negotiationId)
        => commerce.Negotiations.Remove(negotiationId);

    /// <summary>
    /// Drops every session belonging to one service and returns how many were dropped.
    /// </summary>
    public int AbandonServiceNegotiations(ArenaCommerceStateV01 commerce, string serviceStableId)
    {
        // Keys are collected into an array before any removal, so the removal loop does not
        // enumerate the map it changes.
        string[] identifiers = commerce.Negotiations
            .Where(value => string.Equals(value.Value.ServiceStableId, serviceStableId, StringComparison.Ordinal))
            .Select(static value => value.Key)
            .ToArray();
        foreach (string identifier in identifiers)
        {
            commerce.Negotiations.Remove(identifier);
        }
        return identifiers.Length;
    }

    /// <summary>
    /// Dry-runs Commit on clones of all three states and returns only its summary fields; the
    /// caller's objects are not modified. A request whose transaction id already has a stored
    /// receipt previews that receipt.
    /// </summary>
    public ArenaCommerceTransactionPreviewV01 Preview(
        ArenaCommerceStateV01 commerce,
        ArenaItemRuntimeStateV01 items,
        ArenaGlobalRpgStateV01 rpg,
        ArenaCommerceTransactionRequestV01 request)
    {
        ArenaCommerceStateV01 scratchCommerce = commerce.Clone();
        ArenaItemRuntimeStateV01 scratchItems = items.Clone();
        // The RPG clone is made by a save and load round trip.
        ArenaGlobalRpgStateV01 scratchRpg = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(rpg));
        ArenaCommerceTransactionReceiptV01 receipt = Commit(scratchCommerce, scratchItems, scratchRpg, request);
        return new ArenaCommerceTransactionPreviewV01(receipt.Disposition, receipt.ResultCode, receipt.GoldBefore, receipt.GoldAfter, receipt.PlayerStateVersionBefore, receipt.ServiceStateVersionBefore, receipt.Committed);
    }

    /// <summary>
    /// Price for quantity units of one stock entry: unit price 25 and quantity 3 give 75. The
    /// quantity must be between 1 and the stock on hand, and a product past uint throws.
    /// </summary>
    public uint QuoteStockPurchase(ArenaCommerceStockEntryV01 stock, int quantity)
    {
        if (stock == null) throw new ArgumentNullException(nameof(stock));
        if (quantity < 1 || stock.Quantity < quantity) throw new ArgumentOutOfRangeException(nameof(quantity));
        return checked(stock.UnitPrice * (uint)quantity);
    }

    /// <summary>
    /// Sale price for one unit of a weapon, armor or shield. The value comes from the item's
    /// GeneratedValue, falling back to the definition's Value, and must be non-negative. Sell
    /// catches the messages thrown here: those containing AUTHORITY_PENDING become
    /// AuthorityPendingFailClosed and the rest become InvalidItem.
    /// </summary>
    public uint QuoteOrdinaryEquipmentSale(ArenaItemInstanceV01 item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        ArenaItemDefinitionV01 definition = catalog.Require(item.ItemDefinitionId);
        switch (definition.Family)
        {
            case ArenaItemFamilyV01.Weapon:
            case ArenaItemFamilyV01.Armor:
            case ArenaItemFamilyV01.Shield:
                break;
            default:
                throw new InvalidOperationException("SALE_CATEGORY_AUTHORITY_PENDING");
        }
        // Because not binds tighter than or, each test reads as (not >= 0) or (> 65535). Null and
        // negative values fail along with too-large ones. Current condition must be 0..65535 and
        // maximum 1..65535.
        if (item.CurrentCondition is not >= 0 or > ushort.MaxValue
            || item.MaximumCondition is not > 0 or > ushort.MaxValue)
        {
            throw new InvalidOperationException("SALE_CONDITION_AUTHORITY_REQUIRED");
        }
        int? generatedValue = item.GeneratedValue ?? definition.Value;
        if (generatedValue is null or < 0)
        {
            throw new InvalidOperationException("SALE_SOURCE_VALUE_AUTHORITY_PENDING");
        }
        return checked(P27.ArenaP27ServiceAuthorityV01.ComputeOrdinaryEquipmentSaleBasePrice(
            checked((ushort)item.CurrentCondition!.Value),
            checked((ushort)item.MaximumCondition!.Value),
            checked((uint)generatedValue!.Value)));
    }

    /// <summary>
    /// Quotes a repair from the missing condition points: current 40 and maximum 100 pass 60 to the
    /// authority. Null condition fields, a negative current or a maximum below current throw
    /// ITEM_NOT_REPAIRABLE. A fully repaired item quotes for 0 here, though BeginRepair refuses it.
    /// </summary>
    public static P27.ArenaP27RepairQuote QuoteEquipmentRepair(ArenaItemInstanceV01 item)
        => item?.CurrentCondition is >= 0 and var current
            && item.MaximumCondition is int maximum
            && maximum >= current
            ? P27.ArenaP27ServiceAuthorityV01.ComputeEquipmentRepairQuote(checked((uint)(maximum - current)))
            : throw new InvalidOperationException("ITEM_NOT_REPAIRABLE");

    /// <summary>
    /// Room rate for the index times the number of days, the same figure BuyRoom computes.
    /// RequireInnRoomBaseRate decides which indexes are valid, and overflow throws.
    /// </summary>
    public static uint QuoteInnRoom(int roomIndex, ushort durationDays)
        => checked(P27.ArenaP27ServiceAuthorityV01.RequireInnRoomBaseRate(roomIndex) * durationDays);

    /// <summary>
    /// Depends only on StoredLevel; TempleHeal requires an exact match with this figure.
    /// </summary>
    public static uint QuoteTempleHeal(ArenaGlobalRpgStateV01 rpg)
        => P27.ArenaP27ServiceAuthorityV01.ComputeTempleHealingBasePrice(rpg.StoredLevel);

    /// <summary>
    /// The checked cast throws OverflowException when maximum health exceeds 65535. TempleCure
    /// turns the same case into a rejection instead.
    /// </summary>
    public static uint QuoteTempleCure(ArenaGlobalRpgStateV01 rpg, byte cureMask)
        => P27.ArenaP27ServiceAuthorityV01.ComputeTempleCurePrice(rpg.StoredLevel, checked((ushort)rpg.Derived.MaximumHealth), cureMask);

    /// <summary>
    /// Bless accepts any donation at or above this figure. The QuotedPrice sent to Commit is the
    /// donation itself.
    /// </summary>
    public static uint QuoteTempleBlessMinimum(ArenaGlobalRpgStateV01 rpg)
        => P27.ArenaP27ServiceAuthorityV01.ComputeTempleSecondaryBasePrice(rpg.StoredLevel);

    /// <summary>
    /// One tenth of the generated value, rounded down and never below 1: 95 gives 9, 5 gives 1, and
    /// a missing value gives 1. GuildIdentify recomputes the same formula and requires the quote to
    /// match.
    /// </summary>
    public static uint QuoteGuildIdentification(ArenaItemInstanceV01 item)
        => checked((uint)Math.Max(1, (item.GeneratedValue ?? 0) / 10));

    /// <summary>
    /// Base price from the spell's stored point cost. The registry lookup decides what happens for
    /// an unknown id.
    /// </summary>
    public uint QuoteMagesGuildSpell(byte spellId)
    {
        if (rpgRegistry == null) throw new InvalidOperationException("SPELL_REGISTRY_REQUIRED");
        return P27.ArenaP27ServiceAuthorityV01.ComputeMagesGuildSpellBasePrice(rpgRegistry.Spell(spellId).StoredPointCost);
    }

    /// <summary>
    /// Decodes and canonicalizes the record before costing it, so the quote matches what
    /// GuildCreateSpell computes for the same record.
    /// </summary>
    public uint QuoteMagesGuildCustomSpell(ArenaGlobalRpgStateV01 rpg, string customSpellRecordBase64)
    {
        if (rpgRegistry == null) throw new InvalidOperationException("SPELL_REGISTRY_REQUIRED");
        return ArenaSpellmakerRuntimeV01.CalculateCustomSpellServiceCost(DecodeCanonicalCustomSpell(rpg, customSpellRecordBase64));
    }

    /// <summary>
    /// Lists spells the player could buy here. A class that is not spell-capable gets none.
    /// Otherwise the list holds each registry spell not already in the spellbook whose base price
    /// is at most venue value times 250, ordered by id; venue value 12 gives a ceiling of 3000.
    /// </summary>
    public IReadOnlyList<ArenaSpellDefinitionV01> AvailableMagesGuildSpells(
        ArenaServiceInstanceStateV01 service,
        ArenaGlobalRpgStateV01 rpg)
    {
        if (service.Family != ArenaServiceFamilyV01.MagesGuild)
        {
            throw new InvalidOperationException("MAGES_GUILD_SERVICE_REQUIRED");
        }
        if (rpgRegistry == null) throw new InvalidOperationException("SPELL_REGISTRY_REQUIRED");
        if (!rpgRegistry.Class(rpg.ClassId).SpellCapable)
        {
            return [];
        }
        uint ceiling = checked(service.VenueValue * 250u);
        return rpgRegistry.Spells
            .Where(spell => !rpg.Spellbook.Contains(spell.OriginalId))
            .Where(spell => P27.ArenaP27ServiceAuthorityV01.ComputeMagesGuildSpellBasePrice(spell.StoredPointCost) <= ceiling)
            .OrderBy(static spell => spell.OriginalId)
            .ToArray();
    }

    /// <summary>
    /// Starts from the fixed baseline rows. Venue values of 7 and above add venueValue rolled
    /// items, each drawing from the shared stream. A rolled item that is stack-compatible with an
    /// existing entry at the same unit price raises that entry's quantity instead of adding a row.
    /// New entry ids continue the three-digit counter after the baseline rows.
    /// </summary>
    private List<ArenaCommerceStockEntryV01> GenerateEquipmentStoreStock(string serviceStableId, byte venueValue, ArenaRpgRngV01 rng)
    {
        List<ArenaCommerceStockEntryV01> result = GenerateSourceBaselineEquipmentStock(serviceStableId, venueValue);
        if (venueValue < 7)
        {
            return result;
        }
        ArenaSourceEquipmentLootCompilerV01 loot = new(catalog);
        for (int ordinal = 0; ordinal < venueValue; ordinal++)
        {
            ArenaItemInstanceV01 item = loot.GenerateEquipmentShopItem(serviceStableId, venueValue, rng, ordinal);
            // Unit price falls back from the item's generated value to the definition value to 1,
            // and is never below 1.
            uint unitPrice = checked((uint)Math.Max(
                1,
                item.GeneratedValue ?? catalog.Require(item.ItemDefinitionId).Value ?? 1));
            // SingleOrDefault throws if more than one entry qualifies for the merge.
            ArenaCommerceStockEntryV01? existing = result.SingleOrDefault(value => value.Item.StackCompatible(item) && value.UnitPrice == unitPrice);
            if (existing != null)
            {
                existing.Quantity++;
            }
            else
            {
                result.Add(new ArenaCommerceStockEntryV01
                {
                    StockEntryId = $"{serviceStableId}:STOCK:{result.Count:D3}",
                    Item = item,
                    UnitPrice = unitPrice,
                    Quantity = 1,
                    StockKind = ArenaCommerceStockKindV01.Equipment,
                    SourceAuthority = "ACD.EXE:3000:0166/0542/062D:SHOP-EQUIPMENT-V01",
                });
            }
        }
        return result;
    }

    /// <summary>Materializes shop-generation records 0..10 per armor material and 0..17 for weapons.</summary>
    private List<ArenaCommerceStockEntryV01> GenerateSourceBaselineEquipmentStock(string serviceStableId, byte venueValue)
    {
        List<ArenaCommerceStockEntryV01> result = [];
        // Each material is filtered separately over armor and shield definitions and checked to be
        // exactly ids 0..10. A row is kept only where venueValue reaches its
        // MinimumGenerationLevel.
        foreach (string material in new[] { "plate", "chain", "leather" })
        {
            ArenaItemDefinitionV01[] rows = catalog.Definitions
                .Where(static value => value.Family is ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield)
                .Where(value => value.Material.Equals(material, StringComparison.OrdinalIgnoreCase))
                .OrderBy(static value => value.OriginalItemId)
                .ToArray();
            RequireSourceBaselineRows(rows, 11, "SOURCE_SHOP_" + material.ToUpperInvariant() + "_BASELINE");
            // The null-forgiving read is guarded, because RequireSourceBaselineRows throws before
            // this loop if any row lacks a minimum level.
            foreach (ArenaItemDefinitionV01 definition in rows.Where(value => venueValue >= value.MinimumGenerationLevel!.Value))
            {
                AppendSourceBaselineEquipmentRow(result, serviceStableId, definition);
            }
        }
        // Weapons follow the same rule with ids 0..17 and no material split.
        ArenaItemDefinitionV01[] weaponRows = catalog.Definitions
            .Where(static value => value.Family == ArenaItemFamilyV01.Weapon)
            .OrderBy(static value => value.OriginalItemId)
            .ToArray();
        RequireSourceBaselineRows(weaponRows, 18, "SOURCE_SHOP_WEAPON_BASELINE");
        foreach (ArenaItemDefinitionV01 definition in weaponRows.Where(value => venueValue >= value.MinimumGenerationLevel!.Value))
        {
            AppendSourceBaselineEquipmentRow(result, serviceStableId, definition);
        }
        return result;
    }

    /// <summary>
    /// Throws {authority}_DENOMINATOR_INVALID unless the rows have exactly expectedCount entries
    /// with OriginalItemId 0..expectedCount-1 in order. Each row must also have a minimum
    /// generation level and a positive Value.
    /// </summary>
    private static void RequireSourceBaselineRows(
        IReadOnlyList<ArenaItemDefinitionV01> rows,
        int expectedCount,
        string authority)
    {
        if (rows.Count != expectedCount
            || !rows.Select(static value => value.OriginalItemId).SequenceEqual(Enumerable.Range(0, expectedCount))
            || rows.Any(static value => value.MinimumGenerationLevel is null
                                      || value.Value is null or <= 0))
        {
            throw new InvalidOperationException($"{authority}_DENOMINATOR_INVALID");
        }
    }

    /// <summary>
    /// Adds one baseline entry priced at three quarters of the definition value, rounded down and
    /// at least 1. Value 40 gives 120 &gt;&gt; 2 = 30, and Value 1 gives 3 &gt;&gt; 2 = 0, raised
    /// to 1. The item starts at full condition and carries the asking price as its GeneratedValue.
    /// </summary>
    private static void AppendSourceBaselineEquipmentRow(
        ICollection<ArenaCommerceStockEntryV01> result,
        string serviceStableId,
        ArenaItemDefinitionV01 definition)
    {
        int source = definition.Value!.Value;
        int askingPrice = Math.Max(
            1,
            checked(source * 3) >> 2);
        ArenaItemInstanceV01 item = new()
        {
            ItemInstanceId = $"{serviceStableId}:baseline-item:{result.Count:D3}",
            ItemDefinitionId = definition.ItemDefinitionId,
            Quantity = 1,
            CurrentCondition = definition.ConditionMaximum,
            MaximumCondition = definition.ConditionMaximum,
            GeneratedValue = askingPrice,
        };
        result.Add(new ArenaCommerceStockEntryV01
        {
            StockEntryId = $"{serviceStableId}:STOCK:{result.Count:D3}",
            Item = item,
            UnitPrice = checked((uint)askingPrice),
            Quantity = 1,
            StockKind = ArenaCommerceStockKindV01.Equipment,
            SourceAuthority = "ACD.EXE:3000:02C6/0366/041A/0971:SHOP-EQUIPMENT-BASELINE-V01",
        });
    }

    /// <summary>
    /// Potion rows come first, then magic items rolled from the shared stream. The potion builder
    /// always yields exactly 15 rows, so result.Count - 15 numbers the magic entries from
    /// MAGIC:000. Magic items are single pieces, and Buy removes them once bought.
    /// </summary>
    private List<ArenaCommerceStockEntryV01> GenerateMagesGuildStock(string serviceStableId, byte venueValue, ArenaRpgRngV01 rng)
    {
        List<ArenaCommerceStockEntryV01> result = GenerateMagesGuildPotionStock(serviceStableId);
        ArenaSourceEquipmentLootCompilerV01 loot = new(catalog);
        foreach (ArenaMagesGuildMagicStockOfferV01 offer in loot.GenerateMagesGuildMagicStock(serviceStableId, venueValue, rng))
        {
            result.Add(new ArenaCommerceStockEntryV01
            {
                StockEntryId = $"{serviceStableId}:MAGIC:{result.Count - 15:D3}",
                Item = offer.Item,
                UnitPrice = offer.AskingPrice,
                Quantity = 1,
                ReplenishesOnPurchase = false,
                StockKind = ArenaCommerceStockKindV01.MagesGuildMagicItem,
                SourceAuthority = "ACD.EXE:2000:C7CF/CC67/CD76:MAGES-GUILD-MAGIC-ITEM-V01",
            });
        }
        return result;
    }

    /// <summary>
    /// Builds one entry per potion definition and requires exactly 15. Potions are offered already
    /// identified, priced at the definition value with a minimum of 1.
    /// </summary>
    private List<ArenaCommerceStockEntryV01> GenerateMagesGuildPotionStock(string serviceStableId)
    {
        ArenaItemDefinitionV01[] definitions = catalog.Definitions
            .Where(value => value.Family == ArenaItemFamilyV01.Potion)
            .OrderBy(static value => value.OriginalItemId)
            .ToArray();
        if (definitions.Length != 15)
        {
            throw new InvalidOperationException("SOURCE_MAGES_GUILD_POTION_DENOMINATOR_INVALID");
        }
        return definitions.Select((definition, ordinal) => new ArenaCommerceStockEntryV01
        {
            StockEntryId = $"{serviceStableId}:POTION:{ordinal:D2}",
            Item = new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{serviceStableId}:potion-offer:{ordinal:D2}",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = 1,
                GeneratedValue = definition.Value,
                Identified = true,
            },
            UnitPrice = checked((uint)Math.Max(1, definition.Value ?? 1)),
            Quantity = int.MaxValue,
            ReplenishesOnPurchase = true,
            StockKind = ArenaCommerceStockKindV01.MagesGuildPotion,
            SourceAuthority = "ACD.EXE:2000:C939:15-POTION-OFFER-TABLE-V01",
        }).ToList();
    }

    /// <summary>
    /// Lists the same four family and kind pairs that ModeForNegotiation maps. A caller can use it
    /// to test a pair before BeginNegotiation would throw SERVICE_NOT_BARGAINABLE.
    /// </summary>
    public static bool CanNegotiate(ArenaServiceFamilyV01 family, ArenaCommerceTransactionKindV01 kind)
        => (family, kind) is (ArenaServiceFamilyV01.EquipmentStore, ArenaCommerceTransactionKindV01.Buy
            or ArenaCommerceTransactionKindV01.Sell) or (ArenaServiceFamilyV01.Inn,
            ArenaCommerceTransactionKindV01.InnRoom) or (ArenaServiceFamilyV01.MagesGuild,
            ArenaCommerceTransactionKindV01.Buy);

    /// <summary>
    /// Decides whether one stock entry may be haggled over. Equipment in an equipment store and
    /// magic items in a mages guild qualify. Potions do not, and no entry of any other service
    /// family does.
    /// </summary>
    public static bool CanNegotiateStockPurchase(
        ArenaServiceInstanceStateV01 service,
        ArenaCommerceStockEntryV01 stock)
    {
        if (service == null) throw new ArgumentNullException(nameof(service));
        if (stock == null) throw new ArgumentNullException(nameof(stock));
        ArenaCommerceStockKindV01 stockKind = ResolveStockKind(stock);
        return service.Family switch
        {
            ArenaServiceFamilyV01.EquipmentStore => stockKind == ArenaCommerceStockKindV01.Equipment,
            ArenaServiceFamilyV01.MagesGuild => stockKind is ArenaCommerceStockKindV01.MagesGuildMagicItem,
            _ => false,
        };
    }

    /// <summary>
    /// Returns an entry's explicit kind when it has one. An entry left Unspecified is classified by
    /// marker text in SourceAuthority, tested in this order, and an unmatched entry throws. Every
    /// entry built in this class sets StockKind.
    /// </summary>
    private static ArenaCommerceStockKindV01 ResolveStockKind(ArenaCommerceStockEntryV01 stock)
    {
        if (stock.StockKind != ArenaCommerceStockKindV01.Unspecified)
        {
            return stock.StockKind;
        }
        if (stock.SourceAuthority.Contains("SHOP-EQUIPMENT", StringComparison.Ordinal))
        {
            return ArenaCommerceStockKindV01.Equipment;
        }
        if (stock.SourceAuthority.Contains("15-POTION-OFFER", StringComparison.Ordinal))
        {
            return ArenaCommerceStockKindV01.MagesGuildPotion;
        }
        if (stock.SourceAuthority.Contains("MAGES-GUILD-MAGIC-ITEM", StringComparison.Ordinal))
        {
            return ArenaCommerceStockKindV01.MagesGuildMagicItem;
        }
        throw new InvalidOperationException("STOCK_KIND_AUTHORITY_UNRESOLVED");
    }

    /// <summary>
    /// Maps a bargainable pair to the service mode used for the profile and the session, and throws
    /// for any other pair.
    /// </summary>
    private static P27.ArenaP27ServiceMode ModeForNegotiation(
        ArenaServiceFamilyV01 family,
        ArenaCommerceTransactionKindV01 transactionKind)
        => (family, transactionKind) switch
        {
            (ArenaServiceFamilyV01.EquipmentStore, ArenaCommerceTransactionKindV01.Buy) => P27.ArenaP27ServiceMode.EquipmentPurchase,
            (ArenaServiceFamilyV01.EquipmentStore, ArenaCommerceTransactionKindV01.Sell) => P27.ArenaP27ServiceMode.InventorySale,
            (ArenaServiceFamilyV01.Inn, ArenaCommerceTransactionKindV01.InnRoom) => P27.ArenaP27ServiceMode.TavernRoom,
            (ArenaServiceFamilyV01.MagesGuild, ArenaCommerceTransactionKindV01.Buy) => P27.ArenaP27ServiceMode.MagesGuildItemPurchase,
            _ => throw new InvalidOperationException("SERVICE_NOT_BARGAINABLE"),
        };

    /// <summary>
    /// Returns the price a handler must charge. Without a negotiation id, the request's QuotedPrice
    /// must equal basePrice exactly, or staleQuoteCode is thrown. With one, the session must be
    /// accepted and terminal and match the service, kind, stock entry id, base price and quoted
    /// price; anything else throws NEGOTIATION_RECEIPT_MISMATCH. Commit turns these throws into
    /// Rejected receipts.
    /// </summary>
    private static uint ResolveTransactionPrice(
        ArenaCommerceStateV01 commerce,
        ArenaServiceInstanceStateV01 service,
        ArenaCommerceTransactionRequestV01 request,
        uint basePrice,
        string staleQuoteCode)
    {
        if (string.IsNullOrWhiteSpace(request.NegotiationId))
        {
            if (request.QuotedPrice != basePrice) throw new InvalidOperationException(staleQuoteCode);
            return basePrice;
        }
        ArenaCommerceNegotiationSessionV01 session = commerce.Negotiations.GetValueOrDefault(request.NegotiationId)
            ?? throw new InvalidOperationException("NEGOTIATION_NOT_FOUND");
        if (!session.Accepted || !session.State.Terminal || !string.Equals(session.ServiceStableId, service.ServiceStableId, StringComparison.Ordinal)
            || session.TransactionKind != request.Kind || !string.Equals(session.StockEntryId, request.StockEntryId, StringComparison.Ordinal)
            || session.BasePrice != basePrice || session.AcceptedPrice != request.QuotedPrice)
        {
            throw new InvalidOperationException("NEGOTIATION_RECEIPT_MISMATCH");
        }
        return session.AcceptedPrice;
    }

    /// <summary>
    /// Carries out one request and returns its receipt. The handler runs on clones. Only a
    /// Committed result copies items, RPG state and commerce fields back onto the caller's objects,
    /// so every failure leaves them as they were, except for a service record that RequireService
    /// may add.
    /// </summary>
    public ArenaCommerceTransactionReceiptV01 Commit(
        ArenaCommerceStateV01 commerce,
        ArenaItemRuntimeStateV01 items,
        ArenaGlobalRpgStateV01 rpg,
        ArenaCommerceTransactionRequestV01 request)
    {
        if (string.IsNullOrWhiteSpace(request.TransactionId) || string.IsNullOrWhiteSpace(request.ServiceStableId))
        {
            throw new ArgumentException("COMMERCE_TRANSACTION_IDENTITY_REQUIRED");
        }
        // Receipts are matched on both the transaction id and the session generation id, so a
        // committed request that is retried gets its stored receipt and changes nothing.
        // Rejections are never stored, so the same id can be tried again after one.
        ArenaCommerceTransactionReceiptV01? existing = commerce.ReceiptHistory.SingleOrDefault(value => value.TransactionId == request.TransactionId && value.GameSessionGenerationId == request.GameSessionGenerationId);
        if (existing != null) return existing;

        ArenaServiceInstanceStateV01 service;
        // Runs on the live commerce, so a missing service record is created before any other
        // check. A family or NPC mismatch becomes an InvalidService receipt.
        try { service = RequireService(commerce, request.ServiceStableId, request.ServiceFamily); }
        catch (InvalidOperationException exception) { return Reject(commerce, items, request, ArenaCommerceDispositionV01.InvalidService, exception.Message, null); }
        // The request must carry the current PlayerStateVersion and service Version. A request
        // built against older state is turned away before any work is done.
        if (request.ExpectedPlayerStateVersion != commerce.PlayerStateVersion) return Reject(commerce, items, request, ArenaCommerceDispositionV01.StalePlayerState, "STALE_PLAYER_STATE", service);
        if (request.ExpectedServiceStateVersion != service.Version) return Reject(commerce, items, request, ArenaCommerceDispositionV01.StaleServiceState, "STALE_SERVICE_STATE", service);
        // Gold is held in both the RPG state and the inventory. The two must agree, fit in an int
        // and be non-negative before anything is spent.
        if (rpg.Gold > int.MaxValue || items.Inventory.Gold < 0 || rpg.Gold != items.Inventory.Gold) return Reject(commerce, items, request, ArenaCommerceDispositionV01.Rejected, "GOLD_PROJECTION_MISMATCH", service);

        ArenaItemRuntimeStateV01 scratchItems = items.Clone();
        ArenaGlobalRpgStateV01 scratchRpg = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(rpg));
        ArenaCommerceStateV01 scratchCommerce = commerce.Clone();
        // The service is taken from the cloned commerce, so the handler's stock, repair and room
        // changes land in the clone.
        ArenaServiceInstanceStateV01 scratchService = scratchCommerce.Services[request.ServiceStableId];
        // Hashed before the handler runs, while the scratch copies still equal the live state.
        string before = StateHash(scratchItems, scratchRpg, scratchService);
        ArenaCommerceDispositionV01 disposition;
        string code;
        // Overflow from any checked arithmetic in a handler becomes SOURCE_WIDTH_OVERFLOW. An
        // InvalidOperationException, such as a stale quote or a negotiation mismatch, becomes
        // Rejected with its message.
        try { (disposition, code) = Apply(scratchItems, scratchRpg, scratchCommerce, scratchService, request); }
        catch (OverflowException) { return Reject(commerce, items, request, ArenaCommerceDispositionV01.Rejected, "SOURCE_WIDTH_OVERFLOW", service); }
        catch (InvalidOperationException exception) { return Reject(commerce, items, request, ArenaCommerceDispositionV01.Rejected, exception.Message, service); }
        if (disposition != ArenaCommerceDispositionV01.Committed) return Reject(commerce, items, request, disposition, code, service);
        // The session that priced this transaction is used up and removed, so it cannot pay for a
        // second commit.
        if (!string.IsNullOrWhiteSpace(request.NegotiationId))
        {
            scratchCommerce.Negotiations.Remove(request.NegotiationId);
        }

        // The item-to-RPG projection runs on the clones before the after-hash, so the receipt's
        // GoldAfter and hash are read after it.
        ArenaItemRpgProjectionV01.Project(scratchItems, catalog, scratchRpg);
        // Each commit advances the player version, the service version and the transaction
        // sequence by one. The receipt's CommittedStateVersion is the new sequence.
        scratchCommerce.PlayerStateVersion++;
        scratchService.Version++;
        scratchCommerce.TransactionSequence++;
        string after = StateHash(scratchItems, scratchRpg, scratchService);
        ArenaCommerceTransactionReceiptV01 result = new()
        {
            TransactionId = request.TransactionId,
            GameSessionGenerationId = request.GameSessionGenerationId,
            ServiceStableId = request.ServiceStableId,
            Kind = request.Kind,
            Disposition = ArenaCommerceDispositionV01.Committed,
            ResultCode = code,
            GoldBefore = rpg.Gold,
            GoldAfter = scratchRpg.Gold,
            ItemOrServiceBeforeHash = before,
            ItemOrServiceAfterHash = after,
            PlayerStateVersionBefore = commerce.PlayerStateVersion,
            PlayerStateVersionAfter = scratchCommerce.PlayerStateVersion,
            ServiceStateVersionBefore = service.Version,
            ServiceStateVersionAfter = scratchService.Version,
            CommittedStateVersion = scratchCommerce.TransactionSequence,
            Committed = true,
        };
        // The receipt joins the history inside the clone and is copied back with everything else.
        scratchCommerce.ReceiptHistory.Add(result);
        items.CopyFrom(scratchItems);
        CopyRpgState(rpg, scratchRpg);
        // The caller's commerce object is kept, and the listed fields are overwritten from the
        // clone. A field not listed here keeps its live value.
        commerce.SchemaId = scratchCommerce.SchemaId;
        commerce.PlayerStateVersion = scratchCommerce.PlayerStateVersion;
        commerce.TransactionSequence = scratchCommerce.TransactionSequence;
        commerce.TempleBlessingDonationTimestamp = scratchCommerce.TempleBlessingDonationTimestamp;
        commerce.TempleBlessingDonationAmount = scratchCommerce.TempleBlessingDonationAmount;
        commerce.Negotiations = scratchCommerce.Negotiations;
        commerce.Services = scratchCommerce.Services;
        commerce.ReceiptHistory = scratchCommerce.ReceiptHistory;
        return result;
    }

    /// <summary>
    /// Produces a Cancelled receipt without touching state or storing it. A missing service gives
    /// versions of 0.
    /// </summary>
    public ArenaCommerceTransactionReceiptV01 Cancel(ArenaCommerceStateV01 commerce, ArenaItemRuntimeStateV01 items, ArenaCommerceTransactionRequestV01 request)
        => Reject(commerce, items, request, ArenaCommerceDispositionV01.Cancelled, "CANCELLED", commerce.Services.GetValueOrDefault(request.ServiceStableId));

    /// <summary>
    /// Dispatches on request kind to one handler, and each handler first checks that the service
    /// family supports it. A handler that fails part way may leave partial changes, such as an
    /// added item before a failed gold spend. Commit discards the clones in that case. Unknown
    /// kinds fail closed.
    /// </summary>
    private (ArenaCommerceDispositionV01 Disposition, string Code) Apply(
        ArenaItemRuntimeStateV01 items,
        ArenaGlobalRpgStateV01 rpg,
        ArenaCommerceStateV01 commerce,
        ArenaServiceInstanceStateV01 service,
        ArenaCommerceTransactionRequestV01 request)
    {
        ArenaInventoryTransactionRuntimeV01 inventory = new(catalog, equipmentAuthority);
        return request.Kind switch
        {
            ArenaCommerceTransactionKindV01.Buy => Buy(items, commerce, service, request, inventory),
            ArenaCommerceTransactionKindV01.Sell => Sell(items, commerce, service, request, inventory),
            ArenaCommerceTransactionKindV01.BeginRepair => BeginRepair(items, commerce, service, request, inventory),
            ArenaCommerceTransactionKindV01.RetrieveRepair => RetrieveRepair(items, service, request, inventory),
            ArenaCommerceTransactionKindV01.InnRoom => BuyRoom(items, commerce, service, request, inventory),
            ArenaCommerceTransactionKindV01.TempleHeal => TempleHeal(items, rpg, service, request, inventory),
            ArenaCommerceTransactionKindV01.TempleCure => TempleCure(items, rpg, service, request, inventory),
            ArenaCommerceTransactionKindV01.TempleBless => TempleBless(items, rpg, commerce, service, request, inventory),
            ArenaCommerceTransactionKindV01.GuildIdentify => GuildIdentify(items, service, request, inventory),
            ArenaCommerceTransactionKindV01.GuildBuySpell => GuildBuySpell(items, rpg, commerce, service, request, inventory),
            ArenaCommerceTransactionKindV01.GuildCreateSpell => GuildCreateSpell(items, rpg, service, request, inventory),
            _ => (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, "TRANSACTION_AUTHORITY_PENDING"),
        };
    }

    /// <summary>
    /// Buys amount units from a stock entry of an equipment store or mages guild; a quantity below
    /// 1 counts as 1. The item is added first and gold spent second, so a full inventory reports
    /// InventoryFull and a short purse reports InsufficientGold.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) Buy(ArenaItemRuntimeStateV01 items, ArenaCommerceStateV01 commerce, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        switch (service.Family)
        {
            case ArenaServiceFamilyV01.EquipmentStore:
            case ArenaServiceFamilyV01.MagesGuild:
                ArenaCommerceStockEntryV01? stock = service.Stock.SingleOrDefault(value => value.StockEntryId == request.StockEntryId);
                int amount = Math.Max(1, request.Quantity);
                if (stock == null || stock.Quantity < amount) return (ArenaCommerceDispositionV01.InvalidItem, "STALE_OR_MISSING_STOCK");
                uint basePrice = checked(stock.UnitPrice * (uint)amount);
                uint price = ResolveTransactionPrice(commerce, service, request, basePrice, "STALE_QUOTE");
                ArenaItemInstanceV01 purchased = stock.Item.Clone();
                // The purchased copy gets an instance id derived from the transaction id rather
                // than the stock item's id.
                purchased.ItemInstanceId = request.TransactionId + ":PURCHASE";
                purchased.Quantity = amount;
                ArenaItemTransactionResultV01 add = inventory.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId + ":ITEM", Kind = ArenaItemTransactionKindV01.Add, Item = purchased });
                if (!add.Committed) return (add.Code == "INVENTORY_FULL" ? ArenaCommerceDispositionV01.InventoryFull : ArenaCommerceDispositionV01.InvalidItem, add.Code);
                ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
                if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
                // Non-replenishing entries lose the bought units, and an entry is removed when it
                // reaches zero.
                if (!stock.ReplenishesOnPurchase)
                {
                    stock.Quantity -= amount;
                    if (stock.Quantity == 0) service.Stock.Remove(stock);
                }
                return (ArenaCommerceDispositionV01.Committed, "PURCHASE_COMMITTED");
            default:
                return (ArenaCommerceDispositionV01.InvalidService, "BUY_NOT_SUPPORTED_BY_SERVICE");
        }
    }

    /// <summary>
    /// Sells amount units of an unequipped weapon, armor or shield to an equipment store. Clothing,
    /// jewelry and artifacts are refused outright, and other families fail closed. The items are
    /// removed before the gold is credited.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) Sell(ArenaItemRuntimeStateV01 items, ArenaCommerceStateV01 commerce, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.EquipmentStore) return (ArenaCommerceDispositionV01.InvalidService, "SELL_NOT_SUPPORTED_BY_SERVICE");
        ArenaItemInstanceV01? inventoryItem = items.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == request.ItemInstanceId);
        int amount = Math.Max(1, request.Quantity);
        if (inventoryItem == null || inventoryItem.Quantity < amount) return (ArenaCommerceDispositionV01.InvalidItem, "ITEM_OR_QUANTITY_NOT_FOUND");
        if (items.Equipment.IsEquipped(inventoryItem.ItemInstanceId)) return (ArenaCommerceDispositionV01.Rejected, "EQUIPPED_ITEM_NOT_SELLABLE");
        ArenaItemDefinitionV01 definition = catalog.Require(inventoryItem.ItemDefinitionId);
        if (definition.Family is ArenaItemFamilyV01.Clothing or ArenaItemFamilyV01.Jewelry or ArenaItemFamilyV01.Artifact)
            return (ArenaCommerceDispositionV01.Rejected, "PROTECTED_ITEM_NOT_SELLABLE");
        switch (definition.Family)
        {
            case ArenaItemFamilyV01.Weapon:
            case ArenaItemFamilyV01.Armor:
            case ArenaItemFamilyV01.Shield:
                break;
            default:
                return (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, "SALE_CATEGORY_AUTHORITY_PENDING");
        }
        if (inventoryItem.CurrentCondition is not >= 0 or > ushort.MaxValue
            || inventoryItem.MaximumCondition is not > 0 or > ushort.MaxValue)
            return (ArenaCommerceDispositionV01.InvalidItem, "SALE_CONDITION_AUTHORITY_REQUIRED");
        uint unitPrice;
        // Failures whose message contains AUTHORITY_PENDING map to AuthorityPendingFailClosed, and
        // all other quote failures map to InvalidItem.
        try { unitPrice = QuoteOrdinaryEquipmentSale(inventoryItem); }
        catch (InvalidOperationException exception) when (exception.Message.Contains("AUTHORITY_PENDING", StringComparison.Ordinal))
        { return (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, exception.Message); }
        catch (InvalidOperationException exception)
        { return (ArenaCommerceDispositionV01.InvalidItem, exception.Message); }
        uint basePrice = checked(unitPrice * (uint)amount);
        uint price = ResolveTransactionPrice(commerce, service, request, basePrice, "STALE_SALE_QUOTE");
        ArenaItemTransactionResultV01 remove = inventory.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId + ":ITEM", Kind = ArenaItemTransactionKindV01.Remove, ItemInstanceId = inventoryItem.ItemInstanceId, Amount = amount });
        if (!remove.Committed) return (ArenaCommerceDispositionV01.Rejected, remove.Code);
        ArenaItemTransactionResultV01 gain = Credit(inventory, items, request.TransactionId, price);
        if (!gain.Committed) return (ArenaCommerceDispositionV01.Rejected, gain.Code);
        return (ArenaCommerceDispositionV01.Committed, "SALE_COMMITTED");
    }

    /// <summary>
    /// Hands an unequipped, damaged item to an equipment store for repair, with at most 5
    /// unretrieved jobs per service. The whole stack leaves the inventory and the price is paid. A
    /// job holding a copy of the item and its completion time is then stored under TransactionId
    /// plus ":REPAIR". RetrieveRepair expects that id in ItemInstanceId.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) BeginRepair(ArenaItemRuntimeStateV01 items, ArenaCommerceStateV01 commerce, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.EquipmentStore) return (ArenaCommerceDispositionV01.InvalidService, "REPAIR_NOT_SUPPORTED_BY_SERVICE");
        if (service.RepairJobs.Count(value => !value.Retrieved) >= 5) return (ArenaCommerceDispositionV01.Rejected, "REPAIR_CUSTODY_FULL");
        ArenaItemInstanceV01? item = items.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == request.ItemInstanceId);
        if (item?.CurrentCondition == null || item.MaximumCondition == null) return (ArenaCommerceDispositionV01.InvalidItem, "ITEM_NOT_REPAIRABLE");
        if (items.Equipment.IsEquipped(item.ItemInstanceId)) return (ArenaCommerceDispositionV01.Rejected, "EQUIPPED_ITEM_NOT_REPAIRABLE");
        if (item.CurrentCondition >= item.MaximumCondition) return (ArenaCommerceDispositionV01.Rejected, "ITEM_ALREADY_FULLY_REPAIRED");
        P27.ArenaP27RepairQuote quote = P27.ArenaP27ServiceAuthorityV01.ComputeEquipmentRepairQuote(checked((uint)(item.MaximumCondition.Value - item.CurrentCondition.Value)));
        uint price = ResolveTransactionPrice(commerce, service, request, quote.ChargedPrice, "STALE_REPAIR_QUOTE");
        // The copy is taken before removal, so the job keeps the item exactly as it was carried.
        ArenaItemInstanceV01 carried = item.Clone();
        ArenaItemTransactionResultV01 remove = inventory.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId + ":CUSTODY", Kind = ArenaItemTransactionKindV01.Remove, ItemInstanceId = item.ItemInstanceId, Amount = item.Quantity });
        if (!remove.Committed) return (ArenaCommerceDispositionV01.Rejected, remove.Code);
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        service.RepairJobs.Add(new ArenaCommerceRepairJobV01
        {
            RepairJobId = request.TransactionId + ":REPAIR",
            Item = carried,
            PricePaid = price,
            DurationDays = quote.DurationDays,
            CompletionTime = P27.ArenaP27ServiceAuthorityV01.ComputeRepairCompletionTime(request.WorldTime, quote.DurationDays),
        });
        return (ArenaCommerceDispositionV01.Committed, "REPAIR_CUSTODY_COMMITTED");
    }

    /// <summary>
    /// Returns a finished job's item at full condition. The request is tied to the service only
    /// through the job lookup on this service's RepairJobs. The item is added back before the job
    /// is marked retrieved, so a full inventory leaves the job waiting.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) RetrieveRepair(ArenaItemRuntimeStateV01 items, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        ArenaCommerceRepairJobV01? job = service.RepairJobs.SingleOrDefault(value => value.RepairJobId == request.ItemInstanceId && !value.Retrieved);
        if (job == null) return (ArenaCommerceDispositionV01.InvalidItem, "REPAIR_JOB_NOT_FOUND");
        // The difference is taken modulo 2^32 and read as signed, so times that wrap past
        // uint.MaxValue still compare correctly. World time 10 with completion 20 gives
        // 4294967286, which reads as -10 and means not ready.
        if (unchecked((int)(request.WorldTime - job.CompletionTime)) < 0) return (ArenaCommerceDispositionV01.NotReady, "REPAIR_NOT_READY");
        ArenaItemInstanceV01 repaired = job.Item.Clone();
        repaired.CurrentCondition = repaired.MaximumCondition;
        ArenaItemTransactionResultV01 add = inventory.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId + ":RETRIEVE", Kind = ArenaItemTransactionKindV01.Add, Item = repaired });
        if (!add.Committed) return (add.Code == "INVENTORY_FULL" ? ArenaCommerceDispositionV01.InventoryFull : ArenaCommerceDispositionV01.InvalidItem, add.Code);
        job.Retrieved = true;
        return (ArenaCommerceDispositionV01.Committed, "REPAIR_RETRIEVED");
    }

    /// <summary>
    /// Rents an inn room for DurationDays at the quoted or negotiated price and records the
    /// paid-until time.
    /// </summary>
    private static (ArenaCommerceDispositionV01, string) BuyRoom(ArenaItemRuntimeStateV01 items, ArenaCommerceStateV01 commerce, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.Inn) return (ArenaCommerceDispositionV01.InvalidService, "ROOM_NOT_SUPPORTED_BY_SERVICE");
        uint basePrice = checked(P27.ArenaP27ServiceAuthorityV01.RequireInnRoomBaseRate(request.RoomIndex) * request.DurationDays);
        uint price = ResolveTransactionPrice(commerce, service, request, basePrice, "STALE_ROOM_QUOTE");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        // Stores days times 24, capped at 255, so the checked byte cast cannot throw: 3 days give
        // 72, and 11 days give 264, stored as 255.
        service.RoomDurationBound = checked((byte)Math.Min(255, request.DurationDays * 24));
        service.RoomPaidUntil = P27.ArenaP27ServiceAuthorityV01.ComputeInnRoomExpiry(request.WorldTime, request.DurationDays);
        return (ArenaCommerceDispositionV01.Committed, "ROOM_PURCHASE_COMMITTED");
    }

    /// <summary>
    /// Heals to maximum for a level-based price. The quote must match exactly, and no negotiation
    /// is involved. A player already at full health is rejected before any gold moves.
    /// </summary>
    private static (ArenaCommerceDispositionV01, string) TempleHeal(ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.Temple) return (ArenaCommerceDispositionV01.InvalidService, "HEAL_NOT_SUPPORTED_BY_SERVICE");
        uint price = P27.ArenaP27ServiceAuthorityV01.ComputeTempleHealingBasePrice(rpg.StoredLevel);
        if (request.QuotedPrice != price) return (ArenaCommerceDispositionV01.Rejected, "STALE_HEAL_QUOTE");
        if (rpg.Health >= rpg.Derived.MaximumHealth) return (ArenaCommerceDispositionV01.Rejected, "HEALTH_ALREADY_FULL");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        rpg.Health = rpg.Derived.MaximumHealth;
        return (ArenaCommerceDispositionV01.Committed, "TEMPLE_HEAL_COMMITTED");
    }

    /// <summary>
    /// CureMask must use only bits 1, 2 and 4, and at least one of them. A mask of 5 selects
    /// disease and curse, while 8 or 0 is rejected.
    /// </summary>
    private static (ArenaCommerceDispositionV01, string) TempleCure(ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.Temple) return (ArenaCommerceDispositionV01.InvalidService, "CURE_NOT_SUPPORTED_BY_SERVICE");
        if ((request.CureMask & ~7) != 0 || (request.CureMask & 7) == 0) return (ArenaCommerceDispositionV01.Rejected, "NO_CURABLE_STATUS_SELECTED");
        ushort maximumHealth;
        try { maximumHealth = checked((ushort)rpg.Derived.MaximumHealth); }
        catch (OverflowException) { return (ArenaCommerceDispositionV01.Rejected, "SOURCE_MAXIMUM_HEALTH_WIDTH_INVALID"); }
        uint price = P27.ArenaP27ServiceAuthorityV01.ComputeTempleCurePrice(rpg.StoredLevel, maximumHealth, request.CureMask);
        if (request.QuotedPrice != price) return (ArenaCommerceDispositionV01.Rejected, "STALE_CURE_QUOTE");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        string[] tags = (request.CureMask & 1) != 0 ? ["DISEASE"] : [];
        if ((request.CureMask & 2) != 0) tags = tags.Append("POISON").ToArray();
        if ((request.CureMask & 4) != 0) tags = tags.Append("CURSE").ToArray();
        // Removes every active effect whose SourceKind contains a selected tag, ignoring case.
        rpg.ActiveEffects.RemoveAll(effect => tags.Any(tag => effect.SourceKind.Contains(tag, StringComparison.OrdinalIgnoreCase)));
        return (ArenaCommerceDispositionV01.Committed, "TEMPLE_CURE_COMMITTED");
    }

    /// <summary>
    /// QuotedPrice is the donation. It must reach the level-based minimum and is spent in full. The
    /// blessing authority then uses the world time and the last donation time to decide whether the
    /// donation raises the hit threshold adjustment. In both cases the donation time and amount are
    /// recorded and the gold stays spent.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) TempleBless(ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaCommerceStateV01 commerce, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.Temple) return (ArenaCommerceDispositionV01.InvalidService, "BLESS_NOT_SUPPORTED_BY_SERVICE");
        uint minimum = P27.ArenaP27ServiceAuthorityV01.ComputeTempleSecondaryBasePrice(rpg.StoredLevel);
        if (request.QuotedPrice < minimum) return (ArenaCommerceDispositionV01.Rejected, "BLESS_DONATION_BELOW_MINIMUM");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, request.QuotedPrice);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        // The checked context covers the ushort casts, so a donation or minimum above 65535 throws
        // OverflowException. Commit turns that into SOURCE_WIDTH_OVERFLOW and discards the spend.
        P27.ArenaP27TempleBlessingOutcome outcome = checked(P27.ArenaP27ServiceAuthorityV01.EvaluateTempleBlessing(request.WorldTime, commerce.TempleBlessingDonationTimestamp, (ushort)request.QuotedPrice, (ushort)minimum));
        commerce.TempleBlessingDonationTimestamp = outcome.NextDonationTimestamp;
        commerce.TempleBlessingDonationAmount = outcome.NextDonationAmount;
        if (!outcome.AppliesEffect) return (ArenaCommerceDispositionV01.Committed, "TEMPLE_BLESS_DONATION_COMMITTED_NO_INCREMENT");
        // The adjustment wraps modulo 65536 instead of throwing.
        rpg.TempleBlessingHitThresholdAdjustment = unchecked((ushort)(rpg.TempleBlessingHitThresholdAdjustment + outcome.HitThresholdIncrement));
        return (ArenaCommerceDispositionV01.Committed, "TEMPLE_BLESS_COMMITTED");
    }

    /// <summary>
    /// Identifies an inventory item at a mages guild using the same formula as
    /// QuoteGuildIdentification. A missing or already identified item gives ITEM_NOT_UNIDENTIFIED.
    /// The flag is set on the scratch item, so it reaches the live inventory only through Commit.
    /// </summary>
    private static (ArenaCommerceDispositionV01, string) GuildIdentify(ArenaItemRuntimeStateV01 items, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.MagesGuild) return (ArenaCommerceDispositionV01.InvalidService, "IDENTIFY_NOT_SUPPORTED_BY_SERVICE");
        ArenaItemInstanceV01? item = items.Inventory.Items.SingleOrDefault(value => value.ItemInstanceId == request.ItemInstanceId);
        if (item == null || item.Identified) return (ArenaCommerceDispositionV01.InvalidItem, "ITEM_NOT_UNIDENTIFIED");
        uint price = checked((uint)Math.Max(1, (item.GeneratedValue ?? 0) / 10));
        if (request.QuotedPrice != price) return (ArenaCommerceDispositionV01.Rejected, "STALE_IDENTIFY_QUOTE");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        item.Identified = true;
        return (ArenaCommerceDispositionV01.Committed, "ITEM_IDENTIFIED");
    }

    /// <summary>
    /// Adds a spell to the spellbook after checking that it is not already known, that the registry
    /// and class resolve, and that the class can learn spells. The price comes from the spell's
    /// point cost. BeginNegotiation cannot open a session of this kind, so in practice only an
    /// exact quote gets through.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) GuildBuySpell(ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaCommerceStateV01 commerce, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.MagesGuild) return (ArenaCommerceDispositionV01.InvalidService, "SPELL_NOT_SUPPORTED_BY_SERVICE");
        if (rpg.Spellbook.Contains(request.SpellId)) return (ArenaCommerceDispositionV01.Rejected, "SPELL_ALREADY_KNOWN");
        if (rpgRegistry == null) return (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, "SPELL_REGISTRY_REQUIRED");
        ArenaClassDefinitionV01 actorClass;
        try { actorClass = rpgRegistry.Class(rpg.ClassId); }
        catch (InvalidOperationException) { return (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, "CLASS_REGISTRY_REQUIRED"); }
        if (!actorClass.SpellCapable) return (ArenaCommerceDispositionV01.Rejected, "CLASS_CANNOT_LEARN_SPELLS");
        ArenaSpellDefinitionV01 definition;
        try { definition = rpgRegistry.Spell(request.SpellId); }
        catch (InvalidOperationException) { return (ArenaCommerceDispositionV01.InvalidItem, "SPELL_NOT_FOUND"); }
        uint basePrice = P27.ArenaP27ServiceAuthorityV01.ComputeMagesGuildSpellBasePrice(definition.StoredPointCost);
        uint price = ResolveTransactionPrice(commerce, service, request, basePrice, "STALE_SPELL_QUOTE");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        rpg.Spellbook.Add(request.SpellId);
        return (ArenaCommerceDispositionV01.Committed, "SPELL_PURCHASE_COMMITTED");
    }

    /// <summary>
    /// Stores a player-made spell record. The class must be spell-capable and the custom spell list
    /// must be below capacity. Decode failures of the listed exception types become InvalidItem
    /// carrying the exception's message.
    /// </summary>
    private (ArenaCommerceDispositionV01, string) GuildCreateSpell(ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaServiceInstanceStateV01 service, ArenaCommerceTransactionRequestV01 request, ArenaInventoryTransactionRuntimeV01 inventory)
    {
        if (service.Family != ArenaServiceFamilyV01.MagesGuild) return (ArenaCommerceDispositionV01.InvalidService, "SPELLMAKER_NOT_SUPPORTED_BY_SERVICE");
        if (rpgRegistry == null) return (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, "SPELL_REGISTRY_REQUIRED");
        ArenaClassDefinitionV01 actorClass;
        try { actorClass = rpgRegistry.Class(rpg.ClassId); }
        catch (InvalidOperationException) { return (ArenaCommerceDispositionV01.AuthorityPendingFailClosed, "CLASS_REGISTRY_REQUIRED"); }
        if (!actorClass.SpellCapable) return (ArenaCommerceDispositionV01.Rejected, "CLASS_CANNOT_CREATE_SPELLS");
        if (rpg.CustomSpellRecordsBase64.Count >= ArenaGlobalRpgAuthorityV01.CustomSpellCapacity)
            return (ArenaCommerceDispositionV01.Rejected, "CUSTOM_SPELL_CAPACITY_REACHED");
        ArenaCustomSpellSpecificationV01 specification;
        string canonical;
        uint price;
        try
        {
            specification = DecodeCanonicalCustomSpell(rpg, request.CustomSpellRecordBase64);
        }
        catch (Exception exception) when (exception is InvalidDataException or FormatException or ArgumentException or InvalidOperationException)
        { return (ArenaCommerceDispositionV01.InvalidItem, exception.Message); }
        // The decoded record is canonicalized, serialized again and compared with the submitted
        // base64. Only a request that already sends the canonical form passes, and that canonical
        // string is what gets stored.
        canonical = Convert.ToBase64String(ArenaSpellmakerRuntimeV01.SerializeCustomSpell(rpgRegistry, specification));
        if (!string.Equals(canonical, request.CustomSpellRecordBase64, StringComparison.Ordinal))
            return (ArenaCommerceDispositionV01.Rejected, "NONCANONICAL_CUSTOM_SPELL_RECORD");
        price = ArenaSpellmakerRuntimeV01.CalculateCustomSpellServiceCost(specification);
        if (request.QuotedPrice != price) return (ArenaCommerceDispositionV01.Rejected, "STALE_SPELLMAKER_QUOTE");
        ArenaItemTransactionResultV01 spend = Spend(inventory, items, request.TransactionId, price);
        if (!spend.Committed) return (ArenaCommerceDispositionV01.InsufficientGold, "INSUFFICIENT_GOLD");
        rpg.CustomSpellRecordsBase64.Add(canonical);
        return (ArenaCommerceDispositionV01.Committed, "CUSTOM_SPELL_CREATED");
    }

    /// <summary>
    /// Turns base64 into bytes, parses a specification through the registry and returns its
    /// canonical form for the player's class. Empty input throws InvalidDataException, and
    /// malformed base64 throws FormatException from Convert.
    /// </summary>
    private ArenaCustomSpellSpecificationV01 DecodeCanonicalCustomSpell(
        ArenaGlobalRpgStateV01 rpg,
        string customSpellRecordBase64)
    {
        if (rpgRegistry == null) throw new InvalidOperationException("SPELL_REGISTRY_REQUIRED");
        if (string.IsNullOrWhiteSpace(customSpellRecordBase64)) throw new InvalidDataException("CUSTOM_SPELL_RECORD_REQUIRED");
        byte[] record = Convert.FromBase64String(customSpellRecordBase64);
        ArenaCustomSpellSpecificationV01 specification = ArenaSpellmakerRuntimeV01.DeserializeCustomSpell(rpgRegistry, record);
        return ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(rpgRegistry, rpg.ClassId, specification);
    }

    /// <summary>
    /// Deducts gold through the inventory runtime under TransactionId plus ":GOLD". A zero amount
    /// commits without touching the inventory. Amounts above int.MaxValue fail with
    /// GOLD_LIMIT_EXCEEDED before reaching the checked cast.
    /// </summary>
    private static ArenaItemTransactionResultV01 Spend(ArenaInventoryTransactionRuntimeV01 inventory, ArenaItemRuntimeStateV01 items, string transactionId, uint amount)
    {
        if (amount == 0) return new ArenaItemTransactionResultV01(transactionId + ":GOLD", true, "COMMITTED");
        if (amount > int.MaxValue) return new ArenaItemTransactionResultV01(transactionId + ":GOLD", false, "GOLD_LIMIT_EXCEEDED");
        return inventory.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = transactionId + ":GOLD", Kind = ArenaItemTransactionKindV01.SpendGold, Amount = checked((int)amount) });
    }

    /// <summary>
    /// Adds gold the same way Spend removes it, with the same rules for zero and for amounts above
    /// int.MaxValue.
    /// </summary>
    private static ArenaItemTransactionResultV01 Credit(ArenaInventoryTransactionRuntimeV01 inventory, ArenaItemRuntimeStateV01 items, string transactionId, uint amount)
    {
        if (amount == 0) return new ArenaItemTransactionResultV01(transactionId + ":GOLD", true, "COMMITTED");
        if (amount > int.MaxValue) return new ArenaItemTransactionResultV01(transactionId + ":GOLD", false, "GOLD_LIMIT_EXCEEDED");
        return inventory.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = transactionId + ":GOLD", Kind = ArenaItemTransactionKindV01.GainGold, Amount = checked((int)amount) });
    }

    /// <summary>
    /// Builds a non-committed receipt whose before and after values are equal, and it is not added
    /// to history. Service versions read 0 when no service is known.
    /// </summary>
    private static ArenaCommerceTransactionReceiptV01 Reject(ArenaCommerceStateV01 commerce, ArenaItemRuntimeStateV01 items, ArenaCommerceTransactionRequestV01 request, ArenaCommerceDispositionV01 disposition, string code, ArenaServiceInstanceStateV01? service)
    {
        // Negative inventory gold is reported as 0, so the checked uint cast cannot throw.
        uint gold = items.Inventory.Gold < 0 ? 0U : checked((uint)items.Inventory.Gold);
        return new ArenaCommerceTransactionReceiptV01
        {
            TransactionId = request.TransactionId, GameSessionGenerationId = request.GameSessionGenerationId, ServiceStableId = request.ServiceStableId, Kind = request.Kind,
            Disposition = disposition, ResultCode = code, GoldBefore = gold, GoldAfter = gold,
            PlayerStateVersionBefore = commerce.PlayerStateVersion, PlayerStateVersionAfter = commerce.PlayerStateVersion,
            ServiceStateVersionBefore = service?.Version ?? 0, ServiceStateVersionAfter = service?.Version ?? 0,
            CommittedStateVersion = commerce.TransactionSequence, Committed = false,
        };
    }

    /// <summary>
    /// Computes SHA-256 over the saved items, the saved RPG state and the JSON of the service
    /// record, joined by newlines, as lowercase hex. Receipts use the before and after values to
    /// show what a commit changed.
    /// </summary>
    private static string StateHash(ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaServiceInstanceStateV01 service)
    {
        string payload = ArenaItemPersistenceV01.Save(items, false) + "\n" + ArenaGlobalRpgPersistenceV01.Save(rpg) + "\n" + JsonSerializer.Serialize(service);
        return Hashing.Sha256Hex(Encoding.UTF8.GetBytes(payload)).ToLowerInvariant();
    }

    /// <summary>
    /// Assigns the listed members from source onto destination one by one, so the destination
    /// object keeps its identity. A member not listed here keeps its destination value. Commit uses
    /// this to land the scratch RPG state on the caller's object.
    /// </summary>
    public static void CopyRpgState(ArenaGlobalRpgStateV01 destination, ArenaGlobalRpgStateV01 source)
    {
        destination.SchemaId = source.SchemaId; destination.RaceId = source.RaceId; destination.ClassId = source.ClassId; destination.SexVariant = source.SexVariant;
        destination.PortraitMetadata = source.PortraitMetadata; destination.AttributesEncoded = source.AttributesEncoded;
        destination.AttributeRecoveryCeilingsEncoded = source.AttributeRecoveryCeilingsEncoded; destination.Derived = source.Derived;
        destination.StoredLevel = source.StoredLevel; destination.Experience = source.Experience; destination.Health = source.Health;
        destination.Magicka = source.Magicka; destination.FatigueStored = source.FatigueStored; destination.Gold = source.Gold;
        destination.TempleBlessingHitThresholdAdjustment = source.TempleBlessingHitThresholdAdjustment;
        destination.SkeletonKeyInteractionEffectWord = source.SkeletonKeyInteractionEffectWord;
        destination.Spellbook = source.Spellbook; destination.CustomSpellRecordsBase64 = source.CustomSpellRecordsBase64;
        destination.ActiveEffects = source.ActiveEffects;
        destination.Items = source.Items; destination.ArtifactIdentities = source.ArtifactIdentities;
        destination.ElementalFullDamageChance = source.ElementalFullDamageChance;
        destination.PermanentConditionImmunities = source.PermanentConditionImmunities;
        destination.OriginalDynamicActorType = source.OriginalDynamicActorType;
        destination.PermanentResistancePercent = source.PermanentResistancePercent;
        destination.PermanentImmunities = source.PermanentImmunities;
        destination.RngState = source.RngState; destination.RngConsumptionCount = source.RngConsumptionCount;
        destination.Silenced = source.Silenced; destination.PendingLevelUp = source.PendingLevelUp;
    }
}
