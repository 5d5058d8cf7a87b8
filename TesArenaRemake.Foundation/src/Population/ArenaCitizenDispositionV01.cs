/*
 * Declares a byte-sized citizen state enum; Alive is the default.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.Population;

public enum ArenaCitizenDispositionV01 : byte
{
    Alive,
    Fleeing,
    Corpse
}
