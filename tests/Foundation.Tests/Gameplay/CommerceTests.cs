/*
 * Drives ArenaCommerceRuntimeV01 through shop and Mages Guild transactions on the fixture catalog,
 * registry and mage character. Each test gets fresh commerce, item and RPG state, and Commit
 * changes all three together. For that reason gold is seeded in both the RPG record and the
 * inventory, and a test checks that the two stay equal. A service must be readied with
 * EnsureServiceReady before a request is built, because Request reads that service's version from
 * commerce.Services. Results are read from the receipt's disposition, result code and committed
 * flag.
 */
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.RpgSystems;
using static Foundation.Tests.Gameplay.GameplayFixtures;

namespace Foundation.Tests.Gameplay;

public sealed class CommerceTests
{
    /// <summary>
    /// Request maps the Shop ID to EquipmentStore and any other service ID to MagesGuild.
    /// </summary>
    private const string Shop = "SMITH-1", Guild = "GUILD-1";
    private readonly ArenaItemCatalogV01 catalog = Catalog();
    /// <summary>
    /// The three state objects go to every Commit together. The commerce state holds the services,
    /// negotiations, transaction sequence and player-state version that requests are built from.
    /// </summary>
    private readonly ArenaCommerceStateV01 commerce = new();
    private readonly ArenaItemRuntimeStateV01 items = new();
    /// <summary>
    /// Not readonly: the guild test swaps in a warrior character.
    /// </summary>
    private ArenaGlobalRpgStateV01 rpg = Character();
    private readonly ArenaCommerceRuntimeV01 runtime;

    public CommerceTests()
    {
        // The permission authority is built from the character present at construction.
        runtime = new ArenaCommerceRuntimeV01(catalog, new ArenaEquipmentPermissionAuthorityV01(rpg), Registry());
        // 1000 gold is the baseline that all gold arithmetic below starts from.
        SetGold(1000);
    }

    private void SetGold(int gold)
    {
        // Gold is kept in both the RPG state and the inventory, so both are set; the buy test
        // checks they still agree after a commit.
        rpg.Gold = (uint)gold;
        items.Inventory.Gold = gold;
    }

    /// <summary>
    /// Builds a fresh request from the current versions and sends it straight to the runtime with
    /// the three state objects.
    /// </summary>
    private ArenaCommerceTransactionReceiptV01 Commit(ArenaCommerceTransactionKindV01 kind, uint price, string service = Shop,
        string stock = "", string item = "", byte spell = 0, string negotiation = "", uint worldTime = 0) =>
        runtime.Commit(commerce, items, rpg, Request(kind, price, service, stock, item, spell, negotiation, worldTime));

    private ArenaCommerceTransactionRequestV01 Request(ArenaCommerceTransactionKindV01 kind, uint price, string service = Shop,
        string stock = "", string item = "", byte spell = 0, string negotiation = "", uint worldTime = 0)
    {
        var family = service == Shop ? ArenaServiceFamilyV01.EquipmentStore : ArenaServiceFamilyV01.MagesGuild;
        // TransactionId joins the commerce sequence and the kind, for example T3-Buy when the
        // sequence is 3. The expected versions are read at this moment, and a request whose player
        // version does not match is refused as stale, as the -1 request in the purchase-refusal
        // test shows.
        return new ArenaCommerceTransactionRequestV01
        {
            TransactionId = $"T{commerce.TransactionSequence}-{kind}", ServiceStableId = service, ServiceFamily = family, Kind = kind,
            ExpectedPlayerStateVersion = commerce.PlayerStateVersion, ExpectedServiceStateVersion = commerce.Services[service].Version,
            QuotedPrice = price, StockEntryId = stock, ItemInstanceId = item, SpellId = spell, NegotiationId = negotiation, WorldTime = worldTime,
        };
    }

