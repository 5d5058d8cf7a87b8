// The character runtime imports this namespace; the RPG generator itself is
// RpgSystems.ArenaRpgRngV01, which every RPG, loot and commerce caller names.
namespace TesArenaRemake.Foundation.Rng;
