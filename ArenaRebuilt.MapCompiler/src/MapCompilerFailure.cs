namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// A refusal by the compiler or one of its checks. The message is the check's code (often with the
/// refused value after a colon), which the error JSON of the command line reports.
/// </summary>
internal sealed class MapCompilerFailure(string message) : Exception(message);
