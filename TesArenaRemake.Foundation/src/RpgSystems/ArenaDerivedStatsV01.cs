/*
 * Holds a character's derived figures: strength damage addend, encumbrance, maximum health and
 * magicka, and maximum fatigue both stored and displayed.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaDerivedStatsV01
{
    public int StrengthDamageAddend { get; set; }
    public int Encumbrance { get; set; }
    public int MaximumHealth { get; set; }
    public int MaximumMagicka { get; set; }
    public int MaximumFatigueStored { get; set; }
    public int MaximumFatigueDisplay { get; set; }
}
