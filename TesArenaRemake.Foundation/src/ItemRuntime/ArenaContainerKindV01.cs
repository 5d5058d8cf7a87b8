/*
 * Declares container kinds; Chest, the zero member, is the default.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.ItemRuntime;

public enum ArenaContainerKindV01 { Chest, Crate, FixedContainer, Corpse, EnemyCorpse, Scripted }
