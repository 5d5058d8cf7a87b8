/*
 * Declares world-location and map-lifecycle enums; members number from zero in declaration order.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaWorldLocationClassV02 { CityState, Town, Village, DungeonOrSpecial }
public enum ArenaWorldLocationDispositionV02 { SourceActiveRequired, SourceUnusedWithAuthority }
public enum ArenaProductionMapLifecycleV01 { Unloaded, Validating, LoadingPresentation, ApplyingPersistentState, Active, Unloading, Failed }
/// <summary>
/// Allowed is zero, so a default access code permits travel.
/// </summary>
public enum ArenaWorldMapAccessCodeV02 { Allowed, DeniedFromHere, DeniedHostileNearby, DeniedOnBoat }
