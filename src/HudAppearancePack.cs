using System.Text.Json.Nodes;

namespace Coastal;

/// <summary>
/// Applies the profile's appearance options to the session pack. ui/hud_screen.json is rebuilt
/// from its original on every launch, so an option turned off leaves no override behind.
/// </summary>
internal static class HudAppearancePack
{
    internal static void Prepare(string packRoot, HudProfile p)
    {
        var hud = JavaAppearance.Original(packRoot, "hud_screen.json");
        CrosshairPack.Suppress(hud);
        if (p.HotbarCustom)
        {
            // Minecraft places the hotbar and experience bar at $xp_control_offset, [0, -13].
            hud["exp_progress_bar_and_hotbar"] = new JsonObject { ["offset"] = new JsonArray(0, -13 - p.HotbarRaise) };
        }
        if (p.PotionCustom)
        {
            hud["mob_effects_renderer"] = new JsonObject { ["offset"] = new JsonArray(0, p.PotionOffset) };
        }
        if (p.JavaChat)
        {
            // The chat feed moves to the bottom left, where the Java chat screen shows its history.
            hud["chat_panel"] = new JsonObject { ["visible"] = false };
            if (hud["root_panel"] is not JsonObject root)
            {
                hud["root_panel"] = root = new JsonObject();
            }
            if (root["modifications"] is not JsonArray changes)
            {
                root["modifications"] = changes = new JsonArray();
            }
            changes.Add(JsonNode.Parse(@"{""array_name"":""controls"",""operation"":""insert_back"",""value"":[{""coastal_java_chat"":{
                ""type"":""panel"",""anchor_from"":""bottom_left"",""anchor_to"":""bottom_left"",""offset"":[4,-36],""size"":[""45%"",""45%""],
                ""controls"":[{""stack_panel"":{""type"":""stack_panel"",""anchor_from"":""bottom_left"",""anchor_to"":""bottom_left"",
                    ""factory"":{""name"":""chat_item_factory"",""max_children_size"":50,""control_ids"":{""chat_item"":""chat_item@hud.chat_grid_item""}}}}]}}]}"));
        }
        if (p.HotbarStyle == "Java")
        {
            var basis = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Tools", "hud-basis.json")))!.AsObject();
            JavaAppearance.ApplyHotbar(hud, basis, p, packRoot);
        }
        CrosshairPack.Write(packRoot, hud);
        JavaAppearance.PrepareChat(packRoot, p);
    }
}
