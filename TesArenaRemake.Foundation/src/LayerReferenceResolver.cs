/*
 * Decodes raw MIF layer words into typed references: a kind such as Wall, Door or Floor, the INF
 * texture and flat entries it points at, and any door type, facing and notes. Resolve walks each
 * level's tagged layers and decodes their top words together with their counts, while ResolveValue
 * decodes one word for per-cell use. Each layer tag has its own bit layout. The FLOR, MAP1 and
 * MAP2 decoders pull out fields and pass the IDs to ResolveTexture and ResolveFlat, which look
 * them up in the INF tables and add notes when an ID cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation;

public static class LayerReferenceResolver
{
    /// <summary>
    /// Texture IDs at or above this are wrapped modulo 64 before the INF lookup.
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
                // Tags with no decoded layer add nothing; each top word keeps its own count in the
                // output.
                if (tag.Layer is null)
                {
                    continue;
                }

                foreach (var word in tag.Layer.TopWords)
                {
                    references.Add(ResolveValue(level.Index, tag.Tag, word.Value, word.Count, inf));
                }
            }
        }

        return references;
    }

    public static LayerReferenceMetadata ResolveValue(int levelIndex, string layerTag, int value, int count, InfMetadata inf)
    {
        var word = new WordCountMetadata(value, count);
        // Tags match ordinally and case-sensitively; any other tag yields an Unknown reference
        // with no textures instead of throwing.
        return layerTag switch
        {
            "FLOR" => ResolveFlor(levelIndex, layerTag, word, inf),
            "MAP1" => ResolveMap1(levelIndex, layerTag, word, inf),
            "MAP2" => ResolveMap2(levelIndex, layerTag, word, inf),
            _ => MakeReference(levelIndex, layerTag, word, "Unknown", new List<TextureReferenceMetadata>(), null, null, null, "Unsupported layer tag.")
        };
    }

    private static LayerReferenceMetadata ResolveFlor(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata inf)
    {
        // The high byte is the floor texture ID, or a chasm type for 12, 13 and 14. The low byte
        // is the flat ID plus one, with 0 meaning no flat; so 0x0203 gives floor texture 2 and
        // flat index 2.
        var upperByte = (word.Value & 0xFF00) >> 8;
        var lowerByte = word.Value & 0x00FF;
        var flat = lowerByte > 0
            ? ResolveFlat(lowerByte - 1, inf, "FLOR low byte stores flat ID minus one in original Arena behavior.")
            : null;

        // Chasm textures come from INF special keys, not from the high byte; a missing key gives
        // texture 0 with a note.
        if (upperByte == 12)
        {
            return MakeReference(levelIndex, layerTag, word, "DryChasm", new List<TextureReferenceMetadata>
            {
                ResolveSpecialTexture("*DRYCHASM", "Chasm", inf)
            }, flat, null, null, null);
        }

        if (upperByte == 13)
        {
            return MakeReference(levelIndex, layerTag, word, "WetChasm", new List<TextureReferenceMetadata>
            {
                ResolveSpecialTexture("*WETCHASM", "Chasm", inf)
            }, flat, null, null, null);
        }

        if (upperByte == 14)
        {
            return MakeReference(levelIndex, layerTag, word, "LavaChasm", new List<TextureReferenceMetadata>
            {
                ResolveSpecialTexture("*LAVACHASM", "Chasm", inf)
            }, flat, null, null, null);
        }

        return MakeReference(levelIndex, layerTag, word, "Floor", new List<TextureReferenceMetadata>
        {
            ResolveTexture("Floor", upperByte, inf)
        }, flat, null, null, null);
    }

    private static LayerReferenceMetadata ResolveMap1(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata inf)
    {
        var value = word.Value;
        if (value == 0)
        {
            return MakeReference(levelIndex, layerTag, word, "Empty", new List<TextureReferenceMetadata>(), null, null, null, null);
        }

        var highNibble = (value & 0xF000) >> 12;
        // High nibble 0x8 is tested before the 0x8000 check below, so these words never reach the
        // high-bit switch; here the low byte is the flat index itself, with no minus one.
        if (highNibble == 0x8)
        {
            var flatIndex = value & 0x00FF;
            return MakeReference(levelIndex, layerTag, word, "EntityOrFlat", new List<TextureReferenceMetadata>(), ResolveFlat(flatIndex, inf, "MAP1 0x8 voxels store the flat index directly."), null, null, null);
        }

        // With the high bit clear the word is a solid wall or a raised platform, depending on
        // whether its two bytes are equal.
        if ((value & 0x8000) == 0)
        {
            var upperByte = (value & 0xFF00) >> 8;
            var lowerByte = value & 0x00FF;
            // Equal bytes mark a plain wall whose texture is that byte minus one, so 0x0505 is a
            // wall with Side texture 4.
            if (upperByte == lowerByte)
            {
                return MakeReference(levelIndex, layerTag, word, "Wall", new List<TextureReferenceMetadata>
                {
                    ResolveTexture("Side", upperByte - 1, inf)
                }, null, null, null, null);
            }

            // Unequal bytes pack four selectors: for 0x1A23 the side is 3, the cap 2, the height
            // index 0x1A & 7 = 2 and the thickness index (0x1A & 0x78) >> 3 = 3.
            var sideIndex = lowerByte & 0x0F;
            var capIndex = (lowerByte & 0xF0) >> 4;
            var heightIndex = upperByte & 0x07;
            var thicknessIndex = (upperByte & 0x78) >> 3;
            var note = $"Raised platform selectors: side *BOXSIDE:{sideIndex}, cap *BOXCAP:{capIndex}, heightIndex {heightIndex}, thicknessIndex {thicknessIndex}.";
            // All three textures come from INF special keys, and the *CEILING entry is filed under
            // the Floor role.
            return MakeReference(levelIndex, layerTag, word, "Raised", new List<TextureReferenceMetadata>
            {
                ResolveSpecialTexture($"*BOXSIDE:{sideIndex}", "Side", inf),
                ResolveSpecialTexture("*CEILING", "Floor", inf),
                ResolveSpecialTexture($"*BOXCAP:{capIndex}", "Ceiling", inf)
            }, null, null, null, note);
        }

        // High nibbles 0x9 to 0xF land here. Bit 0x0100 turns the collider off for transparent
        // walls and picks left or right for diagonals, and 0xE and 0xF become OtherVoxel.
        return highNibble switch
        {
            0x9 => MakeReference(levelIndex, layerTag, word, "TransparentWall", new List<TextureReferenceMetadata>
            {
                ResolveTexture("Side", (value & 0x00FF) - 1, inf)
            }, null, null, null, (value & 0x0100) == 0 ? "Collider enabled." : "Collider disabled."),
            0xA => ResolveEdge(levelIndex, layerTag, word, inf),
            0xB => ResolveDoor(levelIndex, layerTag, word, inf),
            0xC => MakeReference(levelIndex, layerTag, word, "Unknown0xC", new List<TextureReferenceMetadata>(), null, null, null, "original Arena behavior treats this voxel type as unrecognized."),
            0xD => MakeReference(levelIndex, layerTag, word, "Diagonal", new List<TextureReferenceMetadata>
            {
                ResolveTexture("Side", (value & 0x00FF) - 1, inf)
            }, null, null, (value & 0x0100) == 0 ? "RightDiagonal" : "LeftDiagonal", null),
            _ => MakeReference(levelIndex, layerTag, word, "OtherVoxel", new List<TextureReferenceMetadata>(), null, null, null, $"Unimplemented MAP1 high nibble 0x{highNibble:X}.")
        };
    }

    private static LayerReferenceMetadata ResolveEdge(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata inf)
    {
        // The low six bits hold the texture ID plus one; a 0 there would give -1, so it is reset
        // to 0 with a note.
        var textureId = (word.Value & 0x003F) - 1;
        var note = (string?)null;
        if (textureId < 0)
        {
            textureId = 0;
            note = "original Arena behavior defaults invalid 0xA edge texture IDs to 0.";
        }

        // Bits 0x40 and 0x80 pick one of four facings, so 0xA041 is an edge facing NegativeX with
        // texture 0.
        var orientationBits = word.Value & 0x00C0;
        var facing = orientationBits switch
        {
            0x00 => "PositiveZ",
            0x40 => "NegativeX",
            0x80 => "NegativeZ",
            0xC0 => "PositiveX",
            _ => throw new InvalidOperationException($"MAP1_EDGE_ORIENTATION_BITS_INVALID:0x{orientationBits:X2}")
        };

        return MakeReference(levelIndex, layerTag, word, "Edge", new List<TextureReferenceMetadata>
        {
            ResolveTexture("Side", textureId, inf)
        }, null, null, facing, note);
    }

    private static LayerReferenceMetadata ResolveDoor(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata inf)
    {
        // Bits 6 and 7 shifted down by four give 0x0, 0x4, 0x8 or 0xC, and only 0xC reaches the
        // splitting fallback.
        var typeNibble = (word.Value & 0x00C0) >> 4;
        var doorType = typeNibble switch
        {
            0x0 => "Swinging",
            0x4 => "Sliding",
            0x8 => "Raising",
            _ => "SplittingFallback"
        };
        var note = doorType == "SplittingFallback"
            ? $"original Arena behavior treats unrecognized door type 0x{typeNibble:X} as splitting."
            : null;

        // The door texture is the low six bits minus one; a zero field gives -1, which
        // ResolveTexture leaves unresolved with a note, whereas edges reset it to 0.
        return MakeReference(levelIndex, layerTag, word, "Door", new List<TextureReferenceMetadata>
        {
            ResolveTexture("Door", (word.Value & 0x003F) - 1, inf)
        }, null, doorType, null, note);
    }

    private static LayerReferenceMetadata ResolveMap2(int levelIndex, string layerTag, WordCountMetadata word, InfMetadata inf)
    {
        if (word.Value == 0)
        {
            return MakeReference(levelIndex, layerTag, word, "Empty", new List<TextureReferenceMetadata>(), null, null, null, null);
        }

        // Any nonzero MAP2 word is a ceiling wall whose texture is the low seven bits minus one;
        // higher bits are ignored.
        return MakeReference(levelIndex, layerTag, word, "CeilingWall", new List<TextureReferenceMetadata>
        {
            ResolveTexture("Side", (word.Value & 0x007F) - 1, inf)
        }, null, null, null, null);
    }

    private static TextureReferenceMetadata ResolveSpecialTexture(string key, string role, InfMetadata inf)
    {
        // Keys such as *BOXSIDE:3 are looked up in the INF's special texture IDs, and a found ID
        // is wrapped and looked up like any other texture.
        if (inf is not null && inf.SpecialTextureIds.TryGetValue(key, out var textureId))
        {
            return ResolveTexture(role, textureId, inf, $"Resolved from {key}.");
        }

        return ResolveTexture(role, 0, inf, $"Missing {key}; original Arena behavior falls back to texture ID 0 for this case.");
    }

    private static TextureReferenceMetadata ResolveTexture(string role, int textureId, InfMetadata inf, string? note = null)
    {
        // A negative ID is returned with a null clamped ID and a null entry, skipping both
        // wrapping and lookup.
        if (textureId < 0)
        {
            return new TextureReferenceMetadata(role, textureId, null, null, AppendNote(note, "Texture ID is negative and cannot be resolved."));
        }

        // For example, ID 70 becomes 6 and gets a note about the wrap, while IDs 0 to 63 pass
        // through unchanged.
        var clamped = textureId >= TotalVoxelTextureIds ? textureId % TotalVoxelTextureIds : textureId;
        TextureEntryMetadata? entry = null;
        var effectiveNote = note;
        // A null INF, or a clamped ID past the end of the table, leaves the entry null and states
        // the reason in the note.
        if (inf is null)
        {
            effectiveNote = AppendNote(effectiveNote, "No INF metadata was available for this level.");
        }
        else if (clamped < inf.VoxelTextureEntries.Count)
        {
            entry = inf.VoxelTextureEntries[clamped];
        }
        else
        {
            effectiveNote = AppendNote(effectiveNote, $"Clamped texture ID {clamped} is outside this INF texture table.");
        }

        if (textureId != clamped)
        {
            effectiveNote = AppendNote(effectiveNote, $"Original texture ID {textureId} was clamped modulo {TotalVoxelTextureIds}.");
        }

        return new TextureReferenceMetadata(role, textureId, clamped, entry, effectiveNote);
    }

    private static FlatReferenceMetadata ResolveFlat(int flatIndex, InfMetadata inf, string note)
    {
        FlatEntryMetadata? entry = null;
        var effectiveNote = note;
        // The checks run in the order negative, missing INF, in range, so a negative index is
        // reported as negative even when there is no INF; the entry stays null in each failed
        // case.
        if (flatIndex < 0)
        {
            effectiveNote = AppendNote(effectiveNote, "Flat index is negative and cannot be resolved.");
        }
        else if (inf is null)
        {
            effectiveNote = AppendNote(effectiveNote, "No INF metadata was available for this level.");
        }
        else if (flatIndex < inf.FlatEntries.Count)
        {
            entry = inf.FlatEntries[flatIndex];
        }
        else
        {
            effectiveNote = AppendNote(effectiveNote, "Flat index is outside this INF flat table.");
        }

        return new FlatReferenceMetadata(flatIndex, entry, effectiveNote);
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
        // HexValue has at least four uppercase hex digits, so 2563 becomes 0x0A03.
        return new LayerReferenceMetadata(levelIndex, layerTag, word.Value, $"0x{word.Value:X4}", word.Count, kind, textures, flat, doorType, facing, note);
    }

    private static InfMetadata? ResolveInfo(MifLevelMetadata level, IReadOnlyDictionary<string, InfMetadata> infoByName, IReadOnlyList<InfMetadata> fallback)
    {
        foreach (var reference in level.InfoReferences)
        {
            if (infoByName.TryGetValue(NormalizeInfoName(reference), out var info))
            {
                return info;
            }
        }

        // The first matching INF reference wins; otherwise the first INF overall, or null when the
        // list is empty.
        return fallback.Count > 0 ? fallback[0] : null;
    }

    private static string NormalizeInfoName(string filename)
    {
        return filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename : filename + ".INF";
    }

    private static string? AppendNote(string? existing, string addition)
    {
        // Joins notes with a single space; a null or blank existing note is replaced by the
        // addition.
        return string.IsNullOrWhiteSpace(existing) ? addition : existing + " " + addition;
    }
}
