using System.Text.Json;
using Xunit;

namespace Coastal.Tests;

[Collection("Minecraft data")]
public sealed class GameSessionTests
{
    [Fact]
    public void CleanupIdleRemovesAStaleActivationButLeavesAStartingSession()
    {
        var state = Path.Combine(Settings.Folder, "game-session.json");
        var activation = $$"""[{"pack_id":"{{HomeInstaller.PackId}}","version":[0,3,1]},{"pack_id":"other"}]""";
        void Session(DateTime started, int pid)
        {
            File.WriteAllText(MinecraftData.PackList, activation);
            File.WriteAllText(state, JsonSerializer.Serialize(new { Token = "t", StartedUtc = started, GamePid = pid }));
            GameSession.CleanupIdle();
        }

        // A launch moments ago with no game PID yet belongs to its watcher.
        Session(DateTime.UtcNow, 0);
        Assert.Equal(activation, File.ReadAllText(MinecraftData.PackList));
        Assert.True(File.Exists(state));
        // A session whose game is gone, or a launch that never reported a game, is stale.
        foreach (var (started, pid) in new[] { (DateTime.UtcNow, 4242), (DateTime.UtcNow.AddMinutes(-3), 0) })
        {
            Session(started, pid);
            Assert.Equal(new[] { "other" }, MinecraftData.ListedIds());
            Assert.False(File.Exists(state));
        }
    }
}
