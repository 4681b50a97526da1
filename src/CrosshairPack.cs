using System.Text.Json;
using System.Text.Json.Nodes;

namespace Coastal;

/// <summary>
/// Hides Minecraft's own crosshair while the session pack is active, so only Coastal's is seen.
/// The pack's UI files are saved once, before anything here rewrites them; JavaAppearance.Original
/// reads them back from that file. The transparent texture that Suppress points at ships in the
/// home pack.
/// </summary>
internal static class CrosshairPack
{
    internal const string Texture = "textures/ui/coastal_crosshair";
    private static readonly string[] SavedFileNames = ["hud_screen.json", "chat_screen.json"];

    internal static void Prepare(string packRoot)
    {
        var saved = Path.Combine(packRoot, "coastal-crosshair-originals.json");
        // An existing file already holds the originals; the pack's current files may be ours.
        if (!File.Exists(saved))
        {
            var originals = new JsonObject();
            foreach (var name in SavedFileNames)
            {
                var path = Path.Combine(packRoot, "ui", name);
                if (File.Exists(path))
                {
                    originals[name] = File.ReadAllText(path);
                }
            }
            File.WriteAllText(saved, originals.ToJsonString());
        }
        var hud = JavaAppearance.Original(packRoot, "hud_screen.json");
        Suppress(hud);
        Write(packRoot, hud);
    }

    internal static void Suppress(JsonObject hud)
    {
        if (hud["cursor_renderer"] is JsonObject cursor)
        {
            cursor["texture"] = Texture;
        }
        else
        {
            hud["cursor_renderer"] = new JsonObject { ["texture"] = Texture };
        }
    }

    internal static void Write(string packRoot, JsonObject hud)
    {
        var path = Path.Combine(packRoot, "ui", "hud_screen.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, hud.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
