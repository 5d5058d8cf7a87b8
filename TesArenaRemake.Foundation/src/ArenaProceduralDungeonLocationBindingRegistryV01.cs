/*
 * Holds a compiled registry of procedural dungeon location bindings, together with digests of the
 * source files they were built from. Validate checks the whole registry in a fixed order: fixed
 * identity strings, source digests, the binding count, uniqueness of identities, the rules for
 * each binding, and per-province coverage. The first failing group throws InvalidDataException
 * with a message naming that stage; success returns nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation;

/// <summary>
/// BindingCount is stored apart from Bindings, so Validate checks that it matches both the expected
/// total and the list's real length.
/// </summary>
public sealed record ArenaProceduralDungeonLocationBindingRegistryV01(
    string Schema,
    string Result,
    string CompilerId,
    string CityDataSha256,
    string GlobalBsaSha256,
    string BaseMifSha256,
    string TemplateMifSha256,
    string InfoSha256,
    int BindingCount,
    IReadOnlyList<ArenaProceduralDungeonLocationBindingV01> Bindings)
{
    public void Validate()
    {
        // These are exact ordinal string matches, so any difference in case or spelling fails
        // here.
        if (Schema != "ARENA_PROCEDURAL_DUNGEON_LOCATION_BINDING_REGISTRY_V01" ||
            Result != "PASS" ||
            CompilerId != "ARENA_WORLD_DUNGEON_LOCATION_COMPILER_V02")
        {
            throw new InvalidDataException("Procedural-dungeon binding registry identity is invalid.");
        }
        // The city data digest must equal one fixed value. The other four only need the shape of a
        // SHA-256 hex digest: 64 characters, each passing Uri.IsHexDigit, which accepts upper and
        // lower case.
        if (CityDataSha256 != "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2" ||
            GlobalBsaSha256.Length != 64 || !GlobalBsaSha256.All(Uri.IsHexDigit) ||
            BaseMifSha256.Length != 64 || !BaseMifSha256.All(Uri.IsHexDigit) ||
            TemplateMifSha256.Length != 64 || !TemplateMifSha256.All(Uri.IsHexDigit) ||
            InfoSha256.Length != 64 || !InfoSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Procedural-dungeon binding source identity is invalid.");
        }
        // ProceduralDungeonCount, 126, is 9 provinces times 14 slots.
        // The null test must come before Bindings.Count; the || short-circuit keeps Count from
        // running on null.
        if (BindingCount != ArenaWorldDungeonLocationCompilerV01.ProceduralDungeonCount ||
            Bindings is null ||
            Bindings.Count != BindingCount)
        {
            throw new InvalidDataException("Procedural-dungeon binding denominator is invalid.");
        }
        // Each identity is unique only if its distinct count equals BindingCount. For example, two
        // bindings that share a LocationId give 125 distinct values and fail. Strings compare
        // ordinally, and the province/slot tuple compares by value.
        if (Bindings.Select(static value => value.BindingId)
                .Distinct(StringComparer.Ordinal)
                .Count() != BindingCount ||
            Bindings.Select(static value => value.LocationId)
                .Distinct(StringComparer.Ordinal)
                .Count() != BindingCount ||
            Bindings.Select(static value => value.DestinationMapId)
                .Distinct(StringComparer.Ordinal)
                .Count() != BindingCount ||
            Bindings.Select(static value =>
                    (value.ProvinceIndex, value.SourceSlot))
                .Distinct()
                .Count() != BindingCount)
        {
            throw new InvalidDataException(
                "Procedural-dungeon binding registry contains duplicate identities.");
        }
        // Procedural entries must have no authored name, flags or second block row. The seed is
        // recomputed from the province and world coordinates. The IDs are rebuilt from two-digit
        // province and slot, so province 3, slot 7 must read ARENA-LOCATION-P03-S07.
        if (Bindings.Any(static value =>
            value.ProvinceIndex is < 0 or >= 9 ||
            value.SourceSlot is < ArenaWorldDungeonLocationCompilerV01.ProceduralSlotMinimum or > ArenaWorldDungeonLocationCompilerV01.ProceduralSlotMaximum ||
            value.SourceName.Length != 0 ||
            value.AuthoredFlags != 0 ||
            value.HasSecondBlockRow ||
            value.InitialRngState != ArenaWorldDungeonLocationCompilerV01
                .ComputeProceduralDungeonSeed(
                    value.ProvinceIndex,
                    value.WorldX,
                    value.WorldY) ||
            value.LocationId != $"ARENA-LOCATION-P{value.ProvinceIndex:D2}-S{value.SourceSlot:D2}" ||
            value.DestinationMapId != $"ARENA-MAP-LOCATION-P{value.ProvinceIndex:D2}-S{value.SourceSlot:D2}" ||
            value.ArrivalAnchorId != value.DestinationMapId + ":arrival:WORLD_TRAVEL" ||
            value.SeedAuthority !=
                "ACD.UNPACKED.EXE:2194:3B0C-3B83:PACK_WORLD_Y_WORLD_X_REPLACE_LOW_BYTE_WITH_X_PLUS_PROVINCE_ROTL5_NOT" ||
            value.DirectFootprintAuthority !=
                "ACD.UNPACKED.EXE:1000:0DE6-0E2C;1000:09FA-0A34:DIRECT_WORLD_ENTRY_FLAG_0X80_CLEAR_BX_0_2X1" ||
            value.FourLevelOverrideAuthority !=
                "ACD.UNPACKED.EXE:2000:E75B,E8EF,E91F;3294:0ED4-0F10:SESSION_QUEST_COORDINATE_PAIR_MATCH" ||
            string.IsNullOrWhiteSpace(value.BaseSourceRecordId) ||
            string.IsNullOrWhiteSpace(value.TemplateSourceRecordId)))
        {
            throw new InvalidDataException(
                "Procedural-dungeon binding registry contains an invalid source binding.");
        }
        // Provinces 0 through 8 are each counted. Because the pairs are already distinct, each
        // province must hold exactly ProceduralSlotsPerProvince different slots within the allowed
        // range.
        if (Enumerable.Range(0, 9).Any(province =>
            Bindings.Count(value => value.ProvinceIndex == province) != ArenaWorldDungeonLocationCompilerV01.ProceduralSlotsPerProvince))
        {
            throw new InvalidDataException(
                "Procedural-dungeon binding registry does not cover every province/slot pair.");
        }
    }
}
