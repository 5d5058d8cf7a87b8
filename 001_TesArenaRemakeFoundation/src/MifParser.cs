/*
 * Builds a descriptive summary of a MIF byte image: header fields, four start points, one entry
 * per LEVL chunk listing each tag's offset, sizes and tag-specific details, and a file-wide count
 * per tag name. Layer tags are decompressed and reduced to statistics by BuildLayerMetadata, which
 * sorts each decoded word into a class through ClassifyWord. A non-LEVL chunk or a truncated tag
 * header ends the walk with a warning string instead of an exception, so the result can be
 * partial.
 */
using System.Text;

namespace TesArenaRemake.Foundation;

public static class MifParser {
    private static readonly HashSet<string> LayerTags = new(StringComparer.Ordinal) { "FLOR", "MAP1", "MAP2" };

    public static MifMetadata Parse(string filename, ReadOnlySpan<byte> bytes) {
        var warnings = new List<string>();
        var header = ReadTag(bytes, 0);
        var numLevels = Endian.U16(bytes, 4);
        var startPoints = new List<MifStartPointMetadata>();
        // The x words sit at offsets 8, 10, 12 and 14 and the y words at 16, 18, 20 and 22. Both
        // are also converted to cell coordinates rounded to six decimals.
        for (var index = 0; index < 4; index += 1) {
            var xUnits = Endian.U16(bytes, 8 + (index * 2));
            var yUnits = Endian.U16(bytes, 16 + (index * 2));
            startPoints.Add(new MifStartPointMetadata(
                index,
                xUnits,
                yUnits,
                Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(xUnits), 6),
                Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(yUnits), 6)));
        }

        var headerMetadata = new MifHeaderMetadata(
            header,
            numLevels,
            bytes[6],
            bytes[7],
            startPoints,
            bytes[24],
            bytes[25],
            bytes[26],
            Endian.U16(bytes, 27),
            Endian.U16(bytes, 29));

        var tagCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var levels = new List<MifLevelMetadata>();
        // Level chunks begin at the word at offset 4 plus 6, as in the extractors.
        var cursorBase = numLevels + 6;
        var levelIndex = 0;

        while (cursorBase < bytes.Length) {
            if (cursorBase + 6 > bytes.Length) {
                warnings.Add($"Trailing bytes at offset {cursorBase}.");
                break;
            }

            var tag = ReadTag(bytes, cursorBase);
            if (tag != "LEVL") {
                warnings.Add($"Expected LEVL at offset {cursorBase}, found {tag}.");
                break;
            }

            var levelSize = Endian.U16(bytes, cursorBase + 4);
            var cursor = cursorBase + 6;
            var limit = cursor + levelSize;
            var tags = new List<MifTagMetadata>();
            var infoBlocks = new List<string>();

            while (cursor < limit) {
                if (cursor + 6 > bytes.Length) {
                    warnings.Add($"Truncated tag at offset {cursor}.");
                    break;
                }

                var tagName = ReadTag(bytes, cursor);
                // Every tag name seen in any level is counted, including unknown ones.
                tagCounts[tagName] = tagCounts.TryGetValue(tagName, out var current) ? current + 1 : 1;
                if (LayerTags.Contains(tagName)) {
                    var compressedSize = Endian.U16(bytes, cursor + 4);
                    var uncompressedSize = Endian.U16(bytes, cursor + 6);
                    // The size field counts the two-byte uncompressed size plus the compressed
                    // data. Hence the slice from +8 is compressedSize - 2 bytes long, and the tag
                    // spans compressedSize + 6 bytes.
                    var dataSize = compressedSize + 6;
                    var decoded = Type08Decompressor.Decode(bytes.Slice(cursor + 8, compressedSize - 2), uncompressedSize);
                    // The expected byte count is width times height times two, e.g. 8192 for a
                    // 64x64 header. It is only recorded, never compared with the decoded length.
                    var layerMetadata = BuildLayerMetadata(tagName, decoded, compressedSize, uncompressedSize, headerMetadata.MapWidth * headerMetadata.MapHeight * 2);
                    tags.Add(new MifTagMetadata(tagName, cursor, compressedSize, dataSize, null, null, null, null, null, layerMetadata));
                    cursor += dataSize;
                    continue;
                }

                var payloadLength = Endian.U16(bytes, cursor + 4);
                var payloadOffset = cursor + 6;
                var totalSizeBytes = payloadLength + 6;
                string? infoText = null;
                int? nameLength = null;
                int? numFacings = null;
                int? recordCount = null;
                int? recordWidthBytes = null;

                switch (tagName) {
                    case "INFO":
                        // The slice is clamped to the bytes left, so a size reaching past the end
                        // still yields the text up to the first zero or the end.
                        infoText = ReadNullTerminatedAscii(bytes.Slice(payloadOffset, Math.Min(payloadLength, bytes.Length - payloadOffset)));
                        // Empty or whitespace-only INFO text stays on the tag but is not added to
                        // the level's info blocks.
                        if (!string.IsNullOrWhiteSpace(infoText)) {
                            infoBlocks.Add(infoText);
                        }
                        break;
                    case "NAME":
                        // Only the length of the NAME text is kept, not the text itself.
                        nameLength = ReadNullTerminatedAscii(bytes.Slice(payloadOffset, Math.Min(payloadLength, bytes.Length - payloadOffset))).Length;
                        break;
                    case "NUMF":
                        if (payloadLength > 0 && payloadOffset < bytes.Length) {
                            numFacings = bytes[payloadOffset];
                        }
                        break;
                    case "LOCK":
                        recordWidthBytes = 3;
                        // Integer division counts whole records only: a 10-byte LOCK payload gives
                        // 3, matching what MifInteractionExtractor reads.
                        recordCount = payloadLength / recordWidthBytes.Value;
                        break;
                    case "TARG":
                        recordWidthBytes = 2;
                        recordCount = payloadLength / recordWidthBytes.Value;
                        break;
                    case "TRIG":
                        recordWidthBytes = 4;
                        recordCount = payloadLength / recordWidthBytes.Value;
                        break;
                }

                tags.Add(new MifTagMetadata(
                    tagName,
                    cursor,
                    payloadLength,
                    totalSizeBytes,
                    infoText,
                    nameLength,
                    numFacings,
                    recordCount,
                    recordWidthBytes,
                    null));
                cursor += totalSizeBytes;
            }

            // The consumed size, cursor - cursorBase, can differ from levelSize + 6 when the last
            // tag overruns the level. Duplicate info texts are dropped ignoring case, keeping each
            // first occurrence.
            levels.Add(new MifLevelMetadata(
                levelIndex,
                cursorBase,
                levelSize,
                cursor - cursorBase,
                infoBlocks.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                tags));

            cursorBase += cursor - cursorBase;
            levelIndex += 1;
        }

        // Tag counts are rebuilt in key order for the result.
        var orderedTagCounts = tagCounts.OrderBy(static pair => pair.Key).ToDictionary(static pair => pair.Key, static pair => pair.Value);
        return new MifMetadata(filename, headerMetadata, levels.Count, orderedTagCounts, levels, warnings);
    }

    private static LayerMetadata BuildLayerMetadata(string layerTag, byte[] decoded, int compressedSize, int uncompressedSize, int expectedVoxelBytes) {
        var wordCount = decoded.Length / 2;
        var distinctValues = new HashSet<int>();
        var counts = new Dictionary<int, int>();
        var classCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var nonZero = 0;
        // Min and max start at the opposite extremes so the first word sets both. An empty layer
        // reports 0 for each.
        var minValue = int.MaxValue;
        var maxValue = int.MinValue;

        for (var index = 0; index < wordCount; index += 1) {
            var value = Endian.U16(decoded, index * 2);
            distinctValues.Add(value);
            counts[value] = counts.TryGetValue(value, out var current) ? current + 1 : 1;
            IncrementClass(classCounts, ClassifyWord(layerTag, value));
            if (value != 0) {
                nonZero += 1;
            }

            minValue = Math.Min(minValue, value);
            maxValue = Math.Max(maxValue, value);
        }

        if (wordCount == 0) {
            minValue = 0;
            maxValue = 0;
        }

        // Keeps the 16 most frequent words, breaking ties by the smaller value.
        var commonWords = counts
            .OrderByDescending(static pair => pair.Value)
            .ThenBy(static pair => pair.Key)
            .Take(16)
            .Select(static pair => new WordCountMetadata(pair.Key, pair.Value))
            .ToArray();

        return new LayerMetadata(
            compressedSize,
            uncompressedSize,
            expectedVoxelBytes,
            Hashing.Sha256Hex(decoded),
            wordCount,
            distinctValues.Count,
            nonZero,
            minValue,
            maxValue,
            commonWords,
            classCounts.OrderBy(static pair => pair.Key).ToDictionary(static pair => pair.Key, static pair => pair.Value));
    }

    /// <summary>
    /// Maps one decoded word to a class name for its layer. FLOR looks only at the high byte:
    /// 0x0D05 has high byte 13 and is WetChasm.
    /// </summary>
    private static string ClassifyWord(string layerTag, int value) {
        if (layerTag == "FLOR") {
            return ((value >> 8) & 0xFF) switch {
                12 => "DryChasm",
                13 => "WetChasm",
                14 => "LavaChasm",
                _ => "Floor"
            };
        }

        if (layerTag == "MAP1") {
            if (value == 0) {
                return "Empty";
            }

            // The top nibble is tested for 8 before the high-bit test, so 0x8000 to 0x8FFF are
            // EntityOrFlat even though their high bit is set.
            var type = (value >> 12) & 0xF;
            if (type == 8) {
                return "EntityOrFlat";
            }

            if ((value & 0x8000) == 0) {
                var textureHigh = (value >> 8) & 0xFF;
                var textureLow = value & 0xFF;
                // With the high bit clear, equal bytes mean Wall (0x0202) and unequal bytes mean
                // Raised (0x0203).
                return textureHigh == textureLow ? "Wall" : "Raised";
            }

            // Here the high bit is set and type is 9 to 15, so only 14 and 15 fall to OtherVoxel.
            return type switch {
                9 => "TransparentWall",
                10 => "Edge",
                11 => "Door",
                12 => "Unknown0xC",
                13 => "Diagonal",
                _ => "OtherVoxel"
            };
        }

        if (layerTag == "MAP2") {
            return value == 0 ? "Empty" : "CeilingWall";
        }

        return "Unknown";
    }

    private static void IncrementClass(Dictionary<string, int> values, string key) {
        values[key] = values.TryGetValue(key, out var current) ? current + 1 : 1;
    }

    private static string ReadTag(ReadOnlySpan<byte> bytes, int offset) {
        return Encoding.ASCII.GetString(bytes.Slice(offset, 4));
    }

    /// <summary>
    /// Returns the ASCII text before the first zero byte, or the whole span when there is none.
    /// </summary>
    private static string ReadNullTerminatedAscii(ReadOnlySpan<byte> bytes) {
        var zero = 0;
        while (zero < bytes.Length && bytes[zero] != 0) {
            zero += 1;
        }

        return Encoding.ASCII.GetString(bytes[..zero]);
    }
}
