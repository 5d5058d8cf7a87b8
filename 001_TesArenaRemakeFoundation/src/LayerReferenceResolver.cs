/*
 * Decodes raw 16-bit layer words from FLOR, MAP1 and MAP2 into typed references. Each reference
 * carries a kind string, textures looked up in the INF voxel texture table, an optional flat, a
 * door type, a facing and an explanatory note. Resolve walks the tag layers of each level and
 * decodes their top words together with counts. ResolveValue is the entry point for a single word
 * and is also used by LayerCellResolver. Decoding dispatches on the layer tag, then on bit fields
 * of the value. Texture and flat lookups record missing or out-of-range data in the note instead
 * of throwing.
 */
using TesArenaRemake.Serialization;

namespace TesArenaRemake.Foundation;

public static class LayerReferenceResolver
{
    /// <summary>
    /// Texture IDs of 64 or more wrap modulo this value before lookup.
    /// </summary>
    private const int TotalVoxelTextureIds = 64;

    public static IReadOnlyList<LayerReferenceMetadata> Resolve(MifMetadata mif, IReadOnlyList<InfMetadata> infoMetadata)
    {
        var infoByName = infoMetadata
            .GroupBy(info => NormalizeInfoName(info.Filename), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var references = new List<LayerReferenceMetadata>();

        foreach (var level in mif.Levels)
        {
            var inf = ResolveInfo(level, infoByName, infoMetadata);
            foreach (var tag in level.Tags)
            {
                // Tags without a layer payload are skipped.
                if (tag.Layer == null) continue;
                // Each TopWords entry becomes one reference carrying that entry's count. Decoding
                // cell by cell goes through LayerCellResolver instead.
                foreach (var word in tag.Layer.TopWords)
                {
                    references.Add(ResolveValue(level.Index, tag.Tag, word.Value, word.Count, inf));
                }
            }
        }

        return references;
    }

    public static LayerReferenceMetadata ResolveValue(int levelIndex, string layerTag, int value, int count, InfMetadata? inf)
    {
        var word = new WordCountMetadata(value, count);
        // The tag match is exact and case-sensitive; any other tag gives kind "Unknown" with no
        // textures.
        return layerTag switch
        {
            "FLOR" => ResolveFlor(levelIndex, layerTag, word, inf),
            "MAP1" => ResolveMap1(levelIndex, layerTag, word, inf),
            "MAP2" => ResolveMap2(levelIndex, layerTag, word, inf),
            _ => MakeReference(levelIndex, layerTag, word, "Unknown", new List<TextureReferenceMetadata>(), null, null, null, "Unsupported layer tag."),
        };
    }

    private static LayerReferenceMetadata ResolveFlor(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata? inf)
    {
        // The high byte is the floor texture ID and the low byte is the flat ID plus one, so 0
        // means no flat. For example, 0x0D05 gives texture 13 and flat index 4.
        var textureId = (word.Value & 0xFF00) >> 8;
        var lowByte = word.Value & 0x00FF;
        var flat = lowByte > 0
            ? ResolveFlat(lowByte - 1, inf, "FLOR low byte stores flat ID minus one in original Arena behavior.")
            : null;

        // IDs 12, 13 and 14 are resolved through INF special textures instead of the voxel table.
        // Every other ID, including one above 63, is treated as a plain floor texture.
        if (textureId == 12)
        {
            return MakeReference(levelIndex, layerTag, word, "DryChasm", new List<TextureReferenceMetadata> { ResolveSpecialTexture("*DRYCHASM", "Chasm", inf) }, flat, null, null, null);
        }
        if (textureId == 13)
        {
            return MakeReference(levelIndex, layerTag, word, "WetChasm", new List<TextureReferenceMetadata> { ResolveSpecialTexture("*WETCHASM", "Chasm", inf) }, flat, null, null, null);
        }
        if (textureId == 14)
        {
            return MakeReference(levelIndex, layerTag, word, "LavaChasm", new List<TextureReferenceMetadata> { ResolveSpecialTexture("*LAVACHASM", "Chasm", inf) }, flat, null, null, null);
        }

        return MakeReference(levelIndex, layerTag, word, "Floor", new List<TextureReferenceMetadata> { ResolveTexture("Floor", textureId, inf) }, flat, null, null, null);
    }

    private static LayerReferenceMetadata ResolveMap1(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata? inf)
    {
        var value = word.Value;
        // Zero means empty and is handled before any bit decoding.
        if (value == 0)
        {
            return MakeReference(levelIndex, layerTag, word, "Empty", new List<TextureReferenceMetadata>(), null, null, null, null);
        }

        // The high nibble is the voxel type. Type 0x8 is tested before the bit-15 check because
        // its values also have bit 15 set.
        var voxelType = (value & 0xF000) >> 12;
        if (voxelType == 0x8)
        {
            // Unlike FLOR, there is no minus-one offset here: 0x8003 resolves flat index 3.
            var flatIndex = value & 0x00FF;
            return MakeReference(levelIndex, layerTag, word, "EntityOrFlat", new List<TextureReferenceMetadata>(), ResolveFlat(flatIndex, inf, "MAP1 0x8 voxels store the flat index directly."), null, null, null);
        }

        // With bit 15 clear, the high nibble is 0x0 to 0x7, and the two bytes are read as a side
        // selector and a cap selector.
        var isExtended = (value & 0x8000) != 0;
        if (!isExtended)
        {
            var sideTextureId = (value & 0xFF00) >> 8;
            var capTextureId = value & 0x00FF;
            // Equal bytes mean a plain wall textured with that byte minus one. For example, 0x0505
            // gives Side texture 4.
            if (sideTextureId == capTextureId)
            {
                return MakeReference(levelIndex, layerTag, word, "Wall", new List<TextureReferenceMetadata> { ResolveTexture("Side", sideTextureId - 1, inf) }, null, null, null, null);
            }

            // Unequal bytes mean a raised platform. The low nibble picks *BOXSIDE and the next
            // nibble picks *BOXCAP; the high byte packs a height index (bits 0–2) and a thickness
            // index (bits 3–6), which appear only in the note. For example, 0x2312 gives
            // BOXSIDE:2, BOXCAP:1, height 3 and thickness 4. The Floor-role texture comes from
            // *CEILING.
            var note = $"Raised platform selectors: side *BOXSIDE:{value & 0x000F}, cap *BOXCAP:{(value & 0x00F0) >> 4}, heightIndex {sideTextureId & 7}, thicknessIndex {(sideTextureId & 0x78) >> 3}.";
            return MakeReference(
                levelIndex,
                layerTag,
                word,
                "Raised",
                new List<TextureReferenceMetadata>
                {
                    ResolveSpecialTexture($"*BOXSIDE:{value & 0x000F}", "Side", inf),
                    ResolveSpecialTexture("*CEILING", "Floor", inf),
                    ResolveSpecialTexture($"*BOXCAP:{(value & 0x00F0) >> 4}", "Ceiling", inf),
                },
                null,
                null,
                null,
                note);
        }

        // Types 0x9 and 0xD take their texture from the low byte minus one, and bit 8 selects
        // collider state or diagonal direction. Type 0xC and the types that reach the default
        // (0xE, 0xF) get no textures.
        return voxelType switch
        {
            0x9 => MakeReference(levelIndex, layerTag, word, "TransparentWall", new List<TextureReferenceMetadata> { ResolveTexture("Side", (value & 0x00FF) - 1, inf) }, null, null, null, (value & 0x0100) == 0 ? "Collider enabled." : "Collider disabled."),
            0xA => ResolveEdge(levelIndex, layerTag, word, inf),
            0xB => ResolveDoor(levelIndex, layerTag, word, inf),
            0xC => MakeReference(levelIndex, layerTag, word, "Unknown0xC", new List<TextureReferenceMetadata>(), null, null, null, "original Arena behavior treats this voxel type as unrecognized."),
            0xD => MakeReference(levelIndex, layerTag, word, "Diagonal", new List<TextureReferenceMetadata> { ResolveTexture("Side", (value & 0x00FF) - 1, inf) }, null, null, (value & 0x0100) == 0 ? "RightDiagonal" : "LeftDiagonal", null),
            _ => MakeReference(levelIndex, layerTag, word, "OtherVoxel", new List<TextureReferenceMetadata>(), null, null, null, $"Unimplemented MAP1 high nibble 0x{voxelType:X}."),
        };
    }

    private static LayerReferenceMetadata ResolveEdge(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata? inf)
    {
        // The texture is the low six bits minus one. A zero field gives -1, which is reset to 0
        // with a note.
        var textureIndex = (word.Value & 0x003F) - 1;
        string? note = null;
        if (textureIndex < 0)
        {
            textureIndex = 0;
            note = "original Arena behavior defaults invalid 0xA edge texture IDs to 0.";
        }

        // Bits 6–7 pick one of four facings, and the masked value can only be one of the four
        // listed cases. For example, 0xA0C3 gives texture 2 facing PositiveX.
        var orientation = (word.Value & 0x00C0) switch
        {
            0x00 => "PositiveZ",
            0x40 => "NegativeX",
            0x80 => "NegativeZ",
            0xC0 => "PositiveX",
            _ => throw new InvalidOperationException($"MAP1_EDGE_ORIENTATION_BITS_INVALID:0x{word.Value & 0x00C0:X2}"),
        };

        return MakeReference(levelIndex, layerTag, word, "Edge", new List<TextureReferenceMetadata> { ResolveTexture("Side", textureIndex, inf) }, null, null, orientation, note);
    }

    private static LayerReferenceMetadata ResolveDoor(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata? inf)
    {
        // Bits 6–7 shifted right by four give 0x0, 0x4, 0x8 or 0xC, and 0xC falls to the splitting
        // fallback. For example, 0xB085 gives 0x8, a raising door.
        var doorTypeBits = (word.Value & 0x00C0) >> 4;
        var doorType = doorTypeBits switch
        {
            0x0 => "Swinging",
            0x4 => "Sliding",
            0x8 => "Raising",
            _ => "SplittingFallback",
        };
        var note = doorType == "SplittingFallback" ? $"original Arena behavior treats unrecognized door type 0x{doorTypeBits:X} as splitting." : null;

        // The door texture is the low six bits minus one, so 0xB085 uses texture 4. A zero field
        // gives -1, which ResolveTexture reports as unresolvable.
        return MakeReference(
            levelIndex,
            layerTag,
            word,
            "Door",
            new List<TextureReferenceMetadata> { ResolveTexture("Door", (word.Value & 0x003F) - 1, inf) },
            null,
            doorType,
            null,
            note);
    }

    private static LayerReferenceMetadata ResolveMap2(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata? inf)
    {
        if (word.Value == 0)
        {
            return MakeReference(levelIndex, layerTag, word, "Empty", new List<TextureReferenceMetadata>(), null, null, null, null);
        }

        // Any nonzero MAP2 word is a ceiling wall textured with its low seven bits minus one. For
        // example, 0x0003 gives texture 2.
        return MakeReference(
            levelIndex,
            layerTag,
            word,
            "CeilingWall",
            new List<TextureReferenceMetadata> { ResolveTexture("Side", (word.Value & 0x007F) - 1, inf) },
            null,
            null,
            null,
            null);
    }

    private static TextureReferenceMetadata ResolveSpecialTexture(string key, string role, InfMetadata? inf)
    {
        // A missing key, or a missing INF, falls back to texture ID 0 with a note. With no INF at
        // all, ResolveTexture appends a second note.
        if (inf != null && inf.SpecialTextureIds.TryGetValue(key, out var textureId))
        {
            return ResolveTexture(role, textureId, inf, $"Resolved from {key}.");
        }

        return ResolveTexture(role, 0, inf, $"Missing {key}; original Arena behavior falls back to texture ID 0 for this case.");
    }

    private static TextureReferenceMetadata ResolveTexture(string role, int textureId, InfMetadata? inf, string? note = null)
    {
        // Negative IDs skip clamping and lookup and come back with a null clamped ID and a null
        // entry.
        if (textureId < 0)
        {
            return new TextureReferenceMetadata(role, textureId, null, null, AppendNote(note, "Texture ID is negative and cannot be resolved."));
        }

        // For example, 70 becomes 6 and 64 becomes 0, while 63 is kept.
        var clampedTextureId = textureId >= TotalVoxelTextureIds ? textureId % TotalVoxelTextureIds : textureId;
        TextureEntryMetadata? entry = null;
        var resolvedNote = note;

        // The lookup uses the clamped ID. The entry stays null when there is no INF or the ID lies
        // past the INF's table, and each of those cases adds its own note.
        if (inf == null)
        {
            resolvedNote = AppendNote(resolvedNote, "No INF metadata was available for this level.");
        }
        else if (clampedTextureId < inf.VoxelTextureEntries.Count)
        {
            entry = inf.VoxelTextureEntries[clampedTextureId];
        }
        else
        {
            resolvedNote = AppendNote(resolvedNote, $"Clamped texture ID {clampedTextureId} is outside this INF texture table.");
        }

        if (textureId != clampedTextureId)
        {
            resolvedNote = AppendNote(resolvedNote, $"Original texture ID {textureId} was clamped modulo {TotalVoxelTextureIds}.");
        }

        return new TextureReferenceMetadata(role, textureId, clampedTextureId, entry, resolvedNote);
    }

    private static FlatReferenceMetadata ResolveFlat(int flatIndex, InfMetadata? inf, string note)
    {
        FlatEntryMetadata? entry = null;
        var resolvedNote = note;
        // A negative index, a missing INF or an index past the flat table each leave the entry
        // null and add to the caller's explanation note.
        if (flatIndex < 0)
        {
            resolvedNote = AppendNote(resolvedNote, "Flat index is negative and cannot be resolved.");
        }
        else if (inf == null)
        {
            resolvedNote = AppendNote(resolvedNote, "No INF metadata was available for this level.");
        }
        else if (flatIndex < inf.FlatEntries.Count)
        {
            entry = inf.FlatEntries[flatIndex];
        }
        else
        {
            resolvedNote = AppendNote(resolvedNote, "Flat index is outside this INF flat table.");
        }

        return new FlatReferenceMetadata(flatIndex, entry, resolvedNote);
    }

    private static LayerReferenceMetadata MakeReference(
        int levelIndex,
        string layerTag,
        WordCountMetadata word,
        string kind,
        IReadOnlyList<TextureReferenceMetadata> textures,
        FlatReferenceMetadata? flat,
        string? doorType,
        string? facing,
        string? note)
    {
        return new LayerReferenceMetadata(
            levelIndex,
            layerTag,
            word.Value,
            $"0x{word.Value:X4}",
            word.Count,
            kind,
            textures,
            flat,
            doorType,
            facing,
            note);
    }

    /// <summary>
    /// Takes the first info reference that matches a known INF; otherwise the first INF overall, or
    /// null when none was supplied.
    /// </summary>
    private static InfMetadata? ResolveInfo(MifLevelMetadata level, Dictionary<string, InfMetadata> infoByName, IReadOnlyList<InfMetadata> fallback)
    {
        foreach (var infoReference in level.InfoReferences)
        {
            if (infoByName.TryGetValue(NormalizeInfoName(infoReference), out var info))
            {
                return info;
            }
        }

        return fallback.Count > 0 ? fallback[0] : null;
    }

    private static string NormalizeInfoName(string filename)
    {
        return filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename : $"{filename}.INF";
    }

    private static string? AppendNote(string? existing, string addition)
    {
        // An existing note that is null or only whitespace is replaced rather than joined with a
        // space.
        return string.IsNullOrWhiteSpace(existing) ? addition : $"{existing} {addition}";
    }
}
