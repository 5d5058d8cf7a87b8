/*
 * Declares spell effect results; Applied is zero, so an unset result reads as applied.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.RpgSystems;

public enum ArenaEffectResolutionV01
{
    Applied,
    RejectedSilenced,
    RejectedNoMagicka,
    RejectedInvalidTarget,
    RejectedImmune,
    Resisted,
    Reflected,
    Absorbed,
    FailClosedPendingAuthority
}
