/*
 * Walks the LEVL blocks of a MIF byte buffer in two independent passes. One class decompresses
 * each FLOR, MAP1 and MAP2 layer into a flat array of 16-bit words and sizes it through the
 * dimension resolver. Another collects fixed-size LOCK, TARG and TRIG records. Both start at the
 * word at byte 4 plus 6 and read each tag as a 4-byte ASCII name, a 16-bit size and a payload.
 * Both stop at the first non-LEVL block or truncated tag, and level indexes count LEVL blocks in
 * file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Decodes MIF layers into voxel-addressable grids.
/// This module exposes structural words only; it does not name or use
/// content-specific enemies, treasure, doors, or gameplay semantics.
/// </summary>
public static class MifLayerGridExtractor
{
    /// <summary>
    /// Tags whose payload is a compressed layer; compared ordinally, so matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> LayerTags = new(StringComparer.Ordinal) { "FLOR", "MAP1", "MAP2" };

    /// <summary>
    /// Returns one entry per layer tag in file order; a level with no layer tags adds nothing but
    /// still advances the level index.
    /// </summary>
    public static IReadOnlyList<MifLayerGridMetadata> Extract(ReadOnlySpan<byte> bytes)
    {
        var declaredLevels = Endian.U16(bytes, 4);
        var headerWidth = Endian.U16(bytes, 27);
        var headerHeight = Endian.U16(bytes, 29);
        var layers = new List<MifLayerGridMetadata>();
        // The first LEVL block is found from the word at byte 4; for example a value of 25 puts it
        // at offset 31.
        var offset = declaredLevels + 6;
        var levelIndex = 0;
        while (offset < bytes.Length)
        {
            if (offset + 6 > bytes.Length || ReadTag(bytes, offset) != "LEVL")
            {
                break;
            }
            var declaredSize = Endian.U16(bytes, offset + 4);
            var contentStart = offset + 6;
            var contentEnd = contentStart + declaredSize;
            while (contentStart < contentEnd)
            {
                if (contentStart + 6 > bytes.Length)
                {
                    break;
                }
                var tag = ReadTag(bytes, contentStart);
                if (LayerTags.Contains(tag))
                {
                    // The size word counts the 2-byte uncompressed length that follows it, so data
                    // begins at +8 and is compressedSize - 2 bytes long; a size of 500 gives a
                    // 498-byte slice.
                    var compressedSize = Endian.U16(bytes, contentStart + 4);
                    var uncompressedSize = Endian.U16(bytes, contentStart + 6);
                    var decoded = Type08Decompressor.Decode(bytes.Slice(contentStart + 8, compressedSize - 2), uncompressedSize);
                    // An odd decoded length drops its last byte, since only whole words are kept.
                    var words = decoded.Length / 2;
                    var values = new int[words];
                    for (var index = 0; index < words; index++)
                    {
                        values[index] = Endian.U16(decoded, index * 2);
                    }

                    // Resolve throws InvalidDataException when the count fits neither case, which
                    // aborts the whole extraction.
                    var (width, height) = MifLayerDimensionResolver.Resolve(headerWidth, headerHeight, levelIndex, words);
                    layers.Add(new MifLayerGridMetadata(
                        levelIndex,
                        tag,
                        width,
                        height,
                        words,
                        Hashing.Sha256Hex(decoded),
                        values));
                    // Skips the tag, the size word and the compressedSize bytes, which already
                    // include the uncompressed-length word.
                    contentStart += compressedSize + 6;
                }
                else
                {
                    var size = Endian.U16(bytes, contentStart + 4);
                    contentStart += size + 6;
                }
            }

            // Same as offset = contentStart: the next LEVL is sought where the last tag ended,
            // which lies past contentEnd if the final tag overruns the declared size.
            offset += contentStart - offset;
            levelIndex++;
        }

        return layers;
    }

    private static string ReadTag(ReadOnlySpan<byte> bytes, int offset)
        => System.Text.Encoding.ASCII.GetString(bytes.Slice(offset, 4));
}

/// <summary>
/// Applies the source-authorized dimensions for decoded MIF layer records.
/// Level 0 uses the 64x64 header metadata. Every other level has the 100x100
/// fixed layer container, independent of its true-cell playable extents.
/// </summary>
public static class MifLayerDimensionResolver
{
    private const int SourceMixedLevelDimension = 100;
    private const int SourceMixedLevelWordCount = 10000;

    /// <summary>
    /// The header size wins whenever the word count equals width times height; only levels after 0
    /// may fall back to 100x100, and only with exactly 10000 words. Header 64x64 with 4096 words
    /// gives 64x64, level 2 with 10000 gives 100x100, level 0 with 10000 throws.
    /// </summary>
    public static (int Width, int Height) Resolve(int headerWidth, int headerHeight, int levelIndex, int wordCount)
    {
        if (headerWidth <= 0 || headerHeight <= 0)
        {
            throw new InvalidDataException($"Invalid MIF header dimensions {headerWidth}x{headerHeight}.");
        }

        // checked makes a product beyond int range throw OverflowException instead of wrapping.
        if (wordCount == checked(headerWidth * headerHeight))
        {
            return (headerWidth, headerHeight);
        }

        if (levelIndex > 0 && wordCount == SourceMixedLevelWordCount)
        {
            return (SourceMixedLevelDimension, SourceMixedLevelDimension);
        }

        throw new InvalidDataException(
            $"No source-authorized MIF layer dimensions for level {levelIndex}: " +
            $"header {headerWidth}x{headerHeight}, decoded words {wordCount}.");
    }
}

/// <summary>
/// Extracts lock, target, and trigger sub-records with no content-specific
/// enemy or item semantics.  These records are structural map metadata and
/// must remain reversible and tool-derived from the current content profile.
/// </summary>
public static class MifInteractionExtractor
{
    /// <summary>
    /// Adds one entry per LEVL block, even when its lists are empty, so list position equals level
    /// index.
    /// </summary>
    public static IReadOnlyList<MifInteractionMetadata> Extract(ReadOnlySpan<byte> bytes)
    {
        var declaredLevels = Endian.U16(bytes, 4);
        var result = new List<MifInteractionMetadata>();
        var offset = declaredLevels + 6;
        var levelIndex = 0;
        while (offset < bytes.Length)
        {
            if (offset + 6 > bytes.Length || ReadTag(bytes, offset) != "LEVL")
            {
                break;
            }
            var declaredSize = Endian.U16(bytes, offset + 4);
            var contentStart = offset + 6;
            var contentEnd = contentStart + declaredSize;
            var locks = new List<MifLockRecordMetadata>();
            var targets = new List<MifTargetRecordMetadata>();
            var triggers = new List<MifTriggerRecordMetadata>();
            while (contentStart < contentEnd)
            {
                if (contentStart + 6 > bytes.Length)
                {
                    break;
                }
                var tag = ReadTag(bytes, contentStart);
                var size = Endian.U16(bytes, contentStart + 4);
                var data = contentStart + 6;
                if (tag == "LOCK")
                {
                    // Only whole records are read; a LOCK size of 7 yields two 3-byte records and
                    // drops one byte.
                    for (var cursor = 0; cursor + 2 < size; cursor += 3)
                    {
                        locks.Add(new MifLockRecordMetadata(bytes[data + cursor], bytes[data + cursor + 1], bytes[data + cursor + 2]));
                    }
                }
                else if (tag == "TARG")
                {
                    for (var cursor = 0; cursor + 1 < size; cursor += 2)
                    {
                        targets.Add(new MifTargetRecordMetadata(bytes[data + cursor], bytes[data + cursor + 1]));
                    }
                }
                else if (tag == "TRIG")
                {
                    // The last two bytes of each trigger are reinterpreted as signed, so 0xFF
                    // becomes -1.
                    for (var cursor = 0; cursor + 3 < size; cursor += 4)
                    {
                        triggers.Add(new MifTriggerRecordMetadata(
                            bytes[data + cursor],
                            bytes[data + cursor + 1],
                            unchecked((sbyte)bytes[data + cursor + 2]),
                            unchecked((sbyte)bytes[data + cursor + 3])));
                    }
                }

                // Every tag, known or not, is skipped by its declared size plus the 6-byte tag
                // header.
                contentStart += size + 6;
            }
            result.Add(new MifInteractionMetadata(levelIndex, locks, triggers) { Targets = targets });
            offset += contentStart - offset;
            levelIndex++;
        }

        return result;
    }

    private static string ReadTag(ReadOnlySpan<byte> bytes, int offset)
        => System.Text.Encoding.ASCII.GetString(bytes.Slice(offset, 4));
}
