/*
 * Validates a map's normalized population package together with its fixed-content package and
 * turns them into a compilation plan with deterministically ordered instance lists. Compile runs
 * every check before building anything, and any failed check throws instead of returning a partial
 * plan. Actors, entities, containers, encounter regions and fixed items go through one combined
 * set of identity, map and disposition checks. Some rules apply only to one kind: spawn mode for
 * actors, emptiness for loot-pending containers and positive quantity for fixed items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Population
{
    public static class ArenaPopulationCompilerV01
    {
        /// <summary>
        /// Ordinal comparison makes disposition matching exact and case-sensitive, so
        /// "generated_exact" is rejected.
        /// </summary>
        private static readonly HashSet<string> AllowedDispositions = new(StringComparer.Ordinal)
        {
            "GENERATED_EXACT",
            "GENERATED_BOUNDED",
            "PRESENT_EMPTY_LOOT_AUTHORITY_PENDING",
            "BLOCKING_EXCEPTION_QUEUED",
            "INTENTIONALLY_UNUSED_WITH_AUTHORITY"
        };

        public static ArenaPopulationCompilationPlanV01 Compile(
            ArenaNormalizedPopulationPackageV01 population,
            ArenaNormalizedFixedContentPackageV01 fixedContent)
        {
            if (population is null) throw new ArgumentNullException(nameof(population));
            if (fixedContent is null) throw new ArgumentNullException(nameof(fixedContent));
            // The schema and map checks run before any instance is read, so a mismatched package
            // fails without its contents being examined.
            if (population.SchemaId != "ARENA_NORMALIZED_POPULATION_PACKAGE_SCHEMA_V01") throw new InvalidOperationException("Population schema mismatch.");
            if (fixedContent.SchemaId != "ARENA_NORMALIZED_FIXED_CONTENT_PACKAGE_SCHEMA_V01") throw new InvalidOperationException("Fixed-content schema mismatch.");
            if (string.IsNullOrWhiteSpace(population.MapId) || population.MapId != fixedContent.MapId) throw new InvalidOperationException("Population map identity mismatch.");
            // Both the loot policy and fixed-content generation must report randomization off,
            // which keeps the plan reproducible from source records alone.
            if (!population.RandomLootPolicy.AllDisabled || fixedContent.RandomizedContentGeneration != "DISABLED") throw new InvalidOperationException("Randomized loot/content must remain disabled.");

            // The five lists are merged into one sequence of their shared base type so that the
            // checks below cover every kind at once.
            var allInstances = population.ActorInstances.Cast<ArenaPopulationInstanceBase>()
                .Concat(population.EntityInstances)
                .Concat(population.ContainerInstances)
                .Concat(population.EncounterRegions)
                .Concat(fixedContent.FixedItemInstances)
                .ToArray();
            if (allInstances.Any(value => string.IsNullOrWhiteSpace(value.StableInstanceId) || string.IsNullOrWhiteSpace(value.SourceRecordId))) throw new InvalidOperationException("Population instance identity is missing.");
            // Uniqueness spans all five kinds, so an actor and a fixed item with the same ID also
            // fail. For example, IDs "A", "A" and "B" give three distinct values against a length
            // of three, and this throws.
            if (allInstances.Select(value => value.StableInstanceId).Distinct(StringComparer.Ordinal).Count() != allInstances.Length) throw new InvalidOperationException("Population stable IDs must be unique.");
            if (allInstances.Any(value => value.MapId != population.MapId)) throw new InvalidOperationException("Population instance belongs to another map.");
            if (allInstances.Any(value => !AllowedDispositions.Contains(value.Disposition))) throw new InvalidOperationException("Population instance disposition is invalid.");
            if (population.ActorInstances.Any(value => value.SpawnMode != "FIXED_SOURCE_RECORD" && value.SpawnMode != "RANDOM_ENCOUNTER_REGION")) throw new InvalidOperationException("Actor spawn mode is invalid.");
            // Only containers whose loot authority is pending must be empty and use the
            // fail-closed backend; containers with any other status are not checked here.
            if (population.ContainerInstances.Any(value => value.LootAuthorityStatus == "LOOT_AUTHORITY_PENDING" && (value.RuntimeContents.Length != 0 || value.InventoryBackend != "PRESENT_EMPTY_FAIL_CLOSED"))) throw new InvalidOperationException("Loot-authority-pending container is not empty/fail-closed.");
            if (fixedContent.FixedItemInstances.Any(value => value.Quantity <= 0)) throw new InvalidOperationException("Fixed-item quantity must be positive.");

            // Each list is sorted by ordinal ID, so the plan does not depend on the input order.
            // Guaranteed contents are sorted here but are not validated above.
            return new ArenaPopulationCompilationPlanV01(
                population.MapId,
                population.ActorInstances.OrderBy(value => value.StableInstanceId, StringComparer.Ordinal).ToArray(),
                population.EntityInstances.OrderBy(value => value.StableInstanceId, StringComparer.Ordinal).ToArray(),
                population.ContainerInstances.OrderBy(value => value.StableInstanceId, StringComparer.Ordinal).ToArray(),
                population.EncounterRegions.OrderBy(value => value.StableInstanceId, StringComparer.Ordinal).ToArray(),
                fixedContent.FixedItemInstances.OrderBy(value => value.StableInstanceId, StringComparer.Ordinal).ToArray(),
                fixedContent.GuaranteedContents.OrderBy(value => value.StableContentId, StringComparer.Ordinal).ToArray(),
                0,
                0,
                0);
        }
    }
}
