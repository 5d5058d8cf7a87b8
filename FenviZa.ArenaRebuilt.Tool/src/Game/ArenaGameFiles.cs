using System.Security.Cryptography;

namespace FenviZa.ArenaRebuilt.Tool.Game;

/// <summary>
/// The identity of the original game files: the exact-hash validation that discovery leaves to its
/// callers compares these digests.
/// </summary>
public static class ArenaGameFiles
{
    /// <summary>
    /// The one supported GLOBAL.BSA, as pinned by the wilderness runtimes of the foundation
    /// (ArenaWildernessProductRuntimeV01.GlobalBsaSha256).
    /// </summary>
    public const string GlobalBsaSha256 = "345385c1565d9ca73e2d59d71a422498135485e2d01d4df66355ed804209042d";

    /// <summary>Lower-case hex SHA-256 of a file's contents.</summary>
    public static string Sha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
