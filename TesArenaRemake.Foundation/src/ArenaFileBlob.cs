namespace TesArenaRemake.Foundation;

/// <summary>
/// The bytes of one source file, from a loose file ("loose") or from GLOBAL.BSA ("GLOBAL.BSA");
/// the archive fields are null for loose and composed files.
/// </summary>
public sealed record ArenaFileBlob(
    string RelativePath,
    string Source,
    byte[] Bytes,
    long? ArchiveOffset = null,
    bool? Compressed = null,
    int? ArchiveRecordIndex = null)
{
    public FileMetadata ToMetadata() =>
        new(RelativePath, Source, true, Bytes.LongLength, Hashing.Sha256Hex(Bytes), ArchiveOffset, Compressed);
}

public sealed record FileMetadata(
    string RelativePath,
    string Source,
    bool Exists,
    long Length,
    string? Sha256,
    long? ArchiveOffset,
    bool? Compressed)
{
    public static FileMetadata Missing(string relativePath) => new(relativePath, "missing", false, 0, null, null, null);
}

public sealed record BsaMetadata(
    string Filename,
    long Length,
    string Sha256,
    int EntryCount,
    int InfEntryCount,
    long FooterStart,
    long ParsedPayloadEnd,
    bool FooterMatchesPayloadEnd);

public sealed record ArenaBsaEntryMetadata(
    string Name,
    int Index,
    long Offset,
    int Length,
    bool Compressed);
