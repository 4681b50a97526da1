/*
 * Builds Java-edition style hotbar and chat UI definitions for a resource pack folder. ApplyHotbar
 * copies nodes from a captured basis object into the hud JSON. It hides the stock slot row and the
 * cap elements, points the selection image at a new texture, and draws two PNGs into the pack's
 * textures/ui folder. PrepareChat first rewrites ui/chat_screen.json from the original, taken from
 * the saved originals file or the embedded home pack. Only when Java chat is on does it overlay
 * restyled nodes from a bundled chat-basis.json and write the result back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace Coastal;

// Java-edition iconography (opt-in via Java hotbar style / Java chat): the hotbar drawn
// as one bordered strip with thin Java slot boxes, and a Java-style chat input row.
// The chat screen is restored to its original first, so it reverts when off.
static class JavaAppearance
{
    // Replace the captured hotbar_grid_frame row with our generated strip, hide the
    // cap columns and use a generated selection frame. Our node is prepended to controls.
    internal static void ApplyHotbar(JsonObject hud, JsonObject basis, HudProfile p, string pack)
    {
        // Any style other than exactly "Java" leaves hud untouched and writes no textures.
        if (p.HotbarStyle != "Java")
        {
            return;
        }
        // The clone has no parent, so it can be assigned into hud; edits to it do not alter basis.
        var gridFrame = basis["hotbar_grid_frame"]!.DeepClone();
        // First throws if no control carries the slot renderer key; the stock row is marked
        // ignored rather than removed from the array.
        var hcontrols = gridFrame["controls"]!.AsArray();
        // Hide the stock in-grid slot row and add ours.
        hcontrols.First(x => x?["hotbar_slots@hud.hotbar_slots_renderer"] != null)!
            ["hotbar_slots@hud.hotbar_slots_renderer"]!["ignored"] = true;
        // Inserting at index 0 makes the strip the first control; its size matches the 182x22
        // texture written below, and its visibility follows #hotbar_visible.
        hcontrols.Insert(0, JsonNode.Parse(@"{""coastal_java_hotbar"":{
            ""type"":""image"",""texture"":""textures/ui/coastal_java_hotbar"",
            ""size"":[182,22],""layer"":0,
            ""bindings"":[{""binding_name"":""#hotbar_visible"",""binding_name_override"":""#visible""}]}}")!);
        hud["hotbar_grid_frame"] = gridFrame;
        // The caps become invisible 1x22 panels, so their names still resolve but draw nothing.
        foreach (var n in new[] { "hotbar_start_cap", "hotbar_end_cap" })
        {
            hud[n] = new JsonObject { ["type"] = "panel", ["size"] = new JsonArray(1, 22), ["visible"] = false };
        }
        foreach (var n in new[] { "start_cap_image", "end_cap_image" })
        {
            hud[n] = new JsonObject { ["type"] = "image", ["visible"] = false };
        }
        // Selection frame: our generated thin frame.
        var sel = basis["hotbar_slot_selected_image"]!.DeepClone();
        sel["texture"] = "textures/ui/coastal_java_selected";
        hud["hotbar_slot_selected_image"] = sel;
        // Checks run in order, so the outer dark border wins over the light top/left line at x=1
        // or y=1, which wins over the shaded bottom/right line at x=180 or y=20.
        WriteTexture(pack, "coastal_java_hotbar", 182, 22, (x, y) =>
        {
            if (x == 0 || y == 0 || x == 181 || y == 21)
            {
                return (255, 12, 12, 12);
            }
            if (x == 1 || y == 1)
            {
                return (255, 160, 160, 160);
            }
            if (x == 180 || y == 20)
            {
                return (255, 63, 63, 63);
            }
            // Dividers fall where (x-1)%20==0; x=1 and x=181 are already taken above, leaving
            // x=21..161. The interior fill is drawn with alpha 180 (x=21 → divider, x=22 → fill).
            return (x - 1) % 20 == 0 ? (255, 55, 55, 55) : (180, 30, 30, 30);
        });
        // Thin slot box: dark outer line, light inner lines, transparent centre.
        WriteTexture(pack, "coastal_java_selected", 24, 24, (x, y) =>
        {
            // d is the distance to the nearest edge; (3,10) gives min(3,10,20,13)=3, so that pixel
            // is transparent, while (0,5) gives 0, the dark outline.
            var d = Math.Min(Math.Min(x, y), Math.Min(23 - x, 23 - y));
            return d switch
            {
                0 => (255, 24, 24, 24),
                1 => (255, 235, 235, 235),
                2 => (255, 170, 170, 170),
                _ => (0, 0, 0, 0),
            };
        });
    }

    /// <summary>
    /// The callback returns alpha first, then red, green and blue, each expected in 0..255 because
    /// they are cast to byte.
    /// </summary>
    static void WriteTexture(string pack, string name, int w, int h, Func<int, int, (int a, int r, int g, int b)> pixel)
    {
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var (a, r, g, b) = pixel(x, y);
                // Pixels are stored row-major, four bytes each; for x=2, y=1, w=24 the offset is
                // (24+2)*4=104.
                var i = (y * w + x) * 4;
                // Bgra32 stores blue, green, red, alpha in that byte order, hence the reversed
                // writes.
                px[i] = (byte)b;
                px[i + 1] = (byte)g;
                px[i + 2] = (byte)r;
                px[i + 3] = (byte)a;
            }
        }
        // The stride w*4 is one row of the buffer.
        var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        var file = Path.Combine(pack, "textures", "ui", name + ".png");
        // Creates textures/ui if needed; File.Create overwrites an existing PNG of the same name.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    internal static void PrepareChat(string pack, HudProfile p)
    {
        // Restoring before the flag check means turning Java chat off leaves the original file in
        // place.
        RestoreOriginal(pack, "chat_screen.json");
        if (!p.JavaChat)
        {
            return;
        }
        var path = Path.Combine(pack, "ui", "chat_screen.json");
        // Restore deletes the file when no original exists, so a bare chat namespace is used then.
        var chatScreen = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))!.AsObject()
            : new JsonObject { ["namespace"] = "chat" };
        // The basis is read from the Tools folder beside the executable and must exist.
        var basis = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Tools", "chat-basis.json")))!.AsObject();
        var cscontent = basis["chat_screen_content"]!.DeepClone();
        // Java has no command/title banner — hide it (our Java input row replaces it).
        cscontent["controls"]!.AsArray()
            .First(x => x?["chat_top_panel@chat.chat_header"] != null)!
            ["chat_top_panel@chat.chat_header"]!["ignored"] = true;
        chatScreen["chat_screen_content"] = cscontent;
        chatScreen["chat_background"] = new JsonObject { ["type"] = "panel" };
        var scroll = basis["messages_scrolling_panel@common.scrolling_panel"]!.DeepClone();
        scroll["size"] = new JsonArray("45%", "45%");
        // Places the 45% by 45% message pane 4 units right and 36 up from its anchor.
        scroll["offset"] = new JsonArray(4, -36);
        chatScreen["messages_scrolling_panel@common.scrolling_panel"] = scroll;
        var mt = basis["messages_text"]!.DeepClone();
        // Restyles the label under the first child of messages_text's controls.
        var mtlabel = mt["controls"]![0]!["text"]!;
        mtlabel["font_type"] = "default";
        mtlabel["shadow"] = true;
        chatScreen["messages_text"] = mt;
        var text = basis["text_edit_box@common.text_edit_box"]!.DeepClone();
        text["size"] = new JsonArray("100%", 18);
        text["min_size"] = new JsonArray(0, 18);
        text["max_size"] = new JsonArray("100%", 18);
        // Default and hover both use the half-transparent black image defined below, so hovering
        // does not change the box.
        text["$text_background_default"] = "chat.coastal_input_background";
        text["$text_background_hover"] = "chat.coastal_input_background";
        chatScreen["text_edit_box@common.text_edit_box"] = text;
        chatScreen["coastal_input_background"] = new JsonObject
        {
            ["type"] = "image",
            ["texture"] = "textures/ui/Black",
            ["alpha"] = 0.55,
            ["size"] = new JsonArray("100%", "100%"),
        };
        // Java input row: only the text box, 2px above the bottom.
        chatScreen["chat_bottom_panel"] = new JsonObject
        {
            ["type"] = "stack_panel",
            ["orientation"] = "horizontal",
            ["anchor_from"] = "bottom_middle",
            ["anchor_to"] = "bottom_middle",
            ["offset"] = new JsonArray(0, -2),
            ["size"] = new JsonArray("100% - 4px", 18),
            ["min_size"] = new JsonArray(0, 18),
            ["max_size"] = new JsonArray("100%", 18),
            ["controls"] = new JsonArray(
                new JsonObject { ["keyboard_button@chat.keyboard_button"] = new JsonObject { ["ignored"] = true } },
                new JsonObject { ["host_main_button@host_options.host_main_button"] = new JsonObject { ["ignored"] = true } },
                new JsonObject { ["chat_settings@chat.chat_settings_button"] = new JsonObject { ["ignored"] = true } },
                new JsonObject { ["text_box@chat.text_edit_box"] = new JsonObject { } },
                new JsonObject { ["send_button@chat.send_button"] = new JsonObject { ["ignored"] = true } }),
        };
        // Output is written indented, unlike the compact restored original.
        File.WriteAllText(path, chatScreen.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    // The original UI file: from the saved originals if present, else from the bundled
    // home pack; a bare namespace object when neither has it.
    internal static JsonObject Original(string pack, string name)
    {
        // The saved originals file maps each UI file name to its JSON text stored as a string.
        var saved = Path.Combine(pack, "coastal-crosshair-originals.json");
        if (File.Exists(saved))
        {
            // A missing or non-value entry falls through to a bare namespace object; when the
            // saved file exists, the embedded pack is not consulted.
            if (JsonNode.Parse(File.ReadAllText(saved))!.AsObject()[name] is JsonValue value)
            {
                return JsonNode.Parse(value.GetValue<string>())!.AsObject();
            }
            // Names starting with "chat" get the chat namespace; all others get hud.
            return new JsonObject { ["namespace"] = name.StartsWith("chat") ? "chat" : "hud" };
        }
        // The embedded HomePack resource is read as a zip whose UI files live under ui/.
        using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("Coastal.HomePack");
        using var zip = new ZipArchive(res!, ZipArchiveMode.Read);
        var entry = zip.GetEntry("ui/" + name);
        if (entry == null)
        {
            return new JsonObject { ["namespace"] = name.StartsWith("chat") ? "chat" : "hud" };
        }
        using var es = entry.Open();
        return JsonNode.Parse(es)!.AsObject();
    }

    static void RestoreOriginal(string pack, string name)
    {
        var path = Path.Combine(pack, "ui", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var original = Original(pack, name);
        // A bare namespace object signals that no original exists, so any generated file is
        // deleted instead of being written.
        if (original.Count == 1 && original.ContainsKey("namespace"))
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return;
        }
        // Writes the original in compact form, replacing whatever generated version was there.
        File.WriteAllText(path, original.ToJsonString());
    }
}
