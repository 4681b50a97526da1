using Xunit;

namespace Coastal.Tests;

public sealed class SelfCheckTests
{
    [Fact]
    public void PlayModePolicyHolds() => PlayModes.Check();

    [Fact]
    public Task DiscordFramingHolds() => DiscordChecks.Run();

    [Fact]
    public void WaypointsAndDeathLocationsHold() => WaypointChecks.Run();
}
