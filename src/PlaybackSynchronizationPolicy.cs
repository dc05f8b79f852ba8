/*
 * Pure decision functions for audio/video sync: one decides when startup playback has warmed up
 * enough to commit, the other decides when audio drift warrants a recovery. Callers keep the
 * sample counters and timestamps and pass back the returned counts on the next call.
 */
using System;

namespace GlassVideoPlayer;

internal readonly record struct StartupSyncDecision(
    int ProgressSamples,
    bool ProgressIsStable,
    bool TimedOut,
    bool ShouldCommit);

internal readonly record struct DriftRecoveryDecision(
    int BreachSamples,
    double DriftMs,
    bool ShouldRecover);

internal static class PlaybackSynchronizationPolicy
{
    public const int StartupMinimumWaitMs = 240;
    public const int StartupWarmupTimeoutMs = 800;
    public const double StartupMinimumProgressMs = 4.0;
    public const double StartupStableSpeedRatio = 0.45;
    public const int StartupProgressSamplesRequired = 1;
    public const int AudioDriftSamplesBeforeRecovery = 4;
    public const int AudioRecoveryCooldownMs = 30_000;
    public const double AudioRecoveryThresholdMs = 750.0;

    /// <summary>
    /// Non-finite or non-positive rates fall back to 1, and invalid positions are clamped. The
    /// required advance is the larger of 4 ms and 45% of the real-time expectation: 100 ms elapsed
    /// at rate 1 needs 45 ms of video progress. A backward jump of 4 ms or more resets the count,
    /// while smaller stalls keep it. Committing needs ready audio, 240 ms since start, and one
    /// progress sample or the 800 ms timeout.
    /// </summary>
    public static StartupSyncDecision EvaluateStartup(
        DateTime startedUtc,
        DateTime lastSampleUtc,
        double previousVideoMs,
        double currentVideoMs,
        DateTime nowUtc,
        double playbackRate,
        bool audioIsReady,
        int progressSamples)
    {
        var rate = double.IsFinite(playbackRate) && playbackRate > 0 ? playbackRate : 1;
        var previous = double.IsFinite(previousVideoMs) ? Math.Max(0, previousVideoMs) : 0;
        var current = double.IsFinite(currentVideoMs) ? Math.Max(0, currentVideoMs) : previous;
        var elapsedMs = Math.Max(1.0, (nowUtc - lastSampleUtc).TotalMilliseconds);
        var videoAdvanceMs = current - previous;
        var requiredProgressMs = Math.Max(
            StartupMinimumProgressMs,
            elapsedMs * rate * StartupStableSpeedRatio);
        var progressed = videoAdvanceMs >= requiredProgressMs;
        if (progressed)
        {
            progressSamples++;
        }
        else if (videoAdvanceMs <= -StartupMinimumProgressMs)
        {
            progressSamples = 0;
        }

        var elapsedStartupMs = Math.Max(0, (nowUtc - startedUtc).TotalMilliseconds);
        var minimumWarmupElapsed = elapsedStartupMs >= StartupMinimumWaitMs;
        var timedOut = elapsedStartupMs >= StartupWarmupTimeoutMs;
        var shouldCommit = audioIsReady
                           && minimumWarmupElapsed
                           && (progressSamples >= StartupProgressSamplesRequired || timedOut);
        return new StartupSyncDecision(
            Math.Max(0, progressSamples),
            progressed,
            timedOut,
            shouldCommit);
    }

    /// <summary>
    /// A non-finite position makes drift infinite, which counts as a breach. Each sample over 750
    /// ms increments the streak, and any sample within the threshold resets it to 0. Recovery fires
    /// on the fourth consecutive breach, and only if 30 s have passed since the last recovery.
    /// </summary>
    public static DriftRecoveryDecision EvaluateAudioDrift(
        double videoMs,
        double audioMs,
        int currentBreachSamples,
        DateTime nowUtc,
        DateTime lastRecoveryUtc)
    {
        var driftMs = double.IsFinite(videoMs) && double.IsFinite(audioMs)
            ? Math.Abs(audioMs - videoMs)
            : double.PositiveInfinity;
        var breachSamples = driftMs > AudioRecoveryThresholdMs
            ? Math.Max(0, currentBreachSamples) + 1
            : 0;
        var cooldownElapsed = (nowUtc - lastRecoveryUtc).TotalMilliseconds >= AudioRecoveryCooldownMs;
        return new DriftRecoveryDecision(
            breachSamples,
            driftMs,
            breachSamples >= AudioDriftSamplesBeforeRecovery && cooldownElapsed);
    }
}
