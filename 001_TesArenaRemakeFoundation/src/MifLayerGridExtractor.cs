/*
 * Decodes every FLOR, MAP1 and MAP2 layer in a MIF byte image into a word grid tagged with its
 * level index and layer name, walking LEVL chunks and skipping other tags by size. Each layer's
 * dimensions come from the width and height at offsets 27 and 29, passed with the level index and
 * word count to MifLayerDimensionResolver. A layer that fits none of its rules throws
 * InvalidDataException and ends the whole extraction.
 */
using System.Text;

namespace TesArenaRemake.Foundation;

public static class MifLayerGridExtractor {
    private static readonly HashSet<string> LayerTags = new(StringComparer.Ordinal) { "FLOR", "MAP1", "MAP2" };

    public static IReadOnlyList<MifLayerGridMetadata> Extract(ReadOnlySpan<byte> bytes) {
        var numLevels = Endian.U16(bytes, 4);
        var authoredMapWidth = Endian.U16(bytes, 27);
        var authoredMapHeight = Endian.U16(bytes, 29);
        var grids = new List<MifLayerGridMetadata>();
        var levelBase = numLevels + 6;
        var levelIndex = 0;

        while (levelBase < bytes.Length) {
            if (levelBase + 6 > bytes.Length || ReadTag(bytes, levelBase) != "LEVL") {
                break;
            }

            var levelSize = Endian.U16(bytes, levelBase + 4);
            var cursor = levelBase + 6;
            var limit = cursor + levelSize;
            while (cursor < limit) {
                if (cursor + 6 > bytes.Length) {
                    break;
                }

                var tag = ReadTag(bytes, cursor);
                if (LayerTags.Contains(tag)) {
                    var compressedSize = Endian.U16(bytes, cursor + 4);
                    // A layer's size field counts the two-byte uncompressed size at +6 plus the
                    // compressed data. So the data slice starts at +8 with compressedSize - 2
                    // bytes, and the whole tag spans compressedSize + 6 bytes.
                    var uncompressedSize = Endian.U16(bytes, cursor + 6);
                    var decoded = Type08Decompressor.Decode(bytes.Slice(cursor + 8, compressedSize - 2), uncompressedSize);
                    // An odd trailing decoded byte is left out of the word array.
                    var wordCount = decoded.Length / 2;
                    var words = new int[wordCount];
                    for (var index = 0; index < wordCount; index += 1) {
                        words[index] = Endian.U16(decoded, index * 2);
                    }

                    var (mapWidth, mapHeight) = MifLayerDimensionResolver.Resolve(
                        authoredMapWidth,
                        authoredMapHeight,
                        levelIndex,
                        wordCount);

                    // The hash covers all decoded bytes, including any odd trailing byte that the
                    // words omit.
                    grids.Add(new MifLayerGridMetadata(
                        levelIndex,
                        tag,
                        mapWidth,
                        mapHeight,
                        wordCount,
                        Hashing.Sha256Hex(decoded),
                        words));
                    cursor += compressedSize + 6;
                    continue;
                }

                var payloadSize = Endian.U16(bytes, cursor + 4);
                cursor += payloadSize + 6;
            }

            levelBase += cursor - levelBase;
            levelIndex += 1;
        }

        return grids;
    }

    private static string ReadTag(ReadOnlySpan<byte> bytes, int offset) {
        return Encoding.ASCII.GetString(bytes.Slice(offset, 4));
    }
}
