using Xunit;

namespace Coastal.Tests;

public class HomePackTests
{
    [Fact]
    public void EmbeddedHomePackInstallsActivatesAndCleansUp()
    {
        int result = InstallerTests.Run();
        Assert.True(result == 0, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "installer-test-result.txt")));
    }
}
