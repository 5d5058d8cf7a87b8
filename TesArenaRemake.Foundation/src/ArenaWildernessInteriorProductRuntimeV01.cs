/*
 * Turns an ordinary wilderness map window into interior entrances, then compiles each entrance
 * into a runtime interior map package. BindEntrances scans the level-0 MAP1 layer of a prepared
 * wilderness import. It keeps menu-texture walls and den flats as entrances and merges their
 * INTERIOR_ENTER transitions into the import. CompileInterior takes one of those entrances and
 * builds either a fixed prefab interior from a coordinate-chosen MIF or a seeded random dungeon,
 * each with an INTERIOR_EXIT back to a stable parent id. Both compile paths require the pinned
 * GLOBAL.BSA, hash every source file they read, and end in PackageResult, which rejects a package
 * lacking the arrival anchor or an exit.
 */
using System.Security.Cryptography;
using System.Text;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Terrain-owned ordinary wilderness building runtime authority.
///
/// PREFAB references resolve through ArenaLevelUtils.getDoorVoxelMifName:
///   ACD.UNPACKED.EXE 1000:4438 ROR16 4 XOR MOD8 + 1.
///
/// RANDOM DUNGEON references are confirmed landmark 37 and map to the classic
/// menu constants 8 and 9. They compile normally from RANDOM1.MIF +
/// RD1.INF + 3294, with the source province seed applied.
/// </summary>
public static class ArenaWildernessInteriorProductRuntimeV01
{
    /// <summary>
    /// Compiler identity stamped into each single-record catalog built by SingleCatalog.
    /// </summary>
    public const string CompilerId = "ARENA_WILDERNESS_INTERIOR_PRODUCT_RUNTIME_V01";
    /// <summary>
    /// Prefix of the parent ids from ResolveStableRuntimeParentMapId; exit destinations append
    /// ":runtime-return:" and the interior map id to the resulting parent id.
    /// </summary>
    public const string StableRuntimeParentMapIdPrefix = "ARENA-RUNTIME-WILDERNESS-PARENT-V01:";
    /// <summary>
    /// Authority string carried by menu-texture entrances and by the INTERIOR_ENTER transitions
    /// made from them.
    /// </summary>
    public const string PrefabAuthority =
        "ORIGINAL_ARENA_BEHAVIOR:MapGeneration.tryGetInteriorTypeFromMenuIndex(Wilderness);" +
        "ArenaLevelUtils.getDoorVoxelMifName;" +
        "ACD.UNPACKED.EXE:1000:4438_ROR16_4_XOR_MOD8_PLUS1";
    /// <summary>
    /// Authority for den-flat entrances; the random dungeon exit joins it to ReturnAuthority with a
    /// semicolon.
    /// </summary>
    public const string DungeonAuthority =
        "ORIGINAL_ARENA_BEHAVIOR:ArenaWildUtils.WILD_DEN_FLAT_INDEX_37_AND_WILD_MENU_8_9;" +
        "ACD.UNPACKED.EXE:3294_RANDOM_DUNGEON_COMPOSITION_WITH_PROVINCE_SEED";
    /// <summary>
    /// Authority recorded on every INTERIOR_EXIT rule or transition this class creates, for prefab
    /// and dungeon interiors alike.
    /// </summary>
    public const string ReturnAuthority =
        "SOURCE_INTERIOR_MENU_RETURN_SURFACE_PLUS_RUNTIME_EXACT_PARENT_POSITION_RESTORE";
    /// <summary>
    /// Flat index that marks a den entrance in the second branch of the BindEntrances scan.
    /// </summary>
    public const int WildDenFlatIndex = 37;

    /// <summary>
    /// Base MIF for random dungeons; CreateEntrance also uses it as the SourceMifName of any
    /// entrance without a prefab variant.
    /// </summary>
    public const string RandomBaseMifName = "BLANK.MIF";
    public const string RandomTemplateMifName = "RANDOM1.MIF";
    public const string RandomInfoName = "RD1.INF";

    /// <summary>
    /// Maps a *MENU: slot to interior kind and family. Slots missing here, such as 0, 6 or 7, still
    /// match as menu assets in BindEntrances but are then skipped, so they yield no entrance. Slots
    /// 8 and 9 both lead to the same random dungeon path.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string Kind, string Family)> MenuInteriors =
        new Dictionary<int, (string, string)>
        {
            [1] = ("PREFAB", "WCRYPT"),
            [2] = ("PREFAB", "BS"),
            [3] = ("PREFAB", "TAVERN"),
            [4] = ("PREFAB", "TEMPLE"),
            [5] = ("PREFAB", "TOWER"),
            [8] = ("RANDOM_DUNGEON", "DUNGEON"),
            [9] = ("RANDOM_DUNGEON", "DUNGEON")
        };