    [Fact]
    public void BuysSellsAndRepairsInAShop()
    {
        // Readies the shop at world time 100, which generates its first stock.
        var service = runtime.EnsureServiceReady(commerce, rpg, Shop, ArenaServiceFamilyV01.EquipmentStore, 100);
        Assert.InRange(service.VenueValue, 1, 19);
        // Past the baseline rows, a venue of 7 or more adds generated shop equipment.
        Assert.True(service.VenueValue >= 7 && service.Stock.Count > 3 * 11 + 18);
        // At 1439 the stock is kept; at 1440 it is generated a second time and the refresh
        // timestamp becomes 1440.
        runtime.EnsureServiceReady(commerce, rpg, Shop, ArenaServiceFamilyV01.EquipmentStore, 1439);
        Assert.Equal(1, service.StockGenerationCount);
        runtime.EnsureServiceReady(commerce, rpg, Shop, ArenaServiceFamilyV01.EquipmentStore, 1440);
        Assert.Equal((2, 1440u), (service.StockGenerationCount, service.StockRefreshTimestamp));

        var stock = service.Stock.First(entry => entry.Item.ItemDefinitionId == "weapon-4");
        var price = runtime.QuoteStockPurchase(stock, 1);
        // The quoted price must match exactly: one gold over is rejected rather than taken as an
        // overpayment.
        Assert.Equal(ArenaCommerceDispositionV01.Rejected, Commit(ArenaCommerceTransactionKindV01.Buy, price + 1, stock: stock.StockEntryId).Disposition);
        var request = Request(ArenaCommerceTransactionKindV01.Buy, price, stock: stock.StockEntryId);
        var bought = runtime.Commit(commerce, items, rpg, request);
        Assert.True(bought.Committed);
        // Resubmitting the identical request returns the same receipt object, and the gold checks
        // below show the price was taken only once.
        Assert.Same(bought, runtime.Commit(commerce, items, rpg, request));
        Assert.Equal((1000u, 1000u - price), (bought.GoldBefore, bought.GoldAfter));
        Assert.Equal(1000 - (int)price, items.Inventory.Gold);
        Assert.Equal(rpg.Gold, (uint)items.Inventory.Gold);
        Assert.DoesNotContain(commerce.Services[Shop].Stock, entry => entry.StockEntryId == stock.StockEntryId);

        var sword = Assert.Single(items.Inventory.Items);
        // The new item also appears in the RPG item list under the same instance ID.
        Assert.Equal(sword.ItemInstanceId, Assert.Single(rpg.Items).StableInstanceId);
        var salePrice = runtime.QuoteOrdinaryEquipmentSale(sword);
        // Selling quotes the instance's GeneratedValue unchanged.
        Assert.Equal((uint)sword.GeneratedValue!, salePrice);
        Assert.True(Commit(ArenaCommerceTransactionKindV01.Sell, salePrice, item: sword.ItemInstanceId).Committed);
        Assert.Empty(items.Inventory.Items);
        Assert.Equal(1000 - (int)price + (int)salePrice, items.Inventory.Gold);

        // plate-2 at 400 of 1000 condition: the 600 quote equals the 600 missing condition points,
        // and the repair takes one day.
        items.Inventory.Items.Add(Item("dented", "plate-2", 400));
        var quote = ArenaCommerceRuntimeV01.QuoteEquipmentRepair(items.Inventory.Items[0]);
        Assert.Equal((600u, (ushort)1), (quote.ChargedPrice, quote.DurationDays));
        // Starting the repair at world time 5000 moves the item out of the inventory into a repair
        // job.
        var repair = Commit(ArenaCommerceTransactionKindV01.BeginRepair, quote.ChargedPrice, item: "dented", worldTime: 5000);
        Assert.True(repair.Committed);
        Assert.Empty(items.Inventory.Items);
        var job = Assert.Single(commerce.Services[Shop].RepairJobs);
        // One day counts as 1440 here, so the job completes at 5000 + 1440 = 6440.
        Assert.Equal(5000u + 1440u, job.CompletionTime);
        // Retrieval costs 0. At 6000 it is too early; at exactly 6440 it succeeds and hands the
        // item back at full condition.
        Assert.Equal(ArenaCommerceDispositionV01.NotReady, Commit(ArenaCommerceTransactionKindV01.RetrieveRepair, 0, item: job.RepairJobId, worldTime: 6000).Disposition);
        Assert.True(Commit(ArenaCommerceTransactionKindV01.RetrieveRepair, 0, item: job.RepairJobId, worldTime: 6440).Committed);
        Assert.Equal(1000, Assert.Single(items.Inventory.Items).CurrentCondition);
    }

