/*
 * Pins the pure playback rules with worked numbers. It covers relative seek accumulation, the
 * position clock's extrapolation, seek hold and rate, startup and audio-drift decisions, view
 * transform math, and telemetry measurements. Every case passes times and positions in
 * milliseconds directly, so no player is involved.
 */
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class PlaybackRulesTests
{
    [Fact]
    public void RelativeSeeksAccumulateAndStayInsideTheVideo()
    {
        // A null pending target starts from the current 5,000, while a pending 15,000 is built on,
        // giving 25,000. 55,000 plus 10,000 clamps to one millisecond before the 60,000 end and a
        // negative result clamps to 0. NaN counts as 0, and a duration of 0 leaves the top open,
        // giving 90,000.
        Assert.Equal(15_000, SeekPlanning.AccumulateRelativeTarget(5_000, null, 10_000, 60_000));
        Assert.Equal(25_000, SeekPlanning.AccumulateRelativeTarget(5_000, 15_000, 10_000, 60_000));
        Assert.Equal(59_999, SeekPlanning.AccumulateRelativeTarget(55_000, null, 10_000, 60_000));
        Assert.Equal(0, SeekPlanning.AccumulateRelativeTarget(3_000, null, -10_000, 60_000));
        Assert.Equal(10_000, SeekPlanning.AccumulateRelativeTarget(double.NaN, null, 10_000, 60_000));
        Assert.Equal(90_000, SeekPlanning.AccumulateRelativeTarget(80_000, null, 10_000, 0));
    }

    [Fact]
    public void ClockExtrapolatesBetweenSamplesAndNeverStepsBackOnALateSample()
    {
        var clock = new PlaybackPositionClock();
        clock.Reset(0);

        // A 1,000 sample at time 0 reads 1,000, and 200 ms later the clock extrapolates to 1,200.
        // At 1,000 ms it reads 1,350 rather than 2,000, so extrapolation runs ahead of the last
        // sample only so far.
        Assert.Equal(1_000, clock.Read(1_000, 0, true, 10_000));
        Assert.Equal(1_200, clock.Read(1_000, 200, true, 10_000));
        Assert.Equal(1_350, clock.Read(1_000, 1_000, true, 10_000));
        // A later 1,300 sample, behind the shown 1,350, does not pull the reading back. A large
        // jump back to 500 is taken as reported, and a duration of 450 caps the reading.
        Assert.Equal(1_350, clock.Read(1_300, 1_000, true, 10_000));
        Assert.Equal(500, clock.Read(500, 1_100, true, 10_000));
        Assert.Equal(450, clock.Read(500, 1_200, true, 450));

        // The expected 700 is the 500 sample advanced by the 200 ms between its read at 1,100 and
        // the freeze at 1,300; the paused read then holds it.
        clock.Freeze(1_300);
        Assert.Equal(700, clock.Read(500, 2_000, false, 10_000));
    }

    [Fact]
    public void ClockHoldsASeekTargetUntilLibVlcAcknowledgesItOrTimesOut()
    {
        var clock = new PlaybackPositionClock();
        clock.Reset(0);
        clock.Read(600, 0, true, 10_000);

        // After a seek to 5,000 at time 2,000, a stale 600 sample still reads 5,000, and a 5,050
        // sample near the target is accepted.
        clock.Seek(5_000, 2_000);
        Assert.Equal(5_000, clock.Read(600, 2_100, true, 10_000));
        Assert.Equal(5_050, clock.Read(5_050, 2_200, true, 10_000));

        // 1,400 ms after the second seek the target still holds; at 1,600 ms the clock falls back
        // to the reported 5,100.
        clock.Seek(8_000, 3_000);
        Assert.Equal(8_000, clock.Read(5_100, 4_400, true, 10_000));
        Assert.Equal(5_100, clock.Read(5_100, 4_600, true, 10_000));
    }

    [Fact]
    public void ClockProjectsThroughTheClampedRate()
    {
        var clock = new PlaybackPositionClock();
        clock.Reset(0);
        clock.SetRate(2, 0);
        clock.Read(1_000, 0, true, 0);

        // At rate 2, 100 ms adds 200. Asking for rate 10 then adds only 300 over the next 50 ms
        // instead of 500.
        Assert.Equal(1_200, clock.Read(1_000, 100, true, 0));
        clock.SetRate(10, 100);
        Assert.Equal(1_500, clock.Read(1_000, 150, true, 0));
    }

    [Fact]
    public void StartupCommitsOnlyWithAudioAfterWarmupAndProgressOrTimeout()
    {
        var t0 = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime At(int ms) => t0.AddMilliseconds(ms);

        // At 200 ms, with audio and progress from 0 to 100, the decision commits. Without audio,
        // at only 100 ms, or with progress to 30, it does not.
        var moving = PlaybackSynchronizationPolicy.EvaluateStartup(t0, At(200), 0, 100, At(300), 1, true, 0);
        Assert.Equal(new StartupSyncDecision(1, true, false, true), moving);
        Assert.False(PlaybackSynchronizationPolicy.EvaluateStartup(t0, At(200), 0, 100, At(300), 1, false, 0).ShouldCommit);
        Assert.False(PlaybackSynchronizationPolicy.EvaluateStartup(t0, At(100), 0, 100, At(200), 1, true, 0).ShouldCommit);
        Assert.False(PlaybackSynchronizationPolicy.EvaluateStartup(t0, At(200), 0, 30, At(300), 1, true, 0).ShouldCommit);

        // No progress by 700 ms times out and commits anyway. Values that go backwards reset the
        // progress samples from 3 to 0.
        var stalled = PlaybackSynchronizationPolicy.EvaluateStartup(t0, At(700), 100, 100, At(800), 1, true, 0);
        Assert.True(stalled.TimedOut && stalled.ShouldCommit);
        Assert.Equal(0, PlaybackSynchronizationPolicy.EvaluateStartup(t0, At(200), 500, 100, At(300), 1, true, 3).ProgressSamples);
    }

    [Fact]
    public void AudioDriftRecoversAfterFourBreachesOutsideTheCooldown()
    {
        var now = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var longAgo = now.AddMinutes(-1);

        // A drift of 800 raises the breach count from 2 to 3 without recovery. The fourth breach
        // recovers unless the last recovery was only 10 seconds ago. A drift of 700 resets the
        // count, and a NaN position counts as a breach.
        Assert.Equal(new DriftRecoveryDecision(3, 800, false),
            PlaybackSynchronizationPolicy.EvaluateAudioDrift(1_000, 1_800, 2, now, longAgo));
        Assert.True(PlaybackSynchronizationPolicy.EvaluateAudioDrift(1_000, 1_800, 3, now, longAgo).ShouldRecover);
        Assert.False(PlaybackSynchronizationPolicy.EvaluateAudioDrift(1_000, 1_800, 3, now, now.AddSeconds(-10)).ShouldRecover);
        Assert.Equal(0, PlaybackSynchronizationPolicy.EvaluateAudioDrift(1_000, 1_700, 3, now, longAgo).BreachSamples);
        Assert.Equal(1, PlaybackSynchronizationPolicy.EvaluateAudioDrift(double.NaN, 1_000, 0, now, longAgo).BreachSamples);
    }

    [Fact]
    public void ViewTransformRules()
    {
        // Mirroring negates the X scale, zoom is clamped to the range 1 to 4, and -90 degrees
        // normalizes to 270.
        Assert.Equal(-2, VideoViewTransformService.GetScaleX(2, true));
        Assert.Equal(4, VideoViewTransformService.GetScaleY(9, false));
        Assert.Equal(1, VideoViewTransformService.GetScaleY(0.5, false));
        Assert.Equal(270, VideoViewTransformService.NormalizeRotation(-90));
        // At zoom 1, panning is possible when rotated 90 degrees but not when unrotated; any zoom
        // above 1 allows it.
        Assert.True(VideoViewTransformService.CanPan(1, 90));
        Assert.False(VideoViewTransformService.CanPan(1, 0));
        Assert.True(VideoViewTransformService.CanPan(1.5, 0));
        Assert.Equal("90° · ↔ · 150%", VideoViewTransformService.Describe(new VideoViewTransformSnapshot(1.5, 0, 0, 90, true, false)));
        // A full turn of 360 or -360 with no pan or mirror counts as the identity and gets the
        // fixed label; a pan of 0.1 does not.
        Assert.Equal("Исходный вид", VideoViewTransformService.Describe(new VideoViewTransformSnapshot(1, 0, 0, 360, false, false)));
        Assert.True(VideoViewTransformService.IsIdentity(new VideoViewTransformSnapshot(1, 0, 0, -360, false, false)));
        Assert.False(VideoViewTransformService.IsIdentity(new VideoViewTransformSnapshot(1, 0.1, 0, 0, false, false)));
    }

    [Fact]
    public void TelemetryMeasuresOpenPresentationAndSeeks()
    {
        var telemetry = new PlaybackTelemetry();
        var t = TimeSpan.FromSeconds(10);
        telemetry.BeginMediaOpen(t);
        telemetry.MarkMediaOpened(t + TimeSpan.FromMilliseconds(400), 1920, 1080);
        telemetry.MarkFirstPresentation(t + TimeSpan.FromMilliseconds(450));
        telemetry.MarkFirstPresentation(t + TimeSpan.FromMilliseconds(900));
        telemetry.BeginSeek(t, 30_000, " Timeline ");
        telemetry.ObservePosition(t + TimeSpan.FromMilliseconds(50), 10_000);
        telemetry.ObservePosition(t + TimeSpan.FromMilliseconds(120), 30_100);

        var snapshot = telemetry.GetSnapshot();
        // Latencies are measured from BeginMediaOpen: open at 400 and first presentation at 450,
        // with the second presentation mark ignored.
        Assert.Equal(400, snapshot.MediaOpenLatencyMs);
        Assert.Equal(450, snapshot.FirstPresentationLatencyMs);
        Assert.Equal((1920, 1080), (snapshot.VideoWidth, snapshot.VideoHeight));
        // The seek completes at 120 ms, when 30,100 comes near the 30,000 target; the earlier
        // 10,000 reading does not count. The label is stored trimmed.
        Assert.Equal(("Timeline", 120d, false, false),
            (snapshot.LastSeekLabel, snapshot.LastSeekLatencyMs!.Value, snapshot.LastSeekTimedOut, snapshot.SeekPending));

        // An empty label falls back to Seek, and 6 seconds still far from the target marks the
        // seek as timed out.
        telemetry.BeginSeek(t, 50_000, "");
        telemetry.ObservePosition(t + TimeSpan.FromSeconds(6), 10_000);
        Assert.True(telemetry.GetSnapshot().LastSeekTimedOut);
        Assert.Equal("Seek", telemetry.GetSnapshot().LastSeekLabel);
    }

    [Fact]
    public void TelemetryTurnsRuntimeSamplesIntoRates()
    {
        var telemetry = new PlaybackTelemetry();
        // Rates come from the difference between the two samples. One second of CPU over 2
        // seconds, divided by the 2 passed as the second argument, gives 25 percent. Eight MiB
        // allocated over 2 seconds gives 4 MiB per second, and collection counts rise by 4, 0 and
        // 1.
        telemetry.RecordRuntimeSample(new PlaybackRuntimeSample(TimeSpan.Zero, TimeSpan.Zero, 0, 0, 0, 5, 1, 0), 2);
        telemetry.RecordRuntimeSample(new PlaybackRuntimeSample(
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), 64 * 1_048_576L, 32 * 1_048_576L, 8 * 1_048_576L, 9, 1, 1), 2);

        var snapshot = telemetry.GetSnapshot();
        Assert.Equal(25, snapshot.CpuPercent, 6);
        Assert.Equal(4, snapshot.AllocatedMiBPerSecond, 6);
        Assert.Equal((64d, 32d, 4, 0, 1), (snapshot.WorkingSetMiB, snapshot.ManagedHeapMiB,
            snapshot.Gen0Collections, snapshot.Gen1Collections, snapshot.Gen2Collections));
    }
}
