/*
 * Reads an INF text file, decoding it first when it comes from GLOBAL.BSA, and gathers its
 * texture, flat, sound, ceiling and text data into one InfMetadata record. Parse walks the lines
 * in order: '@' header lines switch the current section, and every other line goes to the local
 * function for that section. Those local functions share Parse's locals, so state carries from one
 * line to the next, such as pending texture bindings, the pending flat item id, the ceiling flag
 * and the current text id. Malformed flat modifiers and key definitions throw
 * InvalidDataException, while most other unparsable numbers are skipped.
 */
using System.Text;

namespace TesArenaRemake.Foundation;

public static class InfParser
{
    public static InfMetadata Parse(string filename, ArenaFileBlob blob)
    {
        // The hash in the result is taken over these decoded bytes, not over the raw blob.
        var bytes = DecodeIfNeeded(blob);
        // ASCII decoding turns every byte above 127 into '?'.
        var text = Encoding.ASCII.GetString(bytes);
        // Dropping every carriage return makes CRLF and LF files split the same way.
        var lines = text.Replace("\r", "").Split('\n');

        // Any lines before the first '@' header are parsed as floor lines.
        var section = "@FLOORS";
        var sectionLineCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var directiveCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var voxelTextureFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flatTextureFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var voxelTextureEntries = new List<TextureEntryMetadata>();
        var flatEntries = new List<FlatEntryMetadata>();
        // Holds binding keys from directives until the next texture line claims them; the list is
        // shared by @FLOORS and @WALLS, so a directive at the end of one section binds to the
        // first texture of the next.
        var pendingTextureBindings = new List<string>();
        var specialTextureIds = new SortedDictionary<string, int>();
        var soundFilenames = new SortedDictionary<int, string>();
        var boxCapIds = new SortedSet<int>();
        var boxSideIds = new SortedSet<int>();
        var menuIds = new SortedSet<int>();
        var textIds = new SortedSet<int>();
        var keyTextIds = new SortedSet<int>();
        var keyDefinitions = new List<InfKeyMetadata>();
        var riddleTextIds = new SortedSet<int>();
        var loreTextIds = new SortedSet<int>();
        var voxelTextureEntryCount = 0;
        var flatTextureEntryCount = 0;
        var textBlockCount = 0;
        var keyCount = 0;
        var riddleCount = 0;
        var loreTextCount = 0;
        // A value of -1 means no *TEXT block has been opened yet.
        var currentTextId = -1;
        int? pendingFlatItemId = null;
        var ceilingHeight = 100;
        int? ceilingBoxScale = null;
        var ceilingOutdoorDungeon = false;
        var nextTextureIsCeiling = false;
        string? ceilingTextureFilename = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            if (line.StartsWith('@'))
            {
                // Only the first word names the section, so "@WALLS extra" still selects @WALLS.
                // The header line itself is counted under its section, and sections without a case
                // below are counted but otherwise ignored.
                section = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                Increment(sectionLineCounts, section);
                continue;
            }

            Increment(sectionLineCounts, section);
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

        // Section and directive counts are copied in key order. The non-empty line count uses
        // untrimmed lines, so a line of only spaces counts here even though the loop skips it.
        return new InfMetadata(
            filename,
            blob.ToMetadata(),
            Hashing.Sha256Hex(bytes),
            lines.Count(line => line.Length > 0),
            sectionLineCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            directiveCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            voxelTextureEntryCount,
            voxelTextureEntries,
            voxelTextureFilenames.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            specialTextureIds,
            flatTextureEntryCount,
            flatEntries,
            flatTextureFilenames.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(),
            soundFilenames,
            new InfCeilingMetadata(ceilingHeight, ceilingBoxScale, ceilingOutdoorDungeon, ceilingTextureFilename),
            boxCapIds.ToArray(),
            boxSideIds.ToArray(),
            menuIds.ToArray(),
            textBlockCount,
            textIds.ToArray(),
            keyTextIds.ToArray(),
            keyDefinitions.OrderBy(value => value.TextId).ToArray(),
            riddleTextIds.ToArray(),
            loreTextIds.ToArray(),
            keyCount,
            riddleCount,
            loreTextCount);

        // Directive lines ('*') are counted and may set ceiling state or queue a binding. Any
        // other line is a texture, which receives all queued bindings and, right after *CEILING,
        // becomes the ceiling texture.
        void ParseFloorOrWallLine(string line, bool isFloor)
        {
            if (line.StartsWith('*'))
            {
                var words = SplitWords(line);
                var directive = words[0].ToUpperInvariant();
                Increment(directiveCounts, directive);

                // For example, "*CEILING 120 2 1" sets height 120, box scale 2 and outdoor-dungeon
                // true; missing or non-numeric fields leave earlier values in place.
                if (directive == "*CEILING")
                {
                    if (words.Length >= 2 && int.TryParse(words[1], out var height))
                        ceilingHeight = height;
                    if (words.Length >= 3 && int.TryParse(words[2], out var boxScale))
                        ceilingBoxScale = boxScale;
                    if (words.Length >= 4)
                        ceilingOutdoorDungeon = words[3] == "1";
                    nextTextureIsCeiling = true;
                    return;
                }

                // *BOXCAP is accepted in both sections. A *BOXCAP with no numeric id is still
                // counted but binds nothing.
                if (directive == "*BOXCAP" && words.Length >= 2 && int.TryParse(words[1], out var capId))
                {
                    boxCapIds.Add(capId);
                    pendingTextureBindings.Add($"*BOXCAP:{capId}");
                    return;
                }

                if (!isFloor && directive == "*BOXSIDE" && words.Length >= 2 && int.TryParse(words[1], out var sideId))
                {
                    boxSideIds.Add(sideId);
                    pendingTextureBindings.Add($"*BOXSIDE:{sideId}");
                    return;
                }

                if (!isFloor && directive == "*MENU" && words.Length >= 2 && int.TryParse(words[1], out var menuId))
                {
                    menuIds.Add(menuId);
                    pendingTextureBindings.Add($"*MENU:{menuId}");
                    return;
                }

                // These directives are bound by name alone and only in @WALLS; in @FLOORS they are
                // only counted.
                if (!isFloor && IsSingleTextureDirective(directive))
                    pendingTextureBindings.Add(directive);

                return;
            }

            var textureEntryId = AddVoxelTexture(line);
            if (nextTextureIsCeiling)
            {
                // If the texture line yields no filename, the ceiling filename becomes empty and
                // no *CEILING id is bound, but the flag is still cleared.
                ceilingTextureFilename = NormalizeTextureFilename(line);
                if (textureEntryId.HasValue)
                    specialTextureIds["*CEILING"] = textureEntryId.Value;
                nextTextureIsCeiling = false;
            }
        }

        void ParseFlatLine(string line)
        {
            if (line.StartsWith('*'))
            {
                var directive = SplitWords(line)[0].ToUpperInvariant();
                Increment(directiveCounts, directive);
                // A valid *ITEM id applies only to the next flat line. An unparsable id leaves any
                // earlier pending id in place.
                if (directive == "*ITEM")
                {
                    var words = SplitWords(line);
                    if (words.Length >= 2 && int.TryParse(words[1], out var itemId))
                        pendingFlatItemId = itemId;
                }
                return;
            }

            var fields = SplitWords(line);
            var filenameField = fields[0];
            // "-TREE.IMG F:3 Y:-10" gives filename TREE.IMG with the minus flag set, F = 3 and Y =
            // -10.
            var flatFilename = filenameField.TrimStart('-').ToUpperInvariant();
            int? sourceFlatProperties = null;
            int? sourceLightIntensity = null;
            int? sourceYOffsetArenaUnits = null;

            for (var i = 1; i < fields.Length; i++)
            {
                var modifier = fields[i];
                var separatorIndex = modifier.IndexOf(':');
                if (separatorIndex < 0)
                    continue;

                // A modifier must be exactly one letter, a colon and an integer. "FF:3" or "F:"
                // throw, while a word with no colon is skipped.
                if (separatorIndex != 1 || modifier.Length <= separatorIndex + 1 || !int.TryParse(modifier[(separatorIndex + 1)..], out var value))
                    throw new InvalidDataException($"Malformed INF flat modifier '{modifier}' in {filename}.");

                switch (char.ToUpperInvariant(modifier[0]))
                {
                    case 'F':
                        if (sourceFlatProperties.HasValue)
                            throw new InvalidDataException($"Duplicate INF F modifier for {flatFilename} in {filename}.");
                        sourceFlatProperties = value;
                        break;
                    case 'S':
                        if (sourceLightIntensity.HasValue)
                            throw new InvalidDataException($"Duplicate INF S modifier for {flatFilename} in {filename}.");
                        if (value < 0)
                            throw new InvalidDataException($"Negative INF S modifier for {flatFilename} in {filename}.");
                        sourceLightIntensity = value;
                        break;
                    case 'Y':
                        if (sourceYOffsetArenaUnits.HasValue)
                            throw new InvalidDataException($"Duplicate INF Y modifier for {flatFilename} in {filename}.");
                        sourceYOffsetArenaUnits = value;
                        break;
                    default:
                        throw new InvalidDataException($"Unknown INF flat modifier '{modifier}' in {filename}.");
                }
            }

            // The filename set removes duplicates, but every flat line adds its own entry, whose
            // id is its position in flatEntries.
            flatTextureFilenames.Add(flatFilename);
            flatEntries.Add(new FlatEntryMetadata(
                flatEntries.Count,
                flatFilename,
                pendingFlatItemId)
            {
                SourceFlatProperties = sourceFlatProperties,
                SourceLightIntensity = sourceLightIntensity,
                SourceYOffsetArenaUnits = sourceYOffsetArenaUnits,
                SourceFilenamePrefixedWithMinus = filenameField.Length > 0 && filenameField[0] == '-'
            });
            flatTextureEntryCount++;
            // Clearing the item id here keeps it from applying to later flats.
            pendingFlatItemId = null;
        }

        void ParseSoundLine(string line)
        {
            var words = SplitWords(line);
            // "DOOR.VOC 5" maps id 5 to DOOR.VOC. A later line with the same id overwrites the
            // earlier one, and lines without a numeric id are ignored.
            if (words.Length >= 2 && int.TryParse(words[1], out var soundId))
                soundFilenames[soundId] = words[0].ToUpperInvariant();
        }

        void ParseTextLine(string line)
        {
            if (line.StartsWith("*TEXT", StringComparison.OrdinalIgnoreCase))
            {
                var words = SplitWords(line);
                // If the id does not parse, the previous block stays current, but the directive is
                // still counted.
                if (words.Length >= 2 && int.TryParse(words[1], out var textId))
                {
                    currentTextId = textId;
                    textIds.Add(textId);
                    textBlockCount++;
                }
                Increment(directiveCounts, "*TEXT");
                return;
            }

            if (line.StartsWith('+'))
            {
                if (currentTextId < 0)
                    throw new InvalidDataException($"INF key definition has no owning *TEXT block in {filename}.");

                // "+3" and "+ 3" both give key index 3. Each text block may hold only one key
                // definition.
                var words = SplitWords(line[1..]);
                if (words.Length != 1 || !int.TryParse(words[0], out var keyIndex) || keyIndex <= 0)
                    throw new InvalidDataException($"Malformed INF key definition '{line}' in {filename}.");

                if (!keyTextIds.Add(currentTextId))
                    throw new InvalidDataException($"Duplicate INF key text index {currentTextId} in {filename}.");

                // The last argument wraps the index into 0..11: index 3 gives 2, and index 13
                // gives 0.
                keyDefinitions.Add(new InfKeyMetadata(currentTextId, keyIndex, (keyIndex - 1) % 12));
                keyCount++;
                return;
            }

            if (line.StartsWith('^'))
            {
                // Riddle and lore markers add to their totals even outside any text block, but
                // record a text id only inside one.
                if (currentTextId >= 0)
                    riddleTextIds.Add(currentTextId);
                riddleCount++;
                return;
            }

            if (line.StartsWith('~'))
            {
                if (currentTextId >= 0)
                    loreTextIds.Add(currentTextId);
                loreTextCount++;
                return;
            }

            // Every plain line inside a text block counts toward loreTextCount, so that total
            // counts lines, not blocks.
            if (currentTextId >= 0)
            {
                loreTextIds.Add(currentTextId);
                loreTextCount++;
            }
        }

        // Returns the id of the first entry added for the line, or null when the line has no
        // filename. For example, "WALL.SET #4" adds four entries with set indexes 0 to 3, and
        // queued bindings point at the first of them.
        int? AddVoxelTexture(string line)
        {
            var normalized = NormalizeTextureFilename(line);
            if (normalized.Length == 0)
                return null;

            voxelTextureFilenames.Add(normalized);
            var entryId = voxelTextureEntries.Count;
            if (TryGetSetExpansionCount(line, out var setCount))
            {
                for (var i = 0; i < setCount; i++)
                    voxelTextureEntries.Add(new TextureEntryMetadata(voxelTextureEntries.Count, normalized, i));
                voxelTextureEntryCount += setCount;
            }
            else
            {
                voxelTextureEntries.Add(new TextureEntryMetadata(voxelTextureEntries.Count, normalized, null));
                voxelTextureEntryCount++;
            }
            // Several queued bindings can point to the same entry. A key already in the map is
            // overwritten by the newer entry id.
            foreach (var binding in pendingTextureBindings)
                specialTextureIds[binding] = entryId;
            pendingTextureBindings.Clear();
            return entryId;
        }
    }

