/*
 * Holds one compiled catalog of settlement interiors: summary counts, sixteen menu dispatch rules,
 * the menu contact surfaces placed on settlement maps, and the concrete interior instances those
 * surfaces lead into. Validate checks the catalog in stages and throws InvalidDataException at the
 * first stage that fails. The stages run in this order: identity and counts, parent-map scope,
 * identifier uniqueness, per-surface source fields, template count, surface-to-rule and
 * surface-to-instance cross-references, and finally each instance's derived identifiers.
 * RequireInterior then fetches a single instance by its interior map id.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The count fields are stored next to the lists, so Validate can check every stored count against
/// what the lists actually contain.
/// </summary>
public sealed record ArenaSettlementInteriorInstanceCatalogV01(
    string Schema,
    string Result,
    string CompilerId,
    string GlobalBsaSha256,
    int SettlementPlanCount,
    int MenuSurfaceCount,
    int InteriorEntranceCount,
    int SpecialGateSurfaceCount,
    int SourceNoOpSurfaceCount,
    int InteriorInstanceCount,
    int PalaceInstanceCount,
    int OrdinaryInteriorInstanceCount,
    IReadOnlyList<ArenaSettlementMenuDispatchRuleV01> DispatchRules,
    IReadOnlyList<ArenaSettlementMenuSurfaceBindingV01> MenuSurfaces,
    IReadOnlyList<ArenaSettlementInteriorInstanceV01> InteriorInstances)
{
    /// <summary>
    /// Validate returns nothing on success. The dictionary lookups in the later loop depend on the
    /// earlier uniqueness checks having passed, so the stage order matters.
    /// </summary>
    public void Validate()
    {
        // Only a catalog with all 257 settlement plans must match the compiler's exact expected
        // counts. A smaller plan count only needs to be internally consistent. Palace totals count
        // the PALACE, TOWNPAL and VILPAL families together, and ordinary plus palace must add up
        // to the full instance count.
        if (Schema != "ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01" ||
            Result != "PASS" ||
            CompilerId != "ARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01" ||
            GlobalBsaSha256.Length != 64 ||
            SettlementPlanCount is < 1 or > 257 ||
            DispatchRules.Count != 16 ||
            DispatchRules.Select(value => value.MenuSlot).Distinct().Count() != 16 ||
            MenuSurfaceCount != MenuSurfaces.Count ||
            InteriorInstanceCount != InteriorInstances.Count ||
            InteriorEntranceCount !=
                MenuSurfaces.Count(value => value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY") ||
            SpecialGateSurfaceCount !=
                MenuSurfaces.Count(value => value.DispatchDisposition == "SOURCE_SPECIAL_GATE_ACTION") ||
            SourceNoOpSurfaceCount !=
                MenuSurfaces.Count(value => value.DispatchDisposition == "SOURCE_NO_OP") ||
            PalaceInstanceCount !=
                InteriorInstances.Count(value => value.InteriorFamily is "PALACE" or "TOWNPAL" or "VILPAL") ||
            OrdinaryInteriorInstanceCount + PalaceInstanceCount != InteriorInstanceCount ||
            (SettlementPlanCount == 257 &&
             (MenuSurfaceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedMenuSurfaceCount ||
              InteriorEntranceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedInteriorEntranceCount ||
              SpecialGateSurfaceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedSpecialGateSurfaceCount ||
              SourceNoOpSurfaceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedSourceNoOpSurfaceCount ||
              InteriorInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedInteriorInstanceCount ||
              PalaceInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedPalaceInstanceCount ||
              OrdinaryInteriorInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedOrdinaryInteriorInstanceCount)))
        {
            throw new InvalidDataException(
                "Settlement interior-instance catalog identity or denominator is invalid.");
        }

        // The parent map ids from surfaces and from instances are merged before counting. For
        // example, surfaces on maps A and B plus interiors on B and C give three distinct maps, so
        // SettlementPlanCount would have to be 3.
        if (MenuSurfaces.Select(value => value.ParentMapId)
                .Concat(InteriorInstances.Select(value => value.ParentMapId))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray().Length != SettlementPlanCount)
        {
            throw new InvalidDataException(
                "Settlement interior-instance catalog parent-map scope is invalid.");
        }

        // Empty entrance transition ids are left out, so only surfaces that carry a transition are
        // counted. Each of them needs its own id, giving exactly InteriorEntranceCount distinct
        // values.
        if (MenuSurfaces.Select(value => value.SurfaceBindingId)
                .Distinct(StringComparer.Ordinal).Count() != MenuSurfaceCount ||
            MenuSurfaces.Select(value => value.EntranceTransitionId)
                .Where(value => value.Length != 0)
                .Distinct(StringComparer.Ordinal).Count() != InteriorEntranceCount ||
            InteriorInstances.Select(value => value.InteriorMapId)
                .Distinct(StringComparer.Ordinal).Count() != InteriorInstanceCount ||
            InteriorInstances.Select(value => value.InteriorLocationId)
                .Distinct(StringComparer.Ordinal).Count() != InteriorInstanceCount ||
            InteriorInstances.Select(value => value.ReturnBinding.TransitionId)
                .Distinct(StringComparer.Ordinal).Count() != InteriorInstanceCount)
        {
            throw new InvalidDataException(
                "Settlement interior-instance catalog contains duplicate stable identities.");
        }

        // Every surface must sit on level 0 and use a texture code from 1 to 63, and its index
        // must be the code minus one: code 5 requires index 4. Its contact word offset must equal
        // the compiler's value recomputed from X and Y.
        if (MenuSurfaces.Any(value =>
                value.LevelIndex != 0 ||
                value.SourceTextureCode is < 1 or > 63 ||
                value.SourceContactMapWordOffset !=
                    ArenaSettlementInteriorInstanceCompilerV01.ResolveSourceContactMapWordOffset(
                        value.X,
                        value.Y) ||
                value.SourceTextureIndex != value.SourceTextureCode - 1 ||
                value.SurfaceKind is not ("Wall" or "Edge" or "TransparentWall") ||
                value.MenuSlot is < 0 or > 15 ||
                string.IsNullOrWhiteSpace(value.SourceAssetId) ||
                string.IsNullOrWhiteSpace(value.Authority)))
        {
            throw new InvalidDataException(
                "Settlement menu surface violates the source contact-selection contract.");
        }

        // File names of the source templates are compared ignoring case, so names that differ only
        // in letter case count as one template.
        var templateCount = InteriorInstances
            .Select(value => value.SourceMifName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // With all 257 plans the template count must match the expected number exactly. Otherwise
        // it may be anywhere from 1 up to that number.
        if ((SettlementPlanCount == 257 && templateCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedUsedSourceTemplateCount) ||
            (SettlementPlanCount != 257 && templateCount is < 1 or > ArenaSettlementInteriorInstanceCompilerV01.ExpectedUsedSourceTemplateCount))
        {
            throw new InvalidDataException(
                "Settlement interior source-template denominator changed.");
        }

        // Rule slots and interior map ids were already shown to be distinct, so building these
        // dictionaries cannot fail on a duplicate key.
        var rulesBySlot = DispatchRules.ToDictionary(value => value.MenuSlot);
        var instancesById = InteriorInstances.ToDictionary(
            value => value.InteriorMapId,
            StringComparer.Ordinal);
        foreach (var surface in MenuSurfaces)
        {
            // The earlier check only proves rule slots are distinct, not that they cover 0 to 15.
            // If no rule has this surface's slot, the indexer throws KeyNotFoundException rather
            // than InvalidDataException.
            var rule = rulesBySlot[surface.MenuSlot];
            // A rule marked PALACE accepts a surface in any of the three palace families. Every
            // other rule requires the surface's family to match exactly.
            var expectedFamilyMatch = rule.InteriorFamily == "PALACE"
                ? surface.InteriorFamily is "PALACE" or "TOWNPAL" or "VILPAL"
                : rule.InteriorFamily == surface.InteriorFamily;
            if (rule.DispatchRoutine != surface.DispatchRoutine ||
                rule.DispatchDisposition != surface.DispatchDisposition ||
                !expectedFamilyMatch)
            {
                throw new InvalidDataException(
                    "Settlement menu surface does not match its executable dispatch row.");
            }

            // An entry surface needs a variant, a target map id and a transition id. The target
            // instance must exist and must list that transition among its entrances.
            if (surface.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY")
            {
                if (surface.InteriorVariant is null ||
                    surface.InteriorMapId.Length == 0 ||
                    surface.EntranceTransitionId.Length == 0 ||
                    !instancesById.TryGetValue(surface.InteriorMapId, out var targetInterior) ||
                    !targetInterior.EntranceTransitionIds.Contains(
                        surface.EntranceTransitionId,
                        StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "Settlement interior entrance does not resolve to one concrete instance.");
                }
            }
            else if (surface.InteriorVariant is not null ||
                surface.InteriorMapId.Length != 0 ||
                surface.EntranceTransitionId.Length != 0)
            {
                // Surfaces that are not interior entries must have no variant, no map id and no
                // transition id. This keeps the interior entrance count limited to entry surfaces.
                throw new InvalidDataException(
                    "Non-interior settlement contact acquired an interior destination.");
            }
        }

        foreach (var interior in InteriorInstances)
        {
            // Each instance's identifiers must be rebuilt exactly from its own fields. For
            // example, map M starting on level 2 with its return point at X 5 and Y 7 needs the
            // return transition "M:L002:transition:interior-exit:05:07". Its return destination
            // must be the parent map id followed by ":runtime-return:M".
            if (interior.SourceMifSha256.Length != 64 ||
                interior.EntranceTransitionIds.Count == 0 ||
                interior.EntranceTransitionIds.Distinct(StringComparer.Ordinal).Count() !=
                    interior.EntranceTransitionIds.Count ||
                interior.EntryArrivalAnchorId !=
                    interior.InteriorMapId + ":arrival:INTERIOR_ENTRY" ||
                interior.ReturnBinding.TransitionId !=
                    $"{interior.InteriorMapId}:L{interior.StartingLevelIndex:D3}:transition:interior-exit:" +
                    $"{interior.ReturnBinding.X:D2}:{interior.ReturnBinding.Y:D2}" ||
                interior.ReturnBinding.DestinationId !=
                    interior.ParentMapId + ":runtime-return:" + interior.InteriorMapId ||
                interior.ReturnBinding.ActivationMode !=
                    "CONTACT_INTERACT" ||
                interior.PersistenceOwner !=
                    "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_LOCATION_OWNED_INTERIOR_MAP_ID")
            {
                throw new InvalidDataException(
                    "Settlement interior instance is structurally incomplete.");
            }
        }
    }

    /// <summary>
    /// Single throws if no instance, or more than one, has this id. Once Validate has passed, ids
    /// are unique, so only a missing id can throw. The == comparison is ordinal and case-sensitive.
    /// </summary>
    public ArenaSettlementInteriorInstanceV01 RequireInterior(string mapId) =>
        InteriorInstances.Single(value => value.InteriorMapId == mapId);
}
