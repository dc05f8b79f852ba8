/*
 * Tracks the measurements for one media session: open and first-frame latency, source metadata,
 * seek latency, audio/video drift and process resource rates. Callers pass the current time into
 * each method, so the class reads no clock itself. BeginMediaOpen starts a session, and the open
 * and first-presentation latencies are measured from it. BeginSeek followed by repeated
 * ObservePosition calls resolves a seek. Consecutive RecordRuntimeSample calls become per-interval
 * rates, and GetSnapshot copies everything out.
 */
using System;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GlassVideoPlayer;

/// <summary>
/// Latency and metadata fields stay null until measured. Collection counts cover the last sampling
/// interval, not the whole process.
/// </summary>
internal readonly record struct PlaybackTelemetrySnapshot(
    double? MediaOpenLatencyMs,
    double? FirstPresentationLatencyMs,
    int VideoWidth,
    int VideoHeight,
    string? VideoCodec,
    double? SourceFps,
    string? ColorDescription,
    string LastSeekLabel,
    double? LastSeekLatencyMs,
    bool LastSeekTimedOut,
    bool SeekPending,
    double? AudioDriftMs,
    double CpuPercent,
    double WorkingSetMiB,
    double ManagedHeapMiB,
    double AllocatedMiBPerSecond,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections);

internal sealed class PlaybackTelemetry
{
    /// <summary>
    /// ObservePosition closes a seek as timed out once it has been pending this long.
    /// </summary>
    private static readonly TimeSpan SeekTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A position within this many milliseconds of the target, on either side, counts as a finished
    /// seek.
    /// </summary>
    private const double SeekCompletionToleranceMs = 160;
    private const double BytesPerMiB = 1_048_576;

    /// <summary>
    /// Null until BeginMediaOpen runs, and without a value neither latency is ever set.
    /// </summary>
    private TimeSpan? _openRequestedAt;
    private double? _mediaOpenLatencyMs;
    private double? _firstPresentationLatencyMs;
    private int _videoWidth;
    private int _videoHeight;
    private string? _videoCodec;
    private double? _sourceFps;
    private string? _colorDescription;
    private bool _seekPending;
    private TimeSpan _seekRequestedAt;
    private double _seekTargetMs;
    private string _lastSeekLabel = "Нет измерений";
    private double? _lastSeekLatencyMs;
    private bool _lastSeekTimedOut;
    private double? _audioDriftMs;
    private PlaybackRuntimeSample? _previousRuntimeSample;
    private double _cpuPercent;
    private double _workingSetMiB;
    private double _managedHeapMiB;
    private double _allocatedMiBPerSecond;
    private int _gen0Collections;
    private int _gen1Collections;
    private int _gen2Collections;

    /// <summary>
    /// Clears per-media values and seek state. The runtime figures and previous runtime sample are
    /// kept, so resource rates continue across media changes.
    /// </summary>
    public void BeginMediaOpen(TimeSpan now)
    {
        _openRequestedAt = now;
        _mediaOpenLatencyMs = null;
        _firstPresentationLatencyMs = null;
        _videoWidth = 0;
        _videoHeight = 0;
        _videoCodec = null;
        _sourceFps = null;
        _colorDescription = null;
        _seekPending = false;
        _lastSeekLabel = "Нет измерений";
        _lastSeekLatencyMs = null;
        _lastSeekTimedOut = false;
        _audioDriftMs = null;
    }

    public void MarkMediaOpened(TimeSpan now, int width, int height)
    {
        // Clamped at zero so an earlier clock value never yields a negative latency.
        if (_openRequestedAt is { } openRequestedAt)
            _mediaOpenLatencyMs = Math.Max(0, (now - openRequestedAt).TotalMilliseconds);
        // Passing nulls keeps any codec, frame rate and color description already recorded.
        UpdateSourceMetadata(width, height, null, null, null);
    }

    public void MarkFirstPresentation(TimeSpan now)
    {
        // Only the first call after BeginMediaOpen counts, and later presentations are ignored.
        if (_firstPresentationLatencyMs is null && _openRequestedAt is { } openRequestedAt)
            _firstPresentationLatencyMs = Math.Max(0, (now - openRequestedAt).TotalMilliseconds);
    }

    public void UpdateSourceMetadata(
        int width,
        int height,
        string? videoCodec,
        double? sourceFps,
        string? colorDescription)
    {
        // A value overwrites only when it is valid. Zero sizes, blank strings and non-positive or
        // infinite frame rates keep the earlier values.
        if (width > 0)
            _videoWidth = width;
        if (height > 0)
            _videoHeight = height;
        if (!string.IsNullOrWhiteSpace(videoCodec))
            _videoCodec = videoCodec.Trim();
        if (sourceFps is > 0 && double.IsFinite(sourceFps.Value))
            _sourceFps = sourceFps;
        if (!string.IsNullOrWhiteSpace(colorDescription))
            _colorDescription = colorDescription.Trim();
    }

