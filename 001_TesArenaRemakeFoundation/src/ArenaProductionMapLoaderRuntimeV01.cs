/*
 * Checks that a normalized map package, its manifest, a load request and the world state all
 * agree, then works out one arrival position and returns a load plan stamped with a SHA-256
 * identity. Prepare runs the checks in a fixed order: world, package against manifest, coordinate
 * contract, request identity, generation ids and hash format. Only then does it resolve the
 * arrival point, check the transition suppression and reconcile the request with any saved state
 * for the map. IdentityPlan builds both the plan that saved state is checked against and the plan
 * that is returned, so both carry the same identity hash.
 */
using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Validates a whole normalized package and prepares its one authoritative
/// level/cell arrival basis.
/// </summary>
public static class ArenaProductionMapLoaderRuntimeV01
{
    /// <summary>
    /// This is the first value hashed into every plan identity and is stored in each plan, so
    /// changing it changes every identity this loader produces.
    /// </summary>
    public const string LoaderId = "ARENA_PRODUCTION_MAP_LOADER_V01";

    /// <summary>
    /// Every failure throws InvalidOperationException with a code string as its message, apart from
    /// null arguments. The world is only read, through Validate and a lookup in Maps.
    /// </summary>
    public static ArenaProductionMapLoadPlanV01 Prepare(
        ArenaNormalizedMapPackage package,
        ArenaMapPackageManifestV01 manifest,
        ArenaProductionMapLoadRequestV01 request,
        ArenaWorldRuntimeStateV01 world)
    {
        if (package is null)
        {
            throw new ArgumentNullException(nameof(package));
        }

        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (world is null)
        {
            throw new ArgumentNullException(nameof(world));
        }

        world.Validate();
        ValidatePackageManifest(package, manifest);
        ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(
            package.CoordinateSystem.ArenaUnitsPerCell,
            package.CoordinateSystem.Origin,
            package.CoordinateSystem.XAxis,
            package.CoordinateSystem.YAxis);
        // MapId must match both the package and the manifest, but LocationId is only compared with
        // the manifest.
        if (!string.Equals(request.MapId, package.Identity.MapId, StringComparison.Ordinal) ||
            !string.Equals(request.MapId, manifest.MapId, StringComparison.Ordinal) ||
            !string.Equals(request.LocationId, manifest.LocationId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("MAP_LOAD_REQUEST_IDENTITY_MISMATCH");
        }

        // All three generation ids must be positive, so zero counts as missing.
        if (request.GameSessionGenerationId <= 0 ||
            request.WorldGenerationId <= 0 ||
            request.MapGenerationId <= 0)
        {
            throw new InvalidOperationException("MAP_LOAD_GENERATION_ID_REQUIRED");
        }

        // Only the format of the digest is checked here; nothing in this method hashes the package
        // to compare against it.
        if (!IsSha256(request.PackageSha256))
        {
            throw new InvalidOperationException("MAP_PACKAGE_SHA256_REQUIRED");
        }

        // SingleOrDefault also throws if two levels share the requested id, so duplicate level ids
        // cannot pass silently.
        ArenaNormalizedLevel level = package.Levels
            .SingleOrDefault(value => string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("MAP_LOAD_LEVEL_NOT_FOUND");
        // Anchors of all seven kinds are gathered, keeping only those on the requested level, so a
        // named arrival anchor can have any role.
        var clues = AllAnchors(package)
            .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal))
            .ToArray();
        string arrivalId;
        ArenaMapPositionV01 arrivalPoint;
        // There are three arrival modes: an explicit point named by its cell id, the level's
        // single PLAYER_START anchor when no id is given, or a named anchor.
        if (request.ExplicitArrivalPoint is { } explicitArrival)
        {
            if (string.IsNullOrWhiteSpace(request.ArrivalAnchorId))
            {
                throw new InvalidOperationException("MAP_LOAD_EXPLICIT_ARRIVAL_ID_REQUIRED");
            }

            // The whole-cell and inside-cell parts are derived separately from the same Arena-unit
            // coordinate; the range 0 to 127 for the subcell part is enforced below.
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(explicitArrival.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(explicitArrival.Y);
            int subcellX = ArenaCoordinateBridgeV01.ArenaUnitsToSubcellUnits(explicitArrival.X);
            int subcellY = ArenaCoordinateBridgeV01.ArenaUnitsToSubcellUnits(explicitArrival.Y);
            ArenaNormalizedCell arrivalCell = package.CellRegistry
                .SingleOrDefault(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) && value.X == cellX && value.Y == cellY)
                ?? throw new InvalidOperationException("MAP_LOAD_EXPLICIT_ARRIVAL_CELL_NOT_FOUND");
            // The given id must be the containing cell's CellId, and the point must be
            // non-negative. The cell must not be solid and must be walkable either freely or once
            // a door opens.
            if (!string.Equals(request.ArrivalAnchorId, arrivalCell.CellId, StringComparison.Ordinal) ||
                explicitArrival.X < 0 || explicitArrival.Y < 0 ||
                subcellX < 0 || subcellX >= 128 ||
                subcellY < 0 || subcellY >= 128 ||
                arrivalCell.Solid || (!arrivalCell.WalkableWithoutDoors && !arrivalCell.WalkableWhenDoorOpen))
            {
                throw new InvalidOperationException("MAP_LOAD_EXPLICIT_ARRIVAL_INVALID");
            }

            arrivalId = arrivalCell.CellId;
            arrivalPoint = explicitArrival;
        }
        else if (string.IsNullOrWhiteSpace(request.ArrivalAnchorId))
        {
            // Role is compared exactly, and anything other than one match fails, whether there are
            // zero or two starts.
            var starts = clues.Where(value => value.Role == "PLAYER_START").ToArray();
            if (starts.Length != 1)
            {
                throw new InvalidOperationException("MAP_LOAD_ARRIVAL_ANCHOR_REQUIRED");
            }

            ArenaNormalizedAnchor arrival = starts[0];
            arrivalId = arrival.AnchorId;
            arrivalPoint = Point(arrival);
        }
        else
        {
            ArenaNormalizedAnchor arrival = clues.SingleOrDefault(value => string.Equals(value.AnchorId, request.ArrivalAnchorId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("MAP_LOAD_ARRIVAL_ANCHOR_NOT_FOUND");
            arrivalId = arrival.AnchorId;
            arrivalPoint = Point(arrival);
        }
        // A null suppression is treated the same as an empty one, meaning no cell is suppressed.
        string suppression = request.SuppressTransitionCellId ?? "";
        if (suppression.Length > 0)
        {
            ArenaMapCellDestinationV01 parsed = ArenaMapTransitionDestinationRuntimeV01.ParseCell(suppression);
            // Suppression needs an explicit arrival point on the same map and level, and a level
            // transition must sit on exactly the parsed cell.
            if (request.ExplicitArrivalPoint is null ||
                !string.Equals(parsed.MapId, request.MapId, StringComparison.Ordinal) ||
                !string.Equals(parsed.LevelId, request.LevelId, StringComparison.Ordinal) ||
                !package.LevelTransitions.Any(value => string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal) && value.X == parsed.CellX && value.Y == parsed.CellY))
            {
                throw new InvalidOperationException("MAP_LOAD_TRANSITION_SUPPRESSION_INVALID");
            }
        }

        bool exists = world.Maps.TryGetValue(request.MapId, out ArenaPersistentMapStateV01? persistent);
        if (exists)
        {
            // The plan is rebuilt with exists set to true and checked against the saved state
            // before the restore flag is looked at, so an identity mismatch is reported first.
            ArenaProductionMapLoadPlanV01 expected = IdentityPlan(package, manifest, request, arrivalId, arrivalPoint, exists: true);
            persistent!.ValidateIdentity(expected);
            // Saved state plus a restore request goes on; saved state without one throws; a
            // restore request with nothing saved throws below; a fresh load with no saved state
            // goes on.
            if (!request.RestoreExistingState)
            {
                throw new InvalidOperationException("MAP_STATE_ALREADY_EXISTS_RESTORE_REQUIRED");
            }
        }
        else if (request.RestoreExistingState)
        {
            throw new InvalidOperationException("MAP_STATE_RESTORE_REQUESTED_BUT_MISSING");
        }

        return IdentityPlan(package, manifest, request, arrivalId, arrivalPoint, exists);
    }

    /// <summary>
    /// The identity hashes fourteen values joined by newlines, with numbers written through
    /// ToString. The restore and placement flags, exists and the counts are left out, so the same
    /// identity results whether or not saved state exists.
    /// </summary>
    private static ArenaProductionMapLoadPlanV01 IdentityPlan(ArenaNormalizedMapPackage package, ArenaMapPackageManifestV01 manifest, ArenaProductionMapLoadRequestV01 request, string arrivalId, ArenaMapPositionV01 arrivalPoint, bool exists)
    {
        string identity = Sha256Text(string.Join("\n", new object[]
        {
            LoaderId, manifest.CompilerId, "ARENA_MAP_PRESENTATION_COMPILER_V02", request.MapId, request.LocationId,
            request.LevelId, arrivalId, arrivalPoint.X, arrivalPoint.Y, request.SuppressTransitionCellId ?? "", request.PackageSha256,
            request.GameSessionGenerationId, request.WorldGenerationId, request.MapGenerationId
        }));
        // The structural and reference counts are copied into the plan as they stand and are not
        // part of the identity.
        return new ArenaProductionMapLoadPlanV01(LoaderId, request.MapId, request.LocationId, request.LevelId,
            arrivalId, arrivalPoint, request.SuppressTransitionCellId ?? "", request.PackageSha256,
            manifest.CompilerId, "ARENA_MAP_PRESENTATION_COMPILER_V02", manifest.MapFamily, request.GameSessionGenerationId, request.WorldGenerationId, request.MapGenerationId,
            request.RestoreExistingState, request.PlacePlayerAtArrival, exists, package.Levels.Count, package.CellRegistry.Count,
            package.DoorDescriptors.Count, manifest.PopulationReferences.Count, manifest.ContainerReferences.Count,
            manifest.FixedItemReferences.Count, manifest.LootReferences.Count, package.AutomapTopology.Count,
            package.LevelTransitions.Count, identity);
    }

    /// <summary>
    /// The anchor's cell and subcell coordinates are turned into Arena units by the coordinate
    /// bridge, so anchor arrivals use the same unit space as explicit points.
    /// </summary>
    private static ArenaMapPositionV01 Point(ArenaNormalizedAnchor arrival)
    {
        ArenaCoordinateBridgePointV01 point = ArenaCoordinateBridgeV01.CanonicalCellSubcellToArenaUnits(arrival.X, arrival.Y, arrival.SubcellX, arrival.SubcellY);
        return new ArenaMapPositionV01(point.X, point.Y);
    }

    /// <summary>
    /// Any difference in schema, compiler, map, presentation profile, raw-payload flag or state
    /// owner fails with a single mismatch code.
    /// </summary>
    private static void ValidatePackageManifest(ArenaNormalizedMapPackage package, ArenaMapPackageManifestV01 manifest)
    {
        if (!string.Equals(package.Identity.SchemaId, "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01", StringComparison.Ordinal)
            || !string.Equals(manifest.Schema, "ARENA_MAP_PACKAGE_MANIFEST_V01", StringComparison.Ordinal)
            || !string.Equals(manifest.CompilerId, "ARENA_MAP_PACKAGE_COMPILER_V02", StringComparison.Ordinal)
            || !string.Equals(manifest.MapId, package.Identity.MapId, StringComparison.Ordinal)
            || !string.Equals(manifest.PresentationProfile, "CLASSIC_ORIGINAL", StringComparison.Ordinal)
            || manifest.RawOriginalPayloadEmbedded
            || !string.Equals(manifest.PersistentStateOwner, "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_MAP_LEVEL_AND_STABLE_INSTANCE_ID", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("MAP_PACKAGE_MANIFEST_CONTRACT_MISMATCH");
        }

        // Level ids must appear in the same order in both, not just as the same set.
        if (manifest.Levels.Count != package.Levels.Count || !manifest.Levels.Select(value => value.LevelId).SequenceEqual(package.Levels.Select(value => value.LevelId), StringComparer.Ordinal))
        {
            throw new InvalidOperationException("MAP_PACKAGE_LEVEL_MANIFEST_MISMATCH");
        }

        // Each of these eight keys must appear in the manifest with an equal count; keys the
        // manifest has beyond these are not checked.
        var expectedCounts = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["levels"] = package.Levels.Count,
            ["cells"] = package.CellRegistry.Count,
            ["walls"] = package.WallDescriptors.Count,
            ["floors"] = package.FloorDescriptors.Count,
            ["ceilings"] = package.CeilingDescriptors.Count,
            ["doors"] = package.DoorDescriptors.Count,
            ["transitions"] = package.LevelTransitions.Count,
            ["automap_levels"] = package.AutomapTopology.Count,
        };
        if (expectedCounts.Any(pair => !manifest.StructuralCounts.TryGetValue(pair.Key, out int count) || count != pair.Value))
        {
            throw new InvalidOperationException("MAP_PACKAGE_STRUCTURAL_COUNT_MISMATCH");
        }

        // Uniqueness is checked across all kinds together, so a cell and a door both named "M:1"
        // collide, and a blank id also fails.
        string[] volatileIds = package.CellRegistry.Select(value => value.CellId)
            .Concat(package.DoorDescriptors.Select(value => value.DoorId))
            .Concat(package.LevelTransitions.Select(value => value.TransitionId))
            .Concat(AllAnchors(package).Select(value => value.AnchorId))
            .ToArray();
        if (volatileIds.Any(string.IsNullOrWhiteSpace) || volatileIds.Distinct(StringComparer.Ordinal).Count() != volatileIds.Length)
        {
            throw new InvalidOperationException("MAP_PACKAGE_STABLE_ID_COLLISION");
        }
        // The colon keeps map "M" from accepting "M2:x", since that id does not start with "M:".
        string mapPrefix = package.Identity.MapId + ":";
        if (volatileIds.Any(value => !value.StartsWith(mapPrefix, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("MAP_PACKAGE_STABLE_ID_OWNER_MISMATCH");
        }

        // Both lists are sorted before comparing, so order does not matter but the number of
        // copies of each id does.
        if (!manifest.TransitionIds.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(
                package.LevelTransitions.Select(value => value.TransitionId).OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal)
            || !manifest.QuestAnchors.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(
                package.QuestAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidOperationException("MAP_PACKAGE_MANIFEST_STABLE_REFERENCE_MISMATCH");
        }
    }

    /// <summary>
    /// The concatenation order sets the order used by ToArray and Where callers, though the callers
    /// only filter or count the results.
    /// </summary>
    private static IEnumerable<ArenaNormalizedAnchor> AllAnchors(ArenaNormalizedMapPackage package) => package.PlayerStartAnchors
        .Concat(package.MonsterSpawnAnchors).Concat(package.NpcAnchors).Concat(package.ItemAnchors)
        .Concat(package.LootAnchors).Concat(package.QuestAnchors).Concat(package.TriggerAnchors);

    /// <summary>
    /// Only 64 lowercase hex digits pass, so an uppercase digest is rejected.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(character =>
        (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));

    /// <summary>
    /// The output is 64 lowercase hex characters, two per byte, so an identity produced here would
    /// itself pass IsSha256.
    /// </summary>
    private static string Sha256Text(string value)
    {
        using SHA256 sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        var builder = new StringBuilder(hash.Length * 2);
        foreach (byte part in hash)
        {
            builder.Append(part.ToString("x2"));
        }

        return builder.ToString();
    }
}

/// <summary>One MapId/LevelId visit identifier for automap state.</summary>
public sealed record ArenaAutomapVisitedLevelV02(string MapId, string LevelId, long VisitSequence);
