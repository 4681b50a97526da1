using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace Coastal.Tests;

/// <summary>The session pack's crosshair and appearance files, prepared and undone as GameSession.Start does.</summary>
public class AppearancePackTests
{
    [Fact]
    public void AppearanceIsAppliedOverThePacksOwnHudAndUndoneToIt()
    {
        var pack = Directory.CreateTempSubdirectory().FullName;
        string hudPath = Path.Combine(pack, "ui", "hud_screen.json"), chatPath = Path.Combine(pack, "ui", "chat_screen.json");
        Directory.CreateDirectory(Path.GetDirectoryName(hudPath)!);
        var original = JsonNode.Parse("""{"namespace":"hud","coastal_marker":{"type":"panel"}}""")!;
        File.WriteAllText(hudPath, original.ToJsonString());

        CrosshairPack.Prepare(pack);
        var hud = JsonNode.Parse(File.ReadAllText(hudPath))!;
        Assert.Equal("textures/ui/coastal_crosshair", (string?)hud["cursor_renderer"]?["texture"]);
        Assert.NotNull(hud["coastal_marker"]);
        // The texture it points at ships in the home pack that HomeInstaller installs.
        using (var home = new ZipArchive(typeof(CrosshairPack).Assembly.GetManifestResourceStream("Coastal.HomePack")!))
            Assert.NotNull(home.GetEntry(CrosshairPack.Texture + ".png"));

        var style = new HudProfile { JavaChat = true, HotbarCustom = true, HotbarRaise = 20, PotionCustom = true, PotionOffset = 40 };
        HudAppearancePack.Prepare(pack, style);
        hud = JsonNode.Parse(File.ReadAllText(hudPath))!;
        Assert.Equal(-33, (int?)hud["exp_progress_bar_and_hotbar"]?["offset"]?[1]);
        Assert.Equal(40, (int?)hud["mob_effects_renderer"]?["offset"]?[1]);
        Assert.Contains("coastal_java_chat", hud["root_panel"]!.ToJsonString());
        Assert.Equal("textures/ui/coastal_crosshair", (string?)hud["cursor_renderer"]?["texture"]);
        Assert.NotNull(hud["coastal_marker"]);
        Assert.Contains("button.chat_previous_message", File.ReadAllText(chatPath));

        // The next session saves no originals from the rewritten files, so turning everything
        // off brings back the pack's own HUD with only the crosshair hidden.
        CrosshairPack.Prepare(pack);
        HudAppearancePack.Prepare(pack, style);
        HudAppearancePack.Prepare(pack, new HudProfile());
        original["cursor_renderer"] = new JsonObject { ["texture"] = "textures/ui/coastal_crosshair" };
        Assert.True(JsonNode.DeepEquals(original, JsonNode.Parse(File.ReadAllText(hudPath))));
        Assert.False(File.Exists(chatPath));
        Directory.Delete(pack, true);
    }
}
