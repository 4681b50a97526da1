/*
 * Decides which modules a profile may show. Utility mode allows every name, while any other mode,
 * unrecognized values included, allows only the names in the Legit set. Check is a self-test that
 * throws InvalidOperationException when these rules are broken.
 */
namespace Coastal;
internal static class PlayModes
{
    internal static readonly HashSet<string> Legit = new(["Keystrokes", "CPS", "Crosshair", "Performance", "Frame graph", "Memory", "Server ping", "ArrayList", "Watermark", "Clock", "Stopwatch", "Held item", "Armor", "Low durability", "Potion effects", "Profiles", "Discord", "Zoom", "Video settings", "Java chat", "Hotbar", "Potion icons", "Play mode"], StringComparer.Ordinal);
    /// <summary>
    /// Matching is ordinal and exact, so outside Utility any name not listed here is blocked,
    /// including catalog names added later.
    /// </summary>
    internal static bool Allows(HudProfile profile, string name) => profile.PlayMode == "Utility" || Legit.Contains(name);
    /// <summary>
    /// Also needs a HUD item of that name with its Enabled flag set, so a name without an item is
    /// never enabled.
    /// </summary>
    internal static bool Enabled(HudProfile profile, string name) => Allows(profile, name) && profile.Items.TryGetValue(name, out var hud) && hud.Enabled;

    internal static void Check()
    {
        var profile = new HudProfile { PlayMode = "Legit", QuickSwapEnabled = true };
        foreach (var hud in profile.Items.Values) hud.Enabled = true;
        foreach (var unsafeName in new[] { "Quick swap", "Toggle sprint", "Script HUD", "Coordinates", "Waypoints", "Death coordinates", "Inventory preview", "unknown future module" })
            if (Allows(profile, unsafeName)) throw new InvalidOperationException("Legit policy allowed " + unsafeName);
        if (!Enabled(profile, "Performance") || !Enabled(profile, "Armor")) throw new InvalidOperationException("Legit policy hid ordinary HUD.");
        profile.PlayMode = "Utility";
        // Switching mode only changes what Allows returns. Item flags and QuickSwapEnabled stay as
        // they were.
        if (!Enabled(profile, "Script HUD") || !profile.QuickSwapEnabled) throw new InvalidOperationException("Mode switching lost preferences.");
        profile.PlayMode = "invalid";
        if (Allows(profile, "Quick swap")) throw new InvalidOperationException("Unknown mode allowed input automation.");
        // Fails if the Legit set names anything the catalog does not contain.
        if (Legit.Except(ModuleCatalog.All.Select(m => m.Name)).Any()) throw new InvalidOperationException("Stale mode policy.");
    }
}
