/*
 * Picks a decoded layer's width and height: the header size when its area equals the word count,
 * 100x100 for a 10,000-word layer above level 0, else InvalidDataException.
 */
using System.IO;

namespace TesArenaRemake.Foundation;

public static class MifLayerDimensionResolver {
    private const int SourceMixedLevelDimension = 100;
    private const int SourceMixedLevelWordCount = 10_000;

    public static (int mapWidth, int mapHeight) Resolve(int headerWidth, int headerHeight, int levelIndex, int wordCount) {
        if (headerWidth <= 0 || headerHeight <= 0) {
            throw new InvalidDataException($"Invalid MIF header dimensions {headerWidth}x{headerHeight}.");
        }

        // An area overflowing int throws OverflowException. A 64x64 header with 10,000 words gives
        // 100x100 on level 1 but throws on level 0.
        checked {
            if (wordCount == headerWidth * headerHeight) {
                return (headerWidth, headerHeight);
            }
        }

        if (levelIndex > 0 && wordCount == SourceMixedLevelWordCount) {
            return (SourceMixedLevelDimension, SourceMixedLevelDimension);
        }

        throw new InvalidDataException(
            $"No source-authorized MIF layer dimensions for level {levelIndex}: " +
            $"header {headerWidth}x{headerHeight}, decoded words {wordCount}.");
    }
}
