namespace TesArenaRemake.Foundation.P27;

/// <summary>
/// The dealer's side of a haggle, drawn once per negotiation: how far (percent of the base price)
/// the dealer will give way, and how many unacceptable offers the dealer hears before breaking off.
/// </summary>
public sealed record ArenaP27NegotiationProfile(ArenaP27ServiceMode Mode, byte FlexibilityPercent, byte Patience);

/// <summary>
/// A haggle in progress. AskingPrice is the dealer's current price and LimitPrice the furthest
/// the dealer will go (lowest when the player buys, highest when the player sells).
/// </summary>
public sealed class ArenaP27NegotiationState
{
    public ArenaP27ServiceMode Mode { get; set; }
    public uint AskingPrice { get; set; }
    public uint LimitPrice { get; set; }
    public int OffersRemaining { get; set; }
    public bool Terminal { get; set; }
}

/// <summary>TransactionPrice is the agreed price when accepted and the dealer's new price on a counteroffer.</summary>
public sealed record ArenaP27NegotiationOutcome(ArenaP27NegotiationDisposition Disposition, uint TransactionPrice, bool ConsumedRandomWord);

public sealed record ArenaP27RepairQuote(uint ChargedPrice, ushort DurationDays);

/// <summary>NextDonationTimestamp is the world time from which the next blessing counts.</summary>
public sealed record ArenaP27TempleBlessingOutcome(bool AppliesEffect, uint NextDonationTimestamp, ushort NextDonationAmount, ushort HitThresholdIncrement);

/// <summary>
/// Prices, times and haggling of the shops, inns, temples and mages guilds. World times are in
/// minutes, as the building access policy counts them, and wrap at 2^32; a time counts as reached
/// when the wrapped difference is not negative.
/// </summary>
public static class ArenaP27ServiceAuthorityV01
{
    private const uint MinutesPerDay = ArenaBuildingAccessPolicyRuntimeV01.MinutesPerDay;
    /// <summary>Nightly rates of the inn's rooms, by room index.</summary>
    private static readonly uint[] InnRoomBaseRates = [10, 20, 35];

    /// <summary>Stock is generated anew once a new day has begun since the last generation.</summary>
    public static bool ShouldRefreshEquipmentShop(uint worldTime, uint stockRefreshTimestamp) =>
        worldTime / MinutesPerDay != stockRefreshTimestamp / MinutesPerDay;

    /// <summary>
    /// The quality of a shop or guild, 1..19, from two random words read as two ten-sided dice.
    /// Stock and spells are offered up to this level.
    /// </summary>
    public static byte GenerateOrdinaryServiceVenueValue(ushort firstWord, ushort secondWord) =>
        (byte)(1 + firstWord % 10 + secondWord % 10);

    /// <summary>
    /// Flexibility is a fifth of the player's personality percent, plus 0..10 from the first
    /// word, less a quarter of the venue value, kept within 0..50. Patience is 1..3 offers from
    /// the second word.
    /// </summary>
    public static ArenaP27NegotiationProfile GenerateNegotiationProfile(ArenaP27ServiceMode mode, byte venueValue, byte personalityPercent, ushort firstWord, ushort secondWord)
    {
        var flexibility = Math.Clamp(personalityPercent / 5 + firstWord % 11 - venueValue / 4, 0, 50);
        return new ArenaP27NegotiationProfile(mode, (byte)flexibility, (byte)(1 + secondWord % 3));
    }

    public static ArenaP27NegotiationState BeginNegotiation(ArenaP27ServiceMode mode, uint basePrice, ArenaP27NegotiationProfile profile)
    {
        if (profile.Mode != mode) throw new InvalidOperationException("NEGOTIATION_PROFILE_MODE_MISMATCH");
        var give = (uint)((ulong)basePrice * profile.FlexibilityPercent / 100);
        return new ArenaP27NegotiationState
        {
            Mode = mode,
            AskingPrice = basePrice,
            LimitPrice = mode == ArenaP27ServiceMode.InventorySale ? checked(basePrice + give) : basePrice - give,
            OffersRemaining = profile.Patience,
        };
    }

    /// <summary>
    /// An offer at or beyond the dealer's asking price is accepted at the offer. One past the
    /// dealer's limit costs patience and is countered with the same price, or rejected when
    /// patience runs out. In between, the reaction word decides: the dealer accepts when the word,
    /// reduced modulo the span from asking price to limit plus one, is at least the amount given
    /// way; otherwise the dealer meets the player halfway, at the cost of one offer.
    /// </summary>
    public static ArenaP27NegotiationOutcome SubmitNegotiationOffer(ArenaP27NegotiationState state, ushort displayedOffer, ushort reactionWord)
    {
        if (state.Terminal) throw new InvalidOperationException("NEGOTIATION_ALREADY_TERMINAL");
        var sale = state.Mode == ArenaP27ServiceMode.InventorySale;
        // Distances measured in the player's favour: how far the offer asks the dealer to give way.
        long give = sale ? (long)displayedOffer - state.AskingPrice : (long)state.AskingPrice - displayedOffer;
        long span = sale ? (long)state.LimitPrice - state.AskingPrice : (long)state.AskingPrice - state.LimitPrice;
        if (give <= 0) return Accept(state, displayedOffer, false);
        if (give > span) return Counter(state, state.AskingPrice, false);
        if (reactionWord % (span + 1) >= give) return Accept(state, displayedOffer, true);
        var halfway = sale ? state.AskingPrice + (uint)(give / 2) : state.AskingPrice - (uint)(give / 2);
        return Counter(state, halfway, true);
    }

