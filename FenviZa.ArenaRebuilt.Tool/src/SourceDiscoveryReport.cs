namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// What <see cref="ArenaSourceDiscovery.Discover"/> found: one candidate per distinct folder, in the
/// order the folders were tried.
/// </summary>
public sealed class SourceDiscoveryReport
{
    public string Result { get; set; } = string.Empty;
    public int CandidateCount { get; set; }
    public List<SourceCandidate> Candidates { get; set; } = [];
}

/// <summary>
/// One tried folder. NormalizedRoot is the folder holding GLOBAL.BSA, or null when none was found.
/// </summary>
public sealed record SourceCandidate(
    string Method,
    string Candidate,
    string? NormalizedRoot,
    bool GlobalBsaPresent,
    string Disposition);