    [Fact]
    public void NegotiatesAPriceThatOneCommitUses()
    {
        var service = runtime.EnsureServiceReady(commerce, rpg, Shop, ArenaServiceFamilyV01.EquipmentStore, 100);
        var stock = service.Stock.First(entry => entry.Item.ItemDefinitionId == "weapon-10");
        // The session opens with the unit price as its asking price and a limit at or below it.
        var session = runtime.BeginNegotiation(commerce, rpg, "N1", Shop, ArenaCommerceTransactionKindV01.Buy, stock.UnitPrice, stock.StockEntryId);
        Assert.Equal(stock.UnitPrice, session.State.AskingPrice);
        Assert.True(session.State.LimitPrice <= stock.UnitPrice);
        // A second session that quotes more than the stock's unit price throws instead of
        // returning a refusal.
        Assert.Throws<InvalidOperationException>(() => runtime.BeginNegotiation(commerce, rpg, "N2", Shop, ArenaCommerceTransactionKindV01.Buy, stock.UnitPrice + 1, stock.StockEntryId));

        // An offer at the dealer's limit is countered nearer to it; the countered price is then taken.
        var counter = runtime.SubmitNegotiationOffer(commerce, rpg, "N1", (ushort)session.State.LimitPrice);
        // Offering the limit price draws a counteroffer strictly between the limit and the unit
        // price.
        Assert.Equal(ArenaP27NegotiationDisposition.Counteroffered, counter.Disposition);
        Assert.InRange(counter.TransactionPrice, session.State.LimitPrice + 1, stock.UnitPrice - 1);
        // Offering exactly the counter price is accepted without drawing a random word, and the
        // session records it as the accepted price.
        var outcome = runtime.SubmitNegotiationOffer(commerce, rpg, "N1", (ushort)counter.TransactionPrice);
        Assert.Equal((ArenaP27NegotiationDisposition.Accepted, false), (outcome.Disposition, outcome.ConsumedRandomWord));
        Assert.True(session.Accepted);
        Assert.Equal(counter.TransactionPrice, session.AcceptedPrice);
        // A commit naming N1 must quote the accepted price. The unit price gives
        // NEGOTIATION_RECEIPT_MISMATCH and leaves the session usable for the next commit.
        Assert.Equal("NEGOTIATION_RECEIPT_MISMATCH", Commit(ArenaCommerceTransactionKindV01.Buy, stock.UnitPrice, stock: stock.StockEntryId, negotiation: "N1").ResultCode);
        var receipt = Commit(ArenaCommerceTransactionKindV01.Buy, session.AcceptedPrice, stock: stock.StockEntryId, negotiation: "N1");
        Assert.True(receipt.Committed);
        Assert.Equal(1000 - (int)session.AcceptedPrice, items.Inventory.Gold);
        // The successful commit consumes the negotiation.
        Assert.Empty(commerce.Negotiations);
    }

    [Fact]
    public void ADealerBreaksOffAfterTooManyLowOffers()
    {
        var service = runtime.EnsureServiceReady(commerce, rpg, Shop, ArenaServiceFamilyV01.EquipmentStore, 100);
        var stock = service.Stock.First(entry => entry.Item.ItemDefinitionId == "weapon-10");
        runtime.BeginNegotiation(commerce, rpg, "N1", Shop, ArenaCommerceTransactionKindV01.Buy, stock.UnitPrice, stock.StockEntryId);
        // Select is lazy and TakeWhile stops at the first Rejected, so no offer is submitted after
        // the dealer breaks off. Every offer before that point must have been countered.
        var dispositions = Enumerable.Range(0, 3).Select(_ => runtime.SubmitNegotiationOffer(commerce, rpg, "N1", 1).Disposition)
            .TakeWhile(disposition => disposition != ArenaP27NegotiationDisposition.Rejected).ToList();
        Assert.All(dispositions, disposition => Assert.Equal(ArenaP27NegotiationDisposition.Counteroffered, disposition));
        // The break-off removes the session, so a later commit that names it gets
        // NEGOTIATION_NOT_FOUND.
        Assert.Empty(commerce.Negotiations);
        Assert.Equal("NEGOTIATION_NOT_FOUND", Commit(ArenaCommerceTransactionKindV01.Buy, 1, stock: stock.StockEntryId, negotiation: "N1").ResultCode);
    }

    [Fact]
    public void RefusesAPurchaseWithoutEnoughGoldOrRoom()
    {
        var service = runtime.EnsureServiceReady(commerce, rpg, Shop, ArenaServiceFamilyV01.EquipmentStore, 100);
        var stock = service.Stock.First(entry => entry.Item.ItemDefinitionId == "weapon-4");
        var price = runtime.QuoteStockPurchase(stock, 1);
        // One gold short of the quote.
        SetGold((int)price - 1);
        var poor = Commit(ArenaCommerceTransactionKindV01.Buy, price, stock: stock.StockEntryId);
        // A refused buy moves nothing: no item arrives and the stock entry stays in place.
        Assert.Equal((ArenaCommerceDispositionV01.InsufficientGold, false), (poor.Disposition, poor.Committed));
        Assert.Empty(items.Inventory.Items);
        Assert.Contains(service.Stock, entry => entry.StockEntryId == stock.StockEntryId);

        SetGold(1000);
        // Forty potion instances with null condition fill the inventory. The purchase is then
        // refused even with 1000 gold, and no gold is taken.
        for (var i = 0; i < 40; i++) items.Inventory.Items.Add(Item($"potion-{i}", "potion-0", null));
        var full = Commit(ArenaCommerceTransactionKindV01.Buy, price, stock: stock.StockEntryId);
        Assert.Equal((ArenaCommerceDispositionV01.InventoryFull, "INVENTORY_FULL"), (full.Disposition, full.ResultCode));
        Assert.Equal(1000, items.Inventory.Gold);
        // A request that expects player-state version -1 is refused as stale, even though it sets
        // no price, stock or item.
        Assert.Equal(ArenaCommerceDispositionV01.StalePlayerState, runtime.Commit(commerce, items, rpg, new ArenaCommerceTransactionRequestV01
        {
            TransactionId = "old", ServiceStableId = Shop, ServiceFamily = ArenaServiceFamilyV01.EquipmentStore, ExpectedPlayerStateVersion = -1,
        }).Disposition);
    }

