/*
 * Copies a default HUD layout embedded in the assembly onto a HudProfile, replacing its item
 * layouts and background, accent and crosshair settings.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Coastal;

internal static class HudDefaults
{
    /// <summary>
    /// Parsed once on first use and shared by every later Apply call.
    /// </summary>
    private static readonly Lazy<JsonObject> Data = new(() =>
    {
        using Stream stream = typeof(HudDefaults).Assembly.GetManifestResourceStream("Coastal.DefaultHud")
            ?? throw new System.InvalidOperationException("Default HUD layout missing.");
        return JsonNode.Parse(stream)!.AsObject();
    });

    internal static void Apply(HudProfile p)
    {
        JsonObject data = Data.Value;
        // Only items the profile already has are replaced; unknown keys and null values in the
        // defaults are ignored.
        foreach (var property in data["Items"]!.AsObject())
            if (p.Items.ContainsKey(property.Key) && property.Value != null)
                p.Items[property.Key] = JsonSerializer.Deserialize<HudItem>(property.Value.ToJsonString())!;
        p.Background = data["Background"]!.GetValue<bool>();
        p.Accent = data["Accent"]!.GetValue<string>();
        // The crosshair color may be absent and then becomes null; every other key here must be
        // present or the call throws.
        p.CrosshairColor = data["CrosshairColor"]?.GetValue<string>();
        p.CrosshairSize = data["CrosshairSize"]!.GetValue<double>();
        p.CrosshairGap = data["CrosshairGap"]!.GetValue<double>();
        p.CrosshairThickness = data["CrosshairThickness"]!.GetValue<double>();
        p.CrosshairOutline = data["CrosshairOutline"]!.GetValue<bool>();
        p.CrosshairShape = data["CrosshairShape"]!.GetValue<string>();
    }
}
