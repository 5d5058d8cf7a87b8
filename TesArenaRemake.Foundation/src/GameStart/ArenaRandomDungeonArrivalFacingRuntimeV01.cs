namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Original-source policy for random-dungeon arrival at an incoming connector.
/// </summary>
public static class ArenaRandomDungeonArrivalFacingRuntimeV01
{
    public const string RandomDungeonMapFamily = "RANDOM_DUNGEON_INSTANCE";
    /// <summary>
    /// Matched case-sensitively at the end of the arrival anchor id.
    /// </summary>
    public const string WorldTravelArrivalSuffix = ":arrival:WORLD_TRAVEL";
    public const string OriginalProgramSha256 =
        "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const int LivePlayerHeadingDataOffset = 0xC3DA;
    public const int CapturedPlayerHeadingDataOffset = 0x614;
    public const string CaptureFunction = "FUN_317b_04dc";
    public const string RestoreFunction = "FUN_317b_0084";
    public const string Authority =
        "ACD.UNPACKED.EXE:FUN_317B_04DC DS:C3DA_TO_DS:0614;" +
        "FUN_317B_0084 DS:0614_TO_DS:C3DA;" +
        "FUN_1000_28BC_NO_HEADING_WRITE";
    public const string PlayerStartCertification =
        "PASS_POSITION_SESSION_HEADING_CAPTURE_RESTORE";
    public const string ArrivalDisposition =
        "SOURCE_NEAREST_WALKABLE_CELL_TO_INCOMING_CONNECTOR_WITH_SESSION_HEADING_CAPTURE_RESTORE";

    /// <summary>
    /// Only an actual random-dungeon world-travel arrival has a source heading
    /// to preserve.
    /// </summary>
    public static bool RequiresIncomingHeadingPreservation(
        string mapFamily,
        string arrivalAnchorId,
        bool placePlayerAtArrival)
    {
        // All four conditions must hold. A blank anchor id or a different map family never
        // qualifies.
        return placePlayerAtArrival
            && string.Equals(mapFamily, RandomDungeonMapFamily, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arrivalAnchorId)
            && arrivalAnchorId.EndsWith(WorldTravelArrivalSuffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// The source exact heading is eight direction classes multiplied by 64.
    /// Preservation rejects unknown runtime input instead of normalizing it into
    /// an invented compass state.
    /// </summary>
    public static int ResolveRequiredIncomingHeading(
        string mapFamily,
        string arrivalAnchorId,
        bool placePlayerAtArrival,
        int incomingHeading)
    {
        // Throws instead of returning a default, so callers must check
        // RequiresIncomingHeadingPreservation first.
        if (!RequiresIncomingHeadingPreservation(
                mapFamily,
                arrivalAnchorId,
                placePlayerAtArrival))
        {
            throw new InvalidOperationException(
                "RANDOM_DUNGEON_INCOMING_HEADING_POLICY_NOT_APPLICABLE");
        }

        // Eight classes times 64 gives 512 headings, 0..511. Out-of-range values such as 512 or -1
        // are rejected, not wrapped.
        if (incomingHeading is < 0 or > 511)
        {
            throw new InvalidOperationException(
                "RANDOM_DUNGEON_INCOMING_HEADING_OUTSIDE_SOURCE_DOMAIN");
        }

        return incomingHeading;
    }
}
