/*
 * Compiles settlement plans into a catalog of menu-surface bindings and location-owned interior
 * instances, then turns that catalog into interior map records and exterior entry transitions.
 * BuildCatalog walks each plan's composed level-0 MAP1 layer. It keeps the wall-like cells whose
 * word passes the contact test, maps the word's low six bits to an INF menu slot, and applies that
 * slot's dispatch rule; entry rules choose a family and variant, find the variant's source MIF,
 * and analyze that MIF once for its start point and return surface. BuildProductionMapCatalog and
 * BindExteriorTransitions consume the catalog BuildCatalog returns, and
 * BuildCombinedProductionMapCatalog merges the interior records with separately built settlement
 * records. Each of the three catalog builders requires its two inputs to share one GLOBAL.BSA
 * hash, and every source file is rehashed before it is parsed.
 */
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Compiles the reviewed ordinary settlement contact dispatch into first-class
/// source-MIF interior instances. The fixed ordinary contact word is normalized to its active
/// dispatch slot; it is never treated as an interior MIF identity.
/// </summary>
public static class ArenaSettlementInteriorInstanceCompilerV01
{
    /// <summary>
    /// CompilerId and CatalogSchema are stamped into each catalog BuildCatalog returns, and
    /// BindExteriorTransitionsFromValidatedCatalog compares them again before it trusts a catalog.
    /// </summary>
    public const string CompilerId =
        "ARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01";
    public const string CatalogSchema =
        "ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01";
    public const string ProductionCatalogBuilderId =
        "ARENA_SETTLEMENT_INTERIOR_PRODUCTION_MAP_CATALOG_BUILDER_V01";
    public const string CombinedProductionCatalogBuilderId =
        "ARENA_SETTLEMENT_AND_INTERIOR_PRODUCTION_MAP_CATALOG_BUILDER_V01";

    /// <summary>
    /// The authority strings are carried verbatim as provenance text: contact bindings join
    /// ContactSelectionAuthority, ContactPointerIdentityAuthority and the rule's source authority
    /// with "; ".
    /// </summary>
    public const string ContactSelectionAuthority =
        "ACD.UNPACKED.EXE:1000:43B1_CB92_DISTANCE_ELIGIBILITY_LOW6_C917_DISPATCH";
    public const string OrdinaryVariantAuthority =
        "ACD.UNPACKED.EXE:1000:4438_ROR16_4_XOR_LOW8_MOD8_PLUS1";
    public const string PalaceVariantAuthority =
        "ACD.UNPACKED.EXE:1000:428B_CURRENT_LOCATION_SELECTOR_DIV3_REMAINDER_PLUS1";
    /// <summary>
    /// One activation policy serves both directions: exterior INTERIOR_ENTER transitions and the
    /// interior INTERIOR_EXIT rule both use it.
    /// </summary>
    public const string ReturnActivationMode = "CONTACT_INTERACT";

    /// <summary>
    /// The expected counts are consistent with each other: 71,376 entrances plus 1,064 gate
    /// surfaces plus 0 no-op surfaces give 72,440 menu surfaces, and 257 palace plus 70,344
    /// ordinary instances give 70,601 instances.
    /// </summary>
    public const int ExpectedMenuSurfaceCount = 72_440;
    public const int ExpectedInteriorEntranceCount = 71_376;
    public const int ExpectedSpecialGateSurfaceCount = 1_064;
    public const int ExpectedSourceNoOpSurfaceCount = 0;
    /// <summary>
    /// ExpectedPalaceInstanceCount is also the upper bound on SettlementPlanCount in the
    /// trusted-catalog check, because each plan yields at most one palace map id.
    /// </summary>
    public const int ExpectedInteriorInstanceCount = 70_601;
    public const int ExpectedPalaceInstanceCount = 257;
    public const int ExpectedOrdinaryInteriorInstanceCount = 70_344;
    public const int ExpectedUsedSourceTemplateCount = 16;
    public const string ContactPointerIdentityAuthority =
        "ACD.UNPACKED.EXE:1000:4456-445C_CONTACT_MAP_WORD_POINTER_TO_4BA0:0FD2; ACD.UNPACKED.EXE:317B:058F_RETURN_SIDE_CONSUMER";
    public const string EncounterInteriorSubtypeAuthority =
        "ACD.UNPACKED.EXE:1000:4270_42B4_42C3_42D2_4303_4322_4341_WRITES_4BA0:0D48";

    /// <summary>
    /// Snake-case property names with indented output; SerializeCanonical also normalizes line
    /// breaks so the text is byte-stable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// The dispatch table is indexed by menu slot 0 to 15, and lookups use Single on MenuSlot, so
    /// each slot must appear exactly once. Slots 4 to 6 all route to BS, and slots 11 to 13 route
    /// to PALACE, which is later replaced by the class-specific palace family.
    /// </summary>
    private static readonly ArenaSettlementMenuDispatchRuleV01[] Rules =
    {
        Rule(0, "1000:4322", "LOCATION_OWNED_INTERIOR_ENTRY",
            "EQUIP", OrdinaryVariantAuthority),
        Rule(1, "1000:42D2", "LOCATION_OWNED_INTERIOR_ENTRY",
            "TAVERN", OrdinaryVariantAuthority),
        Rule(2, "1000:4341", "LOCATION_OWNED_INTERIOR_ENTRY",
            "MAGE", OrdinaryVariantAuthority),
        Rule(3, "1000:4303", "LOCATION_OWNED_INTERIOR_ENTRY",
            "TEMPLE", OrdinaryVariantAuthority),
        Rule(4, "1000:42B4", "LOCATION_OWNED_INTERIOR_ENTRY",
            "BS", OrdinaryVariantAuthority),
        Rule(5, "1000:42B4", "LOCATION_OWNED_INTERIOR_ENTRY",
            "BS", OrdinaryVariantAuthority),
        Rule(6, "1000:42B4", "LOCATION_OWNED_INTERIOR_ENTRY",
            "BS", OrdinaryVariantAuthority),
        Rule(7, "1000:43A0", "SOURCE_SPECIAL_GATE_ACTION", "",
            "SOURCE_CONTEXT_ACTION"),
        Rule(8, "1000:43A0", "SOURCE_SPECIAL_GATE_ACTION", "",
            "SOURCE_CONTEXT_ACTION"),
        Rule(9, "1000:42C3", "LOCATION_OWNED_INTERIOR_ENTRY",
            "NOBLE", OrdinaryVariantAuthority),
        Rule(10, "1000:439F", "SOURCE_NO_OP", "", "SOURCE_NO_OP"),
        Rule(11, "1000:4192", "LOCATION_OWNED_INTERIOR_ENTRY",
            "PALACE", PalaceVariantAuthority),
        Rule(12, "1000:4192", "LOCATION_OWNED_INTERIOR_ENTRY",
            "PALACE", PalaceVariantAuthority),
        Rule(13, "1000:4192", "LOCATION_OWNED_INTERIOR_ENTRY",
            "PALACE", PalaceVariantAuthority),
        Rule(14, "1000:439F", "SOURCE_NO_OP", "", "SOURCE_NO_OP"),
        Rule(15, "1000:439F", "SOURCE_NO_OP", "", "SOURCE_NO_OP")
    };

