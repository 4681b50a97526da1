namespace Coastal;

/// <summary>
/// Restart allowance for the gameplay helper in one Minecraft session: only a nonzero exit while
/// the game still runs is retried, at most twice.
/// </summary>
internal sealed class RecoveryBudget
{
    const int Limit = 2;
    int used;

    internal bool Retry(int exitCode, bool gameRunning)
    {
        if (exitCode == 0 || !gameRunning || used >= Limit) return false;
        used++;
        return true;
    }

    internal static void Check()
    {
        var budget = new RecoveryBudget();
        if (budget.Retry(0, true) || budget.Retry(1, false)) throw new InvalidOperationException("A normal exit or a closed game was restarted.");
        if (!budget.Retry(-1, true) || !budget.Retry(3, true)) throw new InvalidOperationException("A crashed helper was not restarted.");
        if (budget.Retry(1, true)) throw new InvalidOperationException("The helper was restarted more than twice in one session.");
        if (!new RecoveryBudget().Retry(1, true)) throw new InvalidOperationException("A new session did not get its own restarts.");
    }
}
