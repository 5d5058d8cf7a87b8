namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// The inputs of the compile command, in the order of its options.
/// </summary>
internal sealed record MapCompileRequest(
    string Source,
    string RuntimeRoot,
    string Stage,
    string RuntimeRegistry,
    string TargetManifest,
    string ProofOutput,
    string ResultOutput,
    string TransactionId,
    bool ExistingEmptyStage);