    private static bool IsSingleTextureDirective(string directive) =>
        directive is "*DRYCHASM" or "*LAVACHASM" or "*LEVELDOWN" or "*LEVELUP" or "*WETCHASM";

    private static readonly byte[] BsaInfEncryptionKeys = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

    private static byte[] DecodeIfNeeded(ArenaFileBlob blob)
    {
        // Arena's GLOBAL.BSA INF replacements are stored with a rotating key stream
        // over the file payload.
        var bytes = (byte[])blob.Bytes.Clone();
        if (!string.Equals(blob.Source, "GLOBAL.BSA", StringComparison.OrdinalIgnoreCase))
            return bytes;

        var keyIndex = 0;
        byte carryByte = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            // Each byte is XORed with the running counter plus the current key byte. The key index
            // cycles through the table, and the counter grows by one per byte, so the result
            // depends on each byte's position from the start of the file.
            bytes[i] = (byte)(bytes[i] ^ (byte)(carryByte + BsaInfEncryptionKeys[keyIndex]));
            keyIndex = (keyIndex + 1) % BsaInfEncryptionKeys.Length;
            carryByte++;
        }

        return bytes;
    }

    private static string NormalizeTextureFilename(string line)
    {
        // Text after the first '#' is a set count, not part of the name; "wall1.img #3" normalizes
        // to "WALL1.IMG".
        var value = line.Split('#', 2, StringSplitOptions.None)[0].Trim();
        var parts = SplitWords(value);
        return parts.Length > 0 ? parts[0].ToUpperInvariant() : string.Empty;
    }

    private static bool TryGetSetExpansionCount(string line, out int count)
    {
        var parts = line.Split('#', 2, StringSplitOptions.None);
        count = 0;
        // The set count is used only when the whole text after '#' is an integer; "A.SET #x"
        // yields a single entry with no set index.
        return parts.Length == 2 && int.TryParse(parts[1].Trim(), out count);
    }

    private static string[] SplitWords(string line) =>
        line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Adds one to the key's count, starting the key at 1 the first time it is seen.
    /// </summary>
    private static void Increment(Dictionary<string, int> values, string key) =>
        values[key] = values.TryGetValue(key, out var value) ? value + 1 : 1;
}
