namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>A timed spell effect on a character. RemainingTicks counts down in AdvanceEffects.</summary>
public sealed class ArenaActiveSpellEffectV01
{
    public Guid InstanceId { get; set; } = Guid.NewGuid();
    public byte SourceSpellId { get; set; }
    public byte EffectId { get; set; }
    public byte ElementId { get; set; }
    public int Magnitude { get; set; }
    public int RemainingTicks { get; set; }
    /// <summary>What caused the effect; the temple cures match DISEASE, POISON and CURSE in it.</summary>
    public string SourceKind { get; set; } = "";
}
