using System.Security.Cryptography;
using System.Text;

namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// A fingerprint of every file under the Arena source folder: each file's relative path, length
/// and SHA-256, in ordinal path order, folded into one aggregate hash. As a record of that hash, two
/// captures are equal exactly when the folder holds the same files with the same bytes.
/// </summary>
internal sealed record SourceDirectoryIdentity(string AggregateSha256)
{
    public static SourceDirectoryIdentity Capture(string sourceRoot)
    {
        string root = Safety.ExistingDirectory(sourceRoot, "ARENA_SOURCE");
        using var aggregate = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
        foreach (string relative in Directory.EnumerateFiles(root, "*", options)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/')).Order(StringComparer.Ordinal))
        {
            string path = Path.Combine(root, relative);
            long length = new FileInfo(path).Length;
            aggregate.AppendData(Encoding.UTF8.GetBytes(relative + "\n" + length + "\n" + Safety.Sha256File(path) + "\n"));
        }
        return new SourceDirectoryIdentity(Convert.ToHexStringLower(aggregate.GetHashAndReset()));
    }
}
