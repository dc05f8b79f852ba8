using System;

namespace GlassVideoPlayer;

/// <summary>
/// Predicts the playback clock between sparse native position updates to reduce stuttering.
/// </summary>
internal sealed class PlaybackPositionClock
{
    internal const double MaximumExtrapolationMs = 350;
    private const double SeekAcknowledgementToleranceMs = 100;
    private const double SeekAcknowledgementTimeoutMs = 1500;
    private readonly object _gate = new();
    private double _rate = 1;
    private double _anchorPositionMs;
    private double _anchorTimestampMs;
    private double _nativePositionMs;
    private double _nativeTimestampMs;
    private double _lastReportedMs;
    private bool _hasNativeSample;
    private bool _advancing;
    private bool _seekPending;
    private double _seekTimestampMs;

    /// <summary>Resets the clock between loaded media.</summary>
    public void Reset(double timestampMs)
    {
        lock (_gate)
        {
            _anchorPositionMs = _nativePositionMs = _lastReportedMs = 0;
            _anchorTimestampMs = timestampMs;
            _hasNativeSample = _advancing = _seekPending = false;
        }
    }

    /// <summary>Accepts a seek target until time or a matching native sample proves libvlc applied it.</summary>
    public void Seek(double positionMs, double timestampMs)
    {
        lock (_gate)
        {
            _anchorPositionMs = _lastReportedMs = Normalize(positionMs);
            _anchorTimestampMs = _seekTimestampMs = timestampMs;
            _seekPending = true;
        }
    }

    /// <summary>
    /// Rebases projection precisely when the playback speed changes.
    /// Without this, time already elapsed at the old speed would be projected through the new speed.
    /// </summary>
    public void SetRate(double rate, double timestampMs)
    {
        lock (_gate)
        {
            // Continue from the timeline already reported on screen instead of
            // jumping to an unsmoothed native reading while changing speed.
            _anchorPositionMs = Math.Max(_lastReportedMs, Project(timestampMs));
            _anchorTimestampMs = timestampMs;
            _rate = double.IsFinite(rate) ? Math.Clamp(rate, .25, 6) : 1;
        }
    }

    public void Freeze(double timestampMs)
    {
        lock (_gate)
        {
            _anchorPositionMs = Math.Max(_lastReportedMs, Project(timestampMs));
            _anchorTimestampMs = timestampMs;
            _advancing = false;
        }
    }

    /// <summary>Combines sparse authoritative positions with smoothed extrapolation.</summary>
    public double Read(double nativePositionMs, double timestampMs, bool advancing, double durationMs)
    {
        lock (_gate)
        {
            nativePositionMs = Normalize(nativePositionMs);
            if (_seekPending)
            {
                var elapsed = Math.Max(0, timestampMs - _seekTimestampMs);
                var acknowledged = nativePositionMs >= _anchorPositionMs - SeekAcknowledgementToleranceMs
                    && nativePositionMs <= _anchorPositionMs + SeekAcknowledgementToleranceMs + (advancing ? elapsed * _rate : 0);
                var timedOut = elapsed >= SeekAcknowledgementTimeoutMs;
                if (!acknowledged && !timedOut)
                {
                    _advancing = advancing;
                    return ClampToDuration(_anchorPositionMs, durationMs);
                }

                _seekPending = false;
                _hasNativeSample = false;
                _advancing = false;
                _lastReportedMs = nativePositionMs;
            }
            var extrapolated = Project(timestampMs);
            var positionChanged = !_hasNativeSample || Math.Abs(nativePositionMs - _nativePositionMs) >= .5;
            var nativeMovedBackwards = _hasNativeSample && nativePositionMs < _nativePositionMs - .5;
            if (positionChanged)
            {
                _anchorPositionMs = nativePositionMs;
                _anchorTimestampMs = timestampMs;
                _nativePositionMs = nativePositionMs;
                _nativeTimestampMs = timestampMs;
                _hasNativeSample = true;
                if (nativeMovedBackwards)
                {
                    _lastReportedMs = nativePositionMs;
                }
            }
            else if (advancing != _advancing)
            {
                // Do not discard motion accumulated since the last native sample.
                _anchorPositionMs = extrapolated;
                _anchorTimestampMs = timestampMs;
            }
            if (!advancing && _advancing && !nativeMovedBackwards)
            {
                // When stopping, keep the timeline where it was last shown.
                _anchorPositionMs = Math.Max(_anchorPositionMs, extrapolated);
                _anchorTimestampMs = timestampMs;
            }
            _advancing = advancing;
            var projectedNow = Project(timestampMs);
            // Keep the reported position monotonic unless the native position moved backwards.
            if (!nativeMovedBackwards)
            {
                projectedNow = Math.Max(projectedNow, _lastReportedMs);
            }
            _lastReportedMs = ClampToDuration(projectedNow, durationMs);
            return _lastReportedMs;
        }
    }

    private double Project(double timestampMs)
    {
        var extrapolation = _advancing && !_seekPending
            ? Math.Clamp(Math.Min(timestampMs, _nativeTimestampMs + MaximumExtrapolationMs) - _anchorTimestampMs, 0, MaximumExtrapolationMs)
            : 0;
        return _anchorPositionMs + extrapolation * _rate;
    }

    private static double Normalize(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;

    private static double ClampToDuration(double positionMs, double durationMs)
        => durationMs <= 0 || !double.IsFinite(durationMs) ? positionMs : Math.Min(positionMs, durationMs);
}
