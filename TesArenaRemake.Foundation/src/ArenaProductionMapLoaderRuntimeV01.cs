/*
 * Checks a normalized map package against its manifest and a load request, works out where the
 * player arrives, and returns a load plan. Prepare first validates the world state and the
 * manifest contract, then the identity fields, generation ids and package hash format of the
 * request. It then resolves the arrival in one of three ways: an explicit point in a walkable or
 * specially authorized cell, the level's single PLAYER_START anchor, or a named anchor.
 * IdentityPlan builds the plan and a SHA-256 fingerprint of its identity fields. Any existing map
 * state in the world must then agree with the request's restore flag. Each failure throws
 * InvalidOperationException with a fixed code string.
 */
using System.Security.Cryptography;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaProductionMapLoaderRuntimeV01
{
    /// <summary>
    /// The plan records this id, and it is also the first field hashed into the planned-state
    /// fingerprint, so changing it changes every fingerprint.
    /// </summary>
    public const string LoaderId = "ARENA_PRODUCTION_MAP_LOADER_V01";

    public static ArenaProductionMapLoadPlanV01 Prepare(ArenaNormalizedMapPackage package, ArenaMapPackageManifestV01 manifest,
        ArenaProductionMapLoadRequestV01 request, ArenaWorldRuntimeStateV01 world)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (manifest is null) throw new ArgumentNullException(nameof(manifest));
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (world is null) throw new ArgumentNullException(nameof(world));
        world.Validate();
        // The manifest is checked before the request identity, so a package that disagrees with
        // its manifest fails with a manifest code even when the request is also wrong.
        ValidatePackageManifest(package, manifest);
        ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(package.CoordinateSystem.ArenaUnitsPerCell,
            package.CoordinateSystem.Origin, package.CoordinateSystem.XAxis, package.CoordinateSystem.YAxis);
        // MapId is checked against both package and manifest, but LocationId is checked only
        // against the manifest.
        if (!string.Equals(request.MapId, package.Identity.MapId, StringComparison.Ordinal) ||
            !string.Equals(request.MapId, manifest.MapId, StringComparison.Ordinal) ||
            !string.Equals(request.LocationId, manifest.LocationId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("MAP_LOAD_REQUEST_IDENTITY_MISMATCH");
        }
        // Zero and negative generation ids are rejected. All three ids are hashed into the
        // fingerprint.
        if (request.GameSessionGenerationId <= 0 || request.WorldGenerationId <= 0 || request.MapGenerationId <= 0)
        {
            throw new InvalidOperationException("MAP_LOAD_GENERATION_ID_REQUIRED");
        }
        // This checks only the form of the hash (64 lowercase hex characters). Nothing here
        // compares it with a hash of the package itself.
        if (!IsSha256(request.PackageSha256)) throw new InvalidOperationException("MAP_PACKAGE_SHA256_REQUIRED");
        // A level id that appears twice makes SingleOrDefault throw its own
        // InvalidOperationException rather than return null.
        ArenaNormalizedLevel level = package.Levels.SingleOrDefault(value =>
            string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal)) ??
            throw new InvalidOperationException("MAP_LOAD_LEVEL_NOT_FOUND");
        // Anchors of every role on this level, materialized once because two arrival branches
        // search them.
        ArenaNormalizedAnchor[] anchors = AllAnchors(package).Where(value =>
            string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal)).ToArray();
        string arrivalId;
        ArenaMapPositionV01 arrivalPoint;
        // Only the explicit-arrival branch can set this to true.
        bool sourceBuildingPartialEdgeReturn = false;
        // The explicit point is in arena units. ArrivalAnchorId must equal the CellId of the cell
        // that contains the point.
        if (request.ExplicitArrivalPoint is { } explicitArrival)
        {
            if (string.IsNullOrWhiteSpace(request.ArrivalAnchorId))
                throw new InvalidOperationException("MAP_LOAD_EXPLICIT_ARRIVAL_ID_REQUIRED");
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(explicitArrival.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(explicitArrival.Y);
            int subcellX = ArenaCoordinateBridgeV01.ArenaUnitsToSubcellUnits(explicitArrival.X);
            int subcellY = ArenaCoordinateBridgeV01.ArenaUnitsToSubcellUnits(explicitArrival.Y);
            // The cell is matched by level and cell coordinates. A negative point whose converted
            // cell is absent fails here with the cell-not-found code, before the range checks
            // below.
            ArenaNormalizedCell targetCell = package.CellRegistry.SingleOrDefault(value =>
                string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                value.X == cellX && value.Y == cellY) ??
                throw new InvalidOperationException("MAP_LOAD_EXPLICIT_ARRIVAL_CELL_NOT_FOUND");
            // A cell with a door counts as walkable even while the door is closed.
            bool walkable = !targetCell.Solid && (targetCell.WalkableWithoutDoors || targetCell.WalkableWhenDoorOpen);
            // The partial-edge authorization is consulted only for non-walkable cells, so a
            // walkable cell never sets the flag.
            sourceBuildingPartialEdgeReturn = !walkable && IsAuthorizedSourceBuildingPartialEdgeReturn(package, request, targetCell);
            // Each subcell offset must lie in [0, ArenaUnitsPerCanonicalCell). A non-walkable cell
            // is accepted only when the partial-edge return was authorized.
            if (!string.Equals(request.ArrivalAnchorId, targetCell.CellId, StringComparison.Ordinal) ||
                explicitArrival.X < 0 || explicitArrival.Y < 0 ||
                subcellX < 0 || subcellX >= ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell ||
                subcellY < 0 || subcellY >= ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell ||
                (!walkable && !sourceBuildingPartialEdgeReturn))
            {
                throw new InvalidOperationException("MAP_LOAD_EXPLICIT_ARRIVAL_INVALID");
            }

            arrivalId = targetCell.CellId;
            arrivalPoint = explicitArrival;
        }
        else if (string.IsNullOrWhiteSpace(request.ArrivalAnchorId))
        {
            ArenaNormalizedAnchor[] starts = anchors.Where(value => value.Role == "PLAYER_START").ToArray();
            if (starts.Length != 1) throw new InvalidOperationException("MAP_LOAD_ARRIVAL_ANCHOR_REQUIRED");
            ArenaNormalizedAnchor arrival = starts[0];
            arrivalId = arrival.AnchorId;
            arrivalPoint = Point(arrival);
        }
        else
        {
            // The named anchor is searched among all anchor roles on this level, not only player
            // starts.
            ArenaNormalizedAnchor arrival = anchors.SingleOrDefault(value =>
                string.Equals(value.AnchorId, request.ArrivalAnchorId, StringComparison.Ordinal)) ??
                throw new InvalidOperationException("MAP_LOAD_ARRIVAL_ANCHOR_NOT_FOUND");
            arrivalId = arrival.AnchorId;
            arrivalPoint = Point(arrival);
        }
        // Null and empty both mean no transition cell is suppressed.
        string suppression = request.SuppressTransitionCellId ?? "";
        if (suppression.Length != 0)
        {
            // Unlike the authorization helper, this parse is not guarded, so a malformed id ends
            // the load here.
            ArenaMapCellDestinationV01 parsed = ArenaMapTransitionDestinationRuntimeV01.ParseCell(suppression);
            // Suppression needs an explicit arrival point, the same map and level as the request,
            // and a level transition at the parsed cell.
            if (!request.ExplicitArrivalPoint.HasValue ||
                !string.Equals(parsed.MapId, request.MapId, StringComparison.Ordinal) ||
                !string.Equals(parsed.LevelId, request.LevelId, StringComparison.Ordinal) ||
                !package.LevelTransitions.Any(value => string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal) &&
                    value.X == parsed.CellX && value.Y == parsed.CellY))
            {
                throw new InvalidOperationException("MAP_LOAD_TRANSITION_SUPPRESSION_INVALID");
            }
        }
        // The plan is built before the state checks because existing state validates its identity
        // against it.
        bool exists = world.Maps.TryGetValue(request.MapId, out ArenaPersistentMapStateV01? existing);
        ArenaProductionMapLoadPlanV01 prepared = IdentityPlan(package, manifest, request, arrivalId, arrivalPoint, exists, sourceBuildingPartialEdgeReturn);
        if (exists)
        {
            // Guards against a null value stored under the map key.
            _ = existing ?? throw new InvalidOperationException("MAP_STATE_UNAVAILABLE");
            existing.ValidateIdentity(prepared);
            // Existing state requires a restore request, and missing state forbids one. Only those
            // two agreeing combinations reach the return.
            if (!request.RestoreExistingState)
                throw new InvalidOperationException("MAP_STATE_ALREADY_EXISTS_RESTORE_REQUIRED");
        }
        else if (request.RestoreExistingState)
        {
            throw new InvalidOperationException("MAP_STATE_RESTORE_REQUESTED_BUT_MISSING");
        }

        return prepared;
    }

    /// <summary>
    /// A non-walkable arrival is allowed only for a restoring load that places the player and
    /// suppresses a parseable transition cell on the same map and level. That cell's transition
    /// must be a contact-activated interior entrance with building access. The single selected
    /// approach must be the arrival cell with partial-edge authority. The cell's non-upper-wall
    /// descriptor must be an Edge without a collider. Most failures return false, but Single and
    /// SingleOrDefault below still throw on unexpected counts.
    /// </summary>
    private static bool IsAuthorizedSourceBuildingPartialEdgeReturn(ArenaNormalizedMapPackage package,
        ArenaProductionMapLoadRequestV01 request, ArenaNormalizedCell arrivalCell)
    {
        if (!request.RestoreExistingState || !request.PlacePlayerAtArrival || string.IsNullOrWhiteSpace(request.SuppressTransitionCellId))
            return false;
        ArenaMapCellDestinationV01 suppression;
        // A malformed id only denies authorization here. Prepare then parses the same id again and
        // fails at the suppression check.
        try { suppression = ArenaMapTransitionDestinationRuntimeV01.ParseCell(request.SuppressTransitionCellId); }
        catch (InvalidOperationException) { return false; }
        if (!string.Equals(suppression.MapId, request.MapId, StringComparison.Ordinal) ||
            !string.Equals(suppression.LevelId, request.LevelId, StringComparison.Ordinal))
            return false;
        var transition = package.LevelTransitions.SingleOrDefault(value =>
            string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal) &&
            value.X == suppression.CellX && value.Y == suppression.CellY);
        if (transition is null || !string.Equals(transition.Kind, "INTERIOR_ENTER", StringComparison.Ordinal) ||
            !string.Equals(transition.ActivationPolicy, "CONTACT_INTERACT", StringComparison.Ordinal) ||
            transition.BuildingAccess is null)
            return false;
        // Single requires exactly one selected approach. Zero or several throw instead of
        // returning false.
        var approach = ArenaBuildingEntranceApproachResolverV01.Resolve(package, transition).SelectedApproaches.Single();
        if (!string.Equals(approach.ApproachCellId, arrivalCell.CellId, StringComparison.Ordinal) ||
            !approach.Authority.Contains("MAP1_TYPE_A_PARTIAL_EDGE_CELL_APPROACH_V01", StringComparison.Ordinal))
            return false;
        // Upper-wall descriptors are skipped, so only the cell's other boundary decides. More than
        // one remaining descriptor throws.
        var boundary = package.WallDescriptors.SingleOrDefault(value =>
            string.Equals(value.LevelId, request.LevelId, StringComparison.Ordinal) &&
            value.X == arrivalCell.X && value.Y == arrivalCell.Y &&
            !string.Equals(value.Role, "UPPER_WALL", StringComparison.Ordinal));
        // An Edge whose collider is disabled does not block movement into the cell.
        return boundary is not null && boundary.Kind == "Edge" && !boundary.ColliderEnabled;
    }

    private static ArenaProductionMapLoadPlanV01 IdentityPlan(ArenaNormalizedMapPackage package,
        ArenaMapPackageManifestV01 manifest, ArenaProductionMapLoadRequestV01 request, string arrivalId,
        ArenaMapPositionV01 arrivalPoint, bool exists, bool sourceBuildingPartialEdgeReturn)
    {
        // The fields are joined with newlines and hashed, so any change to the arrival,
        // suppression, partial-edge flag, package hash or generation ids gives a different
        // fingerprint. The restore and placement flags and the exists result are stored in the
        // plan but not hashed.
        string plannedState = Sha256Text(string.Join('\n', LoaderId, manifest.CompilerId,
            "ARENA_MAP_PRESENTATION_COMPILER_V02", request.MapId, request.LocationId,
            request.LevelId, arrivalId, arrivalPoint.X, arrivalPoint.Y,
            request.SuppressTransitionCellId ?? "", sourceBuildingPartialEdgeReturn, request.PackageSha256,
            request.GameSessionGenerationId, request.WorldGenerationId, request.MapGenerationId));
        // The level, cell, door, transition and automap counts were already checked against the
        // manifest's structural counts. The population, container, fixed item and loot counts come
        // only from the manifest.
        return new(LoaderId, request.MapId, request.LocationId, request.LevelId, arrivalId, arrivalPoint,
            request.SuppressTransitionCellId ?? "", request.PackageSha256, manifest.CompilerId,
            "ARENA_MAP_PRESENTATION_COMPILER_V02", manifest.MapFamily, request.GameSessionGenerationId,
            request.WorldGenerationId, request.MapGenerationId, request.RestoreExistingState, request.PlacePlayerAtArrival,
            sourceBuildingPartialEdgeReturn, exists, package.Levels.Count, package.CellRegistry.Count, package.DoorDescriptors.Count,
            manifest.PopulationReferences.Count, manifest.ContainerReferences.Count,
            manifest.FixedItemReferences.Count, manifest.LootReferences.Count, package.AutomapTopology.Count,
            package.LevelTransitions.Count, plannedState);
    }

    /// <summary>
    /// Converts the anchor's canonical cell and subcell coordinates to arena units.
    /// </summary>
    private static ArenaMapPositionV01 Point(ArenaNormalizedAnchor arrival)
    {
        ArenaCoordinateBridgePointV01 point = ArenaCoordinateBridgeV01.CanonicalCellSubcellToArenaUnits(
            arrival.X, arrival.Y, arrival.SubcellX, arrival.SubcellY);
        return new ArenaMapPositionV01(point.X, point.Y);
    }

    private static void ValidatePackageManifest(ArenaNormalizedMapPackage package, ArenaMapPackageManifestV01 manifest)
    {
        // The schema, compiler, presentation profile and state-owner strings must match exactly,
        // and a manifest that embeds the raw payload is rejected.
        if (!string.Equals(package.Identity.SchemaId, "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01", StringComparison.Ordinal) ||
            !string.Equals(manifest.Schema, "ARENA_MAP_PACKAGE_MANIFEST_V01", StringComparison.Ordinal) ||
            !string.Equals(manifest.CompilerId, "ARENA_MAP_PACKAGE_COMPILER_V02", StringComparison.Ordinal) ||
            !string.Equals(manifest.MapId, package.Identity.MapId, StringComparison.Ordinal) ||
            !string.Equals(manifest.PresentationProfile, "CLASSIC_ORIGINAL", StringComparison.Ordinal) ||
            manifest.RawOriginalPayloadEmbedded ||
            !string.Equals(manifest.PersistentStateOwner, "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_MAP_LEVEL_AND_STABLE_INSTANCE_ID", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("MAP_PACKAGE_MANIFEST_CONTRACT_MISMATCH");
        }

        // Level ids must match in the same order, not just as a set.
        if (manifest.Levels.Count != package.Levels.Count ||
            !manifest.Levels.Select(value => value.LevelId).SequenceEqual(package.Levels.Select(value => value.LevelId), StringComparer.Ordinal))
        {
            throw new InvalidOperationException("MAP_PACKAGE_LEVEL_MANIFEST_MISMATCH");
        }

        // Each of the eight keys must exist in the manifest with an equal value. Extra manifest
        // keys are ignored.
        if (new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["levels"] = package.Levels.Count, ["cells"] = package.CellRegistry.Count, ["walls"] = package.WallDescriptors.Count,
            ["floors"] = package.FloorDescriptors.Count, ["ceilings"] = package.CeilingDescriptors.Count, ["doors"] = package.DoorDescriptors.Count,
            ["transitions"] = package.LevelTransitions.Count, ["automap_levels"] = package.AutomapTopology.Count
        }.Any(pair => !manifest.StructuralCounts.TryGetValue(pair.Key, out int actual) || actual != pair.Value))
        {
            throw new InvalidOperationException("MAP_PACKAGE_STRUCTURAL_COUNT_MISMATCH");
        }

        // Cell, door, transition and anchor ids are pooled, so a cell and a door sharing an id
        // also count as a collision.
        string[] stableIds = package.CellRegistry.Select(value => value.CellId)
            .Concat(package.DoorDescriptors.Select(value => value.DoorId))
            .Concat(package.LevelTransitions.Select(value => value.TransitionId))
            .Concat(AllAnchors(package).Select(value => value.AnchorId)).ToArray();
        if (stableIds.Any(string.IsNullOrWhiteSpace) || stableIds.Distinct(StringComparer.Ordinal).Count() != stableIds.Length)
            throw new InvalidOperationException("MAP_PACKAGE_STABLE_ID_COLLISION");
        // For example, with MapId "A1" the id "A1:c0" passes but "A10:c0" fails, because the colon
        // is part of the prefix.
        string mapPrefix = package.Identity.MapId + ":";
        if (stableIds.Any(value => !value.StartsWith(mapPrefix, StringComparison.Ordinal)))
            throw new InvalidOperationException("MAP_PACKAGE_STABLE_ID_OWNER_MISMATCH");
        // Both lists are compared after ordinal sorting, so order does not matter but duplicate
        // counts do.
        if (!manifest.TransitionIds.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(
                package.LevelTransitions.Select(value => value.TransitionId).OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal) ||
            !manifest.QuestAnchors.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(
                package.QuestAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidOperationException("MAP_PACKAGE_MANIFEST_STABLE_REFERENCE_MISMATCH");
        }
    }

    /// <summary>
    /// Concatenates the seven anchor lists lazily, so each caller enumerates the package again.
    /// </summary>
    private static IEnumerable<ArenaNormalizedAnchor> AllAnchors(ArenaNormalizedMapPackage package) =>
        package.PlayerStartAnchors.Concat(package.MonsterSpawnAnchors).Concat(package.NpcAnchors)
            .Concat(package.ItemAnchors).Concat(package.LootAnchors).Concat(package.QuestAnchors).Concat(package.TriggerAnchors);

    /// <summary>
    /// Uppercase hex and any prefix or whitespace fail the 64-character form.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The UTF-8 bytes are hashed, and each byte becomes two lowercase hex digits (0x0A gives
    /// "0a"). The 64-character result therefore has the same form that IsSha256 accepts.
    /// </summary>
    private static string Sha256Text(string value)
    {
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
        var text = new System.Text.StringBuilder(hash.Length * 2);
        foreach (byte item in hash) text.Append(item.ToString("x2"));
        return text.ToString();
    }
}
