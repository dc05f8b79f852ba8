using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class ClipSizeTargetingTests
{
    [Fact]
    public void PlanFitsTheTargetWithAudioAndMuxReserve()
    {
        Assert.True(ClipSizeTargeting.TryCreatePlan(50, 60_000, out var plan, out var error), error);

        // The target is in MiB: 50 × 1024 × 1024 = 52 428 800 bytes.
        Assert.Equal(50L * 1024 * 1024, plan.TargetBytes);
        Assert.Equal(160, plan.AudioBitrateKbps);
        // Video gets what is left after the 160 kbps audio and the mux reserve.
        Assert.Equal(6620, plan.VideoBitrateKbps);
        // The estimate must land at most 16 KiB below the target, never above it.
        Assert.InRange(plan.EstimatedOutputBytes, plan.TargetBytes - 16_384, plan.TargetBytes);
        Assert.True(ClipSizeTargeting.IsOutputWithinTarget(plan.TargetBytes, plan));
        Assert.False(ClipSizeTargeting.IsOutputWithinTarget(plan.TargetBytes + 1, plan));
    }

    [Theory]
    [InlineData(50, 100, "Фрагмент слишком короткий")]
    [InlineData(0, 60_000, "Укажи размер больше 0")]
    [InlineData(1, 60_000, "выбери хотя бы")]
    public void ImpossibleTargetsAreRefusedWithAReason(double targetMiB, double durationMs, string reason)
    {
        Assert.False(ClipSizeTargeting.TryCreatePlan(targetMiB, durationMs, out _, out var error));
        Assert.Contains(reason, error);
    }

    [Fact]
    public void DefaultEstimateFollowsTheSelectedShare()
    {
        // 1000 bytes × 15 s of 60 s = 250, and a zero duration gives 0.
        Assert.Equal(250, ClipSizeTargeting.EstimateDefaultOutputBytes(1000, 15_000, 60_000));
        Assert.Equal(0, ClipSizeTargeting.EstimateDefaultOutputBytes(1000, 15_000, 0));
    }
}
