/*
 * Validates an audit of the level-change markers found in fixed story maps, so that the audit is
 * accepted only when it is consistent with itself. Validate runs its checks in a fixed order:
 * identity, the map denominator, count totals, pairing state, each marker's fields, and then
 * per-map ownership. Each failing check throws InvalidDataException with its own message, so the
 * first rule that breaks decides which message the caller sees.
 */
namespace TesArenaRemake.Foundation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed record ArenaFixedMapLevelTransitionAuditRegistryV01(
    string Schema,
    string Result,
    string CompilerId,
    string GlobalBsaSha256,
    int BindingCount,
    int MapCount,
    int LevelCount,
    int LevelUpMarkerCount,
    int LevelDownMarkerCount,
    int MarkerCount,
    string PairingDisposition,
    IReadOnlyList<ArenaFixedMapLevelTransitionMapAuditV01> Maps,
    IReadOnlyList<ArenaFixedMapLevelTransitionSourceMarkerV01> Markers)
{
    public void Validate()
    {
        // The hash must be exactly 64 hex characters, the length of a SHA-256 digest written in
        // hex, and Uri.IsHexDigit accepts both cases.
        if (Schema != "ARENA_FIXED_MAP_LEVEL_TRANSITION_SOURCE_AUDIT_V01" ||
            Result != "PASS" ||
            CompilerId != "ARENA_FIXED_MAP_LEVEL_TRANSITION_COMPILER_V01" ||
            GlobalBsaSha256.Length != 64 ||
            !GlobalBsaSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException(
                "Fixed-map level-transition audit identity is invalid.");
        }

        // Ids are compared ordinally, so ids that differ only in case count as distinct. A single
        // duplicate among N maps gives N-1 distinct ids, and the check fails.
        if (BindingCount != ArenaWorldDungeonLocationCompilerV01.FixedStoryCount ||
            MapCount != BindingCount ||
            Maps.Count != MapCount ||
            Maps.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != MapCount ||
            Maps.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != MapCount)
        {
            throw new InvalidDataException(
                "Fixed-map level-transition audit map denominator is invalid.");
        }

        // Totals must agree three ways: the record's own fields, counts taken from Markers, and
        // sums of the map summaries. For example, 3 LevelUp and 2 LevelDown markers need
        // MarkerCount 5.
        if (LevelCount != Maps.Sum(value => value.LevelCount) ||
            LevelUpMarkerCount != Markers.Count(value => value.Kind == "LevelUp") ||
            LevelDownMarkerCount != Markers.Count(value => value.Kind == "LevelDown") ||
            MarkerCount != Markers.Count ||
            MarkerCount != LevelUpMarkerCount + LevelDownMarkerCount ||
            Maps.Sum(value => value.MarkerCount) != MarkerCount ||
            Maps.Sum(value => value.LevelUpMarkerCount) != LevelUpMarkerCount ||
            Maps.Sum(value => value.LevelDownMarkerCount) != LevelDownMarkerCount)
        {
            throw new InvalidDataException(
                "Fixed-map level-transition audit count reconciliation failed.");
        }

        // Each map must carry the same pending disposition as the record, so no map can report its
        // destinations as paired.
        if (PairingDisposition != "SOURCE_MARKERS_ENUMERATED_DESTINATION_PAIRING_PENDING" ||
            Maps.Any(value => value.PairingDisposition != PairingDisposition))
        {
            throw new InvalidDataException(
                "Fixed-map level-transition audit prematurely claims destination pairing.");
        }

        // Directive must match Kind: *LEVELUP goes with LevelUp and *LEVELDOWN with LevelDown.
        if (Markers.Select(value => value.MarkerId).Distinct(StringComparer.Ordinal).Count() != MarkerCount ||
            Markers.Any(value =>
                value.Kind is not ("LevelUp" or "LevelDown") ||
                value.Directive != (value.Kind == "LevelUp" ? "*LEVELUP" : "*LEVELDOWN") ||
                value.NumericMifSha256.Length != 64 ||
                !value.NumericMifSha256.All(Uri.IsHexDigit) ||
                value.InfSha256.Length != 64 ||
                !value.InfSha256.All(Uri.IsHexDigit) ||
                value.LevelIndex < 0 ||
                value.X < 0 ||
                value.Y < 0 ||
                value.SourceLayer != "MAP1" ||
                value.SourceKind != "Wall" ||
                string.IsNullOrWhiteSpace(value.SourceAssetId) ||
                string.IsNullOrWhiteSpace(value.Authority)))
        {
            throw new InvalidDataException(
                "Fixed-map level-transition audit contains an invalid source marker.");
        }

        foreach (var map in Maps)
        {
            // Map ids are distinct and the summed map counts equal Markers.Count. A marker whose
            // MapId matches no map therefore leaves some map short, and that map fails. A map with
            // 3 levels accepts LevelIndex values 0 to 2.
            var owned = Markers.Where(value => value.MapId == map.MapId).ToArray();
            if (owned.Length != map.MarkerCount ||
                owned.Count(value => value.Kind == "LevelUp") != map.LevelUpMarkerCount ||
                owned.Count(value => value.Kind == "LevelDown") != map.LevelDownMarkerCount ||
                owned.Any(value => value.LevelIndex >= map.LevelCount))
            {
                throw new InvalidDataException(
                    "Fixed-map level-transition audit map summary does not own its markers.");
            }
        }
    }
}
