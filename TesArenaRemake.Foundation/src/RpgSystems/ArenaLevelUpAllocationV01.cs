/*
 * Result records returned by the level-up adjust and commit steps, each carrying a status code and
 * remaining points.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public sealed record ArenaLevelUpAdjustmentResultV01(
    bool Applied,
    bool Completed,
    string Code,
    ArenaAttributeIdV01 AttributeId,
    int DisplayValue,
    int RemainingPoints);

public sealed record ArenaLevelUpCommitResultV01(
    bool Committed,
    string Code,
    int RemainingPoints);
