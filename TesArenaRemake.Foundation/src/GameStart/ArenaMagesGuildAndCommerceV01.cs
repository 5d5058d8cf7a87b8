/*
 * Declares commerce vocabulary as four enums; each enum's members number from zero in the order
 * written, so adding members anywhere but the end shifts later values.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaServiceFamilyV01 { EquipmentStore, Inn, Temple, MagesGuild, NonCommercial }
public enum ArenaCommerceStockKindV01 { Unspecified, Equipment, MagesGuildPotion, MagesGuildMagicItem }
public enum ArenaCommerceTransactionKindV01 { Buy, Sell, BeginRepair, RetrieveRepair, InnRoom, TempleHeal, TempleCure, TempleBless, GuildIdentify, GuildBuySpell, GuildCreateSpell }
/// <summary>
/// Committed is the zero member, so a default or unset disposition reads as a committed
/// transaction.
/// </summary>
public enum ArenaCommerceDispositionV01 { Committed, Duplicate, Cancelled, Rejected, InsufficientGold, InventoryFull, StalePlayerState, StaleServiceState, InvalidItem, InvalidService, NotReady, AuthorityPendingFailClosed }
