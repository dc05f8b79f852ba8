namespace GlassVideoPlayer;

/// <summary>
/// Result of an external process run whose standard output is captured as raw bytes.
/// </summary>
internal sealed record BinaryProcessRunResult(bool Success, byte[] StandardOutput, string StandardError, bool Cancelled = false, int ExitCode = -1);
