/*
 * Produces the map package and manifest for one settlement interior instance by copying a template
 * interior's JSON and rewriting the template's identity strings into the target's. Describe checks
 * that a template and a target instance are compatible and builds the descriptor that every later
 * call needs. Materialize and both MaterializeMetadata overloads follow one path: validate the
 * descriptor, check the template's identity and primary source, rewrite the raw text, reject any
 * leftover template identity, reparse and check the result, and require that the text already be
 * in canonical form. They then return lowercase SHA-256 hashes, level IDs and sorted arrival
 * anchor IDs. The only shared state is two static readonly fields, and neither is changed after it
 * is initialized.
 */
using TesArenaRemake.Foundation.GameStart;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Holds no instance state, so concurrent calls share only the static encoding and the JSON
/// options.
/// </summary>
public static class ArenaSettlementInteriorPackageMaterializerV01
{
    /// <summary>
    /// ValidateDescriptor rejects any descriptor whose Schema is not this exact string, compared
    /// ordinally.
    /// </summary>
    public const string Schema = "ARENA_SETTLEMENT_INTERIOR_PACKAGE_MATERIALIZATION_V01";
    public const string MaterializationKind = "SETTLEMENT_INTERIOR_INSTANCE_V01";
    /// <summary>
    /// The template supplies only the identities to search for; every other field comes from the
    /// target. sourcePrimaryRecordId is not checked here, but Materialize and MaterializeMetadata
    /// check it through ValidateDescriptor.
    /// </summary>
    public static ArenaSettlementInteriorPackageMaterializationDescriptorV01 Describe(
        ArenaSettlementInteriorInstanceV01 template,
        ArenaSettlementInteriorInstanceV01 target,
        string sourcePrimaryRecordId)
    {
        // Runs before any field is read, so a null or mismatched instance throws before a
        // descriptor is built.
        ValidateCompatible(template, target);
        return new ArenaSettlementInteriorPackageMaterializationDescriptorV01(
            Schema,
            template.InteriorMapId,
            template.InteriorLocationId,
            template.ParentMapId,
            template.ParentLocationId,
            target.InteriorMapId,
            target.InteriorLocationId,
            target.ParentMapId,
            target.ParentLocationId,
            target.SourceMifName,
            target.SourceMifSha256,
            sourcePrimaryRecordId,
            target.StartingLevelIndex,
            target.EntryArrivalAnchorId,
            target.ReturnBinding.TransitionId,
            target.ReturnBinding.DestinationId);
    }

    /// <summary>
    /// Passes null for the parsed template objects, so the template identity check deserializes
    /// both JSON strings itself.
    /// </summary>
    public static ArenaSettlementInteriorMaterializedPayloadV01 Materialize(
        string templatePackageJson,
        string templateManifestJson,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        var artifacts = MaterializeArtifacts(
            templatePackageJson,
            templateManifestJson,
            null,
            null,
            descriptor);
        return new ArenaSettlementInteriorMaterializedPayloadV01(
            artifacts.PackageJson,
            artifacts.ManifestJson,
            artifacts.PackageSha256,
            artifacts.ManifestSha256,
            artifacts.LevelIds,
            artifacts.ArrivalAnchorIds);
    }

    /// <summary>
    /// The parsed template objects are used only for the template identity check. The rewrite still
    /// works on the JSON text, so the objects and the text have to describe the same template.
    /// </summary>
    public static ArenaSettlementInteriorMaterializationMetadataV01 MaterializeMetadata(
        string templatePackageJson,
        string templateManifestJson,
        ArenaNormalizedMapPackage templatePackage,
        ArenaMapPackageManifestV01 templateManifest,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        // The text is encoded here and decoded again in MaterializeMetadataArtifacts, so this
        // overload and the byte overload share one code path.
        byte[] preservedPackageUtf8 = Encoding.UTF8.GetBytes(templatePackageJson);
        byte[] preservedManifestUtf8 = Encoding.UTF8.GetBytes(templateManifestJson);
        var artifacts = MaterializeMetadataArtifacts(
            preservedPackageUtf8,
            preservedManifestUtf8,
            templatePackage,
            templateManifest,
            descriptor);
        return new ArenaSettlementInteriorMaterializationMetadataV01(
            artifacts.PackageSha256,
            artifacts.ManifestSha256,
            artifacts.LevelIds,
            artifacts.ArrivalAnchorIds);
    }

