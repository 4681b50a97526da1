using System.Text.Json;
using Xunit;

namespace Coastal.Tests;

[Collection("Minecraft data")]
public sealed class GameSessionTests
{
    [Fact]
    public void CleanupIdleUndoesAStaleSessionButLeavesAStartingOne()
    {
        var state = Path.Combine(Settings.Folder, "game-session.json");
        var activation = $$"""[{"pack_id":"{{HomeInstaller.PackId}}","version":[0,3,1]},{"pack_id":"other"}]""";
        var options = Path.Combine(MinecraftData.Root, "minecraftpe", "options.txt");
        File.Delete(options + ".coastal-video.json");
        const string vanilla = "gfx_vsync:1\r\ngfx_viewdistance:720\r\n";
        void Session(DateTime started, int pid)
        {
            File.WriteAllText(MinecraftData.PackList, activation);
            // As GameSession.Start applies the profile's video settings; the player then changes one.
            File.WriteAllText(options, vanilla);
            var profile = new HudProfile();
            PerformanceSettings.Preset(profile);
            PerformanceSettings.Apply(profile);
            File.WriteAllText(options, File.ReadAllText(options).Replace("gfx_viewdistance:128", "gfx_viewdistance:256"));
            File.WriteAllText(state, JsonSerializer.Serialize(new { Token = "t", StartedUtc = started, GamePid = pid }));
            GameSession.CleanupIdle();
        }

        // A launch moments ago with no game PID yet belongs to its watcher.
        Session(DateTime.UtcNow, 0);
        Assert.Equal(activation, File.ReadAllText(MinecraftData.PackList));
        Assert.True(File.Exists(state));
        Assert.Equal("gfx_vsync:0\r\ngfx_viewdistance:256\r\n", File.ReadAllText(options));
        // A session whose game is gone, or a launch that never reported a game, is stale.
        foreach (var (started, pid) in new[] { (DateTime.UtcNow, 4242), (DateTime.UtcNow.AddMinutes(-3), 0) })
        {
            Session(started, pid);
            Assert.Equal(new[] { "other" }, MinecraftData.ListedIds());
            Assert.Equal(vanilla.Replace("720", "256"), File.ReadAllText(options));
            Assert.False(File.Exists(state));
        }
    }
}
