/*
 * Rebuilds the global RPG state's gold and item list from the runtime inventory, using the catalog
 * for each item's definition data. Destination items are matched by instance id and updated in
 * place, so fields this projection does not set keep their values. Entries absent from the source
 * inventory are dropped. Private helpers parse string-encoded quality, artifact and magic-effect
 * identifiers into compact numeric fields, and numeric values are clamped or checked to fit their
 * narrower types.
 */
namespace TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;

public static class ArenaItemRpgProjectionV01
{
    public static void Project(ArenaItemRuntimeStateV01 source, ArenaItemCatalogV01 catalog, ArenaGlobalRpgStateV01 destination)
    {
        // Negative gold is rejected here, so the checked cast below cannot overflow.
        if (source.Inventory.Gold < 0) throw new InvalidOperationException("NEGATIVE_GOLD_STATE");
        destination.Gold = checked((uint)source.Inventory.Gold);
        // Duplicate stable ids in the destination make ToDictionary throw; the map lets each
        // source item reuse its prior state object.
        var existingItems = destination.Items.ToDictionary(static value => value.StableInstanceId, StringComparer.Ordinal);
        destination.Items = [.. source.Inventory.Items.Select(item =>
        {
            var definition = catalog.Require(item.ItemDefinitionId);
            existingItems.TryGetValue(item.ItemInstanceId, out var prior);
            var projected = prior ?? new ArenaRpgItemStateV01();
            projected.StableInstanceId = item.ItemInstanceId;
            projected.ItemId = item.ItemDefinitionId;
            // A missing condition counts as 0 and larger values saturate, e.g. 70000 becomes
            // 65535, so the checked cast never throws.
            projected.CurrentCondition = checked((ushort)Math.Clamp(item.CurrentCondition ?? 0, 0, ushort.MaxValue));
            projected.MaximumCondition = checked((ushort)Math.Clamp(item.MaximumCondition ?? 0, 0, ushort.MaxValue));
            projected.ExplicitQualityId = QualityId(item.QualityId);
            projected.Charges = checked((ushort)Math.Clamp(item.CurrentCharges ?? 0, 0, ushort.MaxValue));
            projected.ArtifactId = ParseArtifactId(item.ArtifactId);
            projected.Equipped = source.Equipment.IsEquipped(item.ItemInstanceId);
            projected.Identified = item.Identified;
            projected.OriginalCategory = (ArenaRpgItemCategoryV01)Math.Clamp(definition.OriginalCategory, 0, 3);
            // Checked cast: an original id outside 0 to 255 throws and aborts the whole
            // projection.
            projected.OriginalTypeId = checked((byte)definition.OriginalItemId);
            projected.Hands = checked((byte)Math.Max(1, definition.Hands));
            ApplyMagicIdentity(item.MagicEffectId, projected);
            projected.ArmorRegion = definition.Family == ArenaItemFamilyV01.Armor && definition.OriginalItemId is >= 0 and < 7
                ? definition.OriginalItemId
                : -1;
            projected.ShieldType = definition.Family == ArenaItemFamilyV01.Shield ? checked((byte)definition.OriginalItemId) : null;
            projected.ArmorContribution = definition.Family switch
            {
                ArenaItemFamilyV01.Armor => ArenaEquipmentRuntimeV01.BaseArmorContribution(definition.OriginalItemId, definition.Material, false),
                ArenaItemFamilyV01.Shield => ArenaEquipmentRuntimeV01.BaseArmorContribution(definition.OriginalItemId, definition.Material, true),
                _ => 0
            };
            // An unrecognised material keeps the prior subtype, or the default for a new item.
            projected.ArmorSubtype = definition.Material.ToUpperInvariant() switch
            {
                "PLATE" => (byte)0,
                "CHAIN" => 1,
                "LEATHER" => 2,
                _ => projected.ArmorSubtype
            };
            return projected;
        })];
        // Artifact strings that fail to parse are skipped rather than failing the projection.
        destination.ArtifactIdentities = [..source.ArtifactIdentities.Select(ParseArtifactId).Where(static value => value is not null).Select(static value => value!.Value)];
    }

    /// <summary>
    /// Matching ignores case; an unknown material name gives null.
    /// </summary>
    private static byte? QualityId(string value) => value.ToUpperInvariant() switch
    {
        "IRON" => 0, "STEEL" => 1, "SILVER" => 2, "ELVEN" => 3, "DWARVEN" => 4,
        "MITHRIL" => 5, "ADAMANTIUM" => 6, "EBONY" => 7, _ => null
    };

    /// <summary>
    /// Requires a 0x prefix followed by a hex byte, e.g. "0x1F" gives 31 while "1F" or "0x100" give
    /// null.
    /// </summary>
    private static byte? ParseArtifactId(string value) => value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        && byte.TryParse(value[2..], System.Globalization.NumberStyles.HexNumber, null, out var parsed) ? parsed : null;

    private static void ApplyMagicIdentity(string value, ArenaRpgItemStateV01 projected)
    {
        // Clearing first stops stale effect data from surviving on a reused item.
        projected.ExplicitMagicEffectId = null;
        projected.MagicEffectFamily = null;
        projected.MagicEffectRowIndex = null;
        if (string.IsNullOrWhiteSpace(value)) return;
        // Example: "SOURCE-MAGIC-FAMILY-FIRE-ROW-3-EFFECT-12" yields effect 12 here, then family
        // FIRE and row 3 below.
        var effectMarker = value.LastIndexOf("-EFFECT-", StringComparison.OrdinalIgnoreCase);
        var effectText = effectMarker >= 0
            ? value[(effectMarker + 8)..]
            : value.StartsWith("SOURCE-EFFECT-", StringComparison.OrdinalIgnoreCase)
                ? value["SOURCE-EFFECT-".Length..]
                : "";
        // Values outside 0 to 255 leave the explicit effect id null.
        if (int.TryParse(effectText, out var explicitEffectId) && explicitEffectId is >= 0 and <= 255)
            projected.ExplicitMagicEffectId = explicitEffectId;
        var family = value.IndexOf("SOURCE-MAGIC-FAMILY-", StringComparison.OrdinalIgnoreCase);
        var row = value.IndexOf("-ROW-", StringComparison.OrdinalIgnoreCase);
        if (family >= 0 && row > family)
        {
            projected.MagicEffectFamily = value[(family + "SOURCE-MAGIC-FAMILY-".Length)..row];
            var rowStart = row + "-ROW-".Length;
            var rowEnd = value.IndexOf('-', rowStart);
            var rowText = rowEnd >= 0 ? value[rowStart..rowEnd] : value[rowStart..];
            if (byte.TryParse(rowText, out var parsedRow)) projected.MagicEffectRowIndex = parsedRow;
            return;
        }
        // Only reached when no family-and-row pattern was found.
        if (value.StartsWith("SOURCE-CONSTANT-EFFECT-", StringComparison.OrdinalIgnoreCase)
            && byte.TryParse(value["SOURCE-CONSTANT-EFFECT-".Length..], out var constant))
        {
            projected.MagicEffectFamily = "CONSTANT";
            projected.MagicEffectRowIndex = constant;
        }
    }
}