    public static ArenaWildernessEntranceBindingResultV01 BindEntrances(
        ArenaPreparedMapImportV01 prepared,
        InfMetadata info,
        string mapId,
        string locationId,
        int windowBlockX,
        int windowBlockY)
    {
        // Both inputs are dereferenced at once, and blank ids would produce malformed entrance and
        // destination ids, so all are checked up front.
        if (prepared is null) throw new ArgumentNullException(nameof(prepared));
        if (info is null) throw new ArgumentNullException(nameof(info));
        if (string.IsNullOrWhiteSpace(mapId) || string.IsNullOrWhiteSpace(locationId))
            throw new ArgumentException("Wilderness window identity is required.");

        // Single throws unless exactly one level-0 MAP1 grid exists, so an import missing that
        // layer or holding two copies fails here.
        MifLayerGridMetadata terrain = prepared.LayerGrids.Single(value =>
            value.LevelIndex == 0 && value.LayerTag == "MAP1");
        IReadOnlyList<LayerCellReferenceMetadata> references =
            LayerCellResolver.ResolveCells(0, "MAP1", terrain.Width, terrain.Height,
                terrain.Words, info);
        // Keys are texture filenames compared case-insensitively; the scan below looks them up
        // with uppercase names.
        Dictionary<string, int> menuSlotByAsset = BuildMenuSlotByAsset(info);
        List<ArenaWildernessInteriorEntranceV01> entrances = [];

        // Sorting by Y then X fixes the order of entrances, so the output does not depend on the
        // order the resolver returns cells in.
        foreach (LayerCellReferenceMetadata reference in references.OrderBy(value => value.Y)
            .ThenBy(value => value.X))
        {
            // Window blocks are 64 cells wide, so absolute = block * 64 + local; block (2, 3) with
            // local cell (5, 10) gives (133, 202). The checked context makes an overflowing window
            // position throw instead of wrapping.
            int absoluteX = checked(windowBlockX * 64 + reference.X);
            int absoluteY = checked(windowBlockY * 64 + reference.Y);
            // The first texture whose uppercase filename is a menu asset decides the slot; a cell
            // with several menu textures uses only the earliest.
            string? asset = reference.Reference.Textures
                .Select(value => value.Entry?.Filename?.ToUpperInvariant())
                .FirstOrDefault(value => value is not null && menuSlotByAsset.ContainsKey(value));

            if (asset is not null)
            {
                int menuSlot = menuSlotByAsset[asset];
                if (!MenuInteriors.TryGetValue(menuSlot, out var interior)) continue;
                // Only wall-like voxel kinds can hold a menu entrance; a menu texture on any other
                // kind is ignored.
                if (reference.Reference.Kind is not ("Wall" or "Edge" or "TransparentWall"))
                    continue;
                // Only the low 16 bits of the value are tested: the cell qualifies when bit 15 is
                // set and its two bytes differ. For 0x8012 both hold and an entrance is made;
                // 0x1234 fails the sign test and 0x8080 fails the byte test.
                int light = reference.Reference.Value & 0xFFFF;
                if ((short)light >= 0 || unchecked((byte)light) == unchecked((byte)(light >> 8)))
                    continue;
                entrances.Add(CreateEntrance(mapId, locationId, windowBlockX, windowBlockY,
                    reference.X, reference.Y, absoluteX, absoluteY, menuSlot,
                    interior.Kind, interior.Family, asset, PrefabAuthority));
            }
            else if (reference.Reference.Kind == "EntityOrFlat" &&
                     reference.Reference.Flat?.FlatIndex == WildDenFlatIndex)
            {
                // A den flat whose texture entry has no filename still gets a fixed, non-null
                // source asset id.
                string sourceAsset = reference.Reference.Flat.Entry?.Filename?.ToUpperInvariant()
                    ?? "WILD-DEN-FLAT-37";
                entrances.Add(CreateEntrance(mapId, locationId, windowBlockX, windowBlockY,
                    reference.X, reference.Y, absoluteX, absoluteY, null,
                    "RANDOM_DUNGEON", "DUNGEON", sourceAsset, DungeonAuthority));
            }
        }

        // Single throws if two entrances share an EntranceId; since that id encodes the map id and
        // local X and Y, this happens only if one cell were resolved twice.
        ArenaWildernessInteriorEntranceV01[] selected = entrances
            .GroupBy(value => value.EntranceId, StringComparer.Ordinal)
            .Select(group => group.Single()).OrderBy(value => value.WindowY)
            .ThenBy(value => value.WindowX).ToArray();
        // Each entrance becomes a level-0 INTERIOR_ENTER at its local cell, aimed at its arrival
        // anchor. Menu entrances need an interaction, while dens fire on entering the cell. Only
        // menu entrances of family BS, TAVERN or TEMPLE get a building-access binding; WCRYPT,
        // TOWER and dens get null.
        ArenaPreparedTransitionV01[] additions = selected.Select(value =>
            new ArenaPreparedTransitionV01(0, value.WindowX, value.WindowY, "INTERIOR_ENTER",
                value.ArrivalAnchorId, value.SourceAssetId, value.Authority)
            {
                ActivationPolicy = value.MenuSlot.HasValue
                    ? "CONTACT_INTERACT" : "CONTACT_TRIGGER_ON_ENTER",
                BuildingAccess = value.MenuSlot.HasValue &&
                    value.InteriorFamily is "BS" or "TAVERN" or "TEMPLE"
                    ? ArenaBuildingAccessPolicyRuntimeV01.CreateExteriorEntryBinding(
                        value.DestinationMapId, value.InteriorFamily,
                        value.MenuSlot.Value, value.Authority)
                    : null
            }).ToArray();
        // An existing override with the same level, cell and kind as a new entrance is a conflict,
        // and the whole bind fails rather than dropping either transition.
        if (prepared.TransitionOverrides.Any(existing => additions.Any(addition =>
            addition.LevelIndex == existing.LevelIndex && addition.X == existing.X &&
            addition.Y == existing.Y && addition.Kind == existing.Kind)))
        {
            throw new InvalidDataException("WILDERNESS_INTERIOR_TRANSITION_COLLISION");
        }

        // The merged list is re-sorted by level, Y, X, then kind ordinally, the same order
        // CompileRandomDungeon uses, so its order does not depend on which source a transition
        // came from.
        var transitions = prepared.TransitionOverrides.Concat(additions)
            .OrderBy(value => value.LevelIndex).ThenBy(value => value.Y)
            .ThenBy(value => value.X).ThenBy(value => value.Kind, StringComparer.Ordinal).ToArray();
        // The with-expression yields a new record that differs only in TransitionOverrides; the
        // selected entrances are returned alongside for later CompileInterior calls.
        return new ArenaWildernessEntranceBindingResultV01(
            prepared with { TransitionOverrides = transitions }, selected);
    }

