/*
 * Enums for how an automap cell is drawn and the results of a reveal request.
 */
namespace TesArenaRemake.Foundation;
public enum ArenaAutomapCellVisualV02 { Walkable, Wall, Water, Raised, DoorClosed, DoorOpen, Transition }
public enum ArenaAutomapRevealStatusV02 { Revealed, AlreadyRevealed, Nontraversable, OutsideTopology }
