namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// A province of the world, with its extent on the continental map.
/// </summary>
public sealed record ArenaProvinceDefinitionV01(
    int ProvinceIndex,
    string ProvinceId,
    int ContinentalX,
    int ContinentalY,
    int ContinentalWidth,
    int ContinentalHeight);

/// <summary>
/// One location slot of a province: slots 0-7 are city-states, 8-15 towns, 16-31 villages and
/// 32-47 dungeons or special places. A slot whose source record is all zero is not active.
/// </summary>
public sealed record ArenaWorldLocationDefinitionV02(
    int ProvinceIndex,
    string ProvinceId,
    int SourceSlot,
    string SourceName,
    int WorldX,
    int WorldY,
    int AuthoredFlags,
    bool Active,
    bool IsBootstrapLocation = false)
{
    public string LocationId => $"ARENA-LOCATION-P{ProvinceIndex:D2}-S{SourceSlot:D2}";

    public string DestinationMapId => $"ARENA-MAP-LOCATION-P{ProvinceIndex:D2}-S{SourceSlot:D2}";

    public string ArrivalAnchorId => DestinationMapId + ":arrival:WORLD_TRAVEL";

    public ArenaWorldLocationClassV02 LocationClass => SourceSlot switch
    {
        < 8 => ArenaWorldLocationClassV02.CityState,
        < 16 => ArenaWorldLocationClassV02.Town,
        < 32 => ArenaWorldLocationClassV02.Village,
        _ => ArenaWorldLocationClassV02.DungeonOrSpecial
    };

    /// <summary>A dungeon or special place that the source names.</summary>
    public bool SpecialNamed => LocationClass == ArenaWorldLocationClassV02.DungeonOrSpecial && SourceName.Length != 0;

    /// <summary>A dungeon or special place whose map position the source does not show.</summary>
    public bool HiddenCoordinateCandidate => LocationClass == ArenaWorldLocationClassV02.DungeonOrSpecial && AuthoredFlags == 0;

    /// <summary>The settlement layout seed: world X in the high word, world Y in the low word.</summary>
    public uint SourceSeed => unchecked((uint)((WorldX << 16) | (ushort)WorldY));
}

public sealed record ArenaWorldLocationRegistryV02(
    string SourceSha256,
    IReadOnlyList<ArenaProvinceDefinitionV01> Provinces,
    IReadOnlyList<ArenaWorldLocationDefinitionV02> Locations)
{
    public ArenaProvinceDefinitionV01 RequireProvince(string provinceId)
        => Provinces.SingleOrDefault(value => value.ProvinceId == provinceId)
            ?? throw new InvalidDataException("World location registry has no province " + provinceId + ".");
}
