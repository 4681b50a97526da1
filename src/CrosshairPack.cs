using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Coastal;

/// <summary>
/// Hides Minecraft's own crosshair while the session pack is active, so only Coastal's is seen.
/// The pack's UI files are saved once, before anything here rewrites them; JavaAppearance.Original
/// reads them back from that file.
/// </summary>
internal static class CrosshairPack
{
    internal const string Texture = "textures/ui/coastal_crosshair";
    private static readonly string[] Originals = ["hud_screen.json", "chat_screen.json"];

    internal static void Prepare(string packRoot)
    {
        var saved = Path.Combine(packRoot, "coastal-crosshair-originals.json");
        // An existing file already holds the originals; the pack's current files may be ours.
        if (!File.Exists(saved))
        {
            var originals = new JsonObject();
            foreach (var name in Originals)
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
        var png = Path.Combine(packRoot, Texture + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(png)!);
        File.WriteAllBytes(png, TransparentPng(16));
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

    /// <summary>
    /// A size×size RGBA PNG with every pixel transparent: each row is a zero filter byte and zero
    /// pixels, deflated into one IDAT chunk.
    /// </summary>
    private static byte[] TransparentPng(int size)
    {
        using var data = new MemoryStream();
        using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
        {
            z.Write(new byte[size * (size * 4 + 1)]);
        }
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // Width and height are big-endian; then bit depth 8, colour type 6 (RGBA), no interlace.
        Chunk(png, "IHDR", [0, 0, 0, (byte)size, 0, 0, 0, (byte)size, 8, 6, 0, 0, 0]);
        Chunk(png, "IDAT", data.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] body)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. body];
        // The CRC-32 (reflected polynomial 0xEDB88320) covers the type and the body.
        uint crc = 0xFFFFFFFF;
        foreach (var b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
        }
        crc = ~crc;
        png.Write([(byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length]);
        png.Write(typed);
        png.Write([(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc]);
    }
}