    public static ArenaP27NegotiationOutcome CancelNegotiation(ArenaP27NegotiationState state)
    {
        state.Terminal = true;
        return new ArenaP27NegotiationOutcome(ArenaP27NegotiationDisposition.Cancelled, 0, false);
    }

    private static ArenaP27NegotiationOutcome Accept(ArenaP27NegotiationState state, uint price, bool consumed)
    {
        state.Terminal = true;
        return new ArenaP27NegotiationOutcome(ArenaP27NegotiationDisposition.Accepted, price, consumed);
    }

    private static ArenaP27NegotiationOutcome Counter(ArenaP27NegotiationState state, uint asking, bool consumed)
    {
        if (--state.OffersRemaining <= 0)
        {
            state.Terminal = true;
            return new ArenaP27NegotiationOutcome(ArenaP27NegotiationDisposition.Rejected, 0, consumed);
        }
        state.AskingPrice = asking;
        return new ArenaP27NegotiationOutcome(ArenaP27NegotiationDisposition.Counteroffered, asking, consumed);
    }

    /// <summary>The value in proportion to the condition left: value 400 at 50 of 100 gives 200.</summary>
    public static uint ComputeOrdinaryEquipmentSaleBasePrice(ushort currentCondition, ushort maximumCondition, uint value)
    {
        if (maximumCondition == 0) throw new InvalidOperationException("SALE_CONDITION_AUTHORITY_REQUIRED");
        return (uint)((ulong)value * Math.Min(currentCondition, maximumCondition) / maximumCondition);
    }

    /// <summary>One gold per missing condition point, and one day per started 1000 points.</summary>
    public static ArenaP27RepairQuote ComputeEquipmentRepairQuote(uint missingCondition) =>
        new(missingCondition, checked((ushort)((missingCondition + 999UL) / 1000)));

    public static uint ComputeRepairCompletionTime(uint worldTime, ushort durationDays) => unchecked(worldTime + durationDays * MinutesPerDay);

    public static uint RequireInnRoomBaseRate(int roomIndex) =>
        roomIndex >= 0 && roomIndex < InnRoomBaseRates.Length ? InnRoomBaseRates[roomIndex] : throw new InvalidOperationException("INN_ROOM_INDEX_INVALID");

    public static uint ComputeInnRoomExpiry(uint worldTime, ushort durationDays) => unchecked(worldTime + durationDays * MinutesPerDay);

    /// <summary>Ten gold per display level.</summary>
    public static uint ComputeTempleHealingBasePrice(byte storedLevel) => 10u * (storedLevel + 1u);

    /// <summary>Per status in the mask (bits 0..2): a quarter of maximum health plus the healing price.</summary>
    public static uint ComputeTempleCurePrice(byte storedLevel, ushort maximumHealth, byte cureMask) =>
        (uint)System.Numerics.BitOperations.PopCount(cureMask & 7u) * (maximumHealth / 4u + ComputeTempleHealingBasePrice(storedLevel));

    /// <summary>The smallest blessing donation: fifty gold per display level.</summary>
    public static uint ComputeTempleSecondaryBasePrice(byte storedLevel) => 50u * (storedLevel + 1u);

    /// <summary>
    /// A donation of at least the minimum blesses once the time set by the last blessing is
    /// reached; the blessing then adds one hit-threshold point per whole minimum donated and the
    /// next one counts a day later. A donation before that time is kept without effect.
    /// </summary>
    public static ArenaP27TempleBlessingOutcome EvaluateTempleBlessing(uint worldTime, uint lastDonationTimestamp, ushort donation, ushort minimum)
    {
        if (minimum == 0 || donation < minimum || unchecked((int)(worldTime - lastDonationTimestamp)) < 0)
            return new ArenaP27TempleBlessingOutcome(false, lastDonationTimestamp, donation, 0);
        return new ArenaP27TempleBlessingOutcome(true, unchecked(worldTime + MinutesPerDay), donation, (ushort)(donation / minimum));
    }

    /// <summary>Two gold per stored spell point, as the spellmaker charges for a new spell.</summary>
    public static uint ComputeMagesGuildSpellBasePrice(ushort storedPointCost) => 2u * storedPointCost;
}
