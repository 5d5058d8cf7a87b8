/*
 * Holds a compiled catalog of settlement menu surfaces, the 16 menu-slot dispatch rules and the
 * interior instances those surfaces lead to, together with declared totals for each. Validate
 * checks the declared totals against the lists, enforces exact totals when all 257 settlement
 * plans are present, then checks identity uniqueness, per-surface source fields, each surface's
 * agreement with its slot's rule and entrance resolution, and the derived identifiers of each
 * instance. RequireInterior fetches one instance by interior map id.
 */
namespace TesArenaRemake.Foundation;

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
    /// Throws InvalidDataException at the first failed check group and otherwise returns nothing;
    /// the groups run in order, so the dictionary built from DispatchRules further down cannot hit
    /// a duplicate key, because the first check already proves 16 distinct slots.
    /// </summary>
    public void Validate()
    {
        // Only an exact count of 257 enables the fixed totals below; any count from 1 to 256 is
        // checked only for internal consistency.
        var fullWorld = SettlementPlanCount == 257;
        if (Schema != "ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01" ||
            Result != "PASS" ||
            CompilerId != "ARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01" ||
            GlobalBsaSha256.Length != 64 ||
            SettlementPlanCount is < 1 or > 257 ||
            DispatchRules.Count != 16 ||
            DispatchRules.Select(value => value.MenuSlot).Distinct().Count() != 16 ||
            MenuSurfaceCount != MenuSurfaces.Count ||
            InteriorInstanceCount != InteriorInstances.Count ||
            InteriorEntranceCount != MenuSurfaces.Count(value => value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY") ||
            SpecialGateSurfaceCount != MenuSurfaces.Count(value => value.DispatchDisposition == "SOURCE_SPECIAL_GATE_ACTION") ||
            SourceNoOpSurfaceCount != MenuSurfaces.Count(value => value.DispatchDisposition == "SOURCE_NO_OP") ||
            PalaceInstanceCount != InteriorInstances.Count(value => value.InteriorFamily is "PALACE" or "TOWNPAL" or "VILPAL") ||
            OrdinaryInteriorInstanceCount + PalaceInstanceCount != InteriorInstanceCount ||
            (fullWorld &&
             (MenuSurfaceCount != 72_440 ||
              InteriorEntranceCount != 71_376 ||
              SpecialGateSurfaceCount != 1_064 ||
              SourceNoOpSurfaceCount != 0 ||
              InteriorInstanceCount != 70_601 ||
              PalaceInstanceCount != 257 ||
              OrdinaryInteriorInstanceCount != 70_344)))
        {
            throw new InvalidDataException("Settlement interior-instance catalog identity or denominator is invalid.");
        }

        // Unions the parent map ids of both lists, so every settlement plan must own at least one
        // surface or instance; the ordering does not affect the length test.
        var expectedParentScope = MenuSurfaces
            .Select(value => value.ParentMapId)
            .Concat(InteriorInstances.Select(value => value.ParentMapId))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        if (expectedParentScope.Length != SettlementPlanCount)
            throw new InvalidDataException("Settlement interior-instance catalog parent-map scope is invalid.");

        // Empty entrance ids are dropped before counting; since entry surfaces must have a
        // non-empty id and others an empty one (checked in the surface loop), this means every
        // entry surface carries its own distinct transition id.
        if (MenuSurfaces.Select(value => value.SurfaceBindingId).Distinct(StringComparer.Ordinal).Count() != MenuSurfaceCount ||
            MenuSurfaces.Select(value => value.EntranceTransitionId).Where(value => value.Length > 0)
                .Distinct(StringComparer.Ordinal).Count() != InteriorEntranceCount ||
            InteriorInstances.Select(value => value.InteriorMapId).Distinct(StringComparer.Ordinal).Count() != InteriorInstanceCount ||
            InteriorInstances.Select(value => value.InteriorLocationId).Distinct(StringComparer.Ordinal).Count() != InteriorInstanceCount ||
            InteriorInstances.Select(value => value.ReturnBinding.TransitionId).Distinct(StringComparer.Ordinal).Count() != InteriorInstanceCount)
            throw new InvalidDataException("Settlement interior-instance catalog contains duplicate stable identities.");

        // The texture index must be the code minus one, e.g. code 5 gives index 4, and the word
        // offset must equal the compiler's value recomputed from X and Y.
        if (MenuSurfaces.Any(value =>
                value.LevelIndex != 0 || value.SourceTextureCode is < 1 or > 63 ||
                value.SourceContactMapWordOffset != ArenaSettlementInteriorInstanceCompilerV01.ResolveSourceContactMapWordOffset(value.X, value.Y) ||
                value.SourceTextureIndex != value.SourceTextureCode - 1 ||
                value.SurfaceKind is not ("Wall" or "Edge" or "TransparentWall") ||
                value.MenuSlot is < 0 or > 15 ||
                string.IsNullOrWhiteSpace(value.SourceAssetId) || string.IsNullOrWhiteSpace(value.Authority)))
        {
            throw new InvalidDataException("Settlement menu surface violates the source contact-selection contract.");
        }

        // Names are compared case-insensitively, so two names differing only in letter case count
        // as one template.
        var sourceTemplateCount = InteriorInstances
            .Select(value => value.SourceMifName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Since && binds tighter than ||, this reads as: exactly 16 templates in the full world,
        // otherwise between 1 and 16.
        if (fullWorld && sourceTemplateCount != 16 ||
            !fullWorld && (sourceTemplateCount < 1 || sourceTemplateCount > 16))
            throw new InvalidDataException("Settlement interior source-template denominator changed.");

        var rulesBySlot = DispatchRules.ToDictionary(value => value.MenuSlot);
        var instancesByMap = InteriorInstances.ToDictionary(value => value.InteriorMapId, StringComparer.Ordinal);
        foreach (var surface in MenuSurfaces)
        {
            var rule = rulesBySlot[surface.MenuSlot];
            // A PALACE rule row accepts any of the three palace family names on the surface; every
            // other rule needs an exact family match.
            var palaceFamily = rule.InteriorFamily == "PALACE" &&
                surface.InteriorFamily is "PALACE" or "TOWNPAL" or "VILPAL";
            if (rule.DispatchRoutine != surface.DispatchRoutine ||
                rule.DispatchDisposition != surface.DispatchDisposition ||
                (rule.InteriorFamily != surface.InteriorFamily && !palaceFamily))
                throw new InvalidDataException("Settlement menu surface does not match its executable dispatch row.");

            // An entry surface must name an instance whose entrance list contains its transition
            // id; several surfaces can share one instance, as the full-world totals of 71,376
            // entrances to 70,601 instances show.
            if (surface.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY")
            {
                if (surface.InteriorVariant == null ||
                    surface.InteriorMapId.Length == 0 ||
                    surface.EntranceTransitionId.Length == 0 ||
                    !instancesByMap.TryGetValue(surface.InteriorMapId, out var instance) ||
                    !instance.EntranceTransitionIds.Contains(
                        surface.EntranceTransitionId,
                        StringComparer.Ordinal))
                {
                    throw new InvalidDataException("Settlement interior entrance does not resolve to one concrete instance.");
                }
            }
            else if (surface.InteriorVariant != null ||
                     surface.InteriorMapId.Length != 0 ||
                     surface.EntranceTransitionId.Length != 0)
            {
                throw new InvalidDataException("Non-interior settlement contact acquired an interior destination.");
            }
        }

        foreach (var instance in InteriorInstances)
        {
            // Return ids are rebuilt and compared, e.g. map id M, starting level 0 and return tile
            // X=3, Y=7 must give "M:L000:transition:interior-exit:03:07".
            if (instance.SourceMifSha256.Length != 64 ||
                instance.EntranceTransitionIds.Count == 0 ||
                instance.EntranceTransitionIds.Distinct(StringComparer.Ordinal).Count() != instance.EntranceTransitionIds.Count ||
                instance.EntryArrivalAnchorId != $"{instance.InteriorMapId}:arrival:INTERIOR_ENTRY" ||
                instance.ReturnBinding.TransitionId != $"{instance.InteriorMapId}:L{instance.StartingLevelIndex:D3}" +
                    $":transition:interior-exit:{instance.ReturnBinding.X:D2}:{instance.ReturnBinding.Y:D2}" ||
                instance.ReturnBinding.DestinationId != $"{instance.ParentMapId}:runtime-return:{instance.InteriorMapId}" ||
                instance.ReturnBinding.ActivationMode != "CONTACT_INTERACT" ||
                instance.PersistenceOwner != "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_LOCATION_OWNED_INTERIOR_MAP_ID")
            {
                throw new InvalidDataException("Settlement interior instance is structurally incomplete.");
            }
        }
    }

    /// <summary>
    /// Single throws if no instance or several instances match; after a successful Validate,
    /// interior map ids are unique, so only the no-match case can occur.
    /// </summary>
    public ArenaSettlementInteriorInstanceV01 RequireInterior(string mapId)
    {
        return InteriorInstances.Single(value => value.InteriorMapId == mapId);
    }
}
