/*
 * Holds a compiled registry of level-transition markers for fixed maps and checks it as a whole
 * before use. Validate runs its checks in order: fixed identity strings and hashes, then declared
 * counts against the compiler's expected constants, then per-map summaries summed against the
 * registry totals, then uniqueness of marker and transition ids, then each marker's shape, and
 * finally reciprocal pairing and the one-way marker. Failed checks throw InvalidDataException with
 * a message that names the stage. Nothing is mutated, so Validate can be called more than once.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// The count fields are totals that the Maps and Markers lists must reconcile with. Nothing
/// enforces that agreement until Validate is called.
/// </summary>
public sealed record ArenaFixedMapLevelTransitionRuntimeRegistryV01(
    string Schema,
    string Result,
    string CompilerId,
    string GlobalBsaSha256,
    string OriginalExecutableSha256,
    string SpecialWallConsumerPhysicalOffset,
    string ForwardWallLookupPhysicalOffset,
    string ActivationContract,
    int HeadingDelta512,
    int BindingCount,
    int MapCount,
    int LevelCount,
    int SourceMarkerCount,
    int ValidTransitionCount,
    int BoundaryBlockedCount,
    int ReciprocalPairCount,
    int SourceValidOneWayCount,
    IReadOnlyList<ArenaFixedMapLevelTransitionRuntimeMapV01> Maps,
    IReadOnlyList<ArenaFixedMapLevelTransitionRuntimeMarkerV01> Markers)
{
    public void Validate()
    {
        // The global hash is only checked for shape (64 hex characters). The executable hash, both
        // offsets and the activation contract must equal exact literals, and HeadingDelta512 must
        // match the compiler's source constant.
        if (Schema != "ARENA_FIXED_MAP_LEVEL_TRANSITION_RUNTIME_REGISTRY_V01" ||
            Result != "PASS" ||
            CompilerId != "ARENA_FIXED_MAP_LEVEL_TRANSITION_COMPILER_V01" ||
            GlobalBsaSha256.Length != 64 || !GlobalBsaSha256.All(Uri.IsHexDigit) ||
            OriginalExecutableSha256 != "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3" ||
            SpecialWallConsumerPhysicalOffset != "0x1F76F" ||
            ForwardWallLookupPhysicalOffset != "0x0FDAA" ||
            ActivationContract != "ATTEMPT_FORWARD_MOVEMENT_INTO_FACED_SPECIAL_MAP1_WALL" ||
            HeadingDelta512 != ArenaFixedMapLevelTransitionCompilerV01.SourceHeadingDelta512)
        {
            throw new InvalidDataException("Fixed-map runtime transition registry identity is invalid.");
        }
        // Declared counts must equal the compiler's expected constants, and the list lengths must
        // equal the declared map and marker counts. Later stages rely on this when they compare
        // sums against these fields.
        if (BindingCount != ArenaWorldDungeonLocationCompilerV01.FixedStoryCount || MapCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedMapCount || LevelCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedLevelCount ||
            SourceMarkerCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedSourceMarkerCount || ValidTransitionCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedValidTransitionCount ||
            BoundaryBlockedCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedBoundaryBlockedCount || ReciprocalPairCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedReciprocalPairCount ||
            SourceValidOneWayCount != ArenaFixedMapLevelTransitionCompilerV01.ExpectedSourceValidOneWayCount || Maps.Count != MapCount || Markers.Count != SourceMarkerCount)
        {
            throw new InvalidDataException("Fixed-map runtime transition registry denominator is invalid.");
        }
        // Every map needs a distinct map id and a distinct location id. Reciprocal transitions are
        // counted per marker, so each pair adds two to the map sums, which is why the total is
        // compared against ReciprocalPairCount * 2.
        if (Maps.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != MapCount ||
            Maps.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != MapCount ||
            Maps.Sum(value => value.LevelCount) != LevelCount ||
            Maps.Sum(value => value.SourceMarkerCount) != SourceMarkerCount ||
            Maps.Sum(value => value.ValidTransitionCount) != ValidTransitionCount ||
            Maps.Sum(value => value.BoundaryBlockedCount) != BoundaryBlockedCount ||
            Maps.Sum(value => value.ReciprocalTransitionCount) != ReciprocalPairCount * 2 ||
            Maps.Sum(value => value.SourceValidOneWayCount) != SourceValidOneWayCount)
        {
            throw new InvalidDataException("Fixed-map runtime transition map summaries do not reconcile.");
        }
        // Only valid markers carry transition ids. Boundary markers must have empty ones, so they
        // are filtered out before the distinct count.
        if (Markers.Select(value => value.SourceMarkerId).Distinct(StringComparer.Ordinal).Count() != SourceMarkerCount ||
            Markers.Where(value => value.Disposition == "VALID_LEVEL_CHANGE")
                .Select(value => value.TransitionId).Distinct(StringComparer.Ordinal).Count() != ValidTransitionCount)
        {
            throw new InvalidDataException("Fixed-map runtime transition identities are not unique.");
        }
        foreach (var marker in Markers)
        {
            // Map ids are unique by the earlier check, so Single fails only when a marker names a
            // map that is not in Maps.
            var map = Maps.Single(value => value.MapId == marker.MapId);
            // For example, LevelUp on level 0 gives -1, and LevelDown on the last level gives
            // LevelCount. Both are out of range and take the boundary branch below.
            var destinationLevel = marker.Kind == "LevelUp"
                ? marker.LevelIndex - 1 : marker.LevelIndex + 1;
            if (marker.Kind is not "LevelUp" and not "LevelDown" ||
                marker.TargetLevelIndex != destinationLevel ||
                marker.LevelIndex < 0 || marker.LevelIndex >= map.LevelCount ||
                marker.NumericMifSha256.Length != 64 ||
                !marker.NumericMifSha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Fixed-map runtime transition source marker is invalid.");
            }
            // The approach cell's offset from the marker is passed through the compiler's helper,
            // and the result must equal the recorded cardinal direction.
            var approach = ArenaFixedMapLevelTransitionCompilerV01.CardinalDirection(
                marker.SourceApproachX - marker.X, marker.SourceApproachY - marker.Y);
            if (marker.SourceApproachDirection != approach)
            {
                throw new InvalidDataException("Fixed-map runtime transition source approach is invalid.");
            }
            if (destinationLevel >= 0 && destinationLevel < map.LevelCount)
            {
                // For example, map m, level 2, LevelDown at X 5, Y 7 yields transition
                // m:L002:transition:level-down:05:07 and destination m:L003:cell:05:07. The
                // destination keeps the same X and Y.
                var kind = marker.Kind == "LevelUp" ? "LEVEL_UP" : "LEVEL_DOWN";
                var transition = $"{marker.MapId}:L{marker.LevelIndex:D3}:transition:" +
                    $"{kind.ToLowerInvariant().Replace('_', '-')}:{marker.X:D2}:{marker.Y:D2}";
                var destination = $"{marker.MapId}:L{destinationLevel:D3}:cell:{marker.X:D2}:{marker.Y:D2}";
                if (marker.Disposition != "VALID_LEVEL_CHANGE" ||
                    marker.TransitionId != transition ||
                    marker.DestinationId != destination ||
                    marker.ActivationPolicy != "FORWARD_COLLISION_SPECIAL_WALL" ||
                    marker.HeadingDelta512 != ArenaFixedMapLevelTransitionCompilerV01.SourceHeadingDelta512 ||
                    marker.ReciprocityPolicy is not "RECIPROCAL_MARKER_REQUIRED" and not "SOURCE_VALID_ONE_WAY")
                {
                    throw new InvalidDataException("Fixed-map valid runtime transition is invalid.");
                }
            }
            else if (marker.Disposition != "BOUNDARY_BLOCKED_BY_EXECUTABLE_RANGE_CHECK" ||
                marker.TransitionId.Length != 0 || marker.DestinationId.Length != 0 ||
                marker.ActivationPolicy != "NOT_RUNTIME_BOUND" || marker.HeadingDelta512 != 0 ||
                marker.ReciprocityPolicy != "NOT_APPLICABLE_BOUNDARY_BLOCKED" ||
                marker.ReciprocalSourceMarkerId.Length != 0)
            {
                throw new InvalidDataException("Fixed-map boundary marker must remain blocked source geometry.");
            }
        }
        // Only valid markers can reach this set, because boundary markers were forced to a
        // different reciprocity policy above.
        var reciprocal = Markers.Where(
            value => value.ReciprocityPolicy == "RECIPROCAL_MARKER_REQUIRED").ToArray();
        foreach (var marker in reciprocal)
        {
            // Source marker ids are unique by the earlier check, so a lookup either finds the
            // partner or throws here. Partners must point at each other, share map and cell, and
            // swap source and target levels.
            var pair = Markers.SingleOrDefault(value => value.SourceMarkerId == marker.ReciprocalSourceMarkerId) ??
                throw new InvalidDataException("Fixed-map reciprocal transition source marker is missing.");
            if (pair.ReciprocalSourceMarkerId != marker.SourceMarkerId || pair.MapId != marker.MapId ||
                pair.LevelIndex != marker.TargetLevelIndex || pair.TargetLevelIndex != marker.LevelIndex ||
                pair.X != marker.X || pair.Y != marker.Y)
            {
                throw new InvalidDataException("Fixed-map reciprocal transition pair is invalid.");
            }
        }
        var oneWay = Markers.Where(
            value => value.ReciprocityPolicy == "SOURCE_VALID_ONE_WAY").ToArray();
        // Single requires exactly one one-way marker. That marker must come from SKEEP.MIF and
        // must reference no partner.
        if (reciprocal.Length != ReciprocalPairCount * 2 || oneWay.Length != SourceValidOneWayCount ||
            oneWay.Single().SemanticMifName != "SKEEP.MIF" || oneWay.Single().ReciprocalSourceMarkerId.Length != 0)
        {
            throw new InvalidDataException("Fixed-map source-valid one-way transition identity is invalid.");
        }
    }
}
