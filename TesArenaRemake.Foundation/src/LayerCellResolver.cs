/*
 * Decodes a width-by-height layer grid into per-cell references by passing each word to
 * LayerReferenceResolver.ResolveValue with a count of one.
 */
namespace TesArenaRemake.Foundation;

public static class LayerCellResolver
{
    public static IReadOnlyList<LayerCellReferenceMetadata> ResolveCells(int levelIndex, string layerTag, int width, int height, IReadOnlyList<int> words, InfMetadata inf)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Layer width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Layer height must be positive.");
        }

        // Checked multiplication throws on overflow instead of wrapping; the word list must then
        // hold exactly width times height entries.
        var expected = checked(width * height);
        if (words.Count != expected)
        {
            throw new ArgumentException($"Layer word count {words.Count} does not match dimensions {width}x{height}.", nameof(words));
        }

        var cells = new List<LayerCellReferenceMetadata>(expected);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Words are row-major: with width 64, cell (3, 2) reads index 2 * 64 + 3 = 131,
                // and cells are emitted in that same order.
                var word = words[y * width + x];
                var reference = LayerReferenceResolver.ResolveValue(levelIndex, layerTag, word, 1, inf);
                cells.Add(new LayerCellReferenceMetadata(levelIndex, layerTag, x, y, reference));
            }
        }

        return cells;
    }
}
