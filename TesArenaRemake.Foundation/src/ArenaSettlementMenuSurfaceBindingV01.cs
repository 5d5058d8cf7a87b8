namespace TesArenaRemake.Foundation;

/// <summary>One row of the settlement menu dispatch table: what a *MENU slot opens.</summary>
public sealed record ArenaSettlementMenuDispatchRuleV01(
    int MenuSlot,
    string DispatchRoutine,
    string DispatchDisposition,
    string InteriorFamily,
    string VariantAuthority,
    string SourceAuthority);

/// <summary>A settlement wall surface whose texture is a *MENU entry, bound to its interior.</summary>
public sealed record ArenaSettlementMenuSurfaceBindingV01(
    string SurfaceBindingId,
    string ParentLocationId,
    string ParentMapId,
    int LevelIndex,
    int X,
    int Y,
    int SourceContactMapWordOffset,
    int SourceWord,
    string SourceWordHex,
    string SurfaceKind,
    int SourceTextureCode,
    int SourceTextureIndex,
    string SourceAssetId,
    int MenuSlot,
    string DispatchRoutine,
    string DispatchDisposition,
    string InteriorFamily,
    int? InteriorVariant,
    string InteriorMapId,
    string EntranceTransitionId,
    string Authority);
