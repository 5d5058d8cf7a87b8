namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaClassDefinitionV01
{
    public int OriginalId { get; init; }
    public byte FullClassCode { get; init; }
    public int HitDie { get; init; }
    /// <summary>Experience needed for the first level; later thresholds grow from it.</summary>
    public ushort ExperienceThresholdSeed { get; init; }
    public bool SpellCapable { get; init; }
}
