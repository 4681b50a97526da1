using Xunit;

namespace Coastal.Tests;

public sealed class CameraRuleTests
{
    [Fact]
    public void OnlyARecentRequestForThisGameStartApplies()
    {
        static CameraRequest Request(long heartbeat, int pid = 7, long start = 100) => new(pid, start, heartbeat, true, 1, new());
        // A heartbeat stays fresh under 450 after it: 1449 passes, 1450 fails.
        Assert.True(CameraRuntime.Fresh(Request(1000), 7, 100, 1000));
        Assert.True(CameraRuntime.Fresh(Request(1000), 7, 100, 1449));
        Assert.False(CameraRuntime.Fresh(Request(1000), 7, 100, 1450));
        // A heartbeat ahead of the current time is refused, as is another process id or start
        // time.
        Assert.False(CameraRuntime.Fresh(Request(1001), 7, 100, 1000));
        Assert.False(CameraRuntime.Fresh(Request(1000, pid: 8), 7, 100, 1000));
        Assert.False(CameraRuntime.Fresh(Request(1000, start: 99), 7, 100, 1000));
        Assert.False(CameraRuntime.Fresh(null, 7, 100, 1000));
    }

    [Fact]
    public void EaseApproachesTheTargetWithoutJumping()
    {
        var step = CameraRuntime.Ease(90, 30, .1, .15);
        // 30 + 60 × e^(-.1/.15) ≈ 60.8: about half the distance is covered in .1 s.
        Assert.Equal(30 + 60 * Math.Exp(-.1 / .15), step, 9);
        // A stall counts as 0.1 s, a clock that runs backwards as no time, and zero smoothing
        // arrives at once.
        Assert.Equal(step, CameraRuntime.Ease(90, 30, 5, .15));
        Assert.Equal(90, CameraRuntime.Ease(90, 30, -1, .15));
        Assert.Equal(30, CameraRuntime.Ease(90, 30, .1, 0), 9);
    }
}
