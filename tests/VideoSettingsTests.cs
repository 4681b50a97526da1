using Xunit;

namespace Coastal.Tests;

[Collection("Minecraft data")]
public sealed class VideoSettingsTests
{
    [Fact]
    public void AppliedVideoSettingsAreRestoredUnlessThePlayerChangedThem()
    {
        var options = Path.Combine(MinecraftData.Root, "minecraftpe", "options.txt");
        File.Delete(options + ".coastal-video.json");
        const string vanilla = "gfx_vsync:1\r\ngfx_viewdistance:720\r\ngfx_max_framerate:60\r\nunrelated:value\r\n";
        File.WriteAllText(options, vanilla);
        var profile = new HudProfile();
        PerformanceSettings.Preset(profile);
        // An invalid value is dropped before anything is written, so the game's 60 stays.
        profile.Video["gfx_max_framerate"] = "500";
        PerformanceSettings.Apply(profile);
        PerformanceSettings.Apply(profile);
        Assert.Equal("gfx_vsync:0\r\ngfx_viewdistance:128\r\ngfx_max_framerate:60\r\nunrelated:value\r\n", File.ReadAllText(options));

        // The player changes the render distance in the game; clearing the profile's settings
        // restores only what Coastal last wrote.
        File.WriteAllText(options, File.ReadAllText(options).Replace("gfx_viewdistance:128", "gfx_viewdistance:256"));
        profile.Video.Clear();
        PerformanceSettings.Apply(profile);
        Assert.Equal(vanilla.Replace("720", "256"), File.ReadAllText(options));
    }

    [Fact]
    public void PerformanceModeOffKeepsOnlyManualChoices()
    {
        var profile = new HudProfile();
        PerformanceSettings.ApplyPreset(profile, true);
        // A manual choice made while the mode was on.
        profile.Video["gfx_viewdistance"] = "256";
        PerformanceSettings.ApplyPreset(profile, false);
        Assert.False(profile.Performance);
        Assert.Equal(new Dictionary<string, string> { ["gfx_viewdistance"] = "256" }, profile.Video);
    }
}
