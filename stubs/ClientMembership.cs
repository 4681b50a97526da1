// Stand-in for the account, membership and billing service, which is not rebuilt here.
// It always answers signed out: no account document (so no cosmetics) and the "free" tier,
// so premium limits stay in force.
using System.Text.Json;

namespace Coastal;

internal static class ClientMembership
{
    internal static Task<JsonDocument?> Account() => Task.FromResult<JsonDocument?>(null);

    internal static Task<(string Tier, long ExpiresAt)> Refresh() => Task.FromResult(("free", 0L));
}
