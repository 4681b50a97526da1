using System.Text.Json;
using Xunit;

namespace Coastal.Tests;

[Collection("Minecraft data")]
public sealed class SettingsStoreTests
{
    [Fact]
    public void SaveKeepsTheLastGoodFileAsBackupAndReadingFallsBackToIt()
    {
        var path = Path.Combine(Settings.Folder, "gameplay.json");
        File.Delete(path);
        File.Delete(path + ".bak");
        // The second save turns the first file, with Survival active, into the backup.
        new GameplaySettings { Active = "Survival" }.Save();
        new GameplaySettings { Active = "Recording" }.Save();
        // A damaged live file, or one without profiles, is replaced but never copied over the good
        // backup, and reading falls back to that backup.
        foreach (var damaged in new[] { "{damaged", """{"Profiles":{}}""" })
        {
            File.WriteAllText(path, damaged);
            new GameplaySettings { Active = "PvP", DiscordPresence = true }.Save();
            // The new save replaces the damaged live file.
            Assert.True(GameplaySettings.ReadSettings(path).DiscordPresence);
            Assert.Equal("Survival", JsonSerializer.Deserialize<GameplaySettings>(File.ReadAllText(path + ".bak"))!.Active);
            // The temporary write file is gone once the save is done.
            Assert.False(File.Exists(path + ".tmp"));
            File.WriteAllText(path, damaged);
            Assert.Equal("Survival", GameplaySettings.ReadSettings(path).Active);
        }
        // With no live file and no backup, reading gives the defaults: three profiles in this
        // order, with PvP active.
        File.Delete(path + ".bak");
        var fresh = GameplaySettings.ReadSettings(path);
        Assert.Equal(new[] { "PvP", "Survival", "Recording" }, fresh.Profiles.Keys);
        Assert.Equal("PvP", fresh.Active);
    }
}
