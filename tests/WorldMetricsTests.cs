using Xunit;
using static Coastal.GameTelemetry;

namespace Coastal.Tests;

public class WorldMetricsTests
{
    [Fact]
    public void MovementAndSpeedSkipGapsTeleportsAndDimensionChanges()
    {
        var still = new Snapshot(true, true);
        var step = still with { X = 1 };
        // One block in 0.2 s is 5 blocks per second.
        Assert.Equal(5, WorldMetrics.Speed(still, step, .2));
        // Speed is horizontal: a fall alone reads 0.
        Assert.Equal(0, WorldMetrics.Speed(still, still with { Y = -1 }, .2));
        // A 2 s gap between samples is too long to give a speed.
        Assert.Null(WorldMetrics.Speed(still, step, 2));
        // 100 blocks in 0.2 s would be 500 per second, which is read as a teleport.
        Assert.Null(WorldMetrics.Speed(still, step with { X = 100 }, .2));
        Assert.Null(WorldMetrics.Speed(still, step with { Dimension = "Nether" }, .2));
        // A NaN interval gives no reading instead of a NaN speed.
        Assert.Null(WorldMetrics.Speed(still, step, double.NaN));
        Assert.Null(WorldMetrics.Speed(null, step, .2));
        Assert.Null(WorldMetrics.Speed(still with { InWorld = false }, step, .2));

        // Exactly the threshold counts as movement; half of it does not.
        Assert.True(WorldMetrics.Moved(still, still with { Y = .1 }, .1));
        Assert.False(WorldMetrics.Moved(still, still with { Y = .05 }, .1));
        // A 200-block jump is treated as a teleport, not as movement.
        Assert.False(WorldMetrics.Moved(still, still with { Y = 200 }, .1));
        Assert.False(WorldMetrics.Moved(still, step with { Dimension = "Nether" }, .1));
        Assert.False(WorldMetrics.Moved(null, step, .1));
    }

    /// <summary>Effect and durability readings of real telemetry are covered by TelemetryChecks.Run.</summary>
    [Fact]
    public void FacingEffectsDurabilityAndCounters()
    {
        // Yaw snaps to the nearest quarter turn: 0 is S, -90 E, 180 N, 450 wraps to 90 (W), 89
        // rounds to W and -44 rounds to S.
        Assert.Equal(new[] { "S", "E", "N", "W", "W", "S" }, new[] { 0, -90, 180, 450, 89, -44 }.Select(y => WorldMetrics.Facing(y)));
        // An unknown effect keeps its id, and a last partial second still shows as one.
        Assert.Equal("Effect 99 1 · 0:01", WorldMetrics.Effect(new(99, 1, 0)));
        // With no damage set, no durability is shown.
        Assert.Null(WorldMetrics.Durability(new("minecraft:diamond_helmet", 1) { MaxDurability = 100 }));
        // Damage above the maximum gives no reading.
        Assert.Null(WorldMetrics.Durability(new("minecraft:diamond_helmet", 1) { MaxDurability = 100, Damage = 101 }));
        // An item without a maximum durability has none to show.
        Assert.Null(WorldMetrics.Durability(new("minecraft:arrow", 1) { Damage = 0 }));
        Assert.Equal("Golden Apple", WorldMetrics.ItemName("minecraft:golden_apple"));
        ItemEntry[] slots = [new("minecraft:arrow", 12), new("custom:arrow", 30), new("minecraft:arrow", 3), new("minecraft:totem_of_undying", 1),
            new("minecraft:enchanted_golden_apple", 2), new("minecraft:golden_apple", 5), new("minecraft:splash_potion", 1), new("", 0), new("", 0)];
        // Arrows 12 + 3 = 15, and custom:arrow is not counted. Golden apples 5 + 2 = 7 including
        // the enchanted ones. The two empty entries are the free slots.
        Assert.Equal("Totems 1 · Pearls 0 · Golden apples 7\nArrows 15 · Potions 1 · Free slots 2", WorldMetrics.Counters(slots));
    }
}
