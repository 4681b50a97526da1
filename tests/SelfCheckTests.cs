using Xunit;

namespace Coastal.Tests;

/// <summary>The program's own WPF-free self-checks, each of which covers its job whole.</summary>
public sealed class SelfCheckTests
{
    [Fact]
    public void EmbeddedHomePackInstallsActivatesAndCleansUp()
    {
        int result = InstallerTests.Run();
        // If the run fails, the result file the installer wrote becomes the failure message.
        Assert.True(result == 0, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "installer-test-result.txt")));
    }

    [Fact]
    public void NativeTelemetryReads() => TelemetryChecks.Run();

    [Fact]
    public void HudRestartsFollowTheSessionBudget() => RecoveryBudget.Check();

    [Fact]
    public void PlayModePolicyHolds() => PlayModes.Check();

    /// <summary>
    /// The returned Task lets xUnit await the asynchronous checks.
    /// </summary>
    [Fact]
    public Task DiscordFramingHolds() => DiscordChecks.Run();

    [Fact]
    public void WaypointsAndDeathLocationsHold() => WaypointChecks.Run();
}
