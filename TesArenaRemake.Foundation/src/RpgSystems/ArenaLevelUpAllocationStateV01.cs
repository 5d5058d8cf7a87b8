/*
 * Holds a level-up whose attribute points are still being spent, with the stored levels before and
 * after, the point totals, the experience that triggered it and an attribute baseline, plus a
 * start result given in display levels.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>A level-up whose attribute points are still being allocated.</summary>
public sealed class ArenaLevelUpAllocationStateV01
{
    public string TransactionId { get; set; } = "";
    public byte StoredLevelBefore { get; set; }
    public byte StoredLevelAfter { get; set; }
    public int LevelsGained { get; set; }
    public int InitialPoints { get; set; }
    public int RemainingPoints { get; set; }
    public uint ExperienceAtTrigger { get; set; }
    /// <summary>
    /// Keyed ordinally by attribute name, the same way as the character state's encoded attributes.
    /// </summary>
    public Dictionary<string, byte> BaselineAttributesEncoded { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Levels are display levels (stored level + 1).</summary>
public sealed record ArenaLevelUpBeginResultV01(
    bool Advanced,
    bool AllocationPending,
    string Code,
    int DisplayLevelBefore,
    int DisplayLevelAfter,
    int LevelsGained,
    int PointsToAllocate);
