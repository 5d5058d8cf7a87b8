/*
 * Decodes a wilderness RMD template file into three 64x64 planes of 16-bit words, and records
 * hashes and byte accounting for the file. Decode reads the template number from the filename
 * through ParseTemplateId. Numbers up to 4 are read as plain little-endian words. Higher numbers
 * are read as a declared word count followed by signed run-length records. The flat word array is
 * then cut into planes, each plane is hashed by re-encoding its words, and the unconsumed tail of
 * the file is hashed separately. Malformed input throws InvalidDataException.
 */
using System.Buffers.Binary;

namespace TesArenaRemake.Foundation;

/// <summary>
/// DecodedSha256 is the SHA-256 of the plane's words written back as little-endian 16-bit values,
/// not a hash of the source bytes.
/// </summary>
public sealed record ArenaWildernessRmdPlaneV01(
    int PlaneIndex,
    int Width,
    int Height,
    int WordCount,
    string DecodedSha256,
    IReadOnlyList<int> Words);

/// <summary>
/// Decode only returns this record with Result set to PASS; every failure is thrown as an exception
/// instead.
/// </summary>
public sealed record ArenaWildernessRmdDecodeResultV01(
    string Schema,
    string Result,
    string DecoderId,
    string SourceFilename,
    int TemplateId,
    string SourceSha256,
    int SourceByteCount,
    string Encoding,
    int DeclaredWordCount,
    int DecodedWordCount,
    int ConsumedByteCount,
    int TrailingByteCount,
    string TrailingBytesSha256,
    IReadOnlyList<ArenaWildernessRmdPlaneV01> Planes,
    string SourceAuthority);

public static class ArenaWildernessRmdCodecV01
{
    public const string DecoderId = "ARENA_WILDERNESS_RMD_CODEC_V01";
    public const string SchemaId = "ARENA_WILDERNESS_RMD_DECODE_RESULT_V01";
    public const int TemplateMinimum = 1;
    public const int TemplateMaximum = 70;
    public const int PlaneWidth = 64;
    public const int PlaneHeight = 64;
    public const int PlaneWordCount = PlaneWidth * PlaneHeight;
    public const int PlaneCount = 3;
    public const int TotalWordCount = PlaneCount * PlaneWordCount;
    /// <summary>
    /// Three planes of 64 × 64 give 12288 words, so a raw template must be exactly 24576 bytes.
    /// </summary>
    public const int RawByteCount = TotalWordCount * sizeof(ushort);
    public const string SourceAuthority =
        "ACD.UNPACKED.EXE:317B:0189_RAW_IDS_001_004;3294:0CBD_SIGNED_WORD_RLE";

    public static ArenaWildernessRmdDecodeResultV01 Decode(ArenaFileBlob? source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var templateId = ParseTemplateId(source.RelativePath);
        var bytes = source.Bytes;
        var sourceSha = Hashing.Sha256Hex(bytes).ToLowerInvariant();
        string encoding;
        int[] words;
        int consumed;
        // ParseTemplateId has already limited the number to 1..70, so this branch covers templates
        // 1 to 4.
        if (templateId <= 4)
        {
            if (bytes.Length != RawByteCount)
                throw new InvalidDataException($"Raw wilderness template {source.RelativePath} must contain exactly {RawByteCount} bytes.");
            words = ReadRawWords(bytes, 0, TotalWordCount);
            encoding = "SOURCE_RAW_3X64X64_WORD_PLANES";
            consumed = bytes.Length;
        }
        else
        {
            // Six bytes is the smallest valid file: a 2-byte count plus one 4-byte record. Odd
            // lengths are refused because every field is a whole 16-bit word.
            if (bytes.Length < 6 || (bytes.Length & 1) != 0)
                throw new InvalidDataException($"Compressed wilderness template {source.RelativePath} has an invalid byte length.");
            var offset = 0;
            var declared = ReadUInt16(bytes, ref offset, source.RelativePath);
            if (declared != TotalWordCount)
                throw new InvalidDataException($"Compressed wilderness template {source.RelativePath} declares {declared} words instead of {TotalWordCount}.");
            words = DecodeSignedWordRuns(bytes, ref offset, declared, source.RelativePath);
            encoding = "SOURCE_SIGNED_WORD_RUN_RLE";
            // The run decoder leaves offset where decoding stopped. Bytes after that point are
            // reported as trailing rather than rejected.
            consumed = offset;
        }

        var trailingLength = bytes.Length - consumed;
        if (trailingLength < 0 || (trailingLength & 1) != 0)
            throw new InvalidDataException($"Wilderness template {source.RelativePath} has invalid trailing-byte accounting.");
        // An empty tail still gets the SHA-256 of zero bytes, so this field is never blank.
        var trailingSha = trailingLength == 0
            ? Hashing.Sha256Hex(Array.Empty<byte>()).ToLowerInvariant()
            : Hashing.Sha256Hex(bytes.AsSpan(consumed, trailingLength).ToArray()).ToLowerInvariant();
        var planes = Enumerable.Range(0, PlaneCount).Select(planeIndex =>
        {
            // Plane n covers flat indices n*4096 through n*4096+4095; for example, plane 2 starts
            // at index 8192.
            var planeWords = words.AsSpan(planeIndex * PlaneWordCount, PlaneWordCount).ToArray();
            return new ArenaWildernessRmdPlaneV01(
                planeIndex,
                PlaneWidth,
                PlaneHeight,
                PlaneWordCount,
                HashWords(planeWords),
                planeWords);
        }).ToArray();
        return new(
            SchemaId,
            "PASS",
            DecoderId,
            source.RelativePath.ToUpperInvariant(),
            templateId,
            sourceSha,
            bytes.Length,
            encoding,
            TotalWordCount,
            words.Length,
            consumed,
            trailingLength,
            trailingSha,
            planes,
            SourceAuthority);
    }

