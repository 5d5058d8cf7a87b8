/*
 * Enums for world-map location status, settlement class, access results and the production map's
 * lifecycle.
 */
using System.Collections.Generic; using System.Linq;
namespace TesArenaRemake.Foundation.GameStart;
public enum ArenaWorldLocationDispositionV02 { SourceActiveRequired, SourceUnusedWithAuthority }
public enum ArenaWorldLocationClassV02 { CityState, Town, Village, DungeonOrSpecial }
public enum ArenaWorldMapAccessCodeV02 { Allowed, DeniedFromHere, DeniedHostileNearby, DeniedOnBoat }
/// <summary>
/// The declared order is Unloaded, Validating, LoadingPresentation, ApplyingPersistentState,
/// Active, Unloading, Failed, with values 0 to 6.
/// </summary>
public enum ArenaProductionMapLifecycleV01 { Unloaded, Validating, LoadingPresentation, ApplyingPersistentState, Active, Unloading, Failed }
