/*
 * Parses a MIF buffer into descriptive metadata: header fields and four start points, then each
 * LEVL block as a list of tag records, with per-tag counts across the file. Layer tags are
 * decompressed and summarized by word statistics and by a class name chosen from each word's bits,
 * while other tags record only sizes, text lengths or record counts. A missing LEVL tag or a
 * truncated tag is appended to an issues list and ends the walk, so those cases return a partial
 * result rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Deterministic ARENA MAPn.MIF parser for extracted content. It records
/// structural data and class counts only; raw geometry and original content
/// bytes remain outside tracked canonical metadata.
/// </summary>
public static class MifParser
{
    private static readonly HashSet<string> LayerTags =
        new(StringComparer.Ordinal) { "FLOR", "MAP1", "MAP2" };

    /// <summary>
    /// Header layout as read here: a 4-byte tag, a word at 4, bytes 6 and 7, four x words from 8
    /// and four y words from 16, bytes 24 to 26, and width and height words at 27 and 29.
    /// </summary>
    public static MifMetadata Parse(string filename, ReadOnlySpan<byte> bytes)
    {
        var issues = new List<string>();
        var firstTag = ReadTag(bytes, 0);
        var numberOfLevels = Endian.U16(bytes, 4);
        var startPoints = new List<MifStartPointMetadata>();
        for (var index = 0; index < 4; index++)
        {
            var xUnits = Endian.U16(bytes, 8 + index * 2);
            var yUnits = Endian.U16(bytes, 16 + index * 2);
            // Rounding to six decimals fixes the stored precision of each converted coordinate.
            startPoints.Add(new MifStartPointMetadata(
                index,
                xUnits,
                yUnits,
                Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(xUnits), 6),
                Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(yUnits), 6)));
        }

        var header = new MifHeaderMetadata(
            firstTag,
            numberOfLevels,
            bytes[6],
            bytes[7],
            startPoints,
            bytes[24],
            bytes[25],
            bytes[26],
            Endian.U16(bytes, 27),
            Endian.U16(bytes, 29));

        var globalTagCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var levels = new List<MifLevelMetadata>();
        // The level walk starts at the word at byte 4 plus 6.
        var offset = numberOfLevels + 6;
        var levelIndex = 0;
        while (offset < bytes.Length)
        {
            if (offset + 6 > bytes.Length)
            {
                issues.Add($"Trailing bytes at offset {offset}.");
                break;
            }

            var levelTag = ReadTag(bytes, offset);
            if (levelTag != "LEVL")
            {
                issues.Add($"Expected LEVL at offset {offset}, found {levelTag}.");
                break;
            }

            var declaredSize = Endian.U16(bytes, offset + 4);
            var contentStart = offset + 6;
            var contentEnd = contentStart + declaredSize;
            var tags = new List<MifTagMetadata>();
            var names = new List<string>();

            while (contentStart < contentEnd)
            {
                if (contentStart + 6 > bytes.Length)
                {
                    issues.Add($"Truncated tag at offset {contentStart}.");
                    break;
                }

                var tag = ReadTag(bytes, contentStart);
                // Counted before any branch, so every tag read, layer or not, appears in the
                // file-wide totals.
                globalTagCounts[tag] = globalTagCounts.TryGetValue(tag, out var seen) ? seen + 1 : 1;

                if (LayerTags.Contains(tag))
                {
                    var compressedSize = Endian.U16(bytes, contentStart + 4);
                    var uncompressedSize = Endian.U16(bytes, contentStart + 6);
                    // The size word includes the 2-byte uncompressed length stored at +6, which is
                    // left out of the data slice starting at +8.
                    var compressedDataSize = compressedSize - 2;
                    var decoded = Type08Decompressor.Decode(bytes.Slice(contentStart + 8, compressedDataSize), uncompressedSize);
                    // Expected bytes are width times height times 2, e.g. 8192 for a 64x64 header;
                    // the value is only recorded, not compared.
                    var layer = BuildLayerMetadata(tag, decoded, compressedSize, uncompressedSize, header.MapWidth * header.MapHeight * 2);
                    tags.Add(new MifTagMetadata(tag, contentStart, compressedSize, compressedSize + 6, Layer: layer));
                    contentStart += compressedSize + 6;
                    continue;
                }

                var size = Endian.U16(bytes, contentStart + 4);
                var dataStart = contentStart + 6;
                var end = size + 6;
                string? text = null;
                int? nameLength = null;
                int? numericValue = null;
                int? recordCount = null;
                int? recordSize = null;
                switch (tag)
                {
                    case "INFO":
                        // The slice is clamped to the buffer end, so a size running past it reads
                        // only what remains.
                        text = ReadNullTerminatedAscii(bytes.Slice(dataStart, Math.Min(size, bytes.Length - dataStart)));
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            names.Add(text);
                        }
                        break;
                    case "NAME":
                        nameLength = ReadNullTerminatedAscii(bytes.Slice(dataStart, Math.Min(size, bytes.Length - dataStart))).Length;
                        break;
                    // The guard leaves numericValue null when the payload is empty or starts past
                    // the buffer.
                    case "NUMF" when size > 0 && dataStart < bytes.Length:
                        numericValue = bytes[dataStart];
                        break;
                    case "LOCK":
                        recordSize = 3;
                        // Integer division drops a partial record; a TRIG size of 10 gives 2
                        // records.
                        recordCount = size / recordSize.Value;
                        break;
                    case "TARG":
                        recordSize = 2;
                        recordCount = size / recordSize.Value;
                        break;
                    case "TRIG":
                        recordSize = 4;
                        recordCount = size / recordSize.Value;
                        break;
                }

                // Tags with no case above are still recorded with offset and sizes, their optional
                // fields null.
                tags.Add(new MifTagMetadata(tag, contentStart, size, end, text, nameLength, numericValue, recordCount, recordSize));
                contentStart += end;
            }

            // Duplicate INFO names collapse ignoring case, keeping the first spelling seen.
            levels.Add(new MifLevelMetadata(
                levelIndex,
                offset,
                declaredSize,
                contentStart - offset,
                names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                tags));
            offset += contentStart - offset;
            levelIndex++;
        }

        // Tag totals are rebuilt in key order before being returned.
        return new MifMetadata(
            filename,
            header,
            levels.Count,
            globalTagCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            levels,
            issues);
    }

    /// <summary>
    /// One pass over the decoded words gathers distinct values, a per-value histogram, per-class
    /// counts, the nonzero count and the range.
    /// </summary>
    private static LayerMetadata BuildLayerMetadata(
        string layerTag,
        byte[] decoded,
        int compressedSize,
        int uncompressedSize,
        int expectedVoxelBytes)
    {
        var count = decoded.Length / 2;
        var unique = new HashSet<int>();
        var counts = new Dictionary<int, int>();
        var classCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var nonzeroCount = 0;
        var minimum = int.MaxValue;
        var maximum = int.MinValue;
        for (var index = 0; index < count; index++)
        {
            var value = Endian.U16(decoded, index * 2);
            unique.Add(value);
            counts[value] = counts.TryGetValue(value, out var seen) ? seen + 1 : 1;
            IncrementClass(classCounts, ClassifyWord(layerTag, value));
            if (value != 0)
            {
                nonzeroCount++;
            }
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }

        // With no words the min and max sentinels would leak into the result, so both are reset to
        // 0.
        if (count == 0)
        {
            minimum = 0;
            maximum = 0;
        }

        // The 16 most frequent words, with equal counts ordered by the smaller word first.
        var top = counts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .Take(16)
            .Select(pair => new WordCountMetadata(pair.Key, pair.Value))
            .ToArray();

        return new LayerMetadata(
            compressedSize,
            uncompressedSize,
            expectedVoxelBytes,
            Hashing.Sha256Hex(decoded),
            count,
            unique.Count,
            nonzeroCount,
            minimum,
            maximum,
            top,
            classCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value));
    }

    private static string ClassifyWord(string layerTag, int value)
    {
        if (layerTag == "FLOR")
        {
            // Only the high byte matters: 12, 13 and 14 name chasm kinds, e.g. 0x0D05 gives
            // WetChasm, and any other value is Floor.
            return ((value & 0xFF00) >> 8) switch
            {
                12 => "DryChasm",
                13 => "WetChasm",
                14 => "LavaChasm",
                _ => "Floor"
            };
        }

        if (layerTag == "MAP1")
        {
            if (value == 0)
            {
                return "Empty";
            }

            var select = (value & 0xF000) >> 12;
            // Top nibble 8 is tested before the 0x8000 bit, because every such word also has that
            // bit set.
            if (select == 8)
            {
                return "EntityOrFlat";
            }

            // Below 0x8000 the high and low bytes are compared: 0x0303 is Wall, 0x0304 is Raised.
            if ((value & 0x8000) == 0)
            {
                var floor = (value & 0xFF00) >> 8;
                var ceiling = value & 0x00FF;
                return floor == ceiling ? "Wall" : "Raised";
            }

            // Remaining words have the top bit set; nibbles 14 and 15 fall to OtherVoxel.
            return select switch
            {
                9 => "TransparentWall",
                10 => "Edge",
                11 => "Door",
                12 => "Unknown0xC",
                13 => "Diagonal",
                _ => "OtherVoxel"
            };
        }

        if (layerTag == "MAP2")
        {
            // MAP2 words are split only into zero and nonzero.
            return value == 0 ? "Empty" : "CeilingWall";
        }

        return "Unknown";
    }

    private static void IncrementClass(Dictionary<string, int> values, string key)
    {
        values[key] = values.TryGetValue(key, out var seen) ? seen + 1 : 1;
    }

    private static string ReadTag(ReadOnlySpan<byte> bytes, int offset) => Encoding.ASCII.GetString(bytes.Slice(offset, 4));

    /// <summary>
    /// Stops at the first zero byte or the span end, so the bytes A, B, C, 0, x give ABC and a span
    /// with no zero is read whole.
    /// </summary>
    private static string ReadNullTerminatedAscii(ReadOnlySpan<byte> bytes)
    {
        var length = 0;
        while (length < bytes.Length && bytes[length] != 0)
        {
            length++;
        }
        return Encoding.ASCII.GetString(bytes[..length]);
    }
}