    [Fact]
    public void ListsAndSellsMagesGuildSpellsAndRefusesWhatCannotBeBought()
    {
        var guild = runtime.EnsureServiceReady(commerce, rpg, Guild, ArenaServiceFamilyV01.MagesGuild, 100);
        // 15 potions, one per fixture potion definition. Magic items number the venue value from
        // venue 3 upward, and there are none below 3.
        Assert.Equal(15, guild.Stock.Count(entry => entry.StockKind == ArenaCommerceStockKindV01.MagesGuildPotion));
        Assert.Equal(guild.VenueValue < 3 ? 0 : guild.VenueValue, guild.Stock.Count(entry => entry.StockKind == ArenaCommerceStockKindV01.MagesGuildMagicItem));

        // A mage sees all three fixture spells in registry order.
        var spells = runtime.AvailableMagesGuildSpells(guild, rpg);
        Assert.Equal(new[] { FireBolt, FireBall, Silence }, spells.Select(spell => spell.OriginalId));
        // 40 is twice the 20 listed for Bolt in the fixture registry; 39 is rejected because the
        // quote must match.
        Assert.Equal(40u, runtime.QuoteMagesGuildSpell(FireBolt));
        Assert.Equal(ArenaCommerceDispositionV01.Rejected, Commit(ArenaCommerceTransactionKindV01.GuildBuySpell, 39, Guild, spell: FireBolt).Disposition);
        Assert.True(Commit(ArenaCommerceTransactionKindV01.GuildBuySpell, 40, Guild, spell: FireBolt).Committed);
        // The purchase adds the spell to the spellbook and takes 40 of the 1000 gold.
        Assert.Equal(FireBolt, Assert.Single(rpg.Spellbook));
        Assert.Equal(960, items.Inventory.Gold);
        // A known spell drops out of the list, and a second purchase returns SPELL_ALREADY_KNOWN.
        Assert.DoesNotContain(runtime.AvailableMagesGuildSpells(guild, rpg), spell => spell.OriginalId == FireBolt);
        Assert.Equal("SPELL_ALREADY_KNOWN", Commit(ArenaCommerceTransactionKindV01.GuildBuySpell, 40, Guild, spell: FireBolt).ResultCode);
        // With 10 gold, Ball is refused for gold. ID 60, which the registry lacks, gives
        // SPELL_NOT_FOUND.
        SetGold(10);
        Assert.Equal(ArenaCommerceDispositionV01.InsufficientGold, Commit(ArenaCommerceTransactionKindV01.GuildBuySpell, 80, Guild, spell: FireBall).Disposition);
        Assert.Equal("SPELL_NOT_FOUND", Commit(ArenaCommerceTransactionKindV01.GuildBuySpell, 0, Guild, spell: 60).ResultCode);

        // A warrior, whose class is not spell-capable, is offered nothing by the same guild.
        rpg = Character(WarriorClass);
        Assert.Empty(runtime.AvailableMagesGuildSpells(guild, rpg));
    }

    [Fact]
    public void ResolvesTheServiceOfAServiceNpcRole()
    {
        // Smith and mage anchor roles resolve to their service families, while the bare anchor
        // name does not resolve.
        Assert.True(ArenaServiceNpcAuthorityV01.TryResolve("SMITH_SERVICE_NPC_ANCHOR", out var family));
        Assert.Equal(ArenaServiceFamilyV01.EquipmentStore, family);
        Assert.True(ArenaServiceNpcAuthorityV01.TryResolve("MAGE_SERVICE_NPC_ANCHOR", out family) && family == ArenaServiceFamilyV01.MagesGuild);
        Assert.False(ArenaServiceNpcAuthorityV01.TryResolve("SERVICE_NPC_ANCHOR", out _));
    }
}
