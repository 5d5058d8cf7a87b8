/*
 * Turns a normalized map package into a population compilation plan. Each anchor list in the
 * package is filtered to an optional level, and each anchor is resolved through
 * ArenaPopulationSourceRegistryV02 using its source asset and original entity index. The binding
 * kind decides which builder makes an actor, entity, container or fixed item instance. Every
 * builder copies the anchor's ID, cell, subcell, level index and surface elevation, and throws
 * when the binding kind does not fit the anchor's list. Compile sorts each group by stable ID,
 * then checks that the IDs are owned by the map and unique. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace TesArenaRemake.Foundation.Population
{
    /// <summary>
    /// Stateless compiler. All members are static, and the only shared input is the package passed
    /// to Compile, which the helpers read but never modify.
    /// </summary>
    public static class ArenaPopulationCompilerV02
    {
        public const string CompilerId = "ARENA_POPULATION_COMPILER_V02";

        /// <summary>
        /// Compiles every level of the package. This is the same as passing a null level ID to the
        /// two-argument overload.
        /// </summary>
        public static ArenaPopulationCompilationPlanV01 Compile(
            ArenaNormalizedMapPackage package)
        {
            return Compile(package, null);
        }

        public static ArenaPopulationCompilationPlanV01 Compile(
            ArenaNormalizedMapPackage package,
            string activeLevelId)
        {
            // The schema ID is compared ordinally, so any other schema string, including one that
            // differs only in case, is rejected before any anchor is read.
            if (package == null)
                throw new ArgumentNullException(nameof(package));
            if (!string.Equals(
                    package.Identity.SchemaId,
                    "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01",
                    StringComparison.Ordinal))
                throw new InvalidOperationException("Normalized map schema mismatch.");

            // A null, empty or whitespace-only level ID means no filtering, so anchors from all
            // levels are compiled.
            var levelId = string.IsNullOrWhiteSpace(activeLevelId)
                ? null
                : activeLevelId;
            // A non-null level must match a package level exactly by ordinal comparison. An
            // unknown level fails here instead of quietly producing an empty plan.
            if (levelId != null &&
                !package.Levels.Any(value => string.Equals(
                    value.LevelId,
                    levelId,
                    StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    "Population compile level does not exist in the normalized package: "
                    + levelId);
            // Each AtLevel call makes an array snapshot of one anchor list, so the partitioning
            // below reads stable arrays. The NPC array is filtered twice, by IsHumanoidAnchor and
            // by its negation.
            var monsters = AtLevel(package.MonsterSpawnAnchors, levelId);
            var npcs = AtLevel(package.NpcAnchors, levelId);
            var items = AtLevel(package.ItemAnchors, levelId);
            var loot = AtLevel(package.LootAnchors, levelId);
            var quests = AtLevel(package.QuestAnchors, levelId);
            var triggers = AtLevel(package.TriggerAnchors, levelId);

            // Actors merge monster anchors with the NPC anchors whose binding kind is
            // HumanoidActor. The ordinal sort by stable ID makes the output order independent of
            // the package's list order.
            var actors = monsters
                .Select(anchor => BuildCreatureActor(package, anchor))
                .Concat(
                    npcs
                        .Where(IsHumanoidAnchor)
                        .Select(anchor => BuildHumanoidActor(package, anchor))
                )
                .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
                .ToArray();

            // Entities merge three sources: non-humanoid NPCs, which must resolve to citizen,
            // service or guard bindings or BuildDeferredNpc throws; quest anchors that pass
            // IsScriptAnchor, with other quest anchors left out of the plan; and all trigger
            // anchors.
            var entities = npcs
                .Where(anchor => !IsHumanoidAnchor(anchor))
                .Select(anchor => BuildDeferredNpc(package, anchor))
                .Concat(
                    quests.Where(IsScriptAnchor).Select(
                        anchor => BuildScriptEntity(package, anchor))
                )
                .Concat(triggers.Select(
                    anchor => BuildTriggerEntity(package, anchor)))
                .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
                .ToArray();
            // Every loot anchor becomes a container. BuildContainer throws if an anchor resolves
            // to anything other than a container or corpse.
            var containers = loot
                .Select(anchor => BuildContainer(package, anchor))
                .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
                .ToArray();
            // Every item anchor becomes a fixed item. An anchor without an original entity index
            // or with a non-FixedItem binding aborts the compile.
            var fixedItems = items
                .Select(anchor => BuildFixedItem(package, anchor))
                .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
                .ToArray();
            // All four groups are flattened into one base-typed array so that ownership and
            // uniqueness can be checked across groups, not just within each group.
            var ownerProbe = (ArenaPopulationInstanceBase[])
                actors.Cast<ArenaPopulationInstanceBase>()
                    .Concat(entities)
                    .Concat(containers)
                    .Concat(fixedItems)
                    .ToArray();
            // Ownership rule: each stable ID must start with the map ID followed by a colon. For
            // example, with map ID "M1", the ID "M1:a" passes, while "M10:a" and "a" both throw.
            if (ownerProbe.Any(value =>
                    string.IsNullOrWhiteSpace(value.StableInstanceId) ||
                    !value.StableInstanceId.StartsWith(
                        package.Identity.MapId + ":",
                        StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    "Population stable instance is not owned by its normalized map.");
            // Uniqueness is checked over all four groups together with ordinal comparison. An ID
            // that appears in two different groups, such as a monster anchor and a trigger anchor,
            // also throws.
            if (ownerProbe.Select(value => value.StableInstanceId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != ownerProbe.Length)
                throw new InvalidOperationException(
                    "Population stable IDs must be unique.");

            // The plan gets only the four built groups. Encounter regions and guaranteed content
            // are always empty, and the last three arguments are always zero.
            return new ArenaPopulationCompilationPlanV01(
                package.Identity.MapId,
                actors,
                entities,
                containers,
                Array.Empty<ArenaEncounterRegion>(),
                fixedItems,
                Array.Empty<ArenaGuaranteedContent>(),
                0,
                0,
                0);
        }

        /// <summary>
        /// With a null level ID the whole list is copied as it is. Otherwise only anchors whose
        /// LevelId matches ordinally are kept. An empty list gives an empty array.
        /// </summary>
        private static ArenaNormalizedAnchor[] AtLevel(
            IReadOnlyList<ArenaNormalizedAnchor> anchors,
            string levelId)
        {
            return (levelId == null
                ? anchors
                : anchors.Where(value => string.Equals(
                    value.LevelId,
                    levelId,
                    StringComparison.Ordinal))).ToArray();
        }

        /// <summary>
        /// Builds a hostile creature from a monster anchor. The binding must be Monster or
        /// SpecialBoss and must name an actor template. Facing and respawn are listed as
        /// unresolved.
        /// </summary>
        private static ArenaActorInstance BuildCreatureActor(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            // The binding comes from the registry using the anchor's asset ID and original entity
            // index, as resolved by the Resolve helper below.
            var binding = Resolve(anchor);
            if ((binding.Kind != ArenaPopulationAnchorKindV02.Monster &&
                    binding.Kind != ArenaPopulationAnchorKindV02.SpecialBoss) ||
                string.IsNullOrWhiteSpace(binding.ActorTemplateId))
                throw new InvalidOperationException(
                    "Monster anchor does not resolve to an actor template: "
                    + anchor.AnchorId);
            // Creatures use no source actor level and no RNG prestate. Facing is fixed at 0
            // degrees, and the loot reference comes from the template ID through
            // CreatureLootReference.
            return new ArenaActorInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = anchor.AnchorId,
                SourceRecordId = anchor.SourceRecordId,
                MapId = package.Identity.MapId,
                Level = LevelIndex(package, anchor),
                Cell = new ArenaPopulationCell
                { X = anchor.X, Y = anchor.Y },
                SubcellPosition = new ArenaPopulationSubcell
                { X = anchor.SubcellX, Y = anchor.SubcellY },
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
                LootTableReference = CreatureLootReference(
                    binding.ActorTemplateId),
                RespawnAuthorityState = "UNRESOLVED_DISABLED",
                FixedEquipmentReferences = Array.Empty<string>(),
                GuaranteedDropReferences = Array.Empty<string>()
            };
        }

        /// <summary>
        /// Builds a humanoid class actor. Its combat profile, equipment, gold and sprite selection
        /// are generated from the anchor ID and the class index derived from the original entity
        /// index.
        /// </summary>
        private static ArenaActorInstance BuildHumanoidActor(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            var binding = Resolve(anchor);
            // The original entity index must lie in the inclusive range 55 to 72, which gives
            // class indices 0 through 17. A missing index, an index outside that range, a
            // non-humanoid binding or an empty template ID all throw.
            if (binding.Kind != ArenaPopulationAnchorKindV02.HumanoidActor ||
                string.IsNullOrWhiteSpace(binding.ActorTemplateId) ||
                anchor.OriginalEntityIndex == null ||
                anchor.OriginalEntityIndex.Value < 55 ||
                anchor.OriginalEntityIndex.Value > 72)
                throw new InvalidOperationException(
                    "Humanoid anchor does not resolve to a source class actor: "
                    + anchor.AnchorId);

            // Example: original entity index 60 gives class index 5.
            var classIndex = anchor.OriginalEntityIndex.Value - 55;
            // The seed depends only on the anchor ID, so compiling the same anchor again passes
            // the same inputs to Generate. The seed is also stored as the RNG prestate below.
            var seed = ArenaHumanoidCombatProfileGeneratorV01.StableSeed(
                anchor.AnchorId);
            // The generator is called with actor level 1 and an authority label, which match the
            // SourceActorLevel and SourceActorLevelAuthority values recorded below.
            var generated =
                ArenaHumanoidCombatProfileGeneratorV01.Generate(
                    anchor.AnchorId,
                    classIndex,
                    1,
                    seed,
                    "SOURCE_CONSTRUCTOR_EXACT_FIXED_MAP_RECORD_LEVEL_FIELD_ABSENT_BOUNDED_TO_ONE");
            // Only the first generated item with family "WEAPON" counts as the main weapon. When
            // there is none, the presentation gets the None weapon overlay.
            var mainWeapon = generated.GeneratedEquipment.FirstOrDefault(
                value => string.Equals(
                    value.ItemFamily,
                    "WEAPON",
                    StringComparison.Ordinal));
            // The armor flags are set independently, one for each material found among the
            // generated ARMOR items. All string comparisons here are exact and case-sensitive.
            var isPlate = generated.GeneratedEquipment.Any(
                value => value.ItemFamily == "ARMOR" &&
                         value.Material == "PLATE");
            var isChain = generated.GeneratedEquipment.Any(
                value => value.ItemFamily == "ARMOR" &&
                         value.Material == "CHAIN");
            var isLeather = generated.GeneratedEquipment.Any(
                value => value.ItemFamily == "ARMOR" &&
                         value.Material == "LEATHER");
            var hasShield = generated.GeneratedEquipment.Any(
                value => value.ItemFamily == "SHIELD");
            // Sprite selection combines the class index, generated sex, armor materials, weapon
            // overlay and shield flag, always for the Walk action family. The body asset below is
            // resolved with argument 1.
            var presentation =
                ArenaHumanoidPresentationResolverV01.Resolve(
                    new ArenaHumanoidPresentationInputV01(
                        classIndex,
                        generated.Sex,
                        isPlate,
                        isChain,
                        isLeather,
                        mainWeapon == null
                            ? ArenaHumanoidWeaponOverlayV01.None
                            : ArenaHumanoidCombatProfileGeneratorV01
                                .PresentationWeapon(
                                    mainWeapon.OriginalItemId),
                        hasShield,
                        ArenaHumanoidActionFamilyV01.Walk));

            // Unlike creatures, humanoids record the generator's RNG poststate and consumption
            // count, the generated equipment items and gold, and a third provenance entry. The
            // loot reference is keyed by the class index.
            return new ArenaActorInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = anchor.AnchorId,
                SourceRecordId = anchor.SourceRecordId,
                MapId = package.Identity.MapId,
                Level = LevelIndex(package, anchor),
                Cell = new ArenaPopulationCell
                { X = anchor.X, Y = anchor.Y },
                SubcellPosition = new ArenaPopulationSubcell
                { X = anchor.SubcellX, Y = anchor.SubcellY },
                Elevation = SurfaceElevation(package, anchor),
                Disposition = "GENERATED_BOUNDED",
                AuthorityProvenance = new[]
                {
                    anchor.Authority,
                    binding.Authority,
                    "8999c88aef7a55c7d45b0da7383457b2d81e1824509036a8f9032be80ae981ca"
                },
                UnresolvedFields = new[]
                {
                    "global_magic_identity_collision_retry",
                    "original_initial_facing",
                    "respawn_condition"
                },
                ActorTemplateId = binding.ActorTemplateId,
                ActorKind = "HUMANOID_CLASS",
                OriginalClassId = classIndex,
                OriginalClassCode = presentation.FullClassCode,
                PresentationResolverId = presentation.ResolverId,
                PresentationSourceAssetId = presentation.ResolveBodyAsset(1),
                PresentationAuthorityStatus =
                    "SOURCE_SELECTOR_EXACT_GENERATED_SEX_AND_EQUIPMENT",
                CombatGenerationProfileId =
                    "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01",
                SourceActorLevel = 1,
                SourceActorLevelAuthority =
                    "SOURCE_CONSTRUCTOR_EXACT_FIXED_MAP_RECORD_LEVEL_FIELD_ABSENT_BOUNDED_TO_ONE",
                CombatGenerationRngPrestate = seed,
                CombatGenerationRngPoststate =
                    generated.ConstructorFullRngPoststate,
                CombatGenerationRngConsumptionCount =
                    generated.ConstructorFullRngConsumptionCount,
                CombatGenerationAuthorityStatus =
                    generated.CombatAuthorityStatus,
                InitialFacingDegrees = 0f,
                InitialFacingAuthority =
                    "UNRESOLVED_DETERMINISTIC_NORTH_FALLBACK",
                SpawnMode = "FIXED_SOURCE_RECORD",
                ActivationState =
                    "DORMANT_UNTIL_SIMULATION_RESUMED_AND_PERCEPTION_ACQUIRES",
                HostilityFaction = "HOSTILE_HUMANOID",
                PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
                LootTableReference =
                    "ARENA-HUMANOID-LOOT-REF-CLASS-" +
                    classIndex.ToString("D3") + "-V01",
                RespawnAuthorityState = "UNRESOLVED_DISABLED",
                FixedEquipmentReferences = generated.GeneratedEquipment
                    .Select(value => value.ItemDefinitionId).ToArray(),
                FixedEquipmentItems = generated.GeneratedEquipment,
                GeneratedGoldAmount = generated.GeneratedGoldAmount,
                GeneratedEquipmentAuthorityStatus =
                    generated.CombatAuthorityStatus,
                GuaranteedDropReferences = Array.Empty<string>()
            };
        }

        /// <summary>
        /// Builds a present but inactive NPC entity. Only citizen, service and guard bindings are
        /// accepted, and each kind maps to its own deferred runtime action.
        /// </summary>
        private static ArenaEntityInstance BuildDeferredNpc(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            var binding = Resolve(anchor);
            switch (binding.Kind)
            {
                case ArenaPopulationAnchorKindV02.CitizenNpc:
                case ArenaPopulationAnchorKindV02.ServiceNpc:
                case ArenaPopulationAnchorKindV02.GuardNpc:
                    break;
                default:
                    throw new InvalidOperationException(
                        "NPC anchor has a non-NPC source binding: "
                        + anchor.AnchorId);
            }
            var assetId = SourceAssetId(anchor);
            // Citizen NPCs get content-binding deferral, service NPCs get service-binding
            // deferral, and guards, the only remaining accepted kind, get the guard lifecycle
            // marker.
            var runtimeAction = binding.Kind ==
                ArenaPopulationAnchorKindV02.CitizenNpc
                    ? "NPC_INTERACTION_CONTENT_BINDING_DEFERRED"
                    : binding.Kind == ArenaPopulationAnchorKindV02.ServiceNpc
                        ? "SERVICE_INTERACTION_BINDING_DEFERRED"
                        : "GUARD_LIFECYCLE_EXTERNAL_P2_7_PENDING";
            // NPCs are the only entities that pass the binding's import disposition, original
            // entity index, semantic role and source visual into BaseEntity. Script and trigger
            // entities keep the empty defaults and "NO_PRODUCT_VISUAL".
            return BaseEntity(
                package,
                anchor,
                binding.EntityTemplateId,
                runtimeAction,
                binding.ImportDisposition,
                binding.Authority,
                anchor.OriginalEntityIndex,
                binding.SemanticRole,
                assetId,
                "SOURCE_VISUAL_EXACT_STATIC_FRAME_ZERO_ANIMATION_STATE_PENDING");
        }

        /// <summary>
        /// Builds a disabled script or ambient entity. It takes its template and authority from the
        /// binding, but always uses the "GENERATED_BOUNDED" disposition, not the binding's import
        /// disposition.
        /// </summary>
        private static ArenaEntityInstance BuildScriptEntity(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            var binding = Resolve(anchor);
            if (binding.Kind != ArenaPopulationAnchorKindV02.ScriptOrAmbient)
                throw new InvalidOperationException(
                    "Script anchor has a non-script source binding: "
                    + anchor.AnchorId);
            return BaseEntity(
                package,
                anchor,
                binding.EntityTemplateId,
                "DISABLED_CONTENT_BINDING_DEFERRED",
                "GENERATED_BOUNDED",
                binding.Authority);
        }

        /// <summary>
        /// Trigger anchors are not resolved through the registry. Every trigger uses the same hook
        /// template, and the anchor's own authority is passed as the second provenance entry, so it
        /// appears twice.
        /// </summary>
        private static ArenaEntityInstance BuildTriggerEntity(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            return BaseEntity(
                package,
                anchor,
                "ARENA-ENTITY-TRIGGER-HOOK-V01",
                "DISABLED_AUTHORITY_PENDING",
                "GENERATED_BOUNDED",
                anchor.Authority);
        }

        /// <summary>
        /// Shared constructor for all entity instances. It fills the common position fields, lists
        /// "content_behavior_binding" as the only unresolved field, and marks the entity
        /// "PRESENT_FAIL_CLOSED".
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
            string presentationDisposition = "NO_PRODUCT_VISUAL")
        {
            return new ArenaEntityInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = anchor.AnchorId,
                SourceRecordId = anchor.SourceRecordId,
                MapId = package.Identity.MapId,
                Level = LevelIndex(package, anchor),
                Cell = new ArenaPopulationCell
                { X = anchor.X, Y = anchor.Y },
                SubcellPosition = new ArenaPopulationSubcell
                { X = anchor.SubcellX, Y = anchor.SubcellY },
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
        }

        /// <summary>
        /// Builds a one-time container from a loot anchor. The binding must be Container or Corpse,
        /// and the container family depends on the kind and semantic role.
        /// </summary>
        private static ArenaContainerInstance BuildContainer(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            var binding = Resolve(anchor);
            if (binding.Kind != ArenaPopulationAnchorKindV02.Container &&
                binding.Kind != ArenaPopulationAnchorKindV02.Corpse)
                throw new InvalidOperationException(
                    "Loot anchor does not resolve to a container/corpse: "
                    + anchor.AnchorId);
            // Corpse bindings always map to the corpse family whatever their role. Container
            // bindings map by exact semantic role, and any role not listed falls back to the
            // generic source family.
            var containerFamily = binding.Kind ==
                ArenaPopulationAnchorKindV02.Corpse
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
            // The loot table comes from the package identity, not the anchor, so every container
            // in one package gets the same table ID.
            var tableId = ArenaLootTableIdentityV02.Require(
                package.Identity.LootTableReference);
            // Contents start empty. They are left to the loot runtime named in InventoryBackend,
            // and OneTimeState is always true for containers.
            return new ArenaContainerInstance
            {
                SchemaId = "ARENA_NORMALIZED_CONTAINER_INSTANCE_SCHEMA_V01",
                StableInstanceId = anchor.AnchorId,
                SourceRecordId = anchor.SourceRecordId,
                MapId = package.Identity.MapId,
                Level = LevelIndex(package, anchor),
                Cell = new ArenaPopulationCell
                { X = anchor.X, Y = anchor.Y },
                SubcellPosition = new ArenaPopulationSubcell
                { X = anchor.SubcellX, Y = anchor.SubcellY },
                Elevation = SurfaceElevation(package, anchor),
                Disposition = "GENERATED_EXACT",
                AuthorityProvenance = new[]
                {
                    anchor.Authority,
                    binding.Authority
                },
                UnresolvedFields = Array.Empty<string>(),
                ContainerFamilyId = containerFamily,
                InventoryBackend =
                    "CANONICAL_DETERMINISTIC_LOOT_RUNTIME_V02",
                RuntimeContents = Array.Empty<JsonElement>(),
                LootTableReference = tableId,
                LootAuthorityStatus = "SOURCE_PROVEN_ACD_LOCATION_LOOT",
                OneTimeState = true,
                PersistenceProfileId =
                    "ARENA-PERSISTENCE-ONE-TIME-CONTAINER-V01"
            };
        }

        /// <summary>
        /// Builds a single pickup from an item anchor. The binding must be FixedItem and the anchor
        /// must carry an original entity index, which is used to form the item ID.
        /// </summary>
        private static ArenaFixedItemInstance BuildFixedItem(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            var binding = Resolve(anchor);
            if (binding.Kind != ArenaPopulationAnchorKindV02.FixedItem ||
                anchor.OriginalEntityIndex == null)
                throw new InvalidOperationException(
                    "Item anchor does not resolve to a fixed item: "
                    + anchor.AnchorId);
            return new ArenaFixedItemInstance
            {
                SchemaId = "ARENA_NORMALIZED_FIXED_ITEM_INSTANCE_SCHEMA_V01",
                StableInstanceId = anchor.AnchorId,
                SourceRecordId = anchor.SourceRecordId,
                MapId = package.Identity.MapId,
                Level = LevelIndex(package, anchor),
                Cell = new ArenaPopulationCell
                { X = anchor.X, Y = anchor.Y },
                SubcellPosition = new ArenaPopulationSubcell
                { X = anchor.SubcellX, Y = anchor.SubcellY },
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
                ItemId = $"ARENA-ITEM-SOURCE-ENTITY-" +
                    $"{anchor.OriginalEntityIndex.Value:D3}-V01",
                Quantity = 1,
                PickupState = "AVAILABLE",
                PersistenceProfileId = "ARENA-PERSISTENCE-ONE-TIME-PICKUP-V01",
                QuestProgressionHook = "SOURCE_BINDING_DEFERRED"
            };
        }

        /// <summary>
        /// Every binding lookup goes through here. The registry key is the anchor's source record
        /// ID with any "#flat:" suffix removed, together with the anchor's original entity index,
        /// which may be null.
        /// </summary>
        private static ArenaPopulationSourceBindingV02 Resolve(
            ArenaNormalizedAnchor anchor)
        {
            return ArenaPopulationSourceRegistryV02.Resolve(
                SourceAssetId(anchor),
                anchor.OriginalEntityIndex);
        }

        /// <summary>
        /// Cuts the record ID at the last "#flat:" marker. For example, "asset#flat:3" gives
        /// "asset", and an ID without the marker is returned unchanged.
        /// </summary>
        private static string SourceAssetId(ArenaNormalizedAnchor anchor)
        {
            var index = anchor.SourceRecordId.LastIndexOf(
                "#flat:",
                StringComparison.Ordinal);
            return index < 0
                ? anchor.SourceRecordId
                : anchor.SourceRecordId.Substring(0, index);
        }

        /// <summary>
        /// An anchor counts as a script anchor if its family is "SCRIPT_OR_AMBIENT", or if it has
        /// both the deferred-behavior import disposition and the script anchor template. Both tests
        /// are exact string matches.
        /// </summary>
        private static bool IsScriptAnchor(ArenaNormalizedAnchor anchor)
        {
            return string.Equals(
                anchor.Family,
                "SCRIPT_OR_AMBIENT",
                StringComparison.Ordinal) ||
                (string.Equals(
                    anchor.ImportDisposition,
                    "ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",
                    StringComparison.Ordinal) &&
                    anchor.EntityTemplateId ==
                        "ARENA-ENTITY-SCRIPT-ANCHOR-V01");
        }

        /// <summary>
        /// Decides how NPC anchors are split. Because it resolves the binding, BuildHumanoidActor
        /// resolves the same anchor a second time.
        /// </summary>
        private static bool IsHumanoidAnchor(ArenaNormalizedAnchor anchor)
        {
            return Resolve(anchor).Kind ==
                ArenaPopulationAnchorKindV02.HumanoidActor;
        }

        /// <summary>
        /// Single requires exactly one package level with the anchor's LevelId. It throws when none
        /// or several match, which can happen when all levels are compiled and an anchor names a
        /// level that is not listed.
        /// </summary>
        private static int LevelIndex(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            return package.Levels.Single(value =>
                string.Equals(
                    value.LevelId,
                    anchor.LevelId,
                    StringComparison.Ordinal)).LevelIndex;
        }

        /// <summary>
        /// A Raised wall at the anchor's level and cell takes precedence. Its surface height is
        /// offset plus size, divided by 128. For example, offset 64 and size 128 give 192 / 128 =
        /// 1.5.
        /// </summary>
        private static float SurfaceElevation(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor)
        {
            var raised = package.WallDescriptors.FirstOrDefault(value =>
                value.LevelId == anchor.LevelId &&
                value.X == anchor.X &&
                value.Y == anchor.Y &&
                value.Kind == "Raised");
            // If the raised wall lacks either its offset or its size, the method falls through to
            // the floor lookup.
            if (raised?.OriginalVerticalOffsetArenaUnits is int offset &&
                raised.OriginalVerticalSizeArenaUnits is int size)
                return (offset + size) / 128f;
            // With no matching floor descriptor, or a null floor elevation, the elevation is 0.
            var floor = package.FloorDescriptors.FirstOrDefault(value =>
                value.LevelId == anchor.LevelId &&
                value.X == anchor.X &&
                value.Y == anchor.Y);
            return (floor?.FloorElevationArenaUnits ?? 0) / 128f;
        }

        /// <summary>
        /// Strips the "ARENA-ACTOR-" prefix and the "-V01" suffix when present, then wraps the
        /// result. For example, "ARENA-ACTOR-RAT-V01" gives "ARENA-CREATURE-LOOT-REF-RAT-V01". A
        /// template without these affixes keeps its full text inside the reference.
        /// </summary>
        private static string CreatureLootReference(string actorTemplateId)
        {
            var slug = actorTemplateId.StartsWith(
                "ARENA-ACTOR-",
                StringComparison.Ordinal)
                    ? actorTemplateId["ARENA-ACTOR-".Length..]
                    : actorTemplateId;
            if (slug.EndsWith("-V01", StringComparison.Ordinal))
                slug = slug[..^"-V01".Length];
            return "ARENA-CREATURE-LOOT-REF-" + slug + "-V01";
        }
    }
}
