/*
 * Builds and checks the identifiers for one transition tile. A home province index (0–7) and a
 * source selector (0–31) are packed into one byte-sized selector, and the same pair is formatted
 * into location, map and arrival-anchor ids. The unpack helpers reject packed values outside 0–255
 * before splitting them, so packing and unpacking round-trip for every valid pair.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// R37 identity contract for the one exact starting-dungeon GATE.IMG tile at
/// START.MIF local (46,48) and its START.INF transition selector.
///
/// This does not create a proven source map, clock, body, camera, renderer,
/// save format, or gameplay log. It publishes stable identities for
/// home-derived synthetic destinations.
/// </summary>
public static class ArenaStartingDungeonShiftGateIdentityV01
{
    public const string TransitionId = "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48";
    public const string DestinationAlgorithmId =
        "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01";
    public const string SourceVisual = "GATE.IMG";
    public const string SourceMap = "START.MIF";
    public const string SourceInfo = "START.INF";
    public const string SteamCopyProtectionDisposition = "NOT_PRESENT_STEAM_1_07";

    /// <summary>
    /// Puts the province in bits 5–7 and the selector in bits 0–4. For example, province 3 and
    /// selector 9 give (3 &lt;&lt; 5) | 9 = 105. The uint casts make negative inputs fail the range
    /// checks as well.
    /// </summary>
    public static int PackDestinationSelector(int homeProvinceIndex, int sourceSelector)
    {
        if ((uint)homeProvinceIndex >= 8u)
        {
            throw new ArgumentOutOfRangeException(nameof(homeProvinceIndex));
        }

        if ((uint)sourceSelector >= 32u)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceSelector));
        }

        return (homeProvinceIndex << 5) | sourceSelector;
    }

    /// <summary>
    /// Recovers the top three bits, so 105 &gt;&gt; 5 gives province 3.
    /// </summary>
    public static int HomeProvinceFromPackedSelector(int packedSelector)
        => ValidatePackedSelector(packedSelector) >> 5;

    /// <summary>
    /// Masks the low five bits, so 105 &amp; 31 gives selector 9.
    /// </summary>
    public static int SourceSlotFromPackedSelector(int packedSelector)
        => ValidatePackedSelector(packedSelector) & 31;

    public static string LocationId(int homeProvinceIndex, int sourceSelector)
    {
        // The discarded pack call runs the same range checks, so an id is only built for a
        // packable pair. D2 then formats 3 and 9 as P03-S09.
        _ = PackDestinationSelector(homeProvinceIndex, sourceSelector);
        return $"ARENA-LOCATION-P{homeProvinceIndex:D2}-S{sourceSelector:D2}";
    }

    public static string MapId(int homeProvinceIndex, int sourceSelector)
    {
        _ = PackDestinationSelector(homeProvinceIndex, sourceSelector);
        return $"ARENA-MAP-LOCATION-P{homeProvinceIndex:D2}-S{sourceSelector:D2}";
    }

    /// <summary>
    /// Validation comes through MapId, so invalid pairs throw here too.
    /// </summary>
    public static string ArrivalAnchorId(int homeProvinceIndex, int sourceSelector)
        => MapId(homeProvinceIndex, sourceSelector) + ":arrival:WORLD_TRAVEL";

    private static int ValidatePackedSelector(int packedSelector)
    {
        // Rejects any value wider than eight bits; the uint cast catches negatives in the same
        // test.
        if ((uint)packedSelector >= 256u)
        {
            throw new ArgumentOutOfRangeException(nameof(packedSelector));
        }

        return packedSelector;
    }
}
