namespace TesArenaRemake.Foundation;

/// <summary>A procedural dungeon slot of CITYDATA.65 bound to its random-dungeon sources and seed.</summary>
public sealed record ArenaProceduralDungeonLocationBindingV01(
    string BindingId,
    string BaseSourceRecordId,
    string TemplateSourceRecordId,
    int ProvinceIndex,
    string ProvinceId,
    int SourceSlot,
    string LocationId,
    string SourceName,
    int WorldX,
    int WorldY,
    int AuthoredFlags,
    uint InitialRngState,
    string DestinationMapId,
    string ArrivalAnchorId,
    bool HasSecondBlockRow,
    string SeedAuthority,
    string DirectFootprintAuthority,
    string FourLevelOverrideAuthority);

/// <summary>
/// The procedural dungeons that a session forces to four levels, keyed by province and slot.
/// </summary>
public sealed record ArenaProceduralDungeonFourLevelOverrideStateV01(
    string Schema,
    IReadOnlyList<ArenaProceduralDungeonFourLevelOverrideKeyV01> Keys)
{
    public static ArenaProceduralDungeonFourLevelOverrideStateV01 Empty { get; } =
        new(ArenaWorldDungeonLocationCompilerV01.FourLevelOverrideStateSchema, []);

    public void Validate()
    {
        if (Schema != ArenaWorldDungeonLocationCompilerV01.FourLevelOverrideStateSchema || Keys is null
            || Keys.Any(value => value.ProvinceIndex is < 0 or >= 9
                || value.SourceSlot is < ArenaWorldDungeonLocationCompilerV01.ProceduralSlotMinimum
                    or > ArenaWorldDungeonLocationCompilerV01.ProceduralSlotMaximum))
            throw new InvalidDataException("Procedural-dungeon four-level override state is invalid.");
    }
}