    public void BeginSeek(TimeSpan now, double targetMs, string label)
    {
        _seekPending = true;
        _seekRequestedAt = now;
        // A NaN, infinite or negative target becomes 0, and a new seek replaces any pending one.
        _seekTargetMs = Math.Max(0, double.IsFinite(targetMs) ? targetMs : 0);
        _lastSeekLabel = string.IsNullOrWhiteSpace(label) ? "Seek" : label.Trim();
        _lastSeekLatencyMs = null;
        _lastSeekTimedOut = false;
    }

    public void ObservePosition(TimeSpan now, double positionMs)
    {
        if (!_seekPending) return;
        var elapsed = now - _seekRequestedAt;
        var normalizedPositionMs = double.IsFinite(positionMs)
            ? Math.Max(0, positionMs)
            : 0;
        // This check runs before the timeout check, so a matching position that arrives late still
        // counts as a success. For example, with a target of 10000 and a position of 10150, the
        // difference is 150, which is within 160, so the seek is complete.
        if (Math.Abs(normalizedPositionMs - _seekTargetMs) <= SeekCompletionToleranceMs)
        {
            _seekPending = false;
            _lastSeekLatencyMs = Math.Max(0, elapsed.TotalMilliseconds);
            return;
        }

        // Until 5 seconds pass, the seek stays pending. After that it closes with its elapsed time
        // and the timed-out flag.
        if (elapsed < SeekTimeout) return;
        _seekPending = false;
        _lastSeekLatencyMs = Math.Max(0, elapsed.TotalMilliseconds);
        _lastSeekTimedOut = true;
    }

    public void ObserveAudioDrift(double? videoMs, double? audioMs)
    {
        // Positive when the audio position is later than the video position. Null if either value
        // is missing or not finite.
        _audioDriftMs = videoMs is { } normalizedVideoMs
            && audioMs is { } normalizedAudioMs
            && double.IsFinite(normalizedVideoMs)
            && double.IsFinite(normalizedAudioMs)
                ? normalizedAudioMs - normalizedVideoMs
                : null;
    }

    public void RecordRuntimeSample(PlaybackRuntimeSample sample, int logicalProcessorCount)
    {
        _workingSetMiB = Math.Max(0, sample.WorkingSetBytes) / BytesPerMiB;
        _managedHeapMiB = Math.Max(0, sample.ManagedHeapBytes) / BytesPerMiB;
        if (_previousRuntimeSample is { } previous)
        {
            // Floored at 1 ms so identical timestamps cannot divide by zero.
            var wallSeconds = Math.Max(
                0.001,
                (sample.Timestamp - previous.Timestamp).TotalSeconds);
            var cpuSeconds = Math.Max(
                0,
                (sample.TotalProcessorTime - previous.TotalProcessorTime).TotalSeconds);
            var cpuCapacity = Math.Max(1, logicalProcessorCount);
            // The result is a share of all logical processors. For example, 0.5 s of CPU time over
            // 1 s of wall time on 4 processors gives 12.5 percent.
            _cpuPercent = Math.Clamp(
                cpuSeconds / wallSeconds / cpuCapacity * 100,
                0,
                100);
            var allocatedBytes = Math.Max(
                0,
                sample.TotalAllocatedBytes - previous.TotalAllocatedBytes);
            // For example, 10,485,760 bytes over 2 s gives 5 MiB per second.
            _allocatedMiBPerSecond = allocatedBytes / BytesPerMiB / wallSeconds;
            _gen0Collections = Math.Max(0, sample.Gen0Collections - previous.Gen0Collections);
            _gen1Collections = Math.Max(0, sample.Gen1Collections - previous.Gen1Collections);
            _gen2Collections = Math.Max(0, sample.Gen2Collections - previous.Gen2Collections);
        }
        // The first sample sets only the memory figures and this baseline. CPU, allocation and
        // collection values stay at zero until a second sample arrives.
        _previousRuntimeSample = sample;
    }

    public PlaybackTelemetrySnapshot GetSnapshot()
    {
        return new PlaybackTelemetrySnapshot(
            _mediaOpenLatencyMs,
            _firstPresentationLatencyMs,
            _videoWidth,
            _videoHeight,
            _videoCodec,
            _sourceFps,
            _colorDescription,
            _lastSeekLabel,
            _lastSeekLatencyMs,
            _lastSeekTimedOut,
            _seekPending,
            _audioDriftMs,
            _cpuPercent,
            _workingSetMiB,
            _managedHeapMiB,
            _allocatedMiBPerSecond,
            _gen0Collections,
            _gen1Collections,
            _gen2Collections);
    }
}
