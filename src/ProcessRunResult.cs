/*
 * Carries a process run's outcome; Cancelled defaults to false, ExitCode to -1.
 */
namespace GlassVideoPlayer;

internal sealed record ProcessRunResult(
    bool Success,
    string StandardOutput,
    string StandardError,
    bool Cancelled = false,
    int ExitCode = -1);
