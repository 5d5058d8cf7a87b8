namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// Issued by <see cref="DirectSourcePreparation.ValidateCurrentSourceSession"/> only after the original
/// files passed validation. SourceRoot is the folder the user chose; OriginalSourceRoot is the folder
/// holding GLOBAL.BSA that validation found in it. Critical file digests are empty for a file that is
/// not present as a loose file.
/// </summary>
internal sealed record LauncherValidatedSourceReceiptV01(
    string SourceRoot,
    string OriginalSourceRoot,
    string SourceManifestSha256,
    string SourceSessionIdentity,
    string StartMifSha256,
    string GlobalBsaSha256,
    string AcdExeSha256,
    int SourceFiles,
    long SourceBytes)
{
    /// <summary>Compares paths only, without touching the disk, so the window can call it on every refresh.</summary>
    public bool MatchesSelectedSource(string selectedSource)
    {
        try { return string.Equals(DirectSourcePreparation.FullRoot(selectedSource), SourceRoot, StringComparison.Ordinal); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Hashes the critical files again and compares them with the digests taken at validation, so a
    /// file changed since then is caught before the session is prepared.
    /// </summary>
    public bool TryRecheckFast(string packageRoot, string selectedSource, out string invalid)
    {
        invalid = string.Empty;
        if (!MatchesSelectedSource(selectedSource))
        {
            invalid = "The selected folder is not the one that was validated.";
            return false;
        }
        foreach ((string name, string expected) in CriticalFiles())
        {
            string path = Path.Combine(OriginalSourceRoot, name);
            if (DirectSourcePreparation.Sha256IfPresent(path) != expected)
            {
                invalid = name + " changed since validation: " + path;
                return false;
            }
        }
        return true;
    }

    internal (string Name, string Sha256)[] CriticalFiles() =>
        [("GLOBAL.BSA", GlobalBsaSha256), ("START.MIF", StartMifSha256), ("ACD.EXE", AcdExeSha256)];
}
