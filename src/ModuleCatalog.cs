/*
 * Holds the fixed list of client modules, each with a category, a one-line description and a flag
 * for whether it is a HUD element, and searches that list. Search matches a query against the
 * name, the description and the category's display text from CategoryName. Because it uses the
 * display text, the raw enum name of a renamed category is not searched. ModulePreference holds
 * one module's shortcut code and favorite flag.
 */
namespace Coastal;

/// <summary>
/// IsHud defaults to false, so entries such as Zoom or Play mode are not HUD elements unless true
/// is passed.
/// </summary>
internal sealed record ModuleDefinition(string Name, ModuleCategory Category, string Description, bool IsHud = false);

internal static class ModuleCatalog
{
    /// <summary>
    /// Only CombatUtility gets a custom display name. Every other category shows its enum member
    /// name unchanged.
    /// </summary>
    internal static string CategoryName(ModuleCategory category) => category == ModuleCategory.CombatUtility ? "PvP / Combat Utility" : category.ToString();

    /// <summary>
    /// Each test is a case-insensitive substring match, so an empty query returns every module, and
    /// "pvp" finds Quick swap through its category text. A query of "CombatUtility" finds nothing,
    /// because only the display text "PvP / Combat Utility" is tested. Results keep the order of
    /// All and are evaluated again each time they are enumerated.
    /// </summary>
    internal static IEnumerable<ModuleDefinition> Search(string query) => All.Where(m =>
        m.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || m.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
        || CategoryName(m.Category).Contains(query, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The order of this array is the order Search yields. Entries without a trailing true, such as
    /// the next-launch settings Java chat and Hotbar, are not HUD elements.
    /// </summary>
    internal static readonly ModuleDefinition[] All =
    [
        new("Zoom", ModuleCategory.Visual, "Hold a key for smooth, cinematic zoom."),
        new("Freelook", ModuleCategory.Visual, "Look around without turning your character."),
        new("Fullbright", ModuleCategory.Visual, "Brighten dark areas."),
        new("Play mode", ModuleCategory.Client, "Legit and Utility modes, preserving your settings."),
        new("Script HUD", ModuleCategory.Client, "Custom JavaScript readouts with bounded execution and no game writes.", true),
        new("Quick swap", ModuleCategory.CombatUtility, "One key to switch between two chosen hotbar slots."),
        new("Keystrokes", ModuleCategory.HUD, "Movement keys and mouse buttons.", true),
        new("CPS", ModuleCategory.HUD, "Left and right clicks per second.", true),
        new("Crosshair", ModuleCategory.Visual, "Shape, size, gap, thickness, color and outline.", true),
        new("Performance", ModuleCategory.Performance, "Measured rendering FPS and frame time.", true),
        new("Frame graph", ModuleCategory.Performance, "Recent measured frame times.", true),
        new("Memory", ModuleCategory.Performance, "Minecraft working-set memory in MB.", true),
        new("Server ping", ModuleCategory.HUD, "Query response time for your selected server.", true),
        new("ArrayList", ModuleCategory.HUD, "Enabled HUD modules at a glance.", true),
        new("Watermark", ModuleCategory.HUD, "Your own label on the HUD.", true),
        new("Clock", ModuleCategory.HUD, "Your local time.", true),
        new("Waypoints", ModuleCategory.World, "Save locations in named world groups and follow distance and direction.", true),
        new("Death coordinates", ModuleCategory.World, "Save your last observed death location for the selected world group.", true),
        new("Inventory preview", ModuleCategory.Player, "Your inventory slots and stack counts in a compact grid.", true),
        new("Coordinates", ModuleCategory.HUD, "Live player position, with optional Overworld-to-Nether conversion.", true),
        new("Compass", ModuleCategory.HUD, "Live facing direction and yaw.", true),
        new("Speed", ModuleCategory.HUD, "Measured horizontal movement in blocks per second.", true),
        new("Altitude", ModuleCategory.HUD, "Player feet height in the current world.", true),
        new("Item counters", ModuleCategory.HUD, "Inventory totems, pearls, golden apples, arrows, potions and free slots.", true),
        new("Held item", ModuleCategory.HUD, "Selected inventory item and stack count.", true),
        new("Armor", ModuleCategory.HUD, "Equipped gear with remaining durability and bars.", true),
        new("Low durability", ModuleCategory.HUD, "Warn when equipped armor or your held tool is nearly broken.", true),
        new("Potion effects", ModuleCategory.HUD, "Active effects, levels and remaining game-tick timers.", true),
        new("Stopwatch", ModuleCategory.Misc, "Time a run with start, pause and reset keys.", true),
        new("Toggle sprint", ModuleCategory.Movement, "Keep sprint input held while moving forward.", true),
        new("Java chat", ModuleCategory.Visual, "Java-style chat layout, applied next launch."),
        new("Hotbar", ModuleCategory.Visual, "Hotbar appearance and position, applied next launch."),
        new("Potion icons", ModuleCategory.Visual, "Native effect-icon placement, applied next launch."),
        new("Profiles", ModuleCategory.Client, "Save, load, import and export layouts and shortcuts."),
        new("Discord", ModuleCategory.Client, "Coastal Discord desktop Rich Presence."),
        new("Video settings", ModuleCategory.Performance, "FPS limit, VSync, render distance, particles, animations and Performance Mode.")
    ];
}

/// <summary>
/// Per-module choices made by the user. A new instance starts with no shortcut and no favorite
/// mark.
/// </summary>
internal sealed class ModulePreference
{
    /// <summary>
    /// 0, the default, means no shortcut, which matches the unbound value that Keybinds.Valid
    /// accepts.
    /// </summary>
    public int Keybind { get; set; }
    public bool Favorite { get; set; }
}
