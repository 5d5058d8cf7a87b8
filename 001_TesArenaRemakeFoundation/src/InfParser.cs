/*
 * Parses an Arena INF text file into an InfMetadata record. The blob's bytes are copied and
 * XOR-decoded when they come from GLOBAL.BSA, then split into trimmed lines. Lines starting with
 * '@' switch the current section, and every other line goes to a local function picked by that
 * section, which updates variables captured from Parse. Floor and wall lines build an ordered
 * voxel texture list, and their '*' directives queue bindings that the next texture line resolves
 * to its index. Flat lines build flat entries tagged with an optional preceding *ITEM id, while
 * sound and text lines fill id maps and counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TesArenaRemake.Foundation;

public static class InfParser
{
    /// <summary>
    /// Throws InvalidDataException for a flat modifier that is malformed, unknown, repeated, or a
    /// negative S; other unparsable lines are skipped without error.
    /// </summary>
    public static InfMetadata Parse(string filename, ArenaFileBlob blob)
    {
        var bytes = DecodeIfNeeded(blob);
        // Carriage returns are stripped so that CRLF files split into the same lines as LF files.
        var text = Encoding.ASCII.GetString(bytes).Replace("\r", "");
        var lines = text.Split('\n');

        // Lines that come before any '@' header are parsed as floor lines.
        var section = "@FLOORS";
        // Each header line and each non-empty line under it adds one to its section's count, so a
        // section's total includes its own header line.
        var sectionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var directiveCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var voxelTextureFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var voxelTextureEntries = new List<TextureEntryMetadata>();
        var voxelTextureEntryCount = 0;
        var flatTextureFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flatEntries = new List<FlatEntryMetadata>();
        var flatTextureEntryCount = 0;
        // Set by *ITEM and taken by the next flat filename line, then cleared, so an *ITEM applies
        // to exactly one flat.
        var pendingFlatItemId = default(int?);
        // Binding keys queued by floor or wall directives; the next texture line maps every queued
        // key to its own index and then empties the list.
        var pendingTextureBindings = new List<string>();
        var specialTextureIds = new SortedDictionary<string, int>();
        var soundFilenames = new SortedDictionary<int, string>();
        // Used when no *CEILING directive supplies a parsable height.
        var ceilingHeight = 100;
        var ceilingBoxScale = default(int?);
        var ceilingOutdoorDungeon = false;
        // Set by *CEILING so that the next texture line is also recorded as the ceiling texture.
        var nextTextureIsCeiling = false;
        var ceilingTextureFilename = default(string?);
        var boxCapIds = new SortedSet<int>();
        var boxSideIds = new SortedSet<int>();
        var menuIds = new SortedSet<int>();
        var textBlockCount = 0;
        var textIds = new SortedSet<int>();
        var keyTextIds = new SortedSet<int>();
        var riddleTextIds = new SortedSet<int>();
        var loreTextIds = new SortedSet<int>();
        var keyCount = 0;
        var riddleCount = 0;
        var loreTextCount = 0;
        // -1 means no *TEXT block has started; marker lines before one are counted but not tied to
        // an id.
        var currentTextId = -1;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('@'))
            {
                // The first whitespace token, upper-cased, becomes the section, so '@flats extra'
                // selects '@FLATS'; lines under an unrecognised section are counted but otherwise
                // ignored.
                section = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                Increment(sectionCounts, section);
                continue;
            }

            Increment(sectionCounts, section);
            switch (section)
            {
                case "@FLOORS":
                    ParseFloorOrWallLine(line, isFloor: true);
                    break;

                case "@WALLS":
                    ParseFloorOrWallLine(line, isFloor: false);
                    break;

                case "@FLATS":
                    ParseFlatLine(line);
                    break;

                case "@SOUND":
                    ParseSoundLine(line);
                    break;

                case "@TEXT":
                    ParseTextLine(line);
                    break;
            }
        }

        // The non-empty line count is taken on untrimmed lines, so a line holding only spaces is
        // counted here even though the loop skips it.
        return new InfMetadata(
            filename,
            blob.ToMetadata(),
            Hashing.Sha256Hex(bytes),
            lines.Count(line => line.Length > 0),
            sectionCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            directiveCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            voxelTextureEntryCount,
            voxelTextureEntries,
            voxelTextureFilenames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
            specialTextureIds,
            flatTextureEntryCount,
            flatEntries,
            flatTextureFilenames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
            soundFilenames,
            new InfCeilingMetadata(ceilingHeight, ceilingBoxScale, ceilingOutdoorDungeon, ceilingTextureFilename),
            boxCapIds.ToArray(),
            boxSideIds.ToArray(),
            menuIds.ToArray(),
            textBlockCount,
            textIds.ToArray(),
            keyTextIds.ToArray(),
            riddleTextIds.ToArray(),
            loreTextIds.ToArray(),
            keyCount,
            riddleCount,
            loreTextCount);

        // Handles both floor and wall lines; the isFloor flag restricts *BOXSIDE, *MENU and the
        // chasm and level directives to the wall section.
        void ParseFloorOrWallLine(string directiveLine, bool isFloor)
        {
            if (directiveLine.StartsWith('*'))
            {
                var tokens = SplitWords(directiveLine);
                var directive = tokens[0].ToUpperInvariant();
                Increment(directiveCounts, directive);
                // Example: '*CEILING 120 2 1' sets height 120, box scale 2 and the outdoor-dungeon
                // flag; a missing or unparsable number keeps the earlier value, and a fourth token
                // other than '1' clears the flag.
                if (directive == "*CEILING")
                {
                    if (tokens.Length >= 2 && int.TryParse(tokens[1], out var height))
                    {
                        ceilingHeight = height;
                    }

                    if (tokens.Length >= 3 && int.TryParse(tokens[2], out var boxScale))
                    {
                        ceilingBoxScale = boxScale;
                    }

                    if (tokens.Length >= 4)
                    {
                        ceilingOutdoorDungeon = tokens[3] == "1";
                    }

                    nextTextureIsCeiling = true;
                    return;
                }

                if (directive == "*BOXCAP" && tokens.Length >= 2 && int.TryParse(tokens[1], out var boxCapId))
                {
                    boxCapIds.Add(boxCapId);
                    pendingTextureBindings.Add($"*BOXCAP:{boxCapId}");
                    return;
                }

                if (!isFloor && directive == "*BOXSIDE" && tokens.Length >= 2 && int.TryParse(tokens[1], out var boxSideId))
                {
                    boxSideIds.Add(boxSideId);
                    pendingTextureBindings.Add($"*BOXSIDE:{boxSideId}");
                    return;
                }

                if (!isFloor && directive == "*MENU" && tokens.Length >= 2 && int.TryParse(tokens[1], out var menuId))
                {
                    menuIds.Add(menuId);
                    pendingTextureBindings.Add($"*MENU:{menuId}");
                    return;
                }

                // In the floor section these directives are counted and then dropped without
                // queuing a binding.
                if (!isFloor && IsSingleTextureDirective(directive))
                {
                    pendingTextureBindings.Add(directive);
                }

                return;
            }

            // Any non-directive line is a texture. AddVoxelTexture returns null when nothing
            // precedes '#', and then the ceiling name becomes empty, no *CEILING index is stored,
            // and queued bindings wait for a later line.
            var index = AddVoxelTexture(directiveLine);
            if (nextTextureIsCeiling)
            {
                ceilingTextureFilename = NormalizeTextureFilename(directiveLine);
                if (index.HasValue)
                {
                    specialTextureIds["*CEILING"] = index.Value;
                }

                nextTextureIsCeiling = false;
            }
        }

        void ParseFlatLine(string directiveLine)
        {
            if (directiveLine.StartsWith('*'))
            {
                var tokens = SplitWords(directiveLine);
                var directive = tokens[0].ToUpperInvariant();
                Increment(directiveCounts, directive);
                if (directive == "*ITEM")
                {
                    if (tokens.Length >= 2 && int.TryParse(tokens[1], out var itemId))
                    {
                        pendingFlatItemId = itemId;
                    }
                }

                return;
            }

            // Example: '-TREE.IMG F:3 Y:-10' gives filename 'TREE.IMG', properties 3, offset -10
            // and the minus-prefix flag; tokens without ':' are ignored.
            var parts = SplitWords(directiveLine);
            var rawFilename = parts[0];
            var flatFilename = rawFilename.TrimStart('-').ToUpperInvariant();
            var flatProperties = default(int?);
            var lightIntensity = default(int?);
            var originalOffset = default(int?);
            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i];
                var separatorIndex = part.IndexOf(':');
                if (separatorIndex < 0)
                {
                    continue;
                }

                // A modifier must be one letter, a colon and an integer, so 'FX:1', 'F:' and 'F:a'
                // all throw.
                if (separatorIndex != 1 ||
                    part.Length <= separatorIndex + 1 ||
                    !int.TryParse(part[(separatorIndex + 1)..], out var parsedValue))
                {
                    throw new InvalidDataException($"Malformed INF flat modifier '{part}' in {filename}.");
                }

                switch (char.ToUpperInvariant(part[0]))
                {
                    case 'F':
                        if (flatProperties.HasValue)
                        {
                            throw new InvalidDataException($"Duplicate INF F modifier for {flatFilename} in {filename}.");
                        }

                        flatProperties = parsedValue;
                        break;

                    case 'S':
                        if (lightIntensity.HasValue)
                        {
                            throw new InvalidDataException($"Duplicate INF S modifier for {flatFilename} in {filename}.");
                        }

                        if (parsedValue < 0)
                        {
                            throw new InvalidDataException($"Negative INF S modifier for {flatFilename} in {filename}.");
                        }

                        lightIntensity = parsedValue;
                        break;

                    case 'Y':
                        if (originalOffset.HasValue)
                        {
                            throw new InvalidDataException($"Duplicate INF Y modifier for {flatFilename} in {filename}.");
                        }

                        originalOffset = parsedValue;
                        break;

                    default:
                        throw new InvalidDataException($"Unknown INF flat modifier '{part}' in {filename}.");
                }
            }

            flatTextureFilenames.Add(flatFilename);
            // The entry index is its position in flatEntries. The filename set drops
            // case-insensitive duplicates, but the entry list keeps one entry per line.
            flatEntries.Add(new FlatEntryMetadata(
                flatEntries.Count,
                flatFilename,
                pendingFlatItemId)
            {
                SourceFlatProperties = flatProperties,
                SourceLightIntensity = lightIntensity,
                SourceYOffsetArenaUnits = originalOffset,
                SourceFilenamePrefixedWithMinus = rawFilename.Length > 0 && rawFilename[0] == '-'
            });
            flatTextureEntryCount++;
            pendingFlatItemId = null;
        }

        void ParseSoundLine(string directiveLine)
        {
            var parts = SplitWords(directiveLine);
            // 'NAME.VOC 5' maps index 5 to 'NAME.VOC'; a later line with the same index overwrites
            // it, and a line without a parsable second token is skipped.
            if (parts.Length >= 2 && int.TryParse(parts[1], out var soundIndex))
            {
                soundFilenames[soundIndex] = parts[0].ToUpperInvariant();
            }
        }

        void ParseTextLine(string directiveLine)
        {
            // A *TEXT line with no parsable id is still counted as a directive but leaves
            // currentTextId on the previous block.
            if (directiveLine.StartsWith("*TEXT", StringComparison.OrdinalIgnoreCase))
            {
                var parts = SplitWords(directiveLine);
                if (parts.Length >= 2 && int.TryParse(parts[1], out var textId))
                {
                    currentTextId = textId;
                    textIds.Add(textId);
                    textBlockCount++;
                }

                Increment(directiveCounts, "*TEXT");
                return;
            }

            // The '+', '^' and '~' markers always raise their counters, but they add the block id
            // to a set only inside a *TEXT block.
            if (directiveLine.StartsWith('+'))
            {
                if (currentTextId >= 0)
                {
                    keyTextIds.Add(currentTextId);
                }

                keyCount++;
                return;
            }

            if (directiveLine.StartsWith('^'))
            {
                if (currentTextId >= 0)
                {
                    riddleTextIds.Add(currentTextId);
                }

                riddleCount++;
                return;
            }

            if (directiveLine.StartsWith('~'))
            {
                if (currentTextId >= 0)
                {
                    loreTextIds.Add(currentTextId);
                }

                loreTextCount++;
                return;
            }

            // Any other line inside a block counts as lore, so an n-line plain block adds n to
            // loreTextCount; such lines before the first *TEXT are ignored.
            if (currentTextId >= 0)
            {
                loreTextIds.Add(currentTextId);
                loreTextCount++;
            }
        }

        // Returns the index of the first entry added, or null when the line has no filename, in
        // which case the pending bindings are kept.
        int? AddVoxelTexture(string directiveLine)
        {
            var filename = NormalizeTextureFilename(directiveLine);
            if (filename.Length == 0)
            {
                return null;
            }

            voxelTextureFilenames.Add(filename);
            var index = voxelTextureEntries.Count;
            // A '#N' suffix adds N consecutive entries that share the filename, with expansion
            // indexes 0 to N-1. Example: 'WALL.SET #4' at index 10 adds entries 10 to 13, and
            // every pending binding is set to 10.
            if (TryGetSetExpansionCount(directiveLine, out var expansionCount))
            {
                for (var expansionIndex = 0; expansionIndex < expansionCount; expansionIndex++)
                {
                    voxelTextureEntries.Add(new TextureEntryMetadata(voxelTextureEntries.Count, filename, expansionIndex));
                }

                voxelTextureEntryCount += expansionCount;
            }
            else
            {
                voxelTextureEntries.Add(new TextureEntryMetadata(voxelTextureEntries.Count, filename, null));
                voxelTextureEntryCount++;
            }

            foreach (var binding in pendingTextureBindings)
            {
                specialTextureIds[binding] = index;
            }

            pendingTextureBindings.Clear();
            return index;
        }
    }

    private static bool IsSingleTextureDirective(string directive)
    {
        return directive == "*DRYCHASM" || directive == "*LAVACHASM" || directive == "*LEVELDOWN" ||
            directive == "*LEVELUP" || directive == "*WETCHASM";
    }

    private static byte[] DecodeIfNeeded(ArenaFileBlob blob)
    {
        // Works on a copy so that the blob's own bytes are left unchanged; only blobs whose Source
        // is GLOBAL.BSA, in any case, are decoded.
        var bytes = (byte[])blob.Bytes.Clone();
        if (!string.Equals(blob.Source, "GLOBAL.BSA", StringComparison.OrdinalIgnoreCase))
        {
            return bytes;
        }

        var keyIndex = 0;
        byte extraByte = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            // The mask for byte i is the key byte at i modulo the key length plus a counter that
            // wraps at 256, so the pattern repeats every 256 bytes when the key length divides
            // 256.
            bytes[i] ^= unchecked((byte)(extraByte + BsaInfEncryptionKeys[keyIndex]));
            keyIndex = (keyIndex + 1) % BsaInfEncryptionKeys.Length;
            extraByte++;
        }

        return bytes;
    }

    private static readonly byte[] BsaInfEncryptionKeys = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

    private static string NormalizeTextureFilename(string line)
    {
        // Text after the first '#' is dropped and the first word is upper-cased, so 'wall.set #4'
        // gives 'WALL.SET'.
        var tokens = SplitWords(line.Split('#', 2)[0].Trim());
        return tokens.Length == 0 ? string.Empty : tokens[0].ToUpperInvariant();
    }

    private static bool TryGetSetExpansionCount(string line, out int count)
    {
        var tokens = line.Split('#', 2);
        // Succeeds only when the trimmed text after the first '#' parses as an integer; 'A.SET #x'
        // returns false with a count of 0.
        if (tokens.Length == 2 && int.TryParse(tokens[1].Trim(), out count))
        {
            return true;
        }

        count = 0;
        return false;
    }

    private static string[] SplitWords(string line)
    {
        // A null separator array splits on any whitespace, and empty entries are removed, so runs
        // of spaces or tabs act as a single separator.
        return line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    private static void Increment(Dictionary<string, int> values, string key)
    {
        // Starts a missing key at 1 and otherwise adds one to its stored count.
        values[key] = values.TryGetValue(key, out var current) ? current + 1 : 1;
    }
}
