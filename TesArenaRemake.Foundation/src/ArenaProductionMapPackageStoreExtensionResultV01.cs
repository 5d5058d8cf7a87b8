using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Summary of one map package store extension, with base, added, replaced and final counts side by side.
/// Parameters are positional, so reordering them silently changes every positional construction and
/// deconstruction.
/// </summary>
public sealed record ArenaProductionMapPackageStoreExtensionResultV01(
    string Schema,
    string Result,
    string Mode,
    string CompilerId,
    string MapCompilerId,
    string PresentationProfile,
    string BaseCatalogSha256,
    string BaseFileManifestSha256,
    int BaseMapCount,
    int AddedMapCount,
    int ReplacedMapCount,
    int FinalMapCount,
    int BaseManifestedFileCount,
    int AddedManifestedFileCount,
    int ReplacedManifestedFileCount,
    int FinalManifestedFileCount,
    int FinalStoreFileCount,
    int BasePayloadHashReplayCount,
    int AddedArtifactHashReplayCount,
    long AddedPackageUncompressedBytes,
    long AddedPackageStoredBytes,
    long AddedManifestBytes,
    string CatalogSha256,
    string FileManifestSha256,
    bool DeterministicCompression,
    bool OutputHashReplay,
    string OutputRoot);
