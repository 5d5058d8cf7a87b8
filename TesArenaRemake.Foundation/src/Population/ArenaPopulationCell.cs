/*
 * Two plain mutable coordinate holders, integer X/Y for a population cell and fractional X/Y
 * within one.
 */
using System.Collections.ObjectModel; using System.Globalization; using System.Runtime.CompilerServices;

namespace TesArenaRemake.Foundation.Population;

public sealed class ArenaPopulationCell { public int X { get; set; } public int Y { get; set; } }
public sealed class ArenaPopulationSubcell { public float X { get; set; } public float Y { get; set; } }