    public static ArenaWildernessInteriorRuntimeMapV01 CompileInterior(
        string arenaDirectory,
        ArenaWildernessInteriorEntranceV01 entrance,
        uint provinceSeed)
    {
        if (entrance is null) throw new ArgumentNullException(nameof(entrance));
        // CreateEntrance only produces PREFAB or RANDOM_DUNGEON, so the throw covers entrances
        // built elsewhere; provinceSeed matters only to the dungeon path.
        return entrance.InteriorKind switch
        {
            "PREFAB" => CompilePrefab(arenaDirectory, entrance),
            "RANDOM_DUNGEON" => CompileRandomDungeon(arenaDirectory, entrance, provinceSeed),
            _ => throw new InvalidDataException(
                "WILDERNESS_INTERIOR_KIND_UNSUPPORTED:" + entrance.InteriorKind)
        };
    }

    public static int ResolveOrdinaryVariant(int absoluteX, int absoluteY)
    {
        if (absoluteX < 0 || absoluteY < 0) throw new ArgumentOutOfRangeException(nameof(absoluteX));
        // Shifts run on int and are cut to 16 bits, so bits of absoluteY above the low eight are
        // lost. For X = 3 and Y = 2: temp = 512 + 6 = 0x0206.
        ushort temp = unchecked((ushort)((absoluteY << 8) + (absoluteX << 1)));
        // A 16-bit rotate right by four: 0x0206 becomes 0x6020.
        ushort rolled = unchecked((ushort)((temp >> 4) | (temp << 12)));
        // 0x6020 XOR 0x0206 = 0x6226.
        ushort result = unchecked((ushort)(rolled ^ temp));
        // Keeps the low three bits plus one, so the variant is always 1 to 8; 0x6226 gives 6 + 1 =
        // 7, for example TAVERN7.MIF.
        return result % 8 + 1;
    }

    public static uint ResolveWildernessDungeonSeed(uint provinceSeed, int absoluteX, int absoluteY)
    {
        if (absoluteX < 0 || absoluteY < 0) throw new ArgumentOutOfRangeException(nameof(absoluteX));
        // Integer division keeps only the block, so every den inside one 64 by 64 block gets the
        // same seed.
        uint blockX = (uint)(absoluteX / 64);
        uint blockY = (uint)(absoluteY / 64);
        // For absolute (130, 200): blocks (2, 3), metadata = 3 * 64 + 2 = 194, masked to 16 bits.
        uint metadata = unchecked(((blockY << 6) + blockX) & 0xFFFF);
        // Unchecked addition wraps past uint.MaxValue instead of throwing.
        return unchecked(provinceSeed + metadata);
    }

