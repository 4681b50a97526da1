using Xunit;

namespace Coastal.Tests;

public class RecoveryBudgetTests
{
    [Fact]
    public void HudRestartsFollowTheSessionBudget() => RecoveryBudget.Check();
}