    /// <summary>
    /// Takes the UTF-8 bytes as stored. Only an empty array is rejected up front; bytes that are
    /// only whitespace fail later, during deserialization.
    /// </summary>
    public static ArenaSettlementInteriorMaterializationMetadataV01 MaterializeMetadata(
        byte[] templatePackageUtf8,
        byte[] templateManifestUtf8,
        ArenaNormalizedMapPackage templatePackage,
        ArenaMapPackageManifestV01 templateManifest,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        var artifacts = MaterializeMetadataArtifacts(
            templatePackageUtf8,
            templateManifestUtf8,
            templatePackage,
            templateManifest,
            descriptor);
        return new ArenaSettlementInteriorMaterializationMetadataV01(
            artifacts.PackageSha256,
            artifacts.ManifestSha256,
            artifacts.LevelIds,
            artifacts.ArrivalAnchorIds);
    }

    /// <summary>
    /// Returns the rewritten JSON together with its hashes. Every check throws instead of returning
    /// a partial result.
    /// </summary>
    private static MaterializationArtifacts MaterializeArtifacts(
        string templatePackageJson,
        string templateManifestJson,
        ArenaNormalizedMapPackage? templatePackage,
        ArenaMapPackageManifestV01? templateManifest,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        // Whitespace-only text is rejected here with ArgumentException, before the descriptor is
        // read.
        if (string.IsNullOrWhiteSpace(templatePackageJson) || string.IsNullOrWhiteSpace(templateManifestJson))
            throw new ArgumentException("Template package and manifest JSON are required.");
        // This must run before ReplaceIdentities: ordinal Replace throws on an empty search
        // string, and Contains on an empty string is always true.
        ValidateDescriptor(descriptor);
        var templatePackageValue = templatePackage ?? DeserializePackage(templatePackageJson);
        var templateManifestValue = templateManifest ?? DeserializeManifest(templateManifestJson);
        // The template must carry the descriptor's template map ID in both files and its location
        // ID in the manifest. Both files must also have exactly one PRIMARY_MAP source matching
        // the descriptor.
        if (!string.Equals(templatePackageValue.Identity.MapId, descriptor.TemplateMapId, StringComparison.Ordinal)
            || !string.Equals(templateManifestValue.MapId, descriptor.TemplateMapId, StringComparison.Ordinal)
            || !string.Equals(templateManifestValue.LocationId, descriptor.TemplateLocationId, StringComparison.Ordinal)
            || !HasExactPrimarySource(templatePackageValue.SourceRecords, descriptor)
            || !HasExactPrimarySource(templateManifestValue.SourceRecords, descriptor))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_SOURCE_IDENTITY_MISMATCH");

        // The replacement works on raw text, so every occurrence changes, including prefixed IDs
        // such as level and transition IDs, not only the identity fields.
        var packageJson = ReplaceIdentities(templatePackageJson, descriptor);
        var manifestJson = ReplaceIdentities(templateManifestJson, descriptor);
        RequireNoStaleTemplateIdentity(packageJson, manifestJson, descriptor);
        // The text is parsed again after rewriting so that ValidateMaterialized checks the objects
        // the output text actually produces.
        var package = DeserializePackage(packageJson);
        var manifest = DeserializeManifest(manifestJson);
        ValidateMaterialized(package, manifest, descriptor);

        // The rewritten text must equal its own canonical serialization, so the returned hashes
        // match what the canonical serializers would produce from the same objects. A template
        // that is not already canonical fails here.
        var canonicalPackageJson = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        var canonicalManifestJson = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(manifest);
        if (!string.Equals(canonicalPackageJson, packageJson, StringComparison.Ordinal)
            || !string.Equals(canonicalManifestJson, manifestJson, StringComparison.Ordinal))
        {
            // Both the package and the manifest are described even when only one differs. A
            // matching pair reports equal lengths, the full length as the first difference, and
            // EOF for both codes.
            throw new InvalidDataException(
                "SETTLEMENT_INTERIOR_MATERIALIZATION_NOT_CANONICAL:"
                + DescribeCanonicalMismatch("PACKAGE", packageJson, canonicalPackageJson) + ":"
                + DescribeCanonicalMismatch("MANIFEST", manifestJson, canonicalManifestJson));
        }

        // Hashes cover the UTF-8 bytes of the rewritten text. Level IDs keep package order. Anchor
        // IDs are sorted ordinally, so their order does not depend on the template's order.
        return new MaterializationArtifacts(
            packageJson,
            manifestJson,
            Hashing.Sha256Hex(Encoding.UTF8.GetBytes(packageJson)).ToLowerInvariant(),
            Hashing.Sha256Hex(Encoding.UTF8.GetBytes(manifestJson)).ToLowerInvariant(),
            package.Levels.Select(value => value.LevelId).ToArray(),
            package.PlayerStartAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Runs the same checks as MaterializeArtifacts from UTF-8 bytes but returns only the hashes
    /// and ID lists, not the JSON.
    /// </summary>
    private static MaterializationMetadataArtifacts MaterializeMetadataArtifacts(
        byte[] templatePackageUtf8,
        byte[] templateManifestUtf8,
        ArenaNormalizedMapPackage? templatePackage,
        ArenaMapPackageManifestV01? templateManifest,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        if (templatePackageUtf8.Length == 0 || templateManifestUtf8.Length == 0)
            throw new ArgumentException("Template package and manifest JSON are required.");
        ValidateDescriptor(descriptor);

        // StrictUtf8 is Encoding.UTF8, so the decoded string is what the rewrite, the canonical
        // comparison and the hashes all work on.
        string templatePackageJson = StrictUtf8.GetString(templatePackageUtf8);
        string templateManifestJson = StrictUtf8.GetString(templateManifestUtf8);
        var templatePackageValue = templatePackage ?? DeserializePackage(templatePackageJson);
        var templateManifestValue = templateManifest ?? DeserializeManifest(templateManifestJson);
        if (!string.Equals(templatePackageValue.Identity.MapId, descriptor.TemplateMapId, StringComparison.Ordinal)
            || !string.Equals(templateManifestValue.MapId, descriptor.TemplateMapId, StringComparison.Ordinal)
            || !string.Equals(templateManifestValue.LocationId, descriptor.TemplateLocationId, StringComparison.Ordinal)
            || !HasExactPrimarySource(templatePackageValue.SourceRecords, descriptor)
            || !HasExactPrimarySource(templateManifestValue.SourceRecords, descriptor))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_SOURCE_IDENTITY_MISMATCH");

        var packageJson = ReplaceIdentities(templatePackageJson, descriptor);
        var manifestJson = ReplaceIdentities(templateManifestJson, descriptor);
        RequireNoStaleTemplateIdentity(packageJson, manifestJson, descriptor);
        var package = DeserializePackage(packageJson);
        var manifest = DeserializeManifest(manifestJson);
        ValidateMaterialized(package, manifest, descriptor);
        var canonicalPackageJson = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        var canonicalManifestJson = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(manifest);
        if (!string.Equals(canonicalPackageJson, packageJson, StringComparison.Ordinal)
            || !string.Equals(canonicalManifestJson, manifestJson, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "SETTLEMENT_INTERIOR_MATERIALIZATION_NOT_CANONICAL:"
                + DescribeCanonicalMismatch("PACKAGE", packageJson, canonicalPackageJson) + ":"
                + DescribeCanonicalMismatch("MANIFEST", manifestJson, canonicalManifestJson));
        }

        return new MaterializationMetadataArtifacts(
            Hashing.Sha256Hex(Encoding.UTF8.GetBytes(packageJson)).ToLowerInvariant(),
            Hashing.Sha256Hex(Encoding.UTF8.GetBytes(manifestJson)).ToLowerInvariant(),
            package.Levels.Select(value => value.LevelId).ToArray(),
            package.PlayerStartAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Builds a diagnostic from the first UTF-16 unit where the two strings differ, plus both
    /// lengths and both hashes. Example: input "ab" and canonical "abc" give a shared length of 2
    /// and a first difference of 2, so the input code is EOF and the canonical code is 0063.
    /// </summary>
    private static string DescribeCanonicalMismatch(
        string label,
        string input,
        string canonical)
    {
        // Scanning stops at the shorter length. If one string is a prefix of the other, the first
        // difference is that shorter length.
        int sharedLength = Math.Min(input.Length, canonical.Length);
        int firstDifference = 0;
        while (firstDifference < sharedLength && input[firstDifference] == canonical[firstDifference])
            firstDifference++;
        // A four-digit uppercase hex UTF-16 code, or EOF when the string ends at the first
        // difference.
        string inputCode = firstDifference < input.Length
            ? ((int)input[firstDifference]).ToString("X4")
            : "EOF";
        string canonicalCode = firstDifference < canonical.Length
            ? ((int)canonical[firstDifference]).ToString("X4")
            : "EOF";
        string inputHash = Hashing.Sha256Hex(Encoding.UTF8.GetBytes(input)).ToLowerInvariant();
        string canonicalHash = Hashing.Sha256Hex(Encoding.UTF8.GetBytes(canonical)).ToLowerInvariant();
        return
            $"{label}_INPUT_LENGTH={input.Length};"
            + $"{label}_CANONICAL_LENGTH={canonical.Length};"
            + $"{label}_FIRST_DIFFERENCE={firstDifference};"
            + $"{label}_INPUT_CODE={inputCode};"
            + $"{label}_CANONICAL_CODE={canonicalCode};"
            + $"{label}_INPUT_SHA256={inputHash};"
            + $"{label}_CANONICAL_SHA256={canonicalHash}";
    }

    /// <summary>
    /// Pairs whose template and target are equal are skipped. The longer template strings are
    /// replaced first: with template map "town:inn" and template parent "town", replacing "town"
    /// first would turn "town:inn" into the parent's target plus ":inn" instead of the target map
    /// ID.
    /// </summary>
    private static string ReplaceIdentities(
        string value,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        (string Template, string Target)[] pairs =
        [
            (descriptor.TemplateMapId, descriptor.TargetMapId),
            (descriptor.TemplateLocationId, descriptor.TargetLocationId),
            (descriptor.TemplateParentMapId, descriptor.TargetParentMapId),
            (descriptor.TemplateParentLocationId, descriptor.TargetParentLocationId),
        ];
        string replaced = value;
        // OrderByDescending is stable, so templates of equal length are replaced in the array's
        // order. Each replacement runs on the result of the previous one.
        foreach (var pair in pairs.Where(pair => !string.Equals(pair.Template, pair.Target, StringComparison.Ordinal))
                     .OrderByDescending(pair => pair.Template.Length))
            replaced = replaced.Replace(pair.Template, pair.Target, StringComparison.Ordinal);
        return replaced;
    }

    /// <summary>
    /// After the rewrite, any changed template identity still present in either text is an error.
    /// This includes a target value that itself contains another pair's template string.
    /// </summary>
    private static void RequireNoStaleTemplateIdentity(
        string packageJson,
        string manifestJson,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        (string Template, string Target)[] pairs =
        [
            (descriptor.TemplateMapId, descriptor.TargetMapId),
            (descriptor.TemplateLocationId, descriptor.TargetLocationId),
            (descriptor.TemplateParentMapId, descriptor.TargetParentMapId),
            (descriptor.TemplateParentLocationId, descriptor.TargetParentLocationId),
        ];
        // Only the first stale identity, in pair order, is named in the exception.
        string? staleIdentity = pairs
            .Where(pair => !string.Equals(pair.Template, pair.Target, StringComparison.Ordinal))
            .Select(pair => pair.Template)
            .FirstOrDefault(value => packageJson.Contains(value, StringComparison.Ordinal)
                || manifestJson.Contains(value, StringComparison.Ordinal));
        if (staleIdentity is not null)
            throw new InvalidDataException("SETTLEMENT_INTERIOR_STALE_TEMPLATE_IDENTITY:" + staleIdentity);
    }

    /// <summary>
    /// Checks the reparsed package against the target: the map IDs, the manifest location, the
    /// starting level index, the ":L" prefix on every level ID, and the presence of the entry
    /// arrival anchor.
    /// </summary>
    private static void ValidateMaterialized(
        ArenaNormalizedMapPackage package,
        ArenaMapPackageManifestV01 manifest,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        // Single throws InvalidOperationException, not InvalidDataException, when zero or several
        // levels are marked as the starting level.
        if (!string.Equals(package.Identity.MapId, descriptor.TargetMapId, StringComparison.Ordinal)
            || !string.Equals(manifest.MapId, descriptor.TargetMapId, StringComparison.Ordinal)
            || !string.Equals(manifest.LocationId, descriptor.TargetLocationId, StringComparison.Ordinal)
            || package.Levels.Single(value => value.IsStartingLevel).LevelIndex != descriptor.StartingLevelIndex
            || package.Levels.Any(value => !value.LevelId.StartsWith(descriptor.TargetMapId + ":L", StringComparison.Ordinal))
            || !package.PlayerStartAnchors.Any(value => string.Equals(
                value.AnchorId, descriptor.TargetEntryArrivalAnchorId, StringComparison.Ordinal)))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_PACKAGE_IDENTITY_MISMATCH");

        // Exactly one INTERIOR_EXIT transition is allowed. Several make SingleOrDefault throw
        // InvalidOperationException, and none gives the RETURN_MISSING error.
        var transition = package.LevelTransitions.SingleOrDefault(value =>
            string.Equals(value.Kind, "INTERIOR_EXIT", StringComparison.Ordinal))
            ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_RETURN_MISSING");
        // The exit must match the descriptor's return ID and destination and use CONTACT_INTERACT.
        // Every transition ID, in both the package and the manifest, must carry the target map
        // prefix.
        if (!string.Equals(transition.TransitionId, descriptor.TargetReturnTransitionId, StringComparison.Ordinal)
            || !string.Equals(transition.DestinationId, descriptor.TargetReturnDestinationId, StringComparison.Ordinal)
            || !string.Equals(transition.ActivationPolicy, "CONTACT_INTERACT", StringComparison.Ordinal)
            || package.LevelTransitions.Any(value => !value.TransitionId.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal))
            || manifest.TransitionIds.Any(value => !value.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal)))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZED_RETURN_IDENTITY_MISMATCH");
    }

    /// <summary>
    /// The template and the target must come from the same source MIF and hash, share the starting
    /// level and the return position, and both use CONTACT_INTERACT. Only their identities may
    /// differ.
    /// </summary>
    private static void ValidateCompatible(
        ArenaSettlementInteriorInstanceV01 template,
        ArenaSettlementInteriorInstanceV01 target)
    {
        // Thrown without a parameter name, so the message does not say which argument was null.
        if (template is null || target is null) throw new ArgumentNullException();
        // The MIF name and the return asset ID are compared without regard to case. The MIF hash
        // is compared ordinally, so its letter case must match too.
        if (!string.Equals(template.SourceMifName, target.SourceMifName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(template.SourceMifSha256, target.SourceMifSha256, StringComparison.Ordinal)
            || template.StartingLevelIndex != target.StartingLevelIndex
            || template.ReturnBinding.LevelIndex != target.ReturnBinding.LevelIndex
            || template.ReturnBinding.X != target.ReturnBinding.X
            || template.ReturnBinding.Y != target.ReturnBinding.Y
            || !string.Equals(template.ReturnBinding.SourceAssetId, target.ReturnBinding.SourceAssetId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(template.ReturnBinding.ActivationMode, "CONTACT_INTERACT", StringComparison.Ordinal)
            || !string.Equals(target.ReturnBinding.ActivationMode, "CONTACT_INTERACT", StringComparison.Ordinal))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_INSTANCE_INCOMPATIBLE");
    }

    /// <summary>
    /// Every identity must be non-blank for ReplaceIdentities and RequireNoStaleTemplateIdentity.
    /// The hash is checked only for being 64 characters long. The anchor and return transition IDs
    /// must start with the target map ID followed by ':'.
    /// </summary>
    private static void ValidateDescriptor(
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
    {
        // The null check comes first, and the short-circuit || keeps a null descriptor from being
        // read.
        if (descriptor is null
            || !string.Equals(descriptor.Schema, Schema, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(descriptor.TemplateMapId)
            || string.IsNullOrWhiteSpace(descriptor.TemplateLocationId)
            || string.IsNullOrWhiteSpace(descriptor.TemplateParentMapId)
            || string.IsNullOrWhiteSpace(descriptor.TemplateParentLocationId)
            || string.IsNullOrWhiteSpace(descriptor.TargetMapId)
            || string.IsNullOrWhiteSpace(descriptor.TargetLocationId)
            || string.IsNullOrWhiteSpace(descriptor.TargetParentMapId)
            || string.IsNullOrWhiteSpace(descriptor.TargetParentLocationId)
            || string.IsNullOrWhiteSpace(descriptor.SourceMifName)
            || !IsExactPrimarySourceId(descriptor.SourcePrimaryRecordId, descriptor.SourceMifName)
            || descriptor.SourceMifSha256.Length != 64
            || descriptor.StartingLevelIndex < 0
            || !descriptor.TargetEntryArrivalAnchorId.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal)
            || !descriptor.TargetReturnTransitionId.StartsWith(descriptor.TargetMapId + ":", StringComparison.Ordinal))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZATION_DESCRIPTOR_INVALID");
        // The return destination string is parsed, and the result must name the target's parent
        // map and the target interior map.
        var returnDestination = ArenaMapTransitionDestinationRuntimeV01.ParseRuntimeReturn(
            descriptor.TargetReturnDestinationId);
        if (!string.Equals(returnDestination.ParentMapId, descriptor.TargetParentMapId, StringComparison.Ordinal)
            || !string.Equals(
                returnDestination.InteriorMapId,
                descriptor.TargetMapId,
                StringComparison.Ordinal))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_MATERIALIZATION_RETURN_INVALID");
    }

    /// <summary>
    /// Exactly one record may have the PRIMARY_MAP role, and that record must match the
    /// descriptor's source ID, ignoring case, and its hash exactly. Two PRIMARY_MAP records fail
    /// even if one of them matches.
    /// </summary>
    private static bool HasExactPrimarySource(
        IReadOnlyList<ArenaNormalizedSourceRecord> sourceRecords,
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 descriptor)
            => sourceRecords.Count(value => string.Equals(value.Role, "PRIMARY_MAP", StringComparison.Ordinal)) == 1
               && sourceRecords.Any(value => string.Equals(value.Role, "PRIMARY_MAP", StringComparison.Ordinal)
                   && string.Equals(value.SourceId, descriptor.SourcePrimaryRecordId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(value.Sha256, descriptor.SourceMifSha256, StringComparison.Ordinal));

    /// <summary>
    /// Two ID forms are accepted, both ignoring case. For a MIF named X.MIF they are
    /// "ARENA_ORIGINAL/GLOBAL.BSA#X.MIF" and "ARENA_ORIGINAL/X.MIF".
    /// </summary>
    private static bool IsExactPrimarySourceId(string value, string sourceMifName)
        => string.Equals(value, "ARENA_ORIGINAL/GLOBAL.BSA#" + sourceMifName, StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "ARENA_ORIGINAL/" + sourceMifName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Encoding.UTF8 replaces malformed byte sequences with U+FFFD instead of throwing, so such
    /// bytes reach the JSON parser as text.
    /// </summary>
    private static readonly Encoding StrictUtf8 = Encoding.UTF8;

    /// <summary>
    /// A JSON literal null deserializes to null and throws here. The message names the template
    /// even when the text being parsed is the rewritten output.
    /// </summary>
    private static ArenaNormalizedMapPackage DeserializePackage(string value)
        => JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(value, ReadOptions)
           ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_PACKAGE_NULL");

    private static ArenaMapPackageManifestV01 DeserializeManifest(string value)
        => JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(value, ReadOptions)
           ?? throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_MANIFEST_NULL");

    /// <summary>
    /// Shared by both deserializers. Property names are mapped from snake_case, and matching
    /// ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// These carry results between the private workers and the public result types. The metadata
    /// variant leaves out the JSON text.
    /// </summary>
    private sealed record MaterializationArtifacts(
        string PackageJson,
        string ManifestJson,
        string PackageSha256,
        string ManifestSha256,
        string[] LevelIds,
        string[] ArrivalAnchorIds);

    private sealed record MaterializationMetadataArtifacts(
        string PackageSha256,
        string ManifestSha256,
        string[] LevelIds,
        string[] ArrivalAnchorIds);
}
