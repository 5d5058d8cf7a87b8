using System.Security.Cryptography;
using System.Text.Json;

namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// The compiler's path, file, hash and identifier checks. A failed check throws a
/// <see cref="MapCompilerFailure"/> whose message starts with the caller's label, so the error
/// names the input that was refused. Paths are returned fully qualified.
/// </summary>
internal static class Safety
{
    // No naming policy: the anonymous objects already carry their final property names.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, NewLine = "\n" };

    public static string ExistingDirectory(string path, string label)
    {
        string full = Path.GetFullPath(path);
        Require(Directory.Exists(full), label + "_DIRECTORY_NOT_FOUND:" + full);
        return full;
    }

    public static string ExistingFile(string path, string label)
    {
        string full = Path.GetFullPath(path);
        Require(File.Exists(full), label + "_FILE_NOT_FOUND:" + full);
        return full;
    }

    public static string ExistingEmptyDirectory(string path, string label)
    {
        string full = ExistingDirectory(path, label);
        Require(!Directory.EnumerateFileSystemEntries(full).Any(), label + "_DIRECTORY_NOT_EMPTY:" + full);
        return full;
    }

    /// <summary>
    /// Checks that nothing exists at the path yet; the caller creates the directory once its other
    /// inputs have passed.
    /// </summary>
    public static string NewDirectory(string path, string label)
    {
        string full = Path.GetFullPath(path);
        Require(!Directory.Exists(full) && !File.Exists(full), label + "_ALREADY_EXISTS:" + full);
        return full;
    }

    /// <summary>
    /// Joins a portable relative path ("a/b/c.json") under the root. PortableRelative has already
    /// refused "..", "." and empty segments, so the child cannot leave the root.
    /// </summary>
    public static string SafeChild(string root, string relative, string label)
    {
        PortableRelative(relative, label);
        return Path.GetFullPath(Path.Combine(Path.GetFullPath(root), relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Accepts only a relative path of '/'-separated names: no "." or ".." segment, no empty
    /// segment, no rooted or drive form and no backslash. "." itself (the base folder) is refused.
    /// </summary>
    public static string PortableRelative(string relative, string label)
    {
        Require(relative.Length > 0 && !Path.IsPathRooted(relative) && !relative.Contains('\\') && !relative.Contains(':') &&
            relative.Split('/').All(segment => segment is not ("" or "." or "..")), label + "_NOT_PORTABLE_RELATIVE:" + relative);
        return relative;
    }

    public static void Require(bool condition, string code)
    {
        if (!condition) throw new MapCompilerFailure(code);
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it into place without overwriting, so
    /// the target is either absent or complete, and an existing file is refused, never replaced.
    /// </summary>
    public static void AtomicWriteNew(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        Require(!File.Exists(full) && !Directory.Exists(full), "OUTPUT_ALREADY_EXISTS:" + full);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, full, overwrite: false);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// UTF-8 JSON with LF line ends and one trailing newline, the same bytes on every platform.
    /// </summary>
    public static byte[] JsonBytes(object value) => [.. JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), JsonOptions), (byte)'\n'];

    public static string Sha256File(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// 64 hex digits in either case.
    /// </summary>
    public static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    public static bool IsReparsePoint(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// The id becomes part of the foundation tool's run ids, and so of its result folder names. The
    /// tool upper-cases a run id and turns anything outside A-Z, 0-9, '.', '_' and '-' into '-', so
    /// only an id already in that form names the folders that the compiler reads afterwards. At most
    /// 64 characters keep the run folder names well inside file-system name limits.
    /// </summary>
    public static void ValidateTransactionId(string transactionId) =>
        Require(transactionId.Length is > 0 and <= 64 &&
            transactionId.All(character => character is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '.' or '_' or '-'),
            "TRANSACTION_ID_INVALID:" + transactionId);
}
