/*
 * Records for compiled settlement locations. A location plan ties one world location to its base
 * map, to the two source bytes that place the macro grid, to the category grid and to a binding
 * for each macro cell. It also carries the generator's seed, final state and draw count, together
 * with the environment and distant-land profiles. Unused slots, source authorities, INF sources
 * and distant-land cards and volcano are the smaller records these plans and profiles are built
 * from.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// The compiled plan of one settlement location: its source base map, macro-cell layout,
/// environment and distant land, as built by ArenaSettlementLocationCompilerV01.
/// </summary>
public sealed record ArenaSettlementLocationPlanV01(
    string Schema,
    string Result,
    string CompilerId,
    string LocationId,
    string MapId,
    string ProvinceId,
    int ProvinceIndex,
    int SourceSlot,
    string SourceName,
    string LocationClass,
    int WorldX,
    int WorldY,
    int AuthoredFlags,
    int PackedLocationSelector,
    bool SpecialSelector,
    string BaseMifName,
    string BaseMapId,
    string BaseSourceRecordId,
    string BaseMifSha256,
    int BaseVariant,
    int MacroDimension,
    ArenaSettlementSourcePairV01 SourcePair,
    int ExteriorOriginX,
    int ExteriorOriginY,
    int ExteriorOriginByteOffset,
    int SourceReservedRow,
    IReadOnlyList<int> SourceReservedCells,
    IReadOnlyList<int> CategoryGrid,
    IReadOnlyList<ArenaSettlementMacroCellBindingV01> MacroCells,
    uint GeneratorSeed,
    uint GeneratorFinalState,
    int GeneratorDrawCount,
    string GeneratorIsolationPolicy,
    string ExteriorGeometryPolicy,
    ArenaSettlementEnvironmentProfileV01 Environment,
    ArenaSettlementDistantLandProfileV01 DistantLand,
    IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthorities);

/// <summary>A settlement slot whose source record is empty.</summary>
public sealed record ArenaSettlementUnusedSlotV01(
    string LocationId,
    string MapId,
    string ProvinceId,
    int ProvinceIndex,
    int SourceSlot,
    string Disposition);

/// <summary>A source file or table, its hash and what it is used for.</summary>
public sealed record ArenaSettlementSourceAuthorityV01(
    string SourceId,
    string Sha256,
    string Disposition);

/// <summary>The two source bytes that place the macro grid on the base map (origin X and Y).</summary>
public sealed record ArenaSettlementSourcePairV01(
    byte FirstByte,
    byte SecondByte,
    string SemanticDisposition);

/// <summary>One macro cell of a settlement: reserved (category 1) or a 20x20 building detail.</summary>
public sealed record ArenaSettlementMacroCellBindingV01(
    string StableInstanceId,
    int CellIndex,
    int MacroX,
    int MacroY,
    int CategoryId,
    string CategoryDisposition,
    string SourceTemplateMifName,
    string SourceTemplateMapId,
    string SourceTemplateRecordId,
    string SourceTemplateSha256,
    string SourceTemplateFamily,
    int? SourceTemplateOrdinal,
    string SourceOrientation,
    string BindingDisposition,
    string ExteriorGeometryDisposition);

/// <summary>
/// One INF file considered for the environment; WeatherSuffix names its weather variant, and
/// SourceAvailable records whether the file was present.
/// </summary>
public sealed record ArenaSettlementInfSourceV01(
    string InfName,
    string Sha256,
    string WeatherSuffix,
    bool SourceAvailable,
    string SourceDisposition);

/// <summary>
/// Environment of a settlement: the province INF table index, the terrain coordinates, the climate
/// byte with the class and group taken from it, the neutral INF, the weather INF variants and
/// whether snow replaces rain.
/// </summary>
public sealed record ArenaSettlementEnvironmentProfileV01(
    string ProfileId,
    int ProvinceInfTableIndex,
    int TerrainX,
    int TerrainY,
    byte ClimateByte,
    int ClimateClass,
    string ClimateGroup,
    string NeutralInfName,
    IReadOnlyList<ArenaSettlementInfSourceV01> InfSources,
    bool SnowReplacesRain,
    string TerrainLookupDisposition,
    string InfTableDisposition);

/// <summary>
/// One static distant-land card: its texture, its angle and radius, its transparency mode and the
/// authority for its placement.
/// </summary>
public sealed record ArenaSettlementDistantLandCardV01(
    int CardIndex,
    string TextureIdentity,
    int Angle512,
    int RadiusArenaUnits,
    string TransparencyMode,
    string Authority);

/// <summary>
/// The animated volcano of the distant land: its frame textures and frame rate, its angle and
/// radius, and a continental distance.
/// </summary>
public sealed record ArenaSettlementDistantLandVolcanoV01(
    string AssetIdentity,
    IReadOnlyList<string> FrameTextureIdentities,
    int Angle512,
    int RadiusArenaUnits,
    int ContinentalDistance,
    int FrameRate,
    string Authority);

/// <summary>
/// Distant land of a settlement: its continental coordinates, its own generator seed, final state
/// and draw count, the land family, the static cards (StaticCardCount given beside the list) and an
/// optional volcano that may be null.
/// </summary>
public sealed record ArenaSettlementDistantLandProfileV01(
    string ProfileId,
    int ContinentalX,
    int ContinentalY,
    uint GeneratorSeed,
    string LandFamily,
    int StaticCardCount,
    IReadOnlyList<ArenaSettlementDistantLandCardV01> StaticCards,
    ArenaSettlementDistantLandVolcanoV01? MorrowindVolcano,
    uint GeneratorFinalState,
    int GeneratorDrawCount,
    string GeneratorIsolationPolicy,
    string PlacementPolicy,
    string TransparencyMode,
    string Authority);
