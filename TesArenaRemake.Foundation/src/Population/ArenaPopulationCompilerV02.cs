/*
 * Turns the anchors of a normalized map package, optionally limited to one level, into the actor,
 * entity, container and fixed-item instances of a population compilation plan. Compile checks the
 * package schema and the level, filters each anchor list by level, and sends each anchor to a
 * builder chosen by its list and, for NPC anchors, by the binding kind the source registry
 * resolves from the anchor's source asset and entity index. Each builder resolves that binding
 * again, throws on kinds it does not handle, and fills shared placement fields from the level
 * index lookup and surface elevation. Each group is sorted ordinally by stable ID, then all groups
 * are checked together for map ownership and uniqueness before the plan is built. No state is kept
 * between calls.
 */
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

public static class ArenaPopulationCompilerV02
{
    public const string CompilerId = "ARENA_POPULATION_COMPILER_V02";

    /// <summary>
    /// Compiles every level of the package by passing no level filter.
    /// </summary>
    public static ArenaPopulationCompilationPlanV01 Compile(
        ArenaNormalizedMapPackage package) =>
        Compile(package, null);

    public static ArenaPopulationCompilationPlanV01 Compile(
        ArenaNormalizedMapPackage package,
        string? activeLevelId)
    {
        if (package is null)
        {
            throw new ArgumentNullException(nameof(package));
        }

        // Only the exact schema ID, compared ordinally, is accepted, so any other schema is
        // rejected before any anchor is read.
        if (!string.Equals(
            package.Identity.SchemaId,
            "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01",
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Normalized map schema mismatch.");
        }

        // A null, empty or whitespace level ID becomes null, which turns off level filtering so
        // anchors from all levels are compiled together.
        var levelId = string.IsNullOrWhiteSpace(activeLevelId)
            ? null
            : activeLevelId;

        // A named level that is not in the package throws rather than quietly producing an empty
        // plan.
        if (levelId is not null &&
            !package.Levels.Any(value => string.Equals(
                value.LevelId,
                levelId,
                StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                $"Population compile level does not exist in the normalized package: {levelId}");
        }

        var monsterAnchors = AtLevel(
            package.MonsterSpawnAnchors,
            levelId);

        var npcAnchors = AtLevel(
            package.NpcAnchors,
            levelId);

        var itemAnchorsAtLevel = AtLevel(
            package.ItemAnchors,
            levelId);

        var lootAnchorsAtLevel = AtLevel(
            package.LootAnchors,
            levelId);

        var questAnchorsAtLevel = AtLevel(
            package.QuestAnchors,
            levelId);

        // Monster anchors are not filtered, so one whose binding is not a monster or boss throws
        // in BuildCreatureActor. NPC anchors join this group only when their binding is
        // HumanoidActor. Ordinal sorting makes the order independent of input order and culture.
        var actors = monsterAnchors
            .Select(anchor => BuildCreatureActor(package, anchor))
            .Concat(npcAnchors
                .Where(IsHumanoidAnchor)
                .Select(anchor => BuildHumanoidActor(package, anchor)))
            .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
            .ToArray();

        // NPC anchors not claimed as humanoid actors become entities. Quest anchors that fail
        // IsScriptAnchor are dropped without error. A quest anchor bound to a citizen NPC is
        // routed through BuildDeferredNpc by BuildScriptEntity.
        var entities = npcAnchors
            .Where(anchor => !IsHumanoidAnchor(anchor))
            .Select(anchor => BuildDeferredNpc(package, anchor))
            .Concat(questAnchorsAtLevel
                .Where(IsScriptAnchor)
                .Select(anchor => BuildScriptEntity(package, anchor)))
            .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
            .ToArray();

        // Every loot anchor must resolve to a container or corpse, or BuildContainer throws.
        var containers = lootAnchorsAtLevel
            .Select(anchor => BuildContainer(package, anchor))
            .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
            .ToArray();

        // Every item anchor must resolve to a fixed item with an entity index, or BuildFixedItem
        // throws.
        var items = itemAnchorsAtLevel
            .Select(anchor => BuildFixedItem(package, anchor))
            .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
            .ToArray();

        // The combined array is used only for the two checks below. The plan keeps the groups
        // separate.
        var all = actors
            .Cast<ArenaPopulationInstanceBase>()
            .Concat(entities)
            .Concat(containers)
            .Concat(items)
            .ToArray();

        // Stable IDs are the anchor IDs, so every anchor ID must start with the map ID plus a
        // colon. For example, map "M1" accepts "M1:a" but rejects "M2:a" or a blank ID.
        if (all.Any(value =>
            string.IsNullOrWhiteSpace(value.StableInstanceId) ||
            !value.StableInstanceId.StartsWith(
                package.Identity.MapId + ":",
                StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Population stable instance is not owned by its normalized map.");
        }

        // Uniqueness is checked across all groups together, so an NPC anchor and a quest anchor
        // that share an ID fail here even though they belong to different lists.
        if (all.Select(value => value.StableInstanceId)
            .Distinct(StringComparer.Ordinal)
            .Count() != all.Length)
        {
            throw new InvalidOperationException(
                "Population stable IDs must be unique.");
        }

        // Encounter regions and guaranteed content are always empty here, and the last three
        // arguments are always zero.
        return new ArenaPopulationCompilationPlanV01(
            package.Identity.MapId,
            actors,
            entities,
            containers,
            Array.Empty<ArenaEncounterRegion>(),
            items,
            Array.Empty<ArenaGuaranteedContent>(),
            0,
            0,
            0);
    }

    /// <summary>
    /// With no level ID the whole list is copied. Otherwise only anchors whose level ID matches
    /// ordinally are kept. Either way the result is a new array.
    /// </summary>
    private static ArenaNormalizedAnchor[] AtLevel(
        IReadOnlyList<ArenaNormalizedAnchor> anchors,
        string? levelId) =>
        (levelId is null
            ? anchors
            : anchors.Where(value => string.Equals(
                value.LevelId,
                levelId,
                StringComparison.Ordinal)))
            .ToArray();

    /// <summary>
    /// Builds a creature actor from a monster spawn anchor. Placement comes from the anchor, and
    /// combat and presentation come from fixed creature-table profile strings.
    /// </summary>
    private static ArenaActorInstance BuildCreatureActor(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var binding = Resolve(anchor);

        // Accepts Monster or SpecialBoss bindings that have a non-blank actor template. This check
        // is what makes the later null-forgiving use of ActorTemplateId hold.
        if ((binding.Kind != ArenaPopulationAnchorKindV02.Monster &&
             binding.Kind != ArenaPopulationAnchorKindV02.SpecialBoss) ||
            string.IsNullOrWhiteSpace(binding.ActorTemplateId))
        {
            throw new InvalidOperationException(
                $"Monster anchor does not resolve to an actor template: {anchor.AnchorId}");
        }

        // Facing is fixed at 0 and listed as unresolved together with the respawn condition. There
        // is no actor level or RNG prestate, and the loot reference is derived from the actor
        // template ID.
        return new ArenaActorInstance
        {
            SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
            StableInstanceId = anchor.AnchorId,
            SourceRecordId = anchor.SourceRecordId,
            MapId = package.Identity.MapId,
            Level = LevelIndex(package, anchor),
            Cell = new ArenaPopulationCell
            {
                X = anchor.X,
                Y = anchor.Y
            },
            SubcellPosition = new ArenaPopulationSubcell
            {
                X = anchor.SubcellX,
                Y = anchor.SubcellY
            },
            Elevation = SurfaceElevation(package, anchor),
            Disposition = "GENERATED_EXACT",
            AuthorityProvenance = new[]
            {
                anchor.Authority,
                binding.Authority
            },
            UnresolvedFields = new[]
            {
                "original_initial_facing",
                "respawn_condition"
            },
            ActorTemplateId = binding.ActorTemplateId,
            ActorKind = "CREATURE",
            PresentationResolverId =
                "ARENA_CREATURE_DIRECTIONAL_PRESENTATION_V01",
            PresentationSourceAssetId = SourceAssetId(anchor),
            PresentationAuthorityStatus =
                "SOURCE_RASTER_EXACT_P2_7_ACCEPTED",
            CombatGenerationProfileId =
                "ARENA_CREATURE_TABLE_COMBAT_PROFILE_V01",
            SourceActorLevel = null,
            SourceActorLevelAuthority =
                "NOT_APPLICABLE_CREATURE_TABLE",
            CombatGenerationRngPrestate = null,
            CombatGenerationAuthorityStatus =
                "SOURCE_CREATURE_TABLE_EXACT_P2_7_ACCEPTED",
            InitialFacingDegrees = 0f,
            InitialFacingAuthority =
                "UNRESOLVED_DETERMINISTIC_NORTH_FALLBACK",
            SpawnMode = "FIXED_SOURCE_RECORD",
            ActivationState =
                "DORMANT_UNTIL_SIMULATION_RESUMED_AND_PERCEPTION_ACQUIRES",
            HostilityFaction = "HOSTILE_CREATURE",
            PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
            LootTableReference =
                CreatureLootReference(binding.ActorTemplateId!),
            RespawnAuthorityState = "UNRESOLVED_DISABLED",
            FixedEquipmentReferences = Array.Empty<string>(),
            GuaranteedDropReferences = Array.Empty<string>()
        };
    }

    /// <summary>
    /// Builds a class-based humanoid actor. Its combat profile, equipment, gold and sex come from
    /// the generator, and its sprite comes from the presentation resolver fed by that generated
    /// equipment.
    /// </summary>
    private static ArenaActorInstance BuildHumanoidActor(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var binding = Resolve(anchor);

        // Beyond the binding kind and template, the original entity index must fall in 55 to 72. A
        // missing index also fails the pattern and throws.
        if (binding.Kind != ArenaPopulationAnchorKindV02.HumanoidActor ||
            string.IsNullOrWhiteSpace(binding.ActorTemplateId) ||
            anchor.OriginalEntityIndex is not (>= 55 and <= 72))
        {
            throw new InvalidOperationException(
                $"Humanoid anchor does not resolve to a source class actor: {anchor.AnchorId}");
        }

        const string levelAuthority =
            "SOURCE_CONSTRUCTOR_EXACT_FIXED_MAP_RECORD_LEVEL_FIELD_ABSENT_BOUNDED_TO_ONE";
        const string constructorClosureDigest =
            "8999c88aef7a55c7d45b0da7383457b2d81e1824509036a8f9032be80ae981ca";

        // Maps the accepted index range onto class IDs 0 to 17. For example, index 55 gives class
        // 0 and index 72 gives class 17. The null-forgiving Value is covered by the range check
        // above.
        var sourceClassId =
            anchor.OriginalEntityIndex!.Value - 55;
        // The seed is computed from the anchor ID alone and is stored on the instance as the RNG
        // prestate, next to the post-state and consumption count the generator reports.
        var combatSeed =
            ArenaHumanoidCombatProfileGeneratorV01.StableSeed(
                anchor.AnchorId);
        // Actor level is passed as 1, which matches the level authority string and the
        // SourceActorLevel written below.
        var combatProfile =
            ArenaHumanoidCombatProfileGeneratorV01.Generate(
                anchor.AnchorId,
                sourceClassId,
                1,
                combatSeed,
                levelAuthority);

        // Only the first generated item of family WEAPON drives the weapon overlay. With no weapon
        // the overlay is None.
        var generatedWeapon = combatProfile.GeneratedEquipment.FirstOrDefault(
            value => string.Equals(
                value.ItemFamily,
                "WEAPON",
                StringComparison.Ordinal));

        // The armor flags are computed independently, so the resolver can receive more than one
        // true flag if the generator produced several armor materials.
        var hasPlateArmor = combatProfile.GeneratedEquipment.Any(
            value => value.ItemFamily == "ARMOR" &&
                     value.Material == "PLATE");
        var hasChainArmor = combatProfile.GeneratedEquipment.Any(
            value => value.ItemFamily == "ARMOR" &&
                     value.Material == "CHAIN");
        var hasLeatherArmor = combatProfile.GeneratedEquipment.Any(
            value => value.ItemFamily == "ARMOR" &&
                     value.Material == "LEATHER");
        var hasShield = combatProfile.GeneratedEquipment.Any(
            value => value.ItemFamily == "SHIELD");

        // The presentation is always resolved for the Walk action family.
        var presentation =
            ArenaHumanoidPresentationResolverV01.Resolve(
                new ArenaHumanoidPresentationInputV01(
                    sourceClassId,
                    combatProfile.Sex,
                    hasPlateArmor,
                    hasChainArmor,
                    hasLeatherArmor,
                    generatedWeapon is null
                        ? ArenaHumanoidWeaponOverlayV01.None
                        : ArenaHumanoidCombatProfileGeneratorV01
                            .PresentationWeapon(
                                generatedWeapon.OriginalItemId),
                    hasShield,
                    ArenaHumanoidActionFamilyV01.Walk));

        // The body asset is resolved with argument 1. The equipment is stored both as item
        // definition IDs and as full items. The loot reference pads the class ID to three digits,
        // so class 7 gives "ARENA-HUMANOID-LOOT-REF-CLASS-007-V01".
        return new ArenaActorInstance
        {
            SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
            StableInstanceId = anchor.AnchorId,
            SourceRecordId = anchor.SourceRecordId,
            MapId = package.Identity.MapId,
            Level = LevelIndex(package, anchor),
            Cell = new ArenaPopulationCell
            {
                X = anchor.X,
                Y = anchor.Y
            },
            SubcellPosition = new ArenaPopulationSubcell
            {
                X = anchor.SubcellX,
                Y = anchor.SubcellY
            },
            Elevation = SurfaceElevation(package, anchor),
            Disposition = "GENERATED_BOUNDED",
            AuthorityProvenance = new[]
            {
                anchor.Authority,
                binding.Authority,
                constructorClosureDigest
            },
            UnresolvedFields = new[]
            {
                "global_magic_identity_collision_retry",
                "original_initial_facing",
                "respawn_condition"
            },
            ActorTemplateId = binding.ActorTemplateId,
            ActorKind = "HUMANOID_CLASS",
            OriginalClassId = sourceClassId,
            OriginalClassCode = presentation.FullClassCode,
            PresentationResolverId = presentation.ResolverId,
            PresentationSourceAssetId =
                presentation.ResolveBodyAsset(1),
            PresentationAuthorityStatus =
                "SOURCE_SELECTOR_EXACT_GENERATED_SEX_AND_EQUIPMENT",
            CombatGenerationProfileId =
                "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01",
            SourceActorLevel = 1,
            SourceActorLevelAuthority = levelAuthority,
            CombatGenerationRngPrestate = combatSeed,
            CombatGenerationRngPoststate =
                combatProfile.ConstructorFullRngPoststate,
            CombatGenerationRngConsumptionCount =
                combatProfile.ConstructorFullRngConsumptionCount,
            CombatGenerationAuthorityStatus =
                combatProfile.CombatAuthorityStatus,
            InitialFacingDegrees = 0f,
            InitialFacingAuthority =
                "UNRESOLVED_DETERMINISTIC_NORTH_FALLBACK",
            SpawnMode = "FIXED_SOURCE_RECORD",
            ActivationState =
                "DORMANT_UNTIL_SIMULATION_RESUMED_AND_PERCEPTION_ACQUIRES",
            HostilityFaction = "HOSTILE_HUMANOID",
            PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
            LootTableReference =
                $"ARENA-HUMANOID-LOOT-REF-CLASS-{sourceClassId:D3}-V01",
            RespawnAuthorityState = "UNRESOLVED_DISABLED",
            FixedEquipmentReferences = combatProfile.GeneratedEquipment
                .Select(value => value.ItemDefinitionId)
                .ToArray(),
            FixedEquipmentItems = combatProfile.GeneratedEquipment,
            GeneratedGoldAmount = combatProfile.GeneratedGoldAmount,
            GeneratedEquipmentAuthorityStatus =
                combatProfile.CombatAuthorityStatus,
            GuaranteedDropReferences = Array.Empty<string>()
        };
    }

    /// <summary>
    /// Builds the entity for a citizen, service or guard NPC anchor. Its runtime action,
    /// disposition and readiness depend on the binding kind and on whether a service role resolves.
    /// </summary>
    private static ArenaEntityInstance BuildDeferredNpc(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var binding = Resolve(anchor);

        // Any other binding kind throws, including a quest anchor routed here only because its
        // binding is CitizenNpc.
        if (binding.Kind != ArenaPopulationAnchorKindV02.CitizenNpc &&
            binding.Kind != ArenaPopulationAnchorKindV02.ServiceNpc &&
            binding.Kind != ArenaPopulationAnchorKindV02.GuardNpc)
        {
            throw new InvalidOperationException(
                $"NPC anchor has a non-NPC source binding: {anchor.AnchorId}");
        }

        var sourceVisualId = SourceAssetId(anchor);
        // Counts as service-ready only when the binding is a service NPC and its semantic role
        // resolves in the service NPC authority. The resolved value itself is discarded.
        var serviceReady =
            binding.Kind == ArenaPopulationAnchorKindV02.ServiceNpc &&
            TesArenaRemake.Foundation.GameStart.ArenaServiceNpcAuthorityV01
                .TryResolve(
                    binding.SemanticRole,
                    out _);
        // Citizens get the dialogue bridge, resolved services get the service interaction,
        // unresolved services are deferred, and all remaining kinds (guards here) get the
        // transient guard action.
        var runtimeAction =
            binding.Kind == ArenaPopulationAnchorKindV02.CitizenNpc
                ? "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01"
                : binding.Kind == ArenaPopulationAnchorKindV02.ServiceNpc
                    ? serviceReady
                        ? "SERVICE_INTERACTION_FOUNDATION_V01"
                        : "SERVICE_INTERACTION_BINDING_DEFERRED"
                    : "GUARD_SOURCE_VISUAL_ANCHOR_TRANSIENT_RUNTIME_OWNED";

        // Ready services and citizens are marked exact. Guards and unresolved services keep the
        // import disposition from the binding.
        var entity = BaseEntity(
            package,
            anchor,
            binding.EntityTemplateId!,
            runtimeAction,
            serviceReady || binding.Kind == ArenaPopulationAnchorKindV02.CitizenNpc
                ? "GENERATED_EXACT"
                : binding.ImportDisposition,
            binding.Authority,
            anchor.OriginalEntityIndex,
            binding.SemanticRole,
            sourceVisualId,
            "SOURCE_VISUAL_EXACT_STATIC_FRAME_ZERO_ANIMATION_STATE_PENDING");

        // Ready NPCs overwrite the defaults that BaseEntity sets: the unresolved list is emptied
        // and the fail-closed activation state is replaced. Guards and unresolved services keep
        // both defaults.
        if (serviceReady || binding.Kind == ArenaPopulationAnchorKindV02.CitizenNpc)
        {
            entity.UnresolvedFields = Array.Empty<string>();
            entity.ActivationState = serviceReady
                ? "PRESENT_SERVICE_INTERACTION_READY"
                : "PRESENT_CITIZEN_DIALOGUE_INTERACTION_READY";
        }

        return entity;
    }

    /// <summary>
    /// Builds the entity for a quest anchor that passed IsScriptAnchor. It delegates citizen
    /// bindings, turns entity index 13 into a quest item anchor, and leaves the rest disabled.
    /// </summary>
    private static ArenaEntityInstance BuildScriptEntity(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var binding = Resolve(anchor);

        // Citizen-bound quest anchors become citizen NPC entities, so they also need a CitizenNpc
        // binding check in BuildDeferredNpc to pass.
        if (binding.Kind == ArenaPopulationAnchorKindV02.CitizenNpc)
        {
            return BuildDeferredNpc(package, anchor);
        }

        if (binding.Kind != ArenaPopulationAnchorKindV02.ScriptOrAmbient)
        {
            throw new InvalidOperationException(
                $"Script anchor has a non-script source binding: {anchor.AnchorId}");
        }

        // Only index 13 gets the interactive quest item treatment, with a fixed semantic role and
        // the source visual taken from the record ID.
        if (anchor.OriginalEntityIndex == 13)
        {
            var questItem = BaseEntity(
                package,
                anchor,
                binding.EntityTemplateId!,
                "QUEST_ITEM_ANCHOR_INTERACTION_V01",
                "GENERATED_EXACT",
                binding.Authority,
                anchor.OriginalEntityIndex,
                "QUEST_ITEM_ANCHOR",
                SourceAssetId(anchor),
                "SOURCE_VISUAL_EXACT_QUEST_ITEM_CALLBACK");

            questItem.UnresolvedFields = Array.Empty<string>();
            questItem.ActivationState = "PRESENT_QUEST_ITEM_INTERACTION_READY";
            return questItem;
        }

        // Uses BaseEntity's defaults: no entity index, empty role and visual, NO_PRODUCT_VISUAL,
        // and the fail-closed activation state.
        return BaseEntity(
            package,
            anchor,
            binding.EntityTemplateId!,
            "DISABLED_CONTENT_BINDING_DEFERRED",
            "GENERATED_BOUNDED",
            binding.Authority);
    }

    /// <summary>
    /// Fills the fields shared by all entity instances. The defaults mark the entity as present but
    /// fail-closed, with content_behavior_binding unresolved. Callers overwrite these on the
    /// instance when the entity is interaction-ready.
    /// </summary>
    private static ArenaEntityInstance BaseEntity(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor,
        string entityTemplateId,
        string runtimeAction,
        string disposition,
        string authority,
        int? originalEntityIndex = null,
        string semanticRole = "",
        string sourceVisualId = "",
        string presentationDisposition = "NO_PRODUCT_VISUAL") =>
        new()
        {
            SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
            StableInstanceId = anchor.AnchorId,
            SourceRecordId = anchor.SourceRecordId,
            MapId = package.Identity.MapId,
            Level = LevelIndex(package, anchor),
            Cell = new ArenaPopulationCell
            {
                X = anchor.X,
                Y = anchor.Y
            },
            SubcellPosition = new ArenaPopulationSubcell
            {
                X = anchor.SubcellX,
                Y = anchor.SubcellY
            },
            Elevation = SurfaceElevation(package, anchor),
            Disposition = disposition,
            AuthorityProvenance = new[]
            {
                anchor.Authority,
                authority
            },
            UnresolvedFields = new[]
            {
                "content_behavior_binding"
            },
            EntityTemplateId = entityTemplateId,
            OriginalEntityIndex = originalEntityIndex,
            SemanticRole = semanticRole,
            SourceVisualId = sourceVisualId,
            PresentationDisposition = presentationDisposition,
            ActivationState = "PRESENT_FAIL_CLOSED",
            PersistenceProfileId = "ARENA-PERSISTENCE-ENTITY-V01",
            RuntimeAction = runtimeAction
        };

    /// <summary>
    /// Builds a one-time container for a loot anchor, with empty runtime contents and the map-level
    /// loot table.
    /// </summary>
    private static ArenaContainerInstance BuildContainer(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var binding = Resolve(anchor);

        if (binding.Kind != ArenaPopulationAnchorKindV02.Container &&
            binding.Kind != ArenaPopulationAnchorKindV02.Corpse)
        {
            throw new InvalidOperationException(
                $"Loot anchor does not resolve to a container/corpse: {anchor.AnchorId}");
        }

        // A corpse binding always picks the corpse family whatever its role. Container roles map
        // to three known families, and any other role falls back to the generic source family.
        var familyId =
            binding.Kind == ArenaPopulationAnchorKindV02.Corpse
                ? "ARENA-CONTAINER-CORPSE-V01"
                : binding.SemanticRole switch
                {
                    "EQUIPMENT_REMNANT_CONTAINER" =>
                        "ARENA-CONTAINER-EQUIPMENT-REMNANT-V01",
                    "TREASURE_NODE_ANCHOR" =>
                        "ARENA-CONTAINER-TREASURE-PILE-V01",
                    "CHEST_CONTAINER_ANCHOR" =>
                        "ARENA-CONTAINER-CHEST-V01",
                    _ => "ARENA-CONTAINER-SOURCE-V01"
                };

        // The loot table comes from the package identity, not the anchor, so every container in
        // one map gets the same value that Require returns.
        var runtimeLootTable =
            ArenaLootTableIdentityV02.Require(
                package.Identity.LootTableReference);

        // Containers list no unresolved fields, and their contents start empty under the
        // deterministic loot runtime.
        return new ArenaContainerInstance
        {
            SchemaId = "ARENA_NORMALIZED_CONTAINER_INSTANCE_SCHEMA_V01",
            StableInstanceId = anchor.AnchorId,
            SourceRecordId = anchor.SourceRecordId,
            MapId = package.Identity.MapId,
            Level = LevelIndex(package, anchor),
            Cell = new ArenaPopulationCell
            {
                X = anchor.X,
                Y = anchor.Y
            },
            SubcellPosition = new ArenaPopulationSubcell
            {
                X = anchor.SubcellX,
                Y = anchor.SubcellY
            },
            Elevation = SurfaceElevation(package, anchor),
            Disposition = "GENERATED_EXACT",
            AuthorityProvenance = new[]
            {
                anchor.Authority,
                binding.Authority
            },
            UnresolvedFields = Array.Empty<string>(),
            ContainerFamilyId = familyId,
            InventoryBackend =
                "CANONICAL_DETERMINISTIC_LOOT_RUNTIME_V02",
            RuntimeContents = Array.Empty<System.Text.Json.JsonElement>(),
            LootTableReference = runtimeLootTable,
            LootAuthorityStatus =
                "SOURCE_PROVEN_ACD_LOCATION_LOOT",
            OneTimeState = true,
            PersistenceProfileId =
                "ARENA-PERSISTENCE-ONE-TIME-CONTAINER-V01"
        };
    }

    /// <summary>
    /// Builds a single pickup item for an item anchor. The item ID is derived from the original
    /// entity index.
    /// </summary>
    private static ArenaFixedItemInstance BuildFixedItem(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var binding = Resolve(anchor);

        // The entity index is required because ItemId is built from it. A FixedItem binding
        // without an index still throws.
        if (binding.Kind != ArenaPopulationAnchorKindV02.FixedItem ||
            anchor.OriginalEntityIndex is null)
        {
            throw new InvalidOperationException(
                $"Item anchor does not resolve to a fixed item: {anchor.AnchorId}");
        }

        // The index is padded to three digits, so index 7 gives
        // "ARENA-ITEM-SOURCE-ENTITY-007-V01". The quantity is always 1, and the key or progression
        // identity stays listed as unresolved.
        return new ArenaFixedItemInstance
        {
            SchemaId = "ARENA_NORMALIZED_FIXED_ITEM_INSTANCE_SCHEMA_V01",
            StableInstanceId = anchor.AnchorId,
            SourceRecordId = anchor.SourceRecordId,
            MapId = package.Identity.MapId,
            Level = LevelIndex(package, anchor),
            Cell = new ArenaPopulationCell
            {
                X = anchor.X,
                Y = anchor.Y
            },
            SubcellPosition = new ArenaPopulationSubcell
            {
                X = anchor.SubcellX,
                Y = anchor.SubcellY
            },
            Elevation = SurfaceElevation(package, anchor),
            Disposition = "GENERATED_BOUNDED",
            AuthorityProvenance = new[]
            {
                anchor.Authority,
                binding.Authority
            },
            UnresolvedFields = new[]
            {
                "exact_source_key_or_progression_identity"
            },
            ItemId =
                $"ARENA-ITEM-SOURCE-ENTITY-{anchor.OriginalEntityIndex.Value:D3}-V01",
            Quantity = 1,
            PickupState = "AVAILABLE",
            PersistenceProfileId = "ARENA-PERSISTENCE-ONE-TIME-PICKUP-V01",
            QuestProgressionHook = "SOURCE_BINDING_DEFERRED"
        };
    }

    /// <summary>
    /// Looks up the binding by source asset ID and entity index. The same anchor is resolved more
    /// than once, for example in IsHumanoidAnchor and again in its builder.
    /// </summary>
    private static ArenaPopulationSourceBindingV02 Resolve(
        ArenaNormalizedAnchor anchor) =>
        ArenaPopulationSourceRegistryV02.Resolve(
            SourceAssetId(anchor),
            anchor.OriginalEntityIndex);

    /// <summary>
    /// Removes everything from the last "#flat:" marker onward. "A#flat:3" gives "A",
    /// "X#flat:1#flat:2" gives "X#flat:1", and an ID without the marker is returned whole.
    /// </summary>
    private static string SourceAssetId(ArenaNormalizedAnchor anchor)
    {
        var marker =
            anchor.SourceRecordId.LastIndexOf(
                "#flat:",
                StringComparison.Ordinal);

        return marker < 0
            ? anchor.SourceRecordId
            : anchor.SourceRecordId[..marker];
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an anchor qualifies either by its
    /// SCRIPT_OR_AMBIENT family alone, or by having both the deferred-behavior disposition and the
    /// script anchor template.
    /// </summary>
    private static bool IsScriptAnchor(ArenaNormalizedAnchor anchor) =>
        string.Equals(
            anchor.Family,
            "SCRIPT_OR_AMBIENT",
            StringComparison.Ordinal) ||
        string.Equals(
            anchor.ImportDisposition,
            "ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",
            StringComparison.Ordinal) &&
        anchor.EntityTemplateId ==
            "ARENA-ENTITY-SCRIPT-ANCHOR-V01";

    /// <summary>
    /// Compile uses this same test to include NPC anchors in actors and to exclude them from
    /// entities, so each NPC anchor lands in exactly one group.
    /// </summary>
    private static bool IsHumanoidAnchor(ArenaNormalizedAnchor anchor) =>
        Resolve(anchor).Kind ==
            ArenaPopulationAnchorKindV02.HumanoidActor;

    /// <summary>
    /// Single throws when the anchor's level ID matches no level, or more than one level, in the
    /// package.
    /// </summary>
    private static int LevelIndex(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor) =>
        package.Levels.Single(value => string.Equals(
            value.LevelId,
            anchor.LevelId,
            StringComparison.Ordinal)).LevelIndex;

    /// <summary>
    /// Uses the top of a Raised wall in the anchor's cell, if one exists with both offset and size.
    /// Otherwise it uses the cell's floor elevation, or 0 when there is no floor descriptor. Either
    /// value is divided by 128.
    /// </summary>
    private static float SurfaceElevation(
        ArenaNormalizedMapPackage package,
        ArenaNormalizedAnchor anchor)
    {
        var surface =
            package.WallDescriptors.FirstOrDefault(value =>
                value.LevelId == anchor.LevelId &&
                value.X == anchor.X &&
                value.Y == anchor.Y &&
                value.Kind == "Raised");

        // A raised wall missing either value falls through to the floor. For example, offset 64
        // plus height 192 gives 256 / 128 = 2.0.
        if (surface?.OriginalVerticalOffsetArenaUnits is int offset &&
            surface.OriginalVerticalSizeArenaUnits is int height)
        {
            return (offset + height) / 128f;
        }

        var floor = package.FloorDescriptors.FirstOrDefault(value =>
            value.LevelId == anchor.LevelId &&
            value.X == anchor.X &&
            value.Y == anchor.Y);

        // For example, a floor elevation of 64 gives 0.5, and a missing floor gives 0.
        return (floor?.FloorElevationArenaUnits ?? 0) / 128f;
    }

    /// <summary>
    /// Strips a leading "ARENA-ACTOR-" and a trailing "-V01", then wraps the stem, so
    /// "ARENA-ACTOR-X-V01" gives "ARENA-CREATURE-LOOT-REF-X-V01". A template ID without these
    /// affixes is used whole as the stem.
    /// </summary>
    private static string CreatureLootReference(string actorTemplateId)
    {
        var stem = actorTemplateId.StartsWith(
            "ARENA-ACTOR-",
            StringComparison.Ordinal)
            ? actorTemplateId["ARENA-ACTOR-".Length..]
            : actorTemplateId;

        if (stem.EndsWith("-V01", StringComparison.Ordinal))
        {
            stem = stem[..^"-V01".Length];
        }

        return $"ARENA-CREATURE-LOOT-REF-{stem}-V01";
    }
}
