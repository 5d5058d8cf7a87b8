/*
 * Records that bind each fixed-story source record to a location, destination map and arrival
 * anchor, gathered into a registry, plus a key pairing province index with source slot. Validate
 * on the registry throws InvalidDataException at the first failing group of checks: identity
 * strings, pinned source hashes, binding count, uniqueness, then the shape of each binding. It
 * returns nothing on success, so callers must call it before trusting the registry.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public sealed record ArenaFixedStoryLocationBindingV01(
    string BindingId,
    string SourceRecordId,
    string NumericMifName,
    string NumericMifSha256,
    string SemanticMifName,
    int DisksBakLine,
    int ProvinceIndex,
    string ProvinceId,
    int SourceSlot,
    string LocationId,
    string SourceName,
    string DestinationMapId,
    string ArrivalAnchorId,
    string Authority);

public sealed record ArenaFixedStoryLocationBindingRegistryV01(
    string Schema,
    string Result,
    string CompilerId,
    string DisksBakSha256,
    string CityDataSha256,
    string GlobalBsaSha256,
    int BindingCount,
    IReadOnlyList<ArenaFixedStoryLocationBindingV01> Bindings)
{
    public void Validate()
    {
        if (Schema != "ARENA_FIXED_STORY_LOCATION_BINDING_REGISTRY_V01"
            || Result != "PASS"
            || CompilerId != "ARENA_WORLD_DUNGEON_LOCATION_COMPILER_V02")
        {
            throw new InvalidDataException("Fixed-story location binding registry identity is invalid.");
        }
        if (DisksBakSha256 != "ea8ab4666b81e9c9a82fae0ff6812473330b5781060654ae4cd8e4825e4fa3fc"
            || CityDataSha256 != "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2"
            || GlobalBsaSha256.Length != 64
            || !GlobalBsaSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Fixed-story location binding source identity is invalid.");
        }
        // The declared count must equal FixedStoryCount, and the list length must equal the
        // declared count.
        if (BindingCount != ArenaWorldDungeonLocationCompilerV01.FixedStoryCount
            || Bindings.Count != BindingCount)
        {
            throw new InvalidDataException("Fixed-story location binding denominator is invalid.");
        }
        // MIF names are compared ignoring case, so "X.MIF" and "x.mif" count as duplicates, while
        // the other identities are case-sensitive.
        if (Bindings.Select(value => value.BindingId).Distinct(StringComparer.Ordinal).Count() != BindingCount
            || Bindings.Select(value => value.SourceRecordId).Distinct(StringComparer.Ordinal).Count() != BindingCount
            || Bindings.Select(value => value.NumericMifName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != BindingCount
            || Bindings.Select(value => value.SemanticMifName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != BindingCount
            || Bindings.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != BindingCount
            || Bindings.Select(value => value.DestinationMapId).Distinct(StringComparer.Ordinal).Count() != BindingCount)
        {
            throw new InvalidDataException("Fixed-story location binding registry contains duplicate identities.");
        }
        // For province 3 and slot 32, the ids must be exactly "ARENA-LOCATION-P03-S32" and
        // "ARENA-MAP-LOCATION-P03-S32", and the anchor that map id plus ":arrival:WORLD_TRAVEL".
        if (Bindings.Any(value =>
            value.ProvinceIndex is < 0 or > 7
            || (value.SourceSlot is not 32 and not 33)
            || value.NumericMifSha256.Length != 64
            || !value.NumericMifSha256.All(Uri.IsHexDigit)
            || string.IsNullOrWhiteSpace(value.SourceName)
            || value.DisksBakLine <= 0
            || value.LocationId != $"ARENA-LOCATION-P{value.ProvinceIndex:D2}-S{value.SourceSlot:D2}"
            || value.DestinationMapId != $"ARENA-MAP-LOCATION-P{value.ProvinceIndex:D2}-S{value.SourceSlot:D2}"
            || value.ArrivalAnchorId != value.DestinationMapId + ":arrival:WORLD_TRAVEL"))
        {
            throw new InvalidDataException("Fixed-story location binding registry contains an invalid source binding.");
        }
    }
}

/// <summary>
/// Record value equality makes two keys with the same province and slot equal, so it works as a
/// dictionary or set key.
/// </summary>
public sealed record ArenaProceduralDungeonFourLevelOverrideKeyV01(
    int ProvinceIndex,
    int SourceSlot);
