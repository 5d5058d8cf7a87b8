/*
 * Declares service, negotiation, transaction and legal-state enums, all stored as single bytes
 * with explicit values.
 */
namespace TesArenaRemake.Foundation.P27;

/// <summary>
/// Numbering starts at 1, so default(ArenaP27ServiceMode), zero, names no mode and can mark an
/// unset value.
/// </summary>
public enum ArenaP27ServiceMode : byte
{
    EquipmentPurchase = 1,
    MagesGuildItemPurchase = 2,
    TavernRoom = 3,
    InventorySale = 4
}

public enum ArenaP27NegotiationDisposition : byte
{
    AskPresented = 0,
    Accepted = 1,
    Counteroffered = 2,
    Rejected = 3,
    Cancelled = 4
}

public enum ArenaP27TransactionDisposition : byte
{
    Committed = 0,
    Cancelled = 1,
    InsufficientGold = 2,
    Rejected = 3,
    Invalid = 4
}

public enum ArenaP27LegalStateDisposition : byte
{
    GuardResponseAdmissionOnly = 0,
    NoDedicatedLegalStateProven = 1
}
