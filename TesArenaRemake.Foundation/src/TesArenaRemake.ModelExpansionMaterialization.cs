/*
 * Declares three positional records that only carry data: a descriptor pairing template and target
 * map, location and parent ids with a source MIF name, its digest and a starting level index; a
 * payload holding package and manifest JSON text with their digests and id lists; and metadata
 * holding the digests and lists without the JSON.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaSettlementInteriorPackageMaterializationDescriptorV01(
        string Schema,
        string TemplateMapId,
        string TemplateLocationId,
        string TemplateParentMapId,
        string TemplateParentLocationId,
        string TargetMapId,
        string TargetLocationId,
        string TargetParentMapId,
        string TargetParentLocationId,
        string SourceMifName,
        string SourceMifSha256,
        string SourcePrimaryRecordId,
        int StartingLevelIndex,
        string TargetEntryArrivalAnchorId,
        string TargetReturnTransitionId,
        string TargetReturnDestinationId);

    public sealed record ArenaSettlementInteriorMaterializedPayloadV01(
        string PackageJson,
        string ManifestJson,
        string PackageSha256,
        string ManifestSha256,
        IReadOnlyList<string> LevelIds,
        IReadOnlyList<string> ArrivalAnchorIds);

    /// <summary>
    /// Its four members match the payload's last four in name, type and order.
    /// </summary>
    public sealed record ArenaSettlementInteriorMaterializationMetadataV01(
        string PackageSha256,
        string ManifestSha256,
        IReadOnlyList<string> LevelIds,
        IReadOnlyList<string> ArrivalAnchorIds);

}
