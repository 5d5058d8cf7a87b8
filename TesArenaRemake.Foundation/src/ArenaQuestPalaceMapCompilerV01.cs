/*
 * Builds the Imperial Palace quest dungeon as a catalog with one record, then checks the package
 * compiled from that catalog. BuildProductionCatalog first finds the IMPPAL.MIF record in a
 * validated source catalog and checks its hash and level counts. It then takes runtime markers
 * from ArenaFixedMapLevelTransitionCompilerV01, checks their counts, and copies the record with
 * quest identity fields and ordered transition rules. ValidateCompiledPackage then checks the
 * start, jewel, Jagar and key anchors of the built package. The two predicates match the jewel
 * anchor and the Imperial City palace doorways by exact ordinal comparison.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// Source-exact Imperial Palace quest dungeon stored as the normal four-level package.
/// </summary>
public static class ArenaQuestPalaceMapCompilerV01
{
    public const string CompilerId = "ARENA_QUEST_PALACE_MAP_COMPILER_V01";
    public const string MapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
    public const string LocationId = "ARENA-LOCATION-IMPERIAL-PALACE";
    public const string ImperialCityMapId = "ARENA-MAP-LOCATION-P08-S00";
    public const string ImperialCityPalaceBuildingId =
        "ARENA-MAP-INTERIOR-P08-S00-PALACE";
    /// <summary>
    /// Resolves to "ARENA-MAP-INTERIOR-P08-S00-PALACE:arrival:INTERIOR_ENTRY", the destination that
    /// both city entrances must name.
    /// </summary>
    public const string ImperialCityPalaceArrivalId =
        ImperialCityPalaceBuildingId + ":arrival:INTERIOR_ENTRY";
    /// <summary>
    /// The two entrance ids differ only in the 08 and 09 segment. IsImperialCityPalaceEntrance ties
    /// each one to its own source asset.
    /// </summary>
    public const string ImperialCityPalaceEntranceA =
        "ARENA-MAP-LOCATION-P08-S00:L000:transition:interior-enter:08:127";
    public const string ImperialCityPalaceEntranceB =
        "ARENA-MAP-LOCATION-P08-S00:L000:transition:interior-enter:09:127";

    public const string SourceMifName = "IMPPAL.MIF";
    public const string SourceMifSha256 = "2662d09d23c3e50e477e541855b6d69aada29992d50665574891e7afde4a6dac";
    /// <summary>
    /// The prefix ties these ids to this map; for example, FinalLevelId becomes
    /// "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01:L003".
    /// </summary>
    public const string PlayerArrivalAnchorId = MapId + ":arrival:QUEST_ENTRY";
    public const string JewelSourceRecordId = "FIREGEM.DFA#flat:47";
    public const string JagarSourceRecordId = "JTHARN#flat:48";
    public const string KeySourceRecordId = "KEY.IMG#flat:5";
    public const int FinalLevelIndex = 3;
    public const string FinalLevelId = MapId + ":L003";
    public const int JewelCellX = 20;
    public const int JewelCellY = 24;
    public const int JewelSourceEntityIndex = 13;
    public const int JagarCellX = 23;
    public const int JagarCellY = 28;
    public const int JagarSourceEntityIndex = 73;
    /// <summary>
    /// These are the counts that BuildProductionCatalog requires. All 14 markers must be valid and
    /// reciprocal, with none boundary-blocked and none one-way.
    /// </summary>
    public const int ExpectedLevelCount = 4;
    public const int ExpectedSourceMarkerCount = 14;
    public const int ExpectedValidTransitionCount = 14;
    public const int ExpectedBoundaryMarkerCount = 0;
    public const int ExpectedReciprocalMarkerCount = 14;
    public const int ExpectedSourceValidOneWayCount = 0;

    /// <summary>
    /// Every one of the seven values must match. If the level index is 3 but the level id ends in
    /// ":L002", the result is false, and the string checks are case-sensitive.
    /// </summary>
    public static bool IsJewelOfFireAnchor(
        string mapId,
        string levelId,
        int levelIndex,
        int cellX,
        int cellY,
        int sourceEntityIndex,
        string sourceRecordId) =>
        string.Equals(mapId, MapId, StringComparison.Ordinal) &&
        string.Equals(levelId, FinalLevelId, StringComparison.Ordinal) &&
        levelIndex == FinalLevelIndex &&
        cellX == JewelCellX &&
        cellY == JewelCellY &&
        sourceEntityIndex == JewelSourceEntityIndex &&
        string.Equals(sourceRecordId, JewelSourceRecordId, StringComparison.Ordinal);

    /// <summary>
    /// If transitionId is entrance A, the asset must be BK02PAL.IMG. Otherwise transitionId must be
    /// entrance B with BK01PAL.IMG. So A paired with BK01PAL.IMG, or any third transition id,
    /// returns false.
    /// </summary>
    public static bool IsImperialCityPalaceEntrance(
        string sourceMapId,
        string transitionId,
        string destinationId,
        string sourceAssetId,
        string buildingInstanceId,
        string buildingFamily) =>
        string.Equals(sourceMapId, ImperialCityMapId, StringComparison.Ordinal) &&
        string.Equals(destinationId, ImperialCityPalaceArrivalId, StringComparison.Ordinal) &&
        string.Equals(buildingInstanceId, ImperialCityPalaceBuildingId, StringComparison.Ordinal) &&
        string.Equals(buildingFamily, "PALACE", StringComparison.Ordinal) &&
        (string.Equals(transitionId, ImperialCityPalaceEntranceA, StringComparison.Ordinal)
            ? string.Equals(sourceAssetId, "BK02PAL.IMG", StringComparison.Ordinal)
            : string.Equals(transitionId, ImperialCityPalaceEntranceB, StringComparison.Ordinal) &&
              string.Equals(sourceAssetId, "BK01PAL.IMG", StringComparison.Ordinal));

    public static ArenaWorldMapSourceCatalogV01 BuildProductionCatalog(
        string arenaDirectory,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        sourceCatalog.Validate();
        // Single throws unless exactly one record carries this MIF name, ignoring case.
        var palace = sourceCatalog.Records.Single(value =>
            string.Equals(value.MifName, SourceMifName, StringComparison.OrdinalIgnoreCase));
        // The hash comparison is ordinal and case-sensitive. A stored hash in upper-case hex would
        // fail here, as would any level or INF count other than four.
        if (palace.MifSha256 != SourceMifSha256 ||
            palace.Levels.Count != ExpectedLevelCount ||
            palace.InfSources.Count != ExpectedLevelCount)
            throw new InvalidDataException("Imperial Palace source identity or level denominator changed.");
        var runtimeMarkers = ArenaFixedMapLevelTransitionCompilerV01.BuildSingleMapRuntimeMarkers(
            arenaDirectory, sourceCatalog, palace, MapId, LocationId, SourceMifName);
        // Only markers marked VALID_LEVEL_CHANGE become transition rules; the full marker list is
        // still counted below.
        var validMarkers = runtimeMarkers.Where(value => value.Disposition == "VALID_LEVEL_CHANGE")
            .ToArray();
        // The last check rejects any valid marker whose reciprocity policy is neither of the two
        // known values. The counts alone would not catch such a marker whenever the two policy
        // counts do not add up to the valid total.
        if (runtimeMarkers.Count != ExpectedSourceMarkerCount ||
            validMarkers.Length != ExpectedValidTransitionCount ||
            runtimeMarkers.Count(value => value.Disposition == "BOUNDARY_BLOCKED_BY_EXECUTABLE_RANGE_CHECK") !=
                ExpectedBoundaryMarkerCount ||
            validMarkers.Count(value => value.ReciprocityPolicy == "RECIPROCAL_MARKER_REQUIRED") !=
                ExpectedReciprocalMarkerCount ||
            validMarkers.Count(value => value.ReciprocityPolicy == "SOURCE_VALID_ONE_WAY") !=
                ExpectedSourceValidOneWayCount ||
            validMarkers.Any(value => value.ReciprocityPolicy is not
                "RECIPROCAL_MARKER_REQUIRED" and not "SOURCE_VALID_ONE_WAY"))
            throw new InvalidDataException("Imperial Palace source transition denominator changed.");
        // Rules are sorted by level, then Y, then X, then kind, so their order does not depend on
        // the order of the markers. A kind of "LevelUp" becomes LEVEL_UP, and every other kind
        // becomes LEVEL_DOWN.
        var rules = validMarkers.OrderBy(value => value.LevelIndex)
            .ThenBy(value => value.Y)
            .ThenBy(value => value.X)
            .ThenBy(value => value.Kind, StringComparer.Ordinal)
            .Select(value => new ArenaNormalizedTransitionRule(
                value.SourceAssetId, value.Kind == "LevelUp" ? "LEVEL_UP" : "LEVEL_DOWN",
                value.DestinationId, value.Authority, value.LevelIndex, value.X, value.Y)
            {
                ActivationPolicy = value.ActivationPolicy,
                SourceApproachX = value.SourceApproachX,
                SourceApproachY = value.SourceApproachY,
                SourceApproachDirection = value.SourceApproachDirection,
                HeadingDelta512 = value.HeadingDelta512,
                ReciprocityPolicy = value.ReciprocityPolicy,
            }).ToArray();
        // The with expression copies the palace record. Fields not named here, such as the levels
        // and the MIF hash, carry over unchanged, and the source record id gets a quest suffix.
        var record = palace with
        {
            SourceRecordId = palace.SourceRecordId + ":QUEST-IMPERIAL-PALACE-V01",
            MapId = MapId,
            LocationId = LocationId,
            DisplayName = "Imperial Palace — MAIN QUEST",
            MapFamily = "FIXED_STORY_DUNGEON",
            SourceKind = "FIXED_MAP",
            SourceDisposition = "SOURCE_ACTIVE_REQUIRED",
            PackageVersion = "V01_QUEST_IMPERIAL_PALACE_SOURCE_EXACT",
            LocationBindingDisposition = "QUEST_OWNED_IMPERIAL_PALACE",
            TransitionRules = rules,
            RequirePlayerStart = true,
            RequiredTransitionKinds = new[] { "LEVEL_DOWN", "LEVEL_UP" },
            TransitionCertification =
                "PASS_EXECUTABLE_BACKED_FORWARD_COLLISION_LEVEL_TRANSITIONS",
            PlayerStartAnchorId = PlayerArrivalAnchorId,
            PreservePlayerStartSubcell = true,
            LootTableReference = "ARENA-LOOT-ZONE-1-PALACE-V01",
            EncounterEnvironmentProfile =
                ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
        };
        // The result holds only this record and keeps the global BSA hash of the source catalog.
        // It is validated before it is returned.
        var result = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS",
            CompilerId, sourceCatalog.GlobalBsaSha256,
            1, 1, 0,
            1, new[] { record });
        result.Validate();
        return result;
    }

    /// <summary>
    /// Every failed check throws InvalidDataException. A package that passes matches the identity,
    /// level count and transition count set by BuildProductionCatalog.
    /// </summary>
    public static void ValidateCompiledPackage(ArenaNormalizedMapPackage package)
    {
        if (package.Identity.MapId != MapId ||
            package.Identity.SourceKind != "FIXED_MAP" ||
            package.Identity.MapFamily != "FIXED_STORY_DUNGEON" ||
            package.Identity.LootTableReference != "ARENA-LOOT-ZONE-1-PALACE-V01" ||
            package.Levels.Count != ExpectedLevelCount ||
            package.LevelTransitions.Count != ExpectedValidTransitionCount)
            throw new InvalidDataException("Compiled Imperial Palace package identity is invalid.");
        // Single requires exactly one player start anchor in the package.
        var start = package.PlayerStartAnchors.Single();
        // The start must lie on level L000 at Y 47, with X equal to the value of JagarCellX, which
        // is 23.
        if (start.AnchorId != PlayerArrivalAnchorId ||
            start.LevelId != MapId + ":L000" ||
            start.X != JagarCellX ||
            start.Y != 47)
            throw new InvalidDataException("Imperial Palace source start anchor changed.");
        // Each lookup throws if its anchor is missing or appears more than once.
        var jewel = package.QuestAnchors.Single(value => value.SourceRecordId == JewelSourceRecordId);
        var jagar = package.MonsterSpawnAnchors.Single(value => value.SourceRecordId == JagarSourceRecordId);
        var key = package.ItemAnchors.Single(value => value.SourceRecordId == KeySourceRecordId);
        // The jewel must also have source light intensity 5. The key must sit on the final level
        // at cell 26, 25 with original entity index 1.
        if (jewel.LevelId != FinalLevelId || jewel.X != JewelCellX || jewel.Y != JewelCellY ||
            jewel.OriginalEntityIndex != JewelSourceEntityIndex ||
            jewel.SourceLightIntensity != 5 ||
            jagar.LevelId != FinalLevelId || jagar.X != JagarCellX || jagar.Y != JagarCellY ||
            jagar.OriginalEntityIndex != JagarSourceEntityIndex ||
            jagar.EntityTemplateId != "ARENA-ACTOR-JAGAR_THARN-V01" ||
            key.LevelId != FinalLevelId || key.X != 26 || key.Y != 25 ||
            key.OriginalEntityIndex != 1)
            throw new InvalidDataException("Imperial Palace Jewel/Jagar/key source anchors changed.");
    }
}
