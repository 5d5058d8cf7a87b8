/*
 * Holds the chosen walk and action sprite templates for a humanoid and turns each one into a file
 * name for a view; the bundle pairs the two selections with their resolved files.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The chosen body, weapon and shield files; each template holds "@" where the view number goes,
/// so "0@mnkwlk.cfa" gives "01mnkwlk.cfa" for view 1.
/// </summary>
public sealed record ArenaHumanoidPresentationSelectionV01(
    string ResolverId,
    int OriginalClassId,
    int FullClassCode,
    ArenaHumanoidBodyFamilyV01 BodyFamily,
    string BodyToken,
    int SexPrefix,
    string BodyTemplate,
    string? WeaponTemplate,
    string? ShieldTemplate,
    string AuthorityStatus,
    IReadOnlyList<string> SourceEvidence)
{
    public string ResolveBodyAsset(int view) => Fill(BodyTemplate, view);
    /// <summary>
    /// A missing template gives no overlay file at all for any view, not an empty name.
    /// </summary>
    public string? ResolveWeaponOverlayAsset(int view) => WeaponTemplate is null ? null : Fill(WeaponTemplate, view);
    public string? ResolveShieldOverlayAsset(int view) => ShieldTemplate is null ? null : Fill(ShieldTemplate, view);

    private static string Fill(string template, int view) => template.Replace("@", view.ToString());
}

public sealed record ArenaHumanoidPresentationBundleV01(
    string ResolverId,
    ArenaHumanoidPresentationSelectionV01 Walk,
    ArenaHumanoidPresentationSelectionV01 Action,
    ArenaHumanoidActionFamilyV01 EquippedAction,
    int OriginalWeaponId,
    IReadOnlyList<string> WalkBodyAssets,
    string ActionBodyAsset,
    string? ActionWeaponOverlayAsset,
    string? ActionShieldOverlayAsset,
    string AuthorityStatus,
    IReadOnlyList<string> SourceEvidence);