    /// <summary>
    /// The path and extension are dropped and the rest is uppercased, so it must be WILD plus three
    /// characters that parse to 1..70. For example, wild005.rmd yields 5, while WILD71 and WILD0005
    /// fail the length test.
    /// </summary>
    public static int ParseTemplateId(string filename)
    {
        var upper = Path.GetFileNameWithoutExtension(filename).ToUpperInvariant();
        if (!upper.StartsWith("WILD", StringComparison.Ordinal) ||
            upper.Length != 7 ||
            !int.TryParse(upper.AsSpan(4), out var templateId) ||
            templateId is < TemplateMinimum or > TemplateMaximum)
            throw new InvalidDataException("Not a source wilderness RMD identity: " + filename);
        return templateId;
    }

    private static int[] DecodeSignedWordRuns(
        byte[] bytes,
        ref int offset,
        int declaredWordCount,
        string filename)
    {
        var output = new int[declaredWordCount];
        var outputOffset = 0;
        // Each record starts with a 16-bit count read as signed. A negative count -n is followed
        // by one word that is repeated n times. A positive count n is followed by n literal words.
        // For example, bytes FE FF 07 00 give two 7s. The loop ends as soon as the declared total
        // is filled.
        while (outputOffset < declaredWordCount)
        {
            var signedCount = unchecked((short)ReadUInt16(bytes, ref offset, filename));
            if (signedCount == 0)
                throw new InvalidDataException("Compressed wilderness template " + filename + " contains a zero-length run.");
            // The negation happens in int, so a count of -32768 becomes 32768, and the overrun
            // check below then rejects it.
            var length = signedCount < 0 ? -signedCount : signedCount;
            if (length > declaredWordCount - outputOffset)
                throw new InvalidDataException("Compressed wilderness template " + filename + " overruns its declared output.");
            if (signedCount < 0)
            {
                var repeated = ReadUInt16(bytes, ref offset, filename);
                output.AsSpan(outputOffset, length).Fill(repeated);
                outputOffset += length;
                continue;
            }

            var payloadLength = checked(length * sizeof(ushort));
            // The test is written as a subtraction from the length rather than offset +
            // payloadLength, so the bounds check itself cannot overflow.
            if (offset > bytes.Length - payloadLength)
                throw new InvalidDataException("Compressed wilderness template " + filename + " truncates a literal run.");
            for (var wordIndex = 0; wordIndex < length; wordIndex++)
                output[outputOffset++] = BinaryPrimitives.ReadUInt16LittleEndian(
                    bytes.AsSpan(offset + wordIndex * sizeof(ushort), sizeof(ushort)));
            offset += payloadLength;
        }

        return output;
    }

    /// <summary>
    /// This method does no length check of its own. Decode calls it only after confirming the exact
    /// raw byte count.
    /// </summary>
    private static int[] ReadRawWords(byte[] bytes, int offset, int count)
    {
        var words = new int[count];
        for (var index = 0; index < count; ++index)
            words[index] = BinaryPrimitives.ReadUInt16LittleEndian(
                bytes.AsSpan(offset + index * sizeof(ushort), sizeof(ushort)));
        return words;
    }

    private static int ReadUInt16(byte[] bytes, ref int offset, string filename)
    {
        // The same subtraction form keeps the check from overflowing. The offset advances only
        // after a successful read.
        if (offset > bytes.Length - sizeof(ushort))
            throw new InvalidDataException("Wilderness template " + filename + " ends inside a word-run record.");
        var value = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, sizeof(ushort)));
        offset += sizeof(ushort);
        return value;
    }

    private static string HashWords(IReadOnlyList<int> words)
    {
        var buffer = new byte[checked(words.Count * sizeof(ushort))];
        for (var index = 0; index < words.Count; ++index)
        {
            // Casting to uint turns negative values into large ones, so one comparison rejects
            // both negatives and anything above 65535.
            if ((uint)words[index] > ushort.MaxValue)
                throw new InvalidDataException("Decoded wilderness plane contains a non-word value.");
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(index * sizeof(ushort), sizeof(ushort)), (ushort)words[index]);
        }

        return Hashing.Sha256Hex(buffer).ToLowerInvariant();
    }
}
