/*
 * Decodes the fixed-length CITYDATA.65 into a world location registry and checks it. Decode
 * rejects null and any length other than FileLength, slices each province record in turn, reads
 * its extent and its 48 location records, then passes the assembled registry to Validate, which
 * throws if any rule fails. Validate is public and checks any registry, not only a decoded one.
 */
using System.Buffers.Binary;
using System.Text;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Decodes CITYDATA.65: nine provinces, each a 20-byte name, the province extent on the
/// continental map (X, Y, width, height as u16 LE), then 48 location records of a 20-byte name,
/// world X and Y (u16 LE) and one flags byte, in slot order.
/// </summary>
public static class ArenaCityData65DecoderV01
{
    public const int ProvinceCount = 9;
    public const int LocationsPerProvince = 48;
    public const int NameLength = 20;
    /// <summary>
    /// 25 bytes: the 20-byte name, X and Y as two u16 values (4 bytes), and one flags byte.
    /// </summary>
    public const int LocationRecordLength = NameLength + 5;
    /// <summary>
    /// 20 + 8 + 48 × 25 = 1228 bytes per province.
    /// </summary>
    public const int ProvinceRecordLength = NameLength + 8 + LocationsPerProvince * LocationRecordLength;
    /// <summary>
    /// 9 × 1228 = 11052 bytes, the only length Decode accepts.
    /// </summary>
    public const int FileLength = ProvinceCount * ProvinceRecordLength;

    public static ArenaWorldLocationRegistryV02 Decode(byte[] cityData65, string sha256)
    {
        if (cityData65 is null) throw new ArgumentNullException(nameof(cityData65));
        if (cityData65.Length != FileLength)
            throw new InvalidDataException($"CITYDATA.65 length is {cityData65.Length}, expected {FileLength}.");
        var provinces = new List<ArenaProvinceDefinitionV01>(ProvinceCount);
        var locations = new List<ArenaWorldLocationDefinitionV02>(ProvinceCount * LocationsPerProvince);
        for (var province = 0; province < ProvinceCount; province++)
        {
            // Province 2, for example, starts at byte 2 × 1228 = 2456.
            var record = cityData65.AsSpan(province * ProvinceRecordLength, ProvinceRecordLength);
            // Province 3 becomes ARENA-PROVINCE-P03.
            var provinceId = $"ARENA-PROVINCE-P{province:D2}";
            provinces.Add(new ArenaProvinceDefinitionV01(
                province, provinceId, ReadU16(record, NameLength), ReadU16(record, NameLength + 2),
                ReadU16(record, NameLength + 4), ReadU16(record, NameLength + 6)));
            for (var slot = 0; slot < LocationsPerProvince; slot++)
            {
                // Slot 1, for example, starts at 28 + 25 = 53 within the province record, after
                // the name and the 8-byte extent.
                var location = record.Slice(NameLength + 8 + slot * LocationRecordLength, LocationRecordLength);
                // The flags byte sits at offset 24; the final argument is true when any of the 25
                // bytes is nonzero, so an all-zero record is still added but marked false.
                locations.Add(new ArenaWorldLocationDefinitionV02(
                    province, provinceId, slot, ReadName(location[..NameLength]),
                    ReadU16(location, NameLength), ReadU16(location, NameLength + 2), location[NameLength + 4],
                    location.IndexOfAnyExcept((byte)0) >= 0));
            }
        }
        // The hash is stored lowercased; Validate then requires exactly 64 hex digits.
        var registry = new ArenaWorldLocationRegistryV02(sha256.ToLowerInvariant(), provinces, locations);
        Validate(registry);
        return registry;
    }

    public static void Validate(ArenaWorldLocationRegistryV02 registry)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        // Requires 64 hex digits, nine distinct province ids, exactly 9 × 48 = 432 locations that
        // are not bootstrap locations (bootstrap ones are left out of that count), no duplicate
        // location id, world coordinates within 0..65535 and a known province for every location.
        // One exception covers every failure.
        if (registry.SourceSha256.Length != 64 || !registry.SourceSha256.All(Uri.IsHexDigit)
            || registry.Provinces.Count != ProvinceCount
            || registry.Provinces.Select(value => value.ProvinceId).Distinct(StringComparer.Ordinal).Count() != ProvinceCount
            || registry.Locations.Count(value => !value.IsBootstrapLocation) != ProvinceCount * LocationsPerProvince
            || registry.Locations.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != registry.Locations.Count
            || registry.Locations.Any(value => value.WorldX is < 0 or > ushort.MaxValue || value.WorldY is < 0 or > ushort.MaxValue
                || registry.Provinces.All(province => province.ProvinceId != value.ProvinceId)))
            throw new InvalidDataException("World location registry is invalid.");
    }

    private static int ReadU16(ReadOnlySpan<byte> source, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);

    private static string ReadName(ReadOnlySpan<byte> source)
    {
        // The name ends at the first zero byte, or spans all 20 bytes if there is none;
        // surrounding whitespace is then trimmed.
        var end = source.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? source : source[..end]).Trim();
    }
}
