/*
 * Expands a dense layer grid into one resolved cell record per word, in row-major order (y in the
 * outer loop, x in the inner one). Decoding of each word is handed to LayerReferenceResolver with
 * a count of 1.
 */
using TesArenaRemake.Serialization;

namespace TesArenaRemake.Foundation;

public static class LayerCellResolver
{
    public static IReadOnlyList<LayerCellReferenceMetadata> ResolveCells(int levelIndex, string layerTag, int width, int height, IReadOnlyList<int> words, InfMetadata? inf)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Layer width must be positive.");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "Layer height must be positive.");
        // checked makes an overflowing width*height throw instead of wrapping. The word count must
        // then match exactly; a 64x64 grid needs 4096 words.
        var cellCount = checked(width * height);
        if (words.Count != cellCount) throw new ArgumentException($"Layer word count {words.Count} does not match dimensions {width}x{height}.", nameof(words));

        var cells = new List<LayerCellReferenceMetadata>(cellCount);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Row-major index: on a 64-wide grid, cell (2,1) reads word 66.
                var raw = words[(y * width) + x];
                var reference = LayerReferenceResolver.ResolveValue(levelIndex, layerTag, raw, 1, inf);
                cells.Add(new LayerCellReferenceMetadata(levelIndex, layerTag, x, y, reference));
            }
        }

        return cells;
    }
}
