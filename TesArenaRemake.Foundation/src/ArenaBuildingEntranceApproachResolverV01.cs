/*
 * Works out, for each contact-activated building entrance or exit in a normalized map package,
 * which traversable cell it is approached from and which solid facade face that approach touches.
 * ResolveAll filters transitions by environment and level and sends each through ResolveCore.
 * ResolveCore follows an edge wall's facing, checks a declared approach, or scans the four
 * cardinal directions for candidates. ResolveAll then gives every transition a distinct face:
 * fixed ones first, scanned ones by augmenting-path matching. The remaining public methods turn
 * one resolved approach into a proxy placement beside the facade or a return placement at the
 * approach cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation;

public static class ArenaBuildingEntranceApproachResolverV01
{
    public const string ResolverId = "ARENA_BUILDING_ENTRANCE_APPROACH_RESOLVER_V01";
    public const string CandidateAuthority = "CARDINAL_SOLID_RUN_TO_TRAVERSABLE_EXTERIOR_V01";
    public const string DerivedDisposition = "DETERMINISTIC_UNIQUE_EXTERIOR_FACE_MATCH_V01";
    public const string DeclaredDisposition = "SOURCE_DECLARED_EXTERIOR_APPROACH_V01";
    public const string DirectionalEdgeDisposition = "SOURCE_DIRECTIONAL_EDGE_FACE_V01";
    public const string DirectionalEdgeAuthority = "MAP1_TYPE_A_DECODED_SOURCE_FACE_PHYSICAL_PROXY_V01";
    public const string DirectionalEdgeSourceFaceAuthority = "SOURCE_FACE_TRAVERSABLE_PREFERRED_V01";
    public const string DirectionalEdgeOppositeFallbackAuthority = "OPPOSITE_FACE_TRAVERSABLE_FALLBACK_V01";
    public const string PartialEdgeApproachAuthority = "MAP1_TYPE_A_PARTIAL_EDGE_CELL_APPROACH_V01";
    public const string OriginalContactDistanceAuthority = "ACD.UNPACKED.EXE:1000:43B1-43E4_SELECTED_MAP_WORD_DISTANCE_LE_0x00DC";
    public const int OriginalContactMaximumDistanceArenaUnits = 220;
    public const string ReciprocalReturnPlacementAuthority = "SOURCE_APPROACH_CELL_CENTER_FACING_AWAY_FROM_FACADE_V02";

    /// <summary>
    /// Cardinal steps in map cells, with Y growing southward. The array order N, E, S, W is also
    /// the tie-break order that DirectionOrder returns as indexes 0 to 3.
    /// </summary>
    private static readonly (string Direction, int DeltaX, int DeltaY)[] Directions =
    [
        ("N", 0, -1),
        ("E", 1, 0),
        ("S", 0, 1),
        ("W", -1, 0)
    ];
    
    /// <summary>
    /// Places a thin proxy volume just outside the facade along the approach delta. The front and
    /// back values are offsets measured within one cell.
    /// </summary>
    public static ArenaBuildingEntranceProxyPlacementV01 ResolveProxyPlacement(ArenaBuildingEntranceApproachV01 approach, double wallThickness, double proxyDepth, double wallSeparation)
    {
        if (approach is null) throw new ArgumentNullException(nameof(approach));
        if (!(wallThickness>0) || !(proxyDepth>0) || wallSeparation<0) throw new ArgumentOutOfRangeException(nameof(wallThickness), "BUILDING_ENTRANCE_PROXY_DIMENSIONS_INVALID");
        // Offset from the facade cell center to the proxy center: half the wall, then the
        // separation gap, then half the proxy. For example, thickness 0.2, depth 0.1 and
        // separation 0.05 give 0.1 + 0.05 + 0.05 = 0.2.
        double centerDistance=wallThickness*.5+proxyDepth*.5+wallSeparation;
        // With the same numbers, front = 1 - (0.1 + 0.1 + 0.05) = 0.75 and back = 1 - 0.1 = 0.9.
        // Front goes negative once half the wall plus the depth plus the gap exceeds one cell.
        double front=1.0-(wallThickness*.5+proxyDepth+wallSeparation);
        double back=1.0-wallThickness*.5;
        // The negated comparisons on the line above also reject NaN dimensions. This check rejects
        // layouts whose proxy would not fit in front of the wall inside the cell.
        if (front<0 || front>=back) throw new InvalidOperationException("BUILDING_ENTRANCE_PROXY_NOT_FIRST_HIT:"+approach.TransitionId+":"+approach.Direction);
        // The boolean records whether the approach runs along the X axis.
        return new ArenaBuildingEntranceProxyPlacementV01(approach.FacadeX+approach.DeltaX*centerDistance, approach.FacadeY+approach.DeltaY*centerDistance, approach.DeltaX!=0, front, back, wallSeparation);
    }

    public static ArenaBuildingReturnPlacementV01 ResolveReciprocalReturnPlacement(ArenaBuildingEntranceApproachV01 approach)
    {
        if (approach is null) throw new ArgumentNullException(nameof(approach));
        return ResolveReciprocalReturnPlacement(approach.ApproachX, approach.ApproachY, approach.Direction, approach.ApproachCellId);
    }

    /// <summary>
    /// Puts the returning player at the approach cell center, turned away from the building, so the
    /// approach cell id is mandatory.
    /// </summary>
    public static ArenaBuildingReturnPlacementV01 ResolveReciprocalReturnPlacement(int approachX, int approachY, string direction, string approachCellId)
    {
        if (string.IsNullOrWhiteSpace(approachCellId)) throw new ArgumentException("Building return approach cell is required.", nameof(approachCellId));
        int heading=FacingAwayFromFacadeHeading512(direction);
        return new(ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(approachX), ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(approachY), heading, approachCellId, ReciprocalReturnPlacementAuthority);
    }

    /// <summary>
    /// Headings use 512 units per turn, 128 per quarter. The approach direction already points away
    /// from the facade, so N maps to 256 (negative Y) and S maps to 0 (positive Y). Any other
    /// string throws.
    /// </summary>
    public static int FacingAwayFromFacadeHeading512(string direction)=>direction switch
    {
        "N"=>256,
        "E"=>128,
        "S"=>0,
        "W"=>384,
        _=>throw new InvalidOperationException("BUILDING_RETURN_APPROACH_DIRECTION_INVALID:"+direction)
    };

    /// <summary>
    /// Runs a full ResolveAll over every level of the package and then picks one entry, so each
    /// call pays for resolving the whole package.
    /// </summary>
    public static ArenaBuildingEntranceApproachResolutionV01 Resolve(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedTransition transition)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (transition is null) throw new ArgumentNullException(nameof(transition));
        // A transition that ResolveAll filtered out counts as out of scope: wrong kind, wrong
        // activation, or an environment that is neither outdoor nor interior.
        if (!ResolveAll(package).TryGetValue(transition.TransitionId, out ArenaBuildingEntranceApproachResolutionV01? resolution))
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_APPROACH_SCOPE_INVALID:" + transition.TransitionId);
        return resolution;
    }

    /// <summary>
    /// When activeLevelId is null or blank, transitions from every level are resolved. Otherwise
    /// only that level is resolved. Any invalid transition aborts the whole call with an exception.
    /// </summary>
    public static IReadOnlyDictionary<string, ArenaBuildingEntranceApproachResolutionV01> ResolveAll(
        ArenaNormalizedMapPackage package,
        string? activeLevelId = null)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));

        // Outdoor maps resolve INTERIOR_ENTER transitions and interior maps resolve INTERIOR_EXIT.
        // Any other environment returns an empty result.
        ArenaMapEnvironmentPolicyV01 policy = ArenaMapEnvironmentContractV01.Resolve(package.Identity.MapFamily);
        bool exteriorEntranceScope = policy.IsOutdoor;
        bool interiorExitScope = policy.Category == ArenaMapEnvironmentCategoryV01.Interior;
        if (!exteriorEntranceScope && !interiorExitScope)
            return new Dictionary<string, ArenaBuildingEntranceApproachResolutionV01>(StringComparer.Ordinal);

        ArenaNormalizedTransition[] scoped = package.LevelTransitions
            .Where(value =>
                (string.IsNullOrWhiteSpace(activeLevelId) || value.LevelId == activeLevelId) &&
                ((exteriorEntranceScope && value.Kind == "INTERIOR_ENTER") ||
                 (interiorExitScope && value.Kind == "INTERIOR_EXIT")) &&
                value.ActivationPolicy == "CONTACT_INTERACT")
            .ToArray();
        // ToDictionary throws if two cells share a level and position, and the same applies to the
        // wall and level maps below.
        Dictionary<(string LevelId, int X, int Y), ArenaNormalizedCell> cells =
            package.CellRegistry.ToDictionary(static x => (x.LevelId, x.X, x.Y));
        // Upper walls are dropped, so the wall at each position is the lower or edge surface that
        // ResolveCore and the edge test inspect.
        Dictionary<(string LevelId, int X, int Y), ArenaNormalizedSurfaceDescriptor> walls =
            package.WallDescriptors.Where(static x => x.Role != "UPPER_WALL")
                .ToDictionary(static x => (x.LevelId, x.X, x.Y));
        // Scans stop after max(width, height) steps. A transition whose level is missing from
        // Levels makes the indexer below throw.
        Dictionary<string, int> maximumDistanceByLevel = package.Levels.ToDictionary(
            static x => x.LevelId, static x => Math.Max(x.Width, x.Height), StringComparer.Ordinal);

        // Transitions are inserted in ordinal id order. The face-assignment loops enumerate these
        // values, so this order decides which transition claims a shared face first.
        var resolutions = scoped
            .OrderBy(static value => value.TransitionId, StringComparer.Ordinal)
            .ToArray()
            .ToDictionary(
                static value => value.TransitionId,
                value => ResolveCore(package, value, cells, walls, maximumDistanceByLevel[value.LevelId]),
                StringComparer.Ordinal);
        // ownerByFace maps each claimed face to its transition. selectedByTransition holds each
        // transition's chosen approach. fixedTransitions lists the owners that matching may never
        // displace.
        var ownerByFace = new Dictionary<ApproachFaceKey, string>();
        var selectedByTransition = new Dictionary<string, ArenaBuildingEntranceApproachV01>(StringComparer.Ordinal);
        var fixedTransitions = new HashSet<string>(StringComparer.Ordinal);
        // Declared and edge resolutions have exactly one approach and are locked in before any
        // scanned transition competes. Two of them on the same face throw a conflict.
        foreach (ArenaBuildingEntranceApproachResolutionV01 value in resolutions.Values.Where(static value =>
            value.Disposition is DeclaredDisposition or DirectionalEdgeDisposition))
        {
            ArenaBuildingEntranceApproachV01 selected = value.SelectedApproaches.Single();
            var face = FaceKey(selected);
            if (!ownerByFace.TryAdd(face, value.TransitionId))
                throw new InvalidOperationException(
                    "BUILDING_ENTRANCE_DECLARED_APPROACH_FACE_CONFLICT:" +
                    value.TransitionId + ":" + ownerByFace[face]);
            selectedByTransition.Add(value.TransitionId, selected);
            fixedTransitions.Add(value.TransitionId);
        }

        // Each scanned transition starts a fresh visited set. A failure here means no reshuffle of
        // the non-fixed owners frees a face for it.
        foreach (ArenaBuildingEntranceApproachResolutionV01 value in resolutions.Values.Where(static value =>
            value.Disposition is not (DeclaredDisposition or DirectionalEdgeDisposition)))
        {
            if (!TryAssignUniqueFace(
                    value.TransitionId,
                    resolutions,
                    ownerByFace,
                    selectedByTransition,
                    fixedTransitions,
                    new HashSet<string>(StringComparer.Ordinal)))
            {
                throw new InvalidOperationException(
                    "BUILDING_ENTRANCE_UNIQUE_EXTERIOR_FACE_UNRESOLVED:" + value.TransitionId);
            }
        }

        // Every key has an entry in selectedByTransition by now, because each transition was
        // either fixed or assigned; otherwise the code threw. The result copies each resolution
        // with its single chosen approach.
        return resolutions.ToDictionary(
            static value => value.Key,
            value => value.Value with
            {
                SelectedApproaches = new[] { selectedByTransition[value.Key] }
            },
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs the checks shared by all kinds of transition, then dispatches. Edge walls take
    /// precedence over declared approach data, and only plain transitions with no declaration are
    /// scanned.
    /// </summary>
    private static ArenaBuildingEntranceApproachResolutionV01 ResolveCore(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedTransition transition,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedCell> cells,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedSurfaceDescriptor> walls,
        int maximumDistance)
    {
        // Transition ids must be prefixed by the owning map id and a colon.
        if (!transition.TransitionId.StartsWith(package.Identity.MapId + ":", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_MAP_OWNER_MISMATCH:" + transition.TransitionId);
        // The transition must sit on a solid cell that stays closed when doors open and that has a
        // non-upper wall descriptor.
        if (!cells.TryGetValue((transition.LevelId, transition.X, transition.Y), out ArenaNormalizedCell? source) ||
            !source.Solid || source.WalkableWhenDoorOpen ||
            !walls.TryGetValue((transition.LevelId, transition.X, transition.Y), out ArenaNormalizedSurfaceDescriptor? sourceWall))
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_SOURCE_WALL_INVALID:" + transition.TransitionId);

        // A declaration counts as present if any one of its three fields is set. ResolveDeclared
        // then insists on all three.
        bool sourceDeclared =
            transition.SourceApproachX.HasValue ||
            transition.SourceApproachY.HasValue ||
            !string.IsNullOrWhiteSpace(
                transition.SourceApproachDirection);
        if (string.Equals(sourceWall.Kind, "Edge", StringComparison.Ordinal))
            return ResolveDirectionalEdge(package, transition, source, sourceWall, cells, sourceDeclared);
        if (sourceDeclared)
            return ResolveDeclared(package, transition, cells, walls, maximumDistance);

        var candidates = new List<ArenaBuildingEntranceApproachV01>();
        foreach ((string direction, int deltaX, int deltaY) in Directions)
        {
            ArenaBuildingEntranceApproachV01? candidate = ScanDirection(
                transition,
                cells,
                walls,
                maximumDistance,
                direction,
                deltaX,
                deltaY,
                CandidateAuthority);
            if (candidate is not null)
                candidates.Add(candidate);
        }

        // All four scans failed, for example because every direction hits a non-solid,
        // non-walkable cell or the map boundary.
        if (candidates.Count == 0)
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_APPROACH_UNRESOLVED:" + transition.TransitionId);

        // Nearest candidates come first, and ties follow N, E, S, W. The matcher tries them in
        // this order, and the distance recorded is the nearest one.
        ArenaBuildingEntranceApproachV01[] selected = candidates
            .OrderBy(static value => value.SourceToApproachDistance)
            .ThenBy(static value => DirectionOrder(value.Direction))
            .ToArray();
        return new ArenaBuildingEntranceApproachResolutionV01(
            transition.TransitionId,
            package.Identity.MapId,
            package.Identity.MapFamily,
            candidates.Count,
            selected[0].SourceToApproachDistance,
            selected,
            [],
            DerivedDisposition);
    }


    /// <summary>
    /// Here the source wall is a thin edge and the source cell itself is the facade. The approach
    /// is always the neighbour one step away, so both distances are 1.
    /// </summary>
    private static ArenaBuildingEntranceApproachResolutionV01 ResolveDirectionalEdge(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedTransition transition,
        ArenaNormalizedCell source,
        ArenaNormalizedSurfaceDescriptor sourceWall,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedCell> cells,
        bool sourceDeclared)
    {
        if (!sourceWall.ColliderEnabled) throw new InvalidOperationException("BUILDING_ENTRANCE_DIRECTIONAL_EDGE_NOT_COLLIDING:" + transition.TransitionId);
        // Z facings map onto the map's Y axis. NegativeZ becomes N (step -Y) and PositiveZ becomes
        // S (step +Y).
        var sourceDirection = sourceWall.SourceFacing switch
        {
            "NegativeX" => ("W", -1, 0),
            "PositiveX" => ("E", 1, 0),
            "PositiveZ" => ("S", 0, 1),
            "NegativeZ" => ("N", 0, -1),
            _ => throw new InvalidOperationException("BUILDING_ENTRANCE_DIRECTIONAL_EDGE_FACING_INVALID:" + transition.TransitionId)
        };
        var (Direction, DeltaX, DeltaY) = sourceDirection;
        var opposite = Direction switch
        {
            "N" when DeltaX == 0 && DeltaY == -1 => ("S", 0, 1),
            "E" when DeltaX == 1 && DeltaY == 0 => ("W", -1, 0),
            "S" when DeltaX == 0 && DeltaY == 1 => ("N", 0, -1),
            "W" when DeltaX == -1 && DeltaY == 0 => ("E", 1, 0),
            _ => throw new InvalidOperationException("BUILDING_ENTRANCE_DIRECTIONAL_EDGE_DIRECTION_INVALID:" + transition.TransitionId)
        };
        int sourceApproachX = transition.X + DeltaX;
        int sourceApproachY = transition.Y + DeltaY;
        int oppositeApproachX = transition.X + opposite.Item2;
        int oppositeApproachY = transition.Y + opposite.Item3;
        // A side counts as traversable only if the neighbour cell exists, is not solid and is
        // walkable with doors open.
        bool sourceSideTraversable = cells.TryGetValue((transition.LevelId, sourceApproachX, sourceApproachY), out ArenaNormalizedCell? sourceApproach) && !sourceApproach.Solid && sourceApproach.WalkableWhenDoorOpen;
        bool oppositeSideTraversable = cells.TryGetValue((transition.LevelId, oppositeApproachX, oppositeApproachY), out ArenaNormalizedCell? oppositeApproach) && !oppositeApproach.Solid && oppositeApproach.WalkableWhenDoorOpen;
        if (!sourceSideTraversable && !oppositeSideTraversable)
            throw new InvalidOperationException("BUILDING_ENTRANCE_DIRECTIONAL_EDGE_APPROACH_NOT_TRAVERSABLE:" + transition.TransitionId);
        (string Direction, int DeltaX, int DeltaY) selectedDirection = sourceSideTraversable
            ? sourceDirection
            : opposite;
        ArenaNormalizedCell approach = sourceSideTraversable ? sourceApproach! : oppositeApproach!;
        string traversabilityAuthority = sourceSideTraversable
            ? DirectionalEdgeSourceFaceAuthority
            : DirectionalEdgeOppositeFallbackAuthority;
        int approachX = transition.X + selectedDirection.DeltaX;
        int approachY = transition.Y + selectedDirection.DeltaY;
        // If a declaration exists, it must name exactly the adjacent cell and direction chosen
        // above; otherwise the call throws.
        if (sourceDeclared &&
            (transition.SourceApproachX != approachX ||
             transition.SourceApproachY != approachY ||
             transition.SourceApproachDirection != selectedDirection.Direction))
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_DECLARED_DIRECTIONAL_EDGE_MISMATCH:" + transition.TransitionId);
        var approachOwner = new ArenaBuildingEntranceApproachV01(
            transition.TransitionId, transition.LevelId,
            transition.X, transition.Y, transition.X, transition.Y,
            approachX, approachY, selectedDirection.DeltaX, selectedDirection.DeltaY,
            selectedDirection.Direction, 1, 1,
            source.CellId, approach.CellId,
            (sourceDeclared ? DeclaredDisposition + ";" + DirectionalEdgeAuthority + ";" :
                DirectionalEdgeAuthority + ";") +
            traversabilityAuthority);
        return new ArenaBuildingEntranceApproachResolutionV01(
            transition.TransitionId, package.Identity.MapId, package.Identity.MapFamily,
            1, 1, new[] { approachOwner }, new[] { approachOwner },
            sourceDeclared ? DeclaredDisposition : DirectionalEdgeDisposition);
    }
    
    /// <summary>
    /// Checks a declared approach cell by rescanning from the source in the declared direction. The
    /// scan must find the first traversable cell at exactly the declared distance.
    /// </summary>
    private static ArenaBuildingEntranceApproachResolutionV01 ResolveDeclared(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedTransition transition,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedCell> cells,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedSurfaceDescriptor> walls,
        int maximumDistance)
    {
        if (!transition.SourceApproachX.HasValue ||
            !transition.SourceApproachY.HasValue ||
            transition.SourceApproachDirection is not ("N" or "E" or "S" or "W"))
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_DECLARED_APPROACH_INCOMPLETE:" + transition.TransitionId);
        int deltaSourceX = transition.SourceApproachX.Value - transition.X;
        int deltaSourceY = transition.SourceApproachY.Value - transition.Y;
        var direction = Directions.Single(value => value.Direction ==
            transition.SourceApproachDirection);
        // The offset must point strictly along the declared direction. For example, from source
        // (5,5), N accepts (5,3) with offset (0,-2), but rejects (5,7), (6,3) and (5,5).
        if (((deltaSourceX * direction.DeltaX) <= 0 &&
             (deltaSourceY * direction.DeltaY) <= 0) ||
            (direction.DeltaX == 0 && deltaSourceX != 0) ||
            (direction.DeltaY == 0 && deltaSourceY != 0))
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_DECLARED_APPROACH_DIRECTION_INVALID:" +
                transition.TransitionId);
        // The offset is axis-aligned, so its Manhattan length equals the step count. For (0,-2) it
        // is 2.
        int expectedDistance = Math.Abs(deltaSourceX) + Math.Abs(deltaSourceY);
        ArenaBuildingEntranceApproachV01? approach = ScanDirection(
            transition,
            cells,
            walls,
            maximumDistance,
            direction.Direction,
            direction.DeltaX,
            direction.DeltaY,
            DeclaredDisposition,
            expectedDistance);
        // Re-confirms that the scanned cell is the declared one.
        if (approach is null ||
            approach.ApproachX != transition.SourceApproachX.Value ||
            approach.ApproachY != transition.SourceApproachY.Value)
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_DECLARED_APPROACH_TOPOLOGY_INVALID:" +
                transition.TransitionId);
        return new ArenaBuildingEntranceApproachResolutionV01(
            transition.TransitionId,
            package.Identity.MapId,
            package.Identity.MapFamily,
            1,
            expectedDistance,
            new[] { approach },
            new[] { approach },
            DeclaredDisposition);
    }

    /// <summary>
    /// Augmenting-path step of bipartite matching between transitions and faces. Candidates are
    /// tried in their stored order. A taken face is won by recursively moving its non-fixed owner
    /// to another of that owner's candidates. Example: A holds F1 and also has F2, while B has only
    /// F1. B bumps A onto F2, then takes F1.
    /// </summary>
    private static bool TryAssignUniqueFace(
        string transitionId,
        IReadOnlyDictionary<string, ArenaBuildingEntranceApproachResolutionV01> resolutions,
        IDictionary<ApproachFaceKey, string> ownerByFace,
        IDictionary<string, ArenaBuildingEntranceApproachV01> selectedByTransition,
        ISet<string> fixedTransitions,
        ISet<string> visitedTransitions)
    {
        // Each transition is visited at most once per top-level attempt. This stops cycles of
        // owners displacing each other.
        if (!visitedTransitions.Add(transitionId)) return false;
        foreach (ArenaBuildingEntranceApproachV01 approach in resolutions[transitionId].Approaches)
        {
            var face = FaceKey(approach);
            if (!ownerByFace.TryGetValue(face, out string? owner))
            {
                ownerByFace[face] = transitionId;
                selectedByTransition[transitionId] = approach;
                return true;
            }
            // A fixed owner can never be moved, so that face is skipped.
            if (owner == transitionId || fixedTransitions.Contains(owner)) continue;
            if (TryAssignUniqueFace(
                    owner,
                    resolutions,
                    ownerByFace,
                    selectedByTransition,
                    fixedTransitions,
                    visitedTransitions))
            {
                // The displaced owner already points at its new face, so this overwrites its old
                // claim.
                ownerByFace[face] = transitionId;
                selectedByTransition[transitionId] = approach;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Faces are told apart by level, facade cell and side, so one facade cell can serve different
    /// transitions on different sides.
    /// </summary>
    private static ApproachFaceKey FaceKey(
        ArenaBuildingEntranceApproachV01 approach)
        => new(
            approach.LevelId,
            approach.FacadeX,
            approach.FacadeY,
            approach.Direction);

    private static int DirectionOrder(string direction)
        => Array.FindIndex(Directions, value => value.Direction == direction);

    /// <summary>
    /// Walks outward from the source one cell at a time and returns the first traversable cell past
    /// a run of solid cells. It returns null at the map boundary, at a non-solid blocked cell, or
    /// after maximum steps.
    /// </summary>
    private static ArenaBuildingEntranceApproachV01? ScanDirection(
        ArenaNormalizedTransition transition,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedCell> cells,
        IReadOnlyDictionary<(string LevelId, int X, int Y), ArenaNormalizedSurfaceDescriptor> walls,
        int maximum,
        string direction,
        int deltaX,
        int deltaY,
        string authority,
        int? exactDistance = null)
    {
        for (int distance = 1; distance <= maximum; distance++)
        {
            int x = transition.X + (deltaX * distance);
            int y = transition.Y + (deltaY * distance);
            if (!cells.TryGetValue((transition.LevelId, x, y), out ArenaNormalizedCell? approach))
                return null;
            bool fullyTraversable = approach.WalkableWhenDoorOpen && !approach.Solid;
            // An edge cell also counts as an approach when the edge's facing axis is perpendicular
            // to the scan axis, and its authority string records that.
            bool partialEdgeExterior = !fullyTraversable && IsPartiallyTraversableEdgeApproach(
                transition.LevelId, x, y, deltaX, deltaY, walls);
            if (fullyTraversable || partialEdgeExterior)
            {
                // When a distance is declared, an opening found earlier than that distance means
                // the declaration is wrong.
                if (exactDistance.HasValue && distance != exactDistance.Value)
                    return null;
                // The facade is the cell just before the approach. At distance 1 that is the
                // source cell, and further out it is the last solid cell passed.
                int facadeX = transition.X + (deltaX * (distance - 1));
                int facadeY = transition.Y + (deltaY * (distance - 1));
                ArenaNormalizedCell facade = cells[(transition.LevelId, facadeX, facadeY)];
                if (!facade.Solid) return null;
                string scanAuthority = partialEdgeExterior
                    ? authority + ";" + PartialEdgeApproachAuthority + ";" + OriginalContactDistanceAuthority
                    : authority;
                return new ArenaBuildingEntranceApproachV01(
                    transition.TransitionId,
                    transition.LevelId,
                    transition.X,
                    transition.Y,
                    facadeX,
                    facadeY,
                    x,
                    y,
                    deltaX,
                    deltaY,
                    direction,
                    distance,
                    distance,
                    facade.CellId,
                    approach.CellId,
                    scanAuthority);
            }
            // Solid cells extend the run. Under an exact distance, reaching that distance without
            // an opening ends the scan.
            if (approach.Solid && !(exactDistance.HasValue && distance >= exactDistance.Value)) continue;
            return null;
        }
        return null;
    }


    /// <summary>
    /// Reports true only for an Edge wall whose facing axis differs from the step axis. For
    /// example, a PositiveX edge qualifies when the scan steps along Y (deltaX is 0).
    /// </summary>
    private static bool IsPartiallyTraversableEdgeApproach(string levelId, int x, int y, int deltaX, int deltaY, IReadOnlyDictionary<(string LevelId,int X,int Y),ArenaNormalizedSurfaceDescriptor> walls)
    {
        if (!walls.TryGetValue((levelId,x,y), out ArenaNormalizedSurfaceDescriptor? wall) || !string.Equals(wall.Kind,"Edge",StringComparison.Ordinal)) return false;
        return wall.SourceFacing switch
        {
            "NegativeX" or "PositiveX" => deltaX==0,
            "NegativeZ" or "PositiveZ" => deltaY==0,
            _ => false
        };
    }

    /// <summary>
    /// Identity of a facade face for exclusive assignment between transitions.
    /// </summary>
    private readonly record struct ApproachFaceKey(string LevelId, int FacadeX, int FacadeY, string Direction);
}
