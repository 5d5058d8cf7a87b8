/*
 * Declares loot status and zone enums; Accepted and Generic are the defaults.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.ItemRuntime;

public enum ArenaLootAuthorityStatusV01 { Accepted, FixedOnly, UnresolvedFailClosed }
public enum ArenaSourceLootZoneKindV01 { Generic, Palace, Noble, Dungeon, CryptTower }