    public static string ResolveStableRuntimeParentMapId(string parentLocationId)
    {
        // Exit destinations are built as parent id + ":runtime-return:" + interior id, so refusing
        // an id that already holds that marker stops a return id from being nested as a parent.
        if (string.IsNullOrWhiteSpace(parentLocationId) ||
            parentLocationId.Contains(":runtime-return:", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Canonical wilderness parent location identity is required.",
                nameof(parentLocationId));
        }
        return StableRuntimeParentMapIdPrefix + parentLocationId;
    }

    private static ArenaWildernessInteriorEntranceV01 CreateEntrance(
        string mapId, string locationId, int blockX, int blockY, int x, int y,
        int absoluteX, int absoluteY, int? menuSlot, string kind, string family,
        string sourceAsset, string authority)
    {
        // Only prefab kinds get a coordinate variant; dungeon entrances keep it null and use
        // BLANK.MIF as their source name.
        int? variant = kind == "PREFAB"
            ? ResolveOrdinaryVariant(absoluteX, absoluteY) : null;
        string source = variant.HasValue
            ? family + variant.Value.ToString() + ".MIF" : RandomBaseMifName;
        // Destination and location ids use absolute coordinates zero-padded to five digits, so
        // they stay unique across windows. The entrance id built below uses the window map id and
        // three-digit local coordinates instead.
        string destination = $@"ARENA-MAP-WILDERNESS-INTERIOR-V01:{locationId}:AX{absoluteX:D5}:AY{absoluteY:D5}";
        string locationIdentity = $@"ARENA-LOCATION-WILDERNESS-INTERIOR-V01:{locationId}:AX{absoluteX:D5}:AY{absoluteY:D5}";
        return new(
            $@"{mapId}:L000:transition:interior-enter:{x:D3}:{y:D3}",
            mapId, locationId, blockX, blockY, x, y, absoluteX, absoluteY, menuSlot,
            kind, family, source, variant, sourceAsset, destination, locationIdentity,
            destination + ":arrival:INTERIOR_ENTRY", authority);
    }

