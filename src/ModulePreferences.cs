/*
 * Repairs a profile in place so its play mode is Legit or Utility and each non-HUD catalog module
 * has a preference with a keybind in 0–254. Favorite reads the flag from a HUD item of that name
 * first, else from the module preference.
 */
namespace Coastal;
internal static class ModulePreferences
{
    internal static void Normalize(HudProfile p)
    {
        if (p.PlayMode is not "Legit" and not "Utility") p.PlayMode = "Legit";
        p.ModulePreferences ??= [];
        foreach (var m in ModuleCatalog.All.Where(m => !m.IsHud))
        {
            if (!p.ModulePreferences.TryGetValue(m.Name, out var preference) || preference is null) p.ModulePreferences[m.Name] = preference = new();
            if (preference.Keybind is < 0 or > 254) preference.Keybind = 0;
        }
        // ToArray snapshots the stale keys first, since removing entries while enumerating the
        // live key view would throw.
        foreach (var obsolete in p.ModulePreferences.Keys.Except(ModuleCatalog.All.Where(m => !m.IsHud).Select(m => m.Name)).ToArray()) p.ModulePreferences.Remove(obsolete);
    }

    internal static bool Favorite(HudProfile p, string name) =>
        p.Items.TryGetValue(name, out var hud) ? hud.Favorite : p.ModulePreferences.TryGetValue(name, out var value) && value.Favorite;
}