    /// <summary>
    /// These are the only menu slots an INF may declare. Slots 10, 14 and 15 are absent, so a
    /// contact word can never resolve to a SOURCE_NO_OP rule, and the no-op surface count stays 0.
    /// </summary>
    private static readonly int[] SettlementInfMenuSlots =
        { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 12, 13 };
    /// <summary>
    /// Maps each family to the door image that marks the interior's single return surface. A family
    /// missing here makes RequireTemplate throw. NOBLE and all three palace families share one
    /// image.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string>
        ReturnAssetByFamily = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["EQUIP"] = "EQ_DOOR.IMG",
        ["TAVERN"] = "TAV_DOOR.IMG",
        ["MAGE"] = "MU_DOOR.IMG",
        ["TEMPLE"] = "TEP_DOOR.IMG",
        ["BS"] = "BS_CDOOR.IMG",
        ["NOBLE"] = "DCAS6.IMG",
        ["PALACE"] = "DCAS6.IMG",
        ["TOWNPAL"] = "DCAS6.IMG",
        ["VILPAL"] = "DCAS6.IMG"
    };

    public static ArenaSettlementInteriorInstanceCatalogV01 BuildCatalog(
        string arenaDirectory,
        ArenaSettlementLocationCatalogV01 settlementCatalog,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        // Argument checks come before any file access. A blank directory, a null catalog, a failed
        // Validate or a GLOBAL.BSA hash mismatch each throw before compositing begins.
        if (string.IsNullOrWhiteSpace(arenaDirectory))
        {
            throw new ArgumentException(
                "Arena directory is required.", nameof(arenaDirectory));
        }
        if (settlementCatalog is null)
        {
            throw new ArgumentNullException(nameof(settlementCatalog));
        }
        if (sourceCatalog is null)
        {
            throw new ArgumentNullException(nameof(sourceCatalog));
        }
        settlementCatalog.Validate();
        sourceCatalog.Validate();
        if (!string.Equals(
            settlementCatalog.GlobalBsaSha256,
            sourceCatalog.GlobalBsaSha256,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Settlement and source catalogs do not share one GLOBAL.BSA identity.");
        }

        // One provider serves every INF and MIF read. Source records are keyed by MIF name
        // case-insensitively, because the lookup name is built from the family and variant rather
        // than copied from a record.
        ArenaFileProvider provider = ArenaFileProvider.Open(
            Path.GetFullPath(arenaDirectory));
        Dictionary<string, ArenaWorldMapSourceRecordV01> sourceByMif =
            sourceCatalog.Records.ToDictionary(
                value => value.MifName, StringComparer.OrdinalIgnoreCase);
        // The template cache is keyed by MIF name, so each source MIF is parsed and analyzed at
        // most once per build. The builders are keyed by interior map id and merge every entrance
        // that targets the same instance.
        Dictionary<string, InteriorTemplateAnalysis> templates =
            new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, InteriorBuilder> interiors =
            new(StringComparer.Ordinal);
        List<ArenaSettlementMenuSurfaceBindingV01> menuBindings = new();

        // Plans are visited in province, then slot order, so traversal is deterministic; bindings
        // and instances are re-sorted ordinally before output anyway.
        foreach (ArenaSettlementLocationPlanV01 plan in settlementCatalog.Plans
            .OrderBy(value => value.ProvinceIndex)
            .ThenBy(value => value.SourceSlot))
        {
            // The composed level-0 layer supplies the contact cells. The neutral INF must be the
            // one available INF with that name, and Single throws when there are none or several.
            ArenaSettlementCompositeResultV01 composite =
                ArenaSettlementMapCompositorV01.Compose(arenaDirectory, plan);
            ArenaSettlementInfSourceV01 infSource = plan.Environment.InfSources
                .Single(value => value.SourceAvailable
                    && string.Equals(
                        value.InfName,
                        plan.Environment.NeutralInfName,
                        StringComparison.OrdinalIgnoreCase));
            ArenaFileBlob infBlob = provider.ReadAllBytes(infSource.InfName);
            // The INF bytes must match the plan's recorded hash before parsing, so menu slots are
            // always read from the exact audited file.
            RequireHash(infBlob.Bytes, infSource.Sha256, infSource.InfName);
            InfMetadata inf = InfParser.Parse(infSource.InfName, infBlob);
            Dictionary<int, MenuTexture> menuTextures = BuildMenuTextures(inf);

            // Exactly one level-0 MAP1 grid is required. ResolveCells then pairs each word with
            // its INF texture reference and kind.
            MifLayerGridMetadata layer0 = composite.PreparedImport.LayerGrids
                .Single(value => value.LevelIndex == 0
                    && value.LayerTag == "MAP1");
            IReadOnlyList<LayerCellReferenceMetadata> cells =
                LayerCellResolver.ResolveCells(
                    0,
                    "MAP1",
                    layer0.Width,
                    layer0.Height,
                    layer0.Words,
                    inf);

            foreach (LayerCellReferenceMetadata contact in cells)
            {
                // Only the low 16 bits form the source word. IsOriginalContactSurface filters by
                // kind and word shape, and cells that fail the filter are skipped silently.
                int sourceWord = contact.Reference.Value & 0xFFFF;
                if (!IsOriginalContactSurface(contact.Reference.Kind, sourceWord))
                {
                    continue;
                }
                // The low six bits select the menu texture. For example, word 0x0505 gives code 5,
                // which matches the menu texture at INF index 4, because codes are index plus 1.
                // SingleOrDefault cannot see duplicates here because BuildMenuTextures rejects
                // repeated codes, and a code with no menu texture just skips the cell.
                int sourceCode = sourceWord & 0x3F;
                MenuTexture? menu = menuTextures.Values.SingleOrDefault(
                    value => value.SourceTextureCode == sourceCode);
                if (menu is null)
                {
                    continue;
                }
                ArenaSettlementMenuDispatchRuleV01 rule =
                    Rules.Single(value => value.MenuSlot == menu.MenuSlot);
                // The asset chosen through the INF menu slot must equal the cell's own first
                // texture filename, compared case-insensitively. A cell with no texture yields an
                // empty name and therefore throws.
                string selectedAsset = menu.SourceAssetId;
                string authoredAsset = contact.Reference.Textures
                    .FirstOrDefault()?.Entry?.Filename
                    ?.ToUpperInvariant() ?? string.Empty;
                if (!string.Equals(
                    selectedAsset, authoredAsset, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Settlement contact asset mismatch at {plan.MapId}:{contact.X}:{contact.Y}.");
                }

                // The surface id uses three-digit coordinates; the entry transition id below uses
                // the D2 format.
                string surfaceId =
                    $"{plan.MapId}:L000:menu-surface:{contact.X:D3}:{contact.Y:D3}";
                int? variant = null;
                string interiorFamily = rule.InteriorFamily;
                string interiorMapId = string.Empty;
                string entryTransitionId = string.Empty;
                // Only entry rules create an interior. Gate rules keep an empty map id and
                // transition id and a null variant but still produce a binding.
                if (rule.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY")
                {
                    if (interiorFamily == "PALACE")
                    {
                        interiorFamily = PalaceFamily(plan.LocationClass);
                    }
                    // Palace families take their variant from the plan selector: selector 7 gives
                    // 7 % 3 + 1 = 2, so TOWNPAL gives TOWNPAL2.MIF. Other families derive it from
                    // the contact word, which yields 1 to 8.
                    variant = interiorFamily is "PALACE" or "TOWNPAL" or "VILPAL"
                        ? (plan.PackedLocationSelector % 3) + 1
                        : ResolveOrdinaryVariant(sourceWord);
                    // Palace map ids omit coordinates, so all palace entrances of one plan share
                    // one instance. Ordinary ids include the cell, so each ordinary entrance gets
                    // its own instance.
                    interiorMapId = InteriorMapId(plan, contact.X, contact.Y, interiorFamily);
                    string interiorLocationId = InteriorLocationId(plan, contact.X, contact.Y, interiorFamily);
                    entryTransitionId =
                        $"{plan.MapId}:L000:transition:interior-enter:{contact.X:D2}:{contact.Y:D2}";
                    string sourceMif = $"{interiorFamily}{variant.Value}.MIF";
                    // The variant's MIF must exist in the source catalog; otherwise the whole
                    // build fails rather than falling back to another variant.
                    if (!sourceByMif.TryGetValue(
                        sourceMif, out ArenaWorldMapSourceRecordV01? source)
                        || source is null)
                    {
                        throw new InvalidDataException(
                            $"Selected settlement interior source MIF is absent: {sourceMif}");
                    }
                    InteriorTemplateAnalysis template = RequireTemplate(
                        provider, source, interiorFamily, templates);
                    // The first entrance creates the builder. Any later entrance for the same map
                    // id must agree on MIF, family, variant and parent map, or the build throws.
                    if (!interiors.TryGetValue(
                        interiorMapId, out InteriorBuilder? builder)
                        || builder is null)
                    {
                        builder = new InteriorBuilder(
                            interiorMapId, interiorLocationId,
                            plan.LocationId, plan.MapId,
                            interiorFamily, variant.Value,
                            source, template);
                        interiors.Add(interiorMapId, builder);
                    }
                    else if (builder.Source.MifName != source.MifName
                        || builder.InteriorFamily != interiorFamily
                        || builder.InteriorVariant != variant.Value
                        || builder.ParentMapId != plan.MapId)
                    {
                        throw new InvalidDataException(
                            "Grouped settlement interior entrances disagree on their source instance.");
                    }
                    // Entrance ids go into a set, so a repeated entrance is recorded once.
                    builder.EntranceTransitionIds.Add(entryTransitionId);
                }

                // A binding is recorded for every matched contact, whether entry or gate. The byte
                // offset comes from ResolveSourceContactMapWordOffset, which throws for
                // coordinates outside 128 by 128.
                menuBindings.Add(new ArenaSettlementMenuSurfaceBindingV01(
                    surfaceId, plan.LocationId, plan.MapId, 0, contact.X, contact.Y,
                    ResolveSourceContactMapWordOffset(contact.X, contact.Y),
                    sourceWord,
                    "0x" + sourceWord.ToString("X4"), contact.Reference.Kind,
                    sourceCode, menu.SourceTextureIndex, selectedAsset,
                    menu.MenuSlot, rule.DispatchRoutine,
                    rule.DispatchDisposition, interiorFamily, variant, interiorMapId,
                    entryTransitionId,
                    ContactSelectionAuthority + "; "
                    + ContactPointerIdentityAuthority + "; "
                    + rule.SourceAuthority));
            }
        }

        // Instances are materialized in ordinal map-id order, so the catalog order does not depend
        // on plan traversal.
        ArenaSettlementInteriorInstanceV01[] instances = interiors.Values
            .OrderBy(value => value.InteriorMapId, StringComparer.Ordinal)
            .Select(value => value.Build())
            .ToArray();

        // The disposition and family counts are recomputed from the bindings and instances, and
        // Validate must accept the catalog before it is returned.
        var catalog = new ArenaSettlementInteriorInstanceCatalogV01(
            CatalogSchema, "PASS", CompilerId,
            sourceCatalog.GlobalBsaSha256,
            settlementCatalog.ActivePlanCount,
            menuBindings.Count,
            menuBindings.Count(value => value.DispatchDisposition
                == "LOCATION_OWNED_INTERIOR_ENTRY"),
            menuBindings.Count(value => value.DispatchDisposition
                == "SOURCE_SPECIAL_GATE_ACTION"),
            menuBindings.Count(value => value.DispatchDisposition == "SOURCE_NO_OP"),
            instances.Length,
            instances.Count(value => value.InteriorFamily
                is "PALACE" or "TOWNPAL" or "VILPAL"),
            instances.Count(value =>
                value.InteriorFamily is not ("PALACE" or "TOWNPAL" or "VILPAL")),
            Rules,
            menuBindings.OrderBy(value => value.SurfaceBindingId, StringComparer.Ordinal).ToArray(),
            instances);
        catalog.Validate();
        return catalog;
    }

    public static ArenaWorldMapSourceCatalogV01 BuildProductionMapCatalog(
        ArenaSettlementInteriorInstanceCatalogV01 interiorCatalog,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        // Same guard pattern as BuildCatalog: null checks, then both Validate calls, then the
        // GLOBAL.BSA hash comparison.
        if (interiorCatalog is null)
        {
            throw new ArgumentNullException(nameof(interiorCatalog));
        }
        if (sourceCatalog is null)
        {
            throw new ArgumentNullException(nameof(sourceCatalog));
        }
        interiorCatalog.Validate();
        sourceCatalog.Validate();
        if (!string.Equals(
            interiorCatalog.GlobalBsaSha256,
            sourceCatalog.GlobalBsaSha256,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Interior-instance and source catalogs do not share one GLOBAL.BSA identity.");
        }

        // Records are looked up by SourceRecordId, and the instance's MIF name and hash must both
        // match the record. A missing record or any mismatch throws.
        Dictionary<string, ArenaWorldMapSourceRecordV01> sources =
            sourceCatalog.Records.ToDictionary(
                value => value.SourceRecordId, StringComparer.Ordinal);
        ArenaWorldMapSourceRecordV01[] records = interiorCatalog.InteriorInstances
            .Select(instance =>
            {
                if (!sources.TryGetValue(
                    instance.SourceRecordId, out ArenaWorldMapSourceRecordV01? source)
                    || !string.Equals(
                        source.MifName, instance.SourceMifName,
                        StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(
                        source.MifSha256, instance.SourceMifSha256,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Interior instance source identity is absent from the canonical catalog.");
                }
                ArenaSettlementInteriorReturnBindingV01 returnBinding =
                    instance.ReturnBinding;
                // Each instance becomes a copy of its shared source record. The suffix
                // ":INSTANCE:" plus the map id keeps the SourceRecordId unique even when many
                // instances reuse one MIF.
                return source with
                {
                    SourceRecordId =
                        source.SourceRecordId + ":INSTANCE:" + instance.InteriorMapId,
                    MapId = instance.InteriorMapId,
                    LocationId = instance.InteriorLocationId,
                    DisplayName = instance.InteriorFamily + " — " + instance.ParentLocationId,
                    MapFamily = instance.InteriorFamily is "PALACE" or "TOWNPAL" or "VILPAL"
                        ? "LOCATION_OWNED_PALACE_INTERIOR"
                        : "LOCATION_OWNED_SERVICE_INTERIOR",
                    EncounterEnvironmentProfile =
                        ArenaNormalizedEncounterEnvironmentProfilesV01.InteriorMode4(
                            ResolveEncounterInteriorSubtype(instance.InteriorFamily),
                            false, false),
                    SourceKind = "FIXED_MAP",
                    SourceDisposition = "SOURCE_ACTIVE_REQUIRED",
                    PackageVersion = "V02_LOCATION_OWNED_SETTLEMENT_INTERIOR",
                    LocationBindingDisposition =
                        "SOURCE_LOCATION_OWNED_INTERIOR_INSTANCE",
                    TransitionRules = new[]
                    {
                        new ArenaNormalizedTransitionRule(
                            returnBinding.SourceAssetId,
                            "INTERIOR_EXIT",
                            returnBinding.DestinationId,
                            returnBinding.Authority,
                            returnBinding.LevelIndex,
                            returnBinding.X,
                            returnBinding.Y)
                        {
                            // The exit uses the same contact-interact policy as the exterior
                            // entry.
                            ActivationPolicy = ReturnActivationMode
                        }
                    },
                    RequirePlayerStart = true,
                    RequiredTransitionKinds = new[] { "INTERIOR_EXIT" },
                    TransitionCertification =
                        "PASS_SOURCE_RETURN_SURFACE_AND_RUNTIME_PARENT_ENTRY_POSITION",
                    PlayerStartAnchorId = instance.EntryArrivalAnchorId,
                    PreservePlayerStartSubcell = true,
                    AllowImplicitSingleLevelAsConcreteLocation = false
                };
            })
            .OrderBy(value => value.MapId, StringComparer.Ordinal)
            .ToArray();
        // Every record built here is FIXED_MAP, so the fixed count equals the total and the other
        // count is 0.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS",
            ProductionCatalogBuilderId,
            sourceCatalog.GlobalBsaSha256, records.Length, records.Length, 0,
            records.Select(value => value.MapFamily).Distinct(StringComparer.Ordinal).Count(),
            records);
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Converts a location-owned settlement interior's proven source family
    /// into the nonzero scalar subtype consumed by the preserved town-sky
    /// procedure. An unknown family is a source-corpus error, not permission
    /// to choose a sky from the map name.
    /// </summary>
    public static int ResolveEncounterInteriorSubtype(string interiorFamily) =>
        interiorFamily switch
        {
            "PALACE" or "VILPAL" or "TOWNPAL" => 1,
            "BS" => 2,
            "NOBLE" => 3,
            "TAVERN" => 4,
            "TEMPLE" => 5,
            "EQUIP" => 6,
            "MAGE" => 7,
            "WCRYPT" => 8,
            "TOWER" => 11,
            _ => throw new InvalidDataException(
                "Settlement interior family has no source encounter subtype: "
                + interiorFamily)
        };

    /// <summary>
    /// Rebuild the restricted-menu entry transitions for one already-validated
    /// settlement and bind the promoted entry dispatch to its selected
    /// location-owned instance. This extends, rather than replaces, the
    /// settlement package's existing transitions.
    /// </summary>
    public static ArenaPreparedMapImportV01 BindExteriorTransitions(
        ArenaSettlementLocationPlanV01 plan,
        ArenaPreparedMapImportV01 prepared,
        ArenaSettlementInteriorInstanceCatalogV01 interiorCatalog)
    {
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        if (prepared is null)
        {
            throw new ArgumentNullException(nameof(prepared));
        }
        if (interiorCatalog is null)
        {
            throw new ArgumentNullException(nameof(interiorCatalog));
        }
        // The public entry validates the catalog on every call and then delegates.
        interiorCatalog.Validate();
        return BindExteriorTransitionsFromValidatedCatalog(
            plan, prepared, interiorCatalog);
    }

    /// <summary>
    /// Internal binder for callers that have already proven validity of the shared
    /// settlement interior catalog exactly once. The public entry point above keeps
    /// its defensive contract.
    /// </summary>
    internal static ArenaPreparedMapImportV01 BindExteriorTransitionsFromValidatedCatalog(
        ArenaSettlementLocationPlanV01 plan,
        ArenaPreparedMapImportV01 prepared,
        ArenaSettlementInteriorInstanceCatalogV01 interiorCatalog)
    {
        // The null checks are repeated because internal callers reach this method directly.
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        if (prepared is null)
        {
            throw new ArgumentNullException(nameof(prepared));
        }
        if (interiorCatalog is null)
        {
            throw new ArgumentNullException(nameof(interiorCatalog));
        }
        // Instead of running Validate again, the catalog is accepted when its schema, result and
        // compiler id match and the plan count lies between 1 and 257.
        bool trustedCatalogProven =
            interiorCatalog.Schema == CatalogSchema
            && interiorCatalog.Result == "PASS"
            && interiorCatalog.CompilerId == CompilerId
            && interiorCatalog.SettlementPlanCount is >= 1 and <= ExpectedPalaceInstanceCount;
        // A catalog with no surface on this plan's map is rejected with the same error, so a
        // settlement with no bound contacts cannot be passed through silently.
        if (!trustedCatalogProven || interiorCatalog.MenuSurfaces.All(
            value => value.ParentMapId != plan.MapId))
        {
            throw new InvalidDataException(
                "Settlement interior catalog was not validated before atlas binding.");
        }
        // Only entry surfaces of this map become transitions, ordered by row then column. Gate
        // surfaces add nothing.
        ArenaPreparedTransitionV01[] additions = interiorCatalog.MenuSurfaces
            .Where(value => value.ParentMapId == plan.MapId
                && value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY")
            .OrderBy(value => value.Y)
            .ThenBy(value => value.X)
            .Select(value =>
            {
                // The building-access binding is derived from the destination map, family and menu
                // slot of the surface.
                ArenaBuildingAccessBindingV01 building =
                    ArenaBuildingAccessPolicyRuntimeV01.CreateExteriorEntryBinding(
                        value.InteriorMapId, value.InteriorFamily, value.MenuSlot, value.Authority);
                // The destination anchor string is the same one InteriorBuilder.Build assigns as
                // the instance arrival anchor, so the entry lands on the interior's player start.
                return new ArenaPreparedTransitionV01(
                    value.LevelIndex, value.X, value.Y,
                    "INTERIOR_ENTER",
                    value.InteriorMapId + ":arrival:INTERIOR_ENTRY",
                    value.SourceAssetId,
                    value.Authority + "; DESTINATION_INSTANCE="
                        + value.InteriorMapId)
                {
                    ActivationPolicy = ReturnActivationMode,
                    BuildingAccess = building
                };
            })
            .ToArray();
        // Any added transition with the same level, cell and kind as an existing override throws
        // rather than replacing or duplicating it.
        if (prepared.TransitionOverrides.Any(existing =>
            additions.Any(addition =>
                addition.LevelIndex == existing.LevelIndex
                && addition.X == existing.X
                && addition.Y == existing.Y
                && addition.Kind == existing.Kind)))
        {
            throw new InvalidDataException(
                "Settlement interior transition collides with an existing prepared transition.");
        }
        // Existing overrides are kept and the new ones appended, and the result is sorted by
        // level, row, column and kind, so repeated binding produces the same order.
        return prepared with
        {
            TransitionOverrides = prepared.TransitionOverrides
                .Concat(additions)
                .OrderBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray()
        };
    }

    /// <summary>
    /// Join the two disjoint source-native production surfaces into one exact
    /// catalog. The interior compiler owns only location-owned instances; settlement
    /// production owns the exterior maps. Silent source precedence is not
    /// allowed because no stable identity pair may resolve to two different records.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 BuildCombinedProductionMapCatalog(
        ArenaWorldMapSourceCatalogV01 settlementProductionCatalog,
        ArenaWorldMapSourceCatalogV01 interiorProductionCatalog)
    {
        // Both catalogs must validate and share a GLOBAL.BSA hash before they are merged.
        if (settlementProductionCatalog is null)
        {
            throw new ArgumentNullException(nameof(settlementProductionCatalog));
        }
        if (interiorProductionCatalog is null)
        {
            throw new ArgumentNullException(nameof(interiorProductionCatalog));
        }
        settlementProductionCatalog.Validate();
        interiorProductionCatalog.Validate();
        if (!string.Equals(
            settlementProductionCatalog.GlobalBsaSha256,
            interiorProductionCatalog.GlobalBsaSha256,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Settlement and interior production catalogs do not share one GLOBAL.BSA identity.");
        }

        // Records are concatenated, not deduplicated. A repeated MapId or SourceRecordId across
        // the two inputs is an error, because no rule here decides which record would win.
        ArenaWorldMapSourceRecordV01[] records = settlementProductionCatalog.Records
            .Concat(interiorProductionCatalog.Records)
            .OrderBy(value => value.MapId, StringComparer.Ordinal)
            .ToArray();
        int uniqueMapIds = records.Select(value => value.MapId)
            .Distinct(StringComparer.Ordinal)
            .Count();
        int uniqueSourceRecordIds = records.Select(value => value.SourceRecordId)
            .Distinct(StringComparer.Ordinal)
            .Count();
        if (uniqueMapIds != records.Length
            || uniqueSourceRecordIds != records.Length)
        {
            throw new InvalidDataException(
                "Combined settlement production catalog contains duplicate stable identities.");
        }
        // Fixed and non-fixed counts are recomputed from SourceKind, because the settlement input
        // may contain records of other kinds.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS",
            CombinedProductionCatalogBuilderId,
            settlementProductionCatalog.GlobalBsaSha256,
            records.Length,
            records.Count(value => value.SourceKind == "FIXED_MAP"),
            records.Count(value => value.SourceKind != "FIXED_MAP"),
            records.Select(value => value.MapFamily).Distinct(StringComparer.Ordinal).Count(),
            records);
        catalog.Validate();
        return catalog;
    }

    public static string SerializeCanonical(
        ArenaSettlementInteriorInstanceCatalogV01 catalog)
    {
        // Validate runs first, so an invalid catalog is never serialized. CRLF pairs become LF and
        // a final newline is appended, so the output text has one form.
        catalog.Validate();
        return JsonSerializer.Serialize(catalog, JsonOptions)
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    public static int ResolveOrdinaryVariant(int sourceWord)
    {
        // Rotates the 16-bit word right by four and XORs it with itself, then takes the low byte
        // modulo 8. For word 0x2A2A the rotation is 0xA2A2, the XOR is 0x8888, and the low byte
        // 0x88 = 136 gives 136 % 8 + 1 = 1. The result is always 1 to 8.
        ushort value = unchecked((ushort)sourceWord);
        int ror = unchecked((ushort)((value >> 4) | (value << 12)));
        int xor = ror ^ value;
        return (xor & 0xFF) % 8 + 1;
    }

    /// <summary>
    /// Exact per-city action-code byte offset consumed by source level-0 routine
    /// 1000:4456. One settlement map record is 128*128*2 = 32 KiB, and its
    /// rows begin at 0, 256, 512, ... The map identity owns this offset, and the
    /// selected INF chooses the local IMG/variant.
    /// </summary>
    public static int ResolveSourceContactMapWordOffset(int x, int y)
    {
        // Both coordinates must lie in 0 to 127. The largest offset is 127*2 + 127*256 = 32,766,
        // so it stays inside the 32 KiB record. A bad y is also reported under the parameter name
        // x.
        if (x is < 0 or >= 128 || y is < 0 or >= 128)
        {
            throw new ArgumentOutOfRangeException(nameof(x),
                "Settlement contact coordinates must be inside the 128x128 source grid.");
        }
        // Two bytes per word and 256 bytes per row: for x=5, y=3 the offset is 10 + 768 = 778.
        return checked(x * 2 + y * 256);
    }

    /// <summary>
    /// Every rule receives the same dispatch-table authority string, and only the fifth argument
    /// differs per rule.
    /// </summary>
    private static ArenaSettlementMenuDispatchRuleV01 Rule(
        int slot, string routine, string disposition, string family,
        string variantAuthority) =>
        new(slot, routine, disposition, family, variantAuthority,
            "ACD.UNPACKED.EXE:4BA0:898B_NORMAL_SETTLEMENT_DISPATCH_TABLE");

    private static Dictionary<int, MenuTexture> BuildMenuTextures(InfMetadata inf)
    {
        Dictionary<int, MenuTexture> result = new();
        // Only special names of the form "*MENU:n" with n in 0 to 15 count. Other names, and
        // suffixes that are not numbers or lie out of range, are skipped rather than rejected.
        foreach ((string specialName, int textureIndex) in inf.SpecialTextureIds)
        {
            if (!specialName.StartsWith("*MENU:", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(specialName.AsSpan(6), out int menuSlot)
                || menuSlot is < 0 or > 15)
            {
                continue;
            }
            // A listed index must point into the voxel texture entries; an out-of-range index is a
            // hard error.
            if (textureIndex is < 0 || textureIndex >= inf.VoxelTextureEntries.Count)
            {
                throw new InvalidDataException(
                    $"INF menu texture index is out of range: {inf.Filename}:{specialName}.");
            }
            TextureEntryMetadata entry = inf.VoxelTextureEntries[textureIndex];
            // The texture code is the index plus 1, so index 4 matches contact words whose low six
            // bits equal 5.
            var texture = new MenuTexture(
                menuSlot, textureIndex, textureIndex + 1,
                entry.Filename.ToUpperInvariant());
            // Two special names resolving to one slot throw instead of overwriting.
            if (!result.TryAdd(menuSlot, texture))
            {
                throw new InvalidDataException(
                    $"INF contains duplicate menu slot: {inf.Filename}:{menuSlot}.");
            }
        }

        // The observed slots must equal the sparse set exactly, and no two slots may share a
        // texture code. That is what lets BuildCatalog pick a menu by code alone.
        int[] observedMenuSlots = result.Keys.OrderBy(value => value).ToArray();
        if (!observedMenuSlots.SequenceEqual(SettlementInfMenuSlots)
            || result.Values.Select(value => value.SourceTextureCode).Distinct().Count()
                != result.Count)
        {
            throw new InvalidDataException(
                "Settlement INF menu slots do not match the exact source sparse set: "
                + $"{inf.Filename}:{string.Join(',', observedMenuSlots)}.");
        }
        return result;
    }

    /// <summary>
    /// Only wall-like source map words whose low byte equals their high byte,
    /// or whose top bit is set, can enter 4456's contact-map dispatch.
    /// </summary>
    private static bool IsOriginalContactSurface(string kind, int sourceWord)
    {
        // Only Wall, Edge and TransparentWall cells qualify; floors and other kinds never
        // dispatch.
        if (kind != "Wall" && kind != "Edge" && kind != "TransparentWall")
        {
            return false;
        }
        ushort word = unchecked((ushort)sourceWord);
        // The word qualifies when bit 15 is set or both bytes are equal: 0x8012 and 0x0505 pass,
        // while 0x0512 fails.
        return (short)word < 0 || (byte)(word & 0xFF) == (byte)(word >> 8);
    }

    /// <summary>
    /// Chooses the palace family from the settlement class; any other class throws, so no palace
    /// MIF is guessed.
    /// </summary>
    private static string PalaceFamily(string locationClass) => locationClass switch
    {
        "CITYSTATE" => "PALACE",
        "TOWN" => "TOWNPAL",
        "VILLAGE" => "VILPAL",
        _ => throw new InvalidDataException(
            "Unsupported settlement class for palace selection: " + locationClass)
    };

    /// <summary>
    /// Palace ids end in PALACE and ordinary ids in the level and cell, so a plan has at most one
    /// palace instance. The location id below follows the same rule.
    /// </summary>
    private static string InteriorMapId(
        ArenaSettlementLocationPlanV01 plan, int x, int y, string family) =>
        family is "PALACE" or "TOWNPAL" or "VILPAL"
            ? $"ARENA-MAP-INTERIOR-P{plan.ProvinceIndex:D2}-S{plan.SourceSlot:D2}-PALACE"
            : $"ARENA-MAP-INTERIOR-P{plan.ProvinceIndex:D2}-S{plan.SourceSlot:D2}-L000-X{x:D3}-Y{y:D3}";

    private static string InteriorLocationId(
        ArenaSettlementLocationPlanV01 plan, int x, int y, string family) =>
        family is "PALACE" or "TOWNPAL" or "VILPAL"
            ? $"ARENA-LOCATION-INTERIOR-P{plan.ProvinceIndex:D2}-S{plan.SourceSlot:D2}-PALACE"
            : $"ARENA-LOCATION-INTERIOR-P{plan.ProvinceIndex:D2}-S{plan.SourceSlot:D2}-L000-X{x:D3}-Y{y:D3}";

    private static InteriorTemplateAnalysis RequireTemplate(
        ArenaFileProvider provider,
        ArenaWorldMapSourceRecordV01 source,
        string interiorFamily,
        IDictionary<string, InteriorTemplateAnalysis> cache)
    {
        // A cache hit skips the return-asset lookup. Because the MIF name is built from the
        // family, a cached template belongs to the same family that first stored it.
        if (cache.TryGetValue(source.MifName, out InteriorTemplateAnalysis? cached))
        {
            return cached;
        }
        if (!ReturnAssetByFamily.TryGetValue(interiorFamily, out string? returnAsset))
        {
            throw new InvalidDataException(
                "No source-backed return asset is registered for interior family: "
                + interiorFamily);
        }
        // The MIF must match its recorded hash, parse without errors, and contain its header's
        // starting level.
        ArenaFileBlob mifBlob = provider.ReadAllBytes(source.MifName);
        RequireHash(mifBlob.Bytes, source.MifSha256, source.MifName);
        MifMetadata mif = MifParser.Parse(source.MifName, mifBlob.Bytes);
        if (mif.Errors.Count != 0
            || mif.Levels.All(value => value.Index != mif.Header.StartingLevelIndex))
        {
            throw new InvalidDataException(
                "Interior source MIF is invalid or lacks its starting level: " + source.MifName);
        }
        // Every INF the source record lists is read and rehashed, and they are passed together to
        // the level builder.
        var infs = new List<InfMetadata>(source.InfSources.Count);
        foreach (ArenaNormalizedSourceExpectation expected in source.InfSources)
        {
            ArenaFileBlob infBlob = provider.ReadAllBytes(expected.Filename);
            RequireHash(infBlob.Bytes, expected.Sha256, expected.Filename);
            infs.Add(InfParser.Parse(expected.Filename, infBlob));
        }
        IReadOnlyList<MifLayerGridMetadata> layers =
            MifLayerGridExtractor.Extract(mifBlob.Bytes);
        // Only the starting level is analyzed; Single throws if the builder returns none or
        // several for that index.
        ArenaLevelStructureMetadata level = ArenaLevelStructureBuilder.Build(mif, layers, infs)
            .Single(value => value.LevelIndex == mif.Header.StartingLevelIndex);
        // The return surface is found by the family's door image on MAP1 cells. The count must be
        // exactly 1, so a missing or repeated door rejects the MIF.
        LayerCellReferenceMetadata[] returns = level.Map1Cells
            .Where(cell => cell.Reference.Textures.Any(texture =>
                string.Equals(
                    texture.Entry?.Filename, returnAsset, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(value => value.Y)
            .ThenBy(value => value.X)
            .ToArray();
        if (returns.Length != 1)
        {
            throw new InvalidDataException(
                $"Interior return surface must resolve exactly once: {source.MifName}:{returnAsset}:count={returns.Length}.");
        }
        LayerCellReferenceMetadata exit = returns[0];
        // The entry uses the first start point's raw coordinates, and the exit word is masked to
        // 16 bits like the contact words.
        MifStartPointMetadata entry = mif.Header.StartPoints[0];
        var template = new InteriorTemplateAnalysis(
            mif.Header.StartingLevelIndex,
            entry.X, entry.Y,
            exit.X, exit.Y,
            exit.Reference.Value & 0xFFFF,
            exit.Reference.Kind,
            returnAsset);
        // The template is stored only after every check has passed, so a failed analysis is never
        // cached.
        cache[source.MifName] = template;
        return template;
    }

    private static void RequireHash(byte[] bytes, string expected, string sourceName)
    {
        // The computed hex is lower-cased and compared case-insensitively, so the recorded hash
        // may use either case.
        string actual = Hashing.Sha256Hex(bytes).ToLowerInvariant();
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Source hash mismatch for {sourceName}: expected {expected}, got {actual}.");
        }
    }

    /// <summary>
    /// SourceTextureCode is SourceTextureIndex plus 1 and is compared with the low six bits of
    /// contact words. SourceAssetId is the upper-cased INF filename.
    /// </summary>
    private sealed record MenuTexture(
        int MenuSlot, int SourceTextureIndex, int SourceTextureCode, string SourceAssetId);

    /// <summary>
    /// The starting level, raw entry point and single return surface of one source MIF, shared by
    /// every instance that uses that MIF.
    /// </summary>
    private sealed record InteriorTemplateAnalysis(
        int StartingLevelIndex,
        int EntryRawX,
        int EntryRawY,
        int ExitX,
        int ExitY,
        int ExitSourceWord,
        string ExitSurfaceKind,
        string ExitSourceAssetId);

    /// <summary>
    /// Gathers every entrance that targets one interior map id during BuildCatalog; Build runs once
    /// per builder after all plans are processed.
    /// </summary>
    private sealed class InteriorBuilder
    {
        public InteriorBuilder(
            string interiorMapId, string interiorLocationId,
            string parentLocationId, string parentMapId,
            string interiorFamily, int interiorVariant,
            ArenaWorldMapSourceRecordV01 source,
            InteriorTemplateAnalysis template)
        {
            InteriorMapId = interiorMapId;
            InteriorLocationId = interiorLocationId;
            ParentLocationId = parentLocationId;
            ParentMapId = parentMapId;
            InteriorFamily = interiorFamily;
            InteriorVariant = interiorVariant;
            Source = source;
            Template = template;
        }

        public string InteriorMapId { get; }
        public string InteriorLocationId { get; }
        public string ParentLocationId { get; }
        public string ParentMapId { get; }
        public string InteriorFamily { get; }
        public int InteriorVariant { get; }
        public ArenaWorldMapSourceRecordV01 Source { get; }
        public InteriorTemplateAnalysis Template { get; }
        /// <summary>
        /// Ordinal set of entry transition ids, sorted when the instance is built.
        /// </summary>
        public HashSet<string> EntranceTransitionIds { get; } =
            new(StringComparer.Ordinal);

        public ArenaSettlementInteriorInstanceV01 Build()
        {
            // The exit id has the form "<map>:L000:transition:interior-exit:07:12" for level 0 and
            // cell (7,12), and its destination is "<parent>:runtime-return:<map>", which points
            // back to the parent map.
            var returnBinding = new ArenaSettlementInteriorReturnBindingV01(
                InteriorMapId + ":L" + Template.StartingLevelIndex.ToString("D3")
                    + ":transition:interior-exit:"
                    + Template.ExitX.ToString("D2") + ":"
                    + Template.ExitY.ToString("D2"),
                Template.StartingLevelIndex, Template.ExitX, Template.ExitY,
                Template.ExitSourceWord,
                "0x" + Template.ExitSourceWord.ToString("X4"),
                Template.ExitSurfaceKind, Template.ExitSourceAssetId,
                ParentMapId + ":runtime-return:" + InteriorMapId,
                ReturnActivationMode,
                "SOURCE_MIF_STARTING_LEVEL_RETURN_SURFACE_PLUS_RUNTIME_RESTORE_OF_EXACT_PARENT_ENTRY_POSITION");
            // The arrival anchor matches the destination anchor of the exterior transitions, and
            // SourceRecordId links the instance back to its source record for
            // BuildProductionMapCatalog.
            return new ArenaSettlementInteriorInstanceV01(
                InteriorMapId + ":instance", InteriorMapId, InteriorLocationId,
                ParentLocationId, ParentMapId, InteriorFamily, InteriorVariant,
                Source.MifName, Source.MifSha256, Source.SourceRecordId,
                Template.StartingLevelIndex,
                Template.EntryRawX, Template.EntryRawY,
                InteriorMapId + ":arrival:INTERIOR_ENTRY",
                EntranceTransitionIds.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                returnBinding,
                "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_LOCATION_OWNED_INTERIOR_MAP_ID",
                "ACD.UNPACKED.EXE settlement contact dispatch, source MIF selector and source return surface");
        }
    }
}
