/*
 * A settlement location catalog is held as an immutable record, with one plan for each active
 * location and one entry for each unused slot. Validate checks the fixed identity strings, checks
 * that the slot counts add up, and then checks each plan's macro grid, compositor origin, cell
 * bindings, environment sources and distant-land profile. It throws InvalidDataException at the
 * first fact that fails. Require returns the one active plan whose location ID matches exactly,
 * and it throws when there is no match or more than one; unused slots are never searched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The declared counts are stored apart from the lists, so Validate can compare each count against
/// its list rather than trust either one alone.
/// </summary>
public sealed record ArenaSettlementLocationCatalogV01(
    string Schema,
    string Result,
    string CompilerId,
    string CityDataSha256,
    string TerrainSha256,
    string GlobalBsaSha256,
    int SettlementSlotDenominator,
    int ActivePlanCount,
    int UnusedSlotCount,
    IReadOnlyList<ArenaSettlementLocationPlanV01> Plans,
    IReadOnlyList<ArenaSettlementUnusedSlotV01> UnusedSlots)
{
    /// <summary>Rejects a catalog whose counts, unused-slot accounting, or per-location facts diverge from the checked source values.</summary>
    public void Validate()
    {
        if (Schema != "ARENA_SETTLEMENT_LOCATION_CATALOG_V03"
            || Result != "PASS"
            || CompilerId != "ARENA_SETTLEMENT_LOCATION_COMPILER_V03")
        {
            throw new InvalidDataException("Settlement catalog identity is invalid.");
        }
        // Active and unused entries must together fill the slot denominator, and each declared
        // count must equal the length of its list.
        if (SettlementSlotDenominator != 288
            || ActivePlanCount != Plans.Count
            || UnusedSlotCount != UnusedSlots.Count
            || ActivePlanCount + UnusedSlotCount != SettlementSlotDenominator)
        {
            throw new InvalidDataException("Settlement catalog denominator is invalid.");
        }
        // The split is pinned to 257 active plans and 31 unused slots, which totals the required
        // 288.
        if (Plans.Count != 257
            || UnusedSlots.Count != 31)
        {
            throw new InvalidDataException("Settlement catalog active/unused source denominator changed.");
        }
        // Location IDs from both lists are checked as one set. The combined length is already
        // known to be 288, so any repeated ID, even one shared between a plan and an unused slot,
        // drops the distinct count below 288.
        var ids = Plans.Select(static value => value.LocationId).Concat(UnusedSlots.Select(static value => value.LocationId));
        if (ids.Distinct(StringComparer.Ordinal).Count() != SettlementSlotDenominator)
        {
            throw new InvalidDataException("Settlement catalog contains duplicate location IDs.");
        }
        var maps = Plans.Select(static value => value.MapId).Concat(UnusedSlots.Select(static value => value.MapId));
        if (maps.Distinct(StringComparer.Ordinal).Count() != SettlementSlotDenominator)
        {
            throw new InvalidDataException("Settlement catalog contains duplicate map IDs.");
        }
        foreach (var plan in Plans)
        {
            // A dimension from 4 to 6 gives a square grid of 16, 25 or 36 entries, and the grid
            // needs exactly one macro cell for each entry.
            if (plan.Result != "PASS"
                || plan.Schema != "ARENA_SETTLEMENT_LOCATION_PLAN_V03"
                || plan.MacroDimension is < 4 or > 6
                || plan.CategoryGrid.Count != plan.MacroDimension * plan.MacroDimension
                || plan.MacroCells.Count != plan.CategoryGrid.Count)
            {
                throw new InvalidDataException($"Settlement plan structure is invalid: {plan.MapId}.");
            }
            // Grid entry i must equal the category of the i-th cell in CellIndex order, so the
            // cells may be stored in any order. This check also limits every category to the range
            // 1 to 8.
            if (plan.CategoryGrid.Any(static value => value is < 1 or > 8)
                || !plan.CategoryGrid.SequenceEqual(plan.MacroCells.OrderBy(static value => value.CellIndex).Select(static value => value.CategoryId)))
            {
                throw new InvalidDataException($"Settlement category grid is invalid: {plan.MapId}.");
            }
            // The origin must be the two bytes of the source pair. The byte offset is X*2 + Y*256;
            // for example, X=10 and Y=3 give an offset of 788.
            if (plan.ExteriorGeometryPolicy != "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT"
                || plan.ExteriorOriginX != plan.SourcePair.FirstByte
                || plan.ExteriorOriginY != plan.SourcePair.SecondByte
                || plan.ExteriorOriginByteOffset != (plan.ExteriorOriginX * 2) + (plan.ExteriorOriginY * 256)
                || plan.SourcePair.SemanticDisposition != "EXACT_SETTLEMENT_COMPOSITOR_ORIGIN_X_Y_BYTES")
            {
                throw new InvalidDataException($"Settlement compositor origin is invalid: {plan.MapId}.");
            }
            // Category 1 cells keep the base geometry with no overlay, and every higher category
            // must carry the detail overlay.
            if (plan.MacroCells.Where(static value => value.CategoryId == 1)
                    .Any(static value => value.ExteriorGeometryDisposition != "SOURCE_BASE_RESERVED_NO_DETAIL_OVERLAY")
                || plan.MacroCells.Where(static value => value.CategoryId >= 2)
                    .Any(static value => value.ExteriorGeometryDisposition != "SOURCE_DETAIL_MIF_20X20_LAYER_OVERLAY"))
            {
                throw new InvalidDataException($"Settlement cell geometry disposition is invalid: {plan.MapId}.");
            }
            // Each overlay cell needs a template name, a 64-character SHA-256 hex string, an
            // ordinal and a one-character orientation.
            if (plan.MacroCells.Where(static value => value.CategoryId >= 2)
                .Any(static value => string.IsNullOrWhiteSpace(value.SourceTemplateMifName)
                    || value.SourceTemplateSha256.Length != 64
                    || !value.SourceTemplateOrdinal.HasValue
                    || value.SourceOrientation.Length != 1))
            {
                throw new InvalidDataException($"Settlement interior binding is incomplete: {plan.MapId}.");
            }
            // A reserved cell must have the reserved binding and an empty template name.
            if (plan.MacroCells.Where(static value => value.CategoryId == 1)
                .Any(static value => value.BindingDisposition != "SOURCE_BASE_RESERVED" || value.SourceTemplateMifName.Length != 0))
            {
                throw new InvalidDataException($"Settlement source-reserved cell is invalid: {plan.MapId}.");
            }
            // There must be exactly four INF sources, and each available one needs a 64-character
            // hash. A source may be missing only in climate group "D", and then exactly one must
            // be missing, with fixed name, suffix and disposition and an empty hash. The neutral
            // INF named by the environment must be among the available sources.
            if (plan.Environment.InfSources.Count != 4
                || plan.Environment.InfSources.Where(static value => value.SourceAvailable).Any(static value => value.Sha256.Length != 64)
                || plan.Environment.InfSources.Where(static value => !value.SourceAvailable)
                    .Any(value => plan.Environment.ClimateGroup != "D"
                        || value.InfName != "DCS.INF"
                        || value.WeatherSuffix != "S"
                        || value.Sha256.Length != 0
                        || value.SourceDisposition != "LOGICAL_EXECUTABLE_TABLE_ENTRY_SOURCE_ARCHIVE_MEMBER_ABSENT")
                || plan.Environment.InfSources.Count(static value => !value.SourceAvailable)
                    != (plan.Environment.ClimateGroup == "D" ? 1 : 0)
                || !plan.Environment.InfSources.Any(value => value.InfName == plan.Environment.NeutralInfName && value.SourceAvailable))
            {
                throw new InvalidDataException($"Settlement environment binding is incomplete: {plan.MapId}.");
            }
            var distantLand = plan.DistantLand;
            // A plan has 2 to 5 static cards, indexed 0 to count-1 in list order. Each card has an
            // angle from 0 to 511 and the compiler's fixed radius. The generator draws once plus
            // twice per card; for example, 3 cards give 1 + 6 = 7 draws.
            if (distantLand.StaticCardCount is < 2
                    or > 5
                || distantLand.StaticCards.Count != distantLand.StaticCardCount
                || (!distantLand.StaticCards.Select(static value => value.CardIndex).SequenceEqual(Enumerable.Range(0, distantLand.StaticCardCount)))
                || distantLand.StaticCards.Any(value =>
                    value.Angle512 is < 0 or > 511
                    || value.RadiusArenaUnits != ArenaSettlementLocationCompilerV01.DistantLandRadiusArenaUnits
                    || value.TransparencyMode != "INDEX_0_BINARY_CUTOUT"
                    || string.IsNullOrWhiteSpace(value.TextureIdentity))
                || distantLand.GeneratorDrawCount != 1 + (distantLand.StaticCardCount * 2)
                || distantLand.GeneratorIsolationPolicy != "ORIGINAL_SKY_RNG_CALLER_STATE_SAVED_AND_RESTORED"
                || distantLand.PlacementPolicy
                    != "CAMERA_RELATIVE_HORIZON_PRESERVE_ANGLE_AND_SOURCE_PIXEL_ANGULAR_SIZE"
                || distantLand.TransparencyMode != "INDEX_0_BINARY_CUTOUT")
            {
                throw new InvalidDataException($"Settlement distant-land profile is invalid: {plan.MapId}.");
            }
            // Climate classes 1 and 4 expect MOUNT textures and classes 3 and 5 expect DESERT
            // textures. Every other class, including 0, 2 and 6, falls through to TEMP.
            var expectedPrefix = plan.Environment.ClimateClass is 1 or 4
                ? "MOUNT"
                : plan.Environment.ClimateClass is 3 or 5
                    ? "DESERT"
                    : "TEMP";
            if (distantLand.StaticCards.Any(value =>
                    !value.TextureIdentity.StartsWith(expectedPrefix, StringComparison.Ordinal)))
            {
                throw new InvalidDataException($"Settlement distant-land climate family is invalid: {plan.MapId}.");
            }
            // Both sides are booleans, so the check throws when they match. That happens when
            // province 3 has no volcano, or when any other province has one.
            if ((plan.ProvinceIndex == 3)
                == (distantLand.MorrowindVolcano is null))
            {
                throw new InvalidDataException($"Settlement Morrowind volcano ownership is invalid: {plan.MapId}.");
            }
            var volcano = distantLand.MorrowindVolcano;
            // A volcano may have either one frame or seven frames. Its frame rate must be zero or
            // the compiler's fixed rate, and no other pairing between frame count and rate is
            // enforced.
            if (volcano is not null
                && (volcano.Angle512 is < 0 or > 511
                    || volcano.RadiusArenaUnits != ArenaSettlementLocationCompilerV01.DistantLandRadiusArenaUnits
                    || volcano.FrameTextureIdentities.Count is not 1 and not 7
                    || volcano.FrameRate is not 0 and not ArenaSettlementLocationCompilerV01.MorrowindVolcanoFrameRate))
            {
                throw new InvalidDataException($"Settlement Morrowind volcano profile is invalid: {plan.MapId}.");
            }
        }
    }

    /// <summary>Returns exactly the active location with the given ID.</summary>
    public ArenaSettlementLocationPlanV01 Require(string locationId)
        => Plans.Single(value => value.LocationId == locationId);
}