    private static ArenaWildernessInteriorRuntimeMapV01 CompilePrefab(
        string arenaDirectory,
        ArenaWildernessInteriorEntranceV01 entrance)
    {
        string directory = Path.GetFullPath(arenaDirectory ?? string.Empty);
        var provider = ArenaFileProvider.Open(directory);
        // The GLOBAL.BSA identity is checked before any MIF is read, so a mismatched installation
        // fails before parsing.
        RequireGlobal(provider);
        var mifBlob = provider.ReadAllBytes(entrance.SourceMifName);
        var mif = MifParser.Parse(entrance.SourceMifName, mifBlob.Bytes);
        // A MIF with parse errors, no levels or no start points is rejected before any grid work.
        if (mif.Errors.Count != 0 || mif.Levels.Count == 0 || mif.Header.StartPoints.Count == 0)
            throw new InvalidDataException("WILDERNESS_PREFAB_INTERIOR_SOURCE_INVALID:" +
                entrance.SourceMifName);
        IReadOnlyList<MifLayerGridMetadata> grids =
            MifLayerGridExtractor.Extract(mifBlob.Bytes);
        // INF names from every level are normalized, deduplicated case-insensitively and sorted
        // ordinally, so expectations and parse order are the same on every run.
        string[] infoNames = mif.Levels.SelectMany(value => value.InfoReferences)
            .Select(NormalizeInfoName).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.Ordinal).ToArray();
        List<ArenaNormalizedSourceExpectation> expectations = new(infoNames.Length);
        var infos = new Dictionary<string, InfMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in infoNames)
        {
            var blob = provider.ReadAllBytes(name);
            // Each INF is hashed as it is read, and the hash is kept as a source expectation in
            // the descriptor.
            expectations.Add(new(name, Hash(blob.Bytes), "SUPPORTING_INTERIOR_TABLE"));
            infos[name] = InfParser.Parse(name, blob);
        }
        IReadOnlyList<ArenaLevelStructureMetadata> structures =
            ArenaLevelStructureBuilder.Build(mif, grids,
                infos.Values.OrderBy(value => value.Filename, StringComparer.Ordinal).ToArray());
        // The structure builder must return one structure per MIF level; any other count aborts.
        if (structures.Count != mif.Levels.Count)
            throw new InvalidDataException("WILDERNESS_PREFAB_INTERIOR_LEVEL_DENOMINATOR_MISMATCH");
        // The provisional descriptor carries no transitions and exists only to feed the marker
        // builder, which needs a catalog and record. Its output decides the final transition list,
        // so the descriptor is built twice.
        ArenaWorldMapSourceRecordV01 provisional = BuildPrefabDescriptor(
            entrance, mifBlob, mif, structures, expectations, []);
        ArenaWorldMapSourceCatalogV01 provisionalCatalog =
            SingleCatalog(provisional, provider);
        var signatures = ArenaFixedMapLevelTransitionCompilerV01.BuildSingleMapRuntimeMarkers(
            directory, provisionalCatalog, provisional, entrance.DestinationMapId,
            entrance.DestinationLocationId, entrance.SourceMifName);
        // Only VALID_LEVEL_CHANGE signatures survive; kind "LevelUp" maps to LEVEL_UP and any
        // other kind to LEVEL_DOWN, with approach, heading and reciprocity data copied across.
        ArenaNormalizedTransitionRule[] inferred = signatures
            .Where(value => value.Disposition == "VALID_LEVEL_CHANGE")
            .Select(value => new ArenaNormalizedTransitionRule(
                value.SourceAssetId,
                value.Kind == "LevelUp" ? "LEVEL_UP" : "LEVEL_DOWN",
                value.DestinationId, value.Authority, value.LevelIndex, value.X, value.Y)
            {
                ActivationPolicy = value.ActivationPolicy,
                SourceApproachX = value.SourceApproachX,
                SourceApproachY = value.SourceApproachY,
                SourceApproachDirection = value.SourceApproachDirection,
                HeadingDelta512 = value.HeadingDelta512,
                ReciprocityPolicy = value.ReciprocityPolicy
            }).ToArray();
        var exits = BuildPrefabExitRules(entrance, mif, structures, infos);
        // A prefab without any menu-texture exit wall cannot return to the wilderness, so
        // compilation stops here.
        if (exits.Length == 0)
            throw new InvalidDataException("WILDERNESS_PREFAB_INTERIOR_EXIT_NOT_FOUND:" +
                entrance.SourceMifName);
        // Exits come before inferred rules, and the required kinds are INTERIOR_EXIT plus each
        // distinct inferred kind.
        ArenaWorldMapSourceRecordV01 descriptor = BuildPrefabDescriptor(
            entrance, mifBlob, mif, structures, expectations, exits.Concat(inferred).ToArray()) with
        {
            RequiredTransitionKinds = ["INTERIOR_EXIT", .. inferred.Select(value => value.Kind)
                .Distinct(StringComparer.Ordinal)],
            TransitionCertification =
                "PASS_SOURCE_MENU_EXITS_AND_EXECUTABLE_BACKED_LEVEL_TRANSITIONS"
        };
        // The prefab is imported from its source files through the catalog request, whereas the
        // dungeon path passes already-composed layers.
        ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.Import(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                SingleCatalog(descriptor, provider), descriptor, directory));
        return PackageResult(entrance, descriptor, package);
    }

    private static ArenaWorldMapSourceRecordV01 BuildPrefabDescriptor(
        ArenaWildernessInteriorEntranceV01 entrance, ArenaFileBlob mifBlob, MifMetadata mif,
        IReadOnlyList<ArenaLevelStructureMetadata> structures,
        IReadOnlyList<ArenaNormalizedSourceExpectation> expectations,
        IReadOnlyList<ArenaNormalizedTransitionRule> transitions)
    {
        // Each level lists its own INF names in the same normalized, sorted form, and the Single
        // lookup throws unless exactly one MIF level has that index. The certification becomes
        // NOT_PRESENT when no transitions are given, as in the provisional pass.
        return new(
            "ARENA-SOURCE-WILDERNESS-INTERIOR:" + entrance.DestinationMapId,
            entrance.DestinationMapId, entrance.DestinationLocationId,
            entrance.InteriorFamily + " — wilderness interior", entrance.SourceMifName,
            Hash(mifBlob.Bytes), mifBlob.Source.ToUpperInvariant(), mifBlob.ArchiveRecordIndex,
            mifBlob.ArchiveOffset, "LOCATION_OWNED_SERVICE_INTERIOR", "FIXED_MAP",
            "SOURCE_ACTIVE_REQUIRED", "CLASSIC_ORIGINAL", "V01_WILDERNESS_SOURCE_INTERIOR",
            "SOURCE_WILDERNESS_COORDINATE_OWNED_INTERIOR", expectations,
            structures.OrderBy(value => value.LevelIndex).Select(value => new ArenaWorldMapSourceLevelV01(
                value.LevelIndex, value.Width, value.Height, mif.Levels.Single(level => level.Index ==
                value.LevelIndex).InfoReferences.Select(NormalizeInfoName)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.Ordinal)
                .ToArray())).ToArray(), transitions, StandardEntityClassification(),
            Array.Empty<ArenaNormalizedUnresolvedField>(), true, Array.Empty<string>(),
            transitions.Count == 0 ? "NOT_PRESENT" : "PASS_SOURCE_TRANSITIONS")
        {
            // Loot comes from the MIF name and family, and encounters from the family; the start
            // anchor is the entrance arrival anchor that PackageResult later checks.
            LootTableReference = ArenaLootTableIdentityV02.ResolveMapLootTableId(
                entrance.SourceMifName, entrance.InteriorFamily),
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01
                .InteriorMode4(
                    ArenaSettlementInteriorInstanceCompilerV01.ResolveEncounterInteriorSubtype(
                        entrance.InteriorFamily)),
            PlayerStartAnchorId = entrance.ArrivalAnchorId,
            PreservePlayerStartSubcell = true,
            AllowImplicitSingleLevelAsConcreteLocation = false
        };
    }

    private static ArenaNormalizedTransitionRule[] BuildPrefabExitRules(
        ArenaWildernessInteriorEntranceV01 entrance, MifMetadata mif,
        IReadOnlyList<ArenaLevelStructureMetadata> structures,
        IReadOnlyDictionary<string, InfMetadata> infos)
    {
        // Resolved first so an invalid parent id throws before any level is scanned.
        string parentId = ResolveStableRuntimeParentMapId(entrance.ParentLocationId);
        var rules = new List<ArenaNormalizedTransitionRule>();
        foreach (ArenaLevelStructureMetadata level in structures.OrderBy(value => value.LevelIndex))
        {
            InfMetadata info = ResolveLevelInfo(mif, level.LevelIndex, infos);
            // Unlike BuildMenuSlotByAsset, every *MENU: key counts here without parsing a slot, so
            // any menu wall in the interior becomes an exit. Single throws if a texture index
            // matches zero or several entries.
            var menuAssets = new HashSet<string>(info.SpecialTextureIds
                .Where(value => value.Key.StartsWith("*MENU:", StringComparison.OrdinalIgnoreCase))
                .Select(value => info.VoxelTextureEntries.Single(entry => entry.Index == value.Value)
                    .Filename.ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
            foreach (LayerCellReferenceMetadata cell in level.Map1Cells
                .Where(value => value.Reference.Kind is "Wall" or "Edge" or "TransparentWall")
                .Where(value => value.Reference.Textures.Any(texture =>
                    texture.Entry is not null && menuAssets.Contains(texture.Entry.Filename)))
                .OrderBy(value => value.Y)
                .ThenBy(value => value.X))
            {
                int x = cell.X, y = cell.Y;
                // The filter already required a matching texture, so this only chooses which of
                // several menu textures names the rule.
                string asset = cell.Reference.Textures.Select(value => value.Entry?.Filename?.ToUpperInvariant())
                    .FirstOrDefault(value => value is not null && menuAssets.Contains(value))
                    ?? throw new InvalidDataException("WILDERNESS_INTERIOR_EXIT_ASSET_UNRESOLVED");
                // Every exit points to parent id + ":runtime-return:" + the interior map id and
                // needs an interaction to fire.
                rules.Add(new ArenaNormalizedTransitionRule(asset, "INTERIOR_EXIT",
                    parentId + ":runtime-return:" + entrance.DestinationMapId,
                    ReturnAuthority, level.LevelIndex, x, y)
                {
                    ActivationPolicy = "CONTACT_INTERACT"
                });
            }
        }
        // A repeated level, cell and kind makes Single throw; rules come back sorted by level, Y,
        // then X.
        return rules.GroupBy(value => (value.LevelIndex, value.X, value.Y, value.Kind))
            .Select(group => group.Single()).OrderBy(value => value.LevelIndex)
            .ThenBy(value => value.Y).ThenBy(value => value.X).ToArray();
    }

    private static ArenaWildernessInteriorRuntimeMapV01 CompileRandomDungeon(
        string arenaDirectory,
        ArenaWildernessInteriorEntranceV01 entrance,
        uint provinceSeed)
    {
        // Resolved before any file is opened so an invalid parent id fails early.
        string parentId = ResolveStableRuntimeParentMapId(entrance.ParentLocationId);
        // The seed depends only on the province seed and the entrance's 64-cell block.
        uint seed = ResolveWildernessDungeonSeed(provinceSeed,
            entrance.AbsoluteX, entrance.AbsoluteY);
        string directory = Path.GetFullPath(arenaDirectory ?? string.Empty);
        var provider = ArenaFileProvider.Open(directory);
        RequireGlobal(provider);
        var baseBlob = provider.ReadAllBytes(RandomBaseMifName);
        var templateBlob = provider.ReadAllBytes(RandomTemplateMifName);
        var infoBlob = provider.ReadAllBytes(RandomInfoName);
        // The request carries the hashes of all three sources and the derived seed; its arrival
        // anchor uses the WORLD_TRAVEL suffix rather than the INTERIOR_ENTRY anchor of the
        // entrance.
        var request = new ArenaRandomDungeonCompositionRequestV01(
            "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01",
            entrance.DestinationMapId, entrance.DestinationLocationId,
            entrance.DestinationMapId + ":arrival:WORLD_TRAVEL", RandomBaseMifName,
            Hash(baseBlob.Bytes), RandomTemplateMifName, Hash(templateBlob.Bytes),
            RandomInfoName, Hash(infoBlob.Bytes), seed, true, false, "NOT_APPLICABLE");
        ArenaRandomDungeonCompositeResultV01 composite =
            ArenaRandomDungeonMapCompositorV01.Compose(directory, request);
        // Single throws unless the composed manifest has exactly one level 0, which receives the
        // exit.
        ArenaRandomDungeonComposedLevelV01 level = composite.Manifest.Levels.Single(value =>
            value.LevelIndex == 0);
        // The return exit is placed on level 0's arrival cell, under STAIRUP.IMG, and needs an
        // interaction to fire.
        var returnTransition = new ArenaPreparedTransitionV01(0, level.ArrivalX, level.ArrivalY,
            "INTERIOR_EXIT", parentId + ":runtime-return:" + entrance.DestinationMapId,
            "STAIRUP.IMG", ReturnAuthority + ";" + DungeonAuthority)
        {
            ActivationPolicy = "CONTACT_INTERACT"
        };
        // The exit is appended and the overrides re-sorted by level, Y, X and kind, the same order
        // BindEntrances produces.
        ArenaPreparedMapImportV01 prepared = composite.PreparedImport with
        {
            TransitionOverrides = composite.PreparedImport.TransitionOverrides
                .Append(returnTransition).OrderBy(value => value.LevelIndex)
                .ThenBy(value => value.Y).ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal).ToArray()
        };
        // Every level takes the manifest's single width and height and lists RD1.INF; the rule
        // list is empty because the exit lives in the prepared overrides.
        var descriptor = new ArenaWorldMapSourceRecordV01(
            "ARENA-SOURCE-WILDERNESS-RANDOM-DUNGEON:" + entrance.DestinationMapId,
            entrance.DestinationMapId, entrance.DestinationLocationId, "Wilderness dungeon",
            RandomBaseMifName, Hash(baseBlob.Bytes), baseBlob.Source.ToUpperInvariant(),
            baseBlob.ArchiveRecordIndex, baseBlob.ArchiveOffset, "RANDOM_DUNGEON_INSTANCE",
            "PROCEDURAL_MAP_INSTANCE", "SOURCE_PROCEDURAL_GENERATOR_REQUIRED",
            "CLASSIC_ORIGINAL", "V01_WILDERNESS_RANDOM_DUNGEON",
            "SOURCE_WILDERNESS_COORDINATE_OWNED_RANDOM_DUNGEON",
            [new(RandomInfoName, Hash(infoBlob.Bytes), "RANDOM_DUNGEON_ENVIRONMENT_TABLE")],
            composite.Manifest.Levels.OrderBy(value => value.LevelIndex)
                .Select(value => new ArenaWorldMapSourceLevelV01(value.LevelIndex,
                    composite.Manifest.Width, composite.Manifest.Height, [RandomInfoName]))
                .ToArray(),
            [], StandardEntityClassification())
        {
            // Loot table and encounter profile are fixed for every wilderness dungeon, unlike the
            // per-family prefab values.
            RequiredTransitionKinds = ["INTERIOR_EXIT"],
            TransitionCertification =
                "PASS_SOURCE_RANDOM_DUNGEON_CONNECTORS_AND_RUNTIME_PARENT_EXIT",
            LootTableReference = "ARENA-LOOT-ZONE-3-DUNGEON-V01",
            EncounterEnvironmentProfile =
                ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
            PlayerStartAnchorId = entrance.ArrivalAnchorId,
            PreservePlayerStartSubcell = true,
            PlayerStartFacingAuthority =
                "ACD.UNPACKED.EXE:FUN_317B_04DC DS:C3DA_TO_DS:0614;" +
                "FUN_317B_0084 DS:0614_TO_DS:C3DA;FUN_1000_28BC_NO_HEADING_WRITE",
            PlayerStartFacingCertification = "PASS_POSITION_SESSION_HEADING_CAPTURE_RESTORE",
            AllowImplicitSingleLevelAsConcreteLocation = false
        };
        ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.ImportPreparedLayers(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                SingleCatalog(descriptor, provider), descriptor, directory), prepared);
        return PackageResult(entrance, descriptor, package);
    }

    private static ArenaWildernessInteriorRuntimeMapV01 PackageResult(
        ArenaWildernessInteriorEntranceV01 entrance,
        ArenaWorldMapSourceRecordV01 descriptor,
        ArenaNormalizedMapPackage package)
    {
        // The package must contain the entrance arrival anchor and at least one INTERIOR_EXIT, or
        // the interior could be neither entered nor left.
        if (!package.PlayerStartAnchors.Any(value => string.Equals(
                value.AnchorId, entrance.ArrivalAnchorId, StringComparison.Ordinal)) ||
            !package.LevelTransitions.Any(value => value.Kind == "INTERIOR_EXIT"))
        {
            throw new InvalidDataException("WILDERNESS_INTERIOR_RUNTIME_ROUTE_INCOMPLETE");
        }
        // The manifest, the canonical JSON and its UTF-8 hash are all taken from the same package.
        ArenaMapPackageManifestV01 manifest =
            ArenaMapPackageCompilerV02.BuildRuntimeManifest(descriptor, package);
        string json = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        return new ArenaWildernessInteriorRuntimeMapV01(
            entrance.DestinationMapId, entrance.DestinationLocationId,
            ResolveStableRuntimeParentMapId(entrance.ParentLocationId),
            entrance.ArrivalAnchorId, package, manifest, json,
            Hash(Encoding.UTF8.GetBytes(json)), entrance);
    }

    private static ArenaWorldMapSourceCatalogV01 SingleCatalog(
        ArenaWorldMapSourceRecordV01 descriptor, ArenaFileProvider provider)
    {
        // A missing GLOBAL.BSA throws here; its lowercase hash identifies the catalog.
        string globalSha = provider.GlobalBsa?.ToMetadata().Sha256.ToLowerInvariant()
            ?? throw new InvalidDataException("GLOBAL.BSA is required.");
        // The catalog holds the one descriptor; the two middle counts split it by SourceKind,
        // giving 1 and 0 for FIXED_MAP prefabs and 0 and 1 for procedural dungeons.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS", CompilerId, globalSha, 1,
            descriptor.SourceKind == "FIXED_MAP" ? 1 : 0,
            descriptor.SourceKind != "FIXED_MAP" ? 1 : 0, 1, [descriptor]);
        // Validate runs before the catalog is returned, so an inconsistent catalog never reaches
        // the importer.
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Wilderness interiors keep the exterior monster palette.
    /// </summary>
    private static ArenaNormalizedEntityClassificationProfile StandardEntityClassification() =>
        new([.. ArenaWorldMapSourceCatalogBuilderV01.WildernessMonsterAssetIds], ["EQUIPMEN.IMG"],
            ["TREASRE", "CHEST"], [],
            [.. ArenaWorldMapSourceCatalogBuilderV01.WildernessMonsterAssetIds]);

    private static Dictionary<string, int> BuildMenuSlotByAsset(InfMetadata info)
    {
        // Filenames are keys, compared case-insensitively, so two case variants of one name count
        // as a duplicate.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach ((string key, int textureIndex) in info.SpecialTextureIds)
        {
            // "*MENU:" is six characters, so AsSpan(6) is the slot text: "*MENU:3" gives 3.
            // Non-numeric keys and slots outside 0 to 15 are skipped.
            if (!key.StartsWith("*MENU:", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(key.AsSpan(6), out int slot) || slot is < 0 or > 15) continue;
            // Single throws if the texture index matches no voxel texture entry or several.
            var entry = info.VoxelTextureEntries.Single(value => value.Index == textureIndex);
            // One filename under two slots would make its slot ambiguous, so it throws.
            if (!result.TryAdd(entry.Filename.ToUpperInvariant(), slot))
                throw new InvalidDataException("WILDERNESS_INF_DUPLICATE_MENU_ASSET:" + entry.Filename);
        }
        return result;
    }

    private static InfMetadata ResolveLevelInfo(MifMetadata mif, int levelIndex,
        IReadOnlyDictionary<string, InfMetadata> infos)
    {
        // The first INF reference of the level that was loaded wins.
        foreach (string reference in mif.Levels.Single(value => value.Index == levelIndex).InfoReferences)
            if (infos.TryGetValue(NormalizeInfoName(reference), out var info)) return info;
        // With exactly one INF loaded, a level whose references match none of them still resolves
        // to it; otherwise the owner is ambiguous and it throws.
        if (infos.Count == 1) return infos.Values.Single();
        throw new InvalidDataException("WILDERNESS_INTERIOR_LEVEL_INF_OWNER_AMBIGUOUS");
    }

    /// <summary>
    /// Adds ".INF" when missing and uppercases: "rd1" and "rd1.inf" both become "RD1.INF".
    /// </summary>
    private static string NormalizeInfoName(string value) =>
        value.EndsWith(".INF", StringComparison.OrdinalIgnoreCase)
            ? value.ToUpperInvariant()
            : value.ToUpperInvariant() + ".INF";

    private static void RequireGlobal(ArenaFileProvider provider)
    {
        // A missing GLOBAL.BSA throws before the digest comparison.
        string sha = provider.GlobalBsa?.ToMetadata().Sha256.ToLowerInvariant()
            ?? throw new InvalidDataException("GLOBAL.BSA is required.");
        // The archive's SHA-256 must equal this fixed digest, compared case-insensitively.
        if (!string.Equals(sha, "345385c1565d9ca73e2d59d71a422498135485e2d01d4df66355ed804209042d",
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("WILDERNESS_INTERIOR_GLOBAL_BSA_IDENTITY_MISMATCH");
    }

    /// <summary>
    /// Every hash this class records is lowercase hex SHA-256.
    /// </summary>
    private static string Hash(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();
}
