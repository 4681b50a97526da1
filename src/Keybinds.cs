/*
 * Checks, lists and repairs the keyboard shortcuts in a HudProfile, all stored as Windows
 * virtual-key codes where 0 means unbound. Available and Valid decide which codes may be bound,
 * and Actions gathers every bound action. Conflicts reports codes that are shared. TryChange
 * reverts an edit that leaves a conflict, and Normalize resets out-of-range values in a loaded
 * profile.
 */
using System.Windows.Input;

namespace Coastal;

internal static class Keybinds
{
    /// <summary>
    /// This list is rebuilt on every read. A code from 1 to 254 is kept only when it maps to a WPF
    /// Key and that Key maps back to the same code, and 161 and 91 to 93 are removed by hand.
    /// </summary>
    internal static int[] Available => Enumerable.Range(1, 254)
        .Where(k => k != 161
            && KeyInterop.KeyFromVirtualKey(k) != Key.None
            && KeyInterop.VirtualKeyFromKey(KeyInterop.KeyFromVirtualKey(k)) == k
            && k is not (91 or 92 or 93))
        .ToArray();

    /// <summary>
    /// 0 always passes, so an unbound shortcut is never reported as invalid.
    /// </summary>
    internal static bool Valid(int key) => key == 0 || Available.Contains(key);

    /// <summary>
    /// Zoom and freelook count as 0 while their camera feature is off, so a disabled feature never
    /// clashes. Entries with key 0 are dropped, and so are null entries.
    /// </summary>
    internal static (string Name, int Key)[] Actions(HudProfile p) => new (string Name, int Key)[]
        {
            ("Coastal menu", 161), ("Stopwatch start/pause", p.StopwatchKey),
            ("Stopwatch reset", p.StopwatchResetKey), ("Toggle sprint", p.SprintToggleKey),
            ("Quick swap", p.QuickSwapKey), ("Zoom hold", p.Camera?.Zoom == true ? p.Camera.ZoomKey : 0),
            ("Freelook hold", p.Camera?.Freelook == true ? p.Camera.FreelookKey : 0)
        }
        .Concat(p.Items.Where(i => i.Value is not null && i.Value.Keybind != 0).Select(i => (i.Key + " toggle", i.Value.Keybind)))
        .Concat(p.ModulePreferences.Where(i => i.Value is not null && i.Value.Keybind != 0).Select(i => (i.Key + " settings", i.Value.Keybind)))
        .ToArray();

    internal static string Name(int key) => key == 0 ? "None" : KeyInterop.KeyFromVirtualKey(key).ToString();

    internal static string[] Conflicts(HudProfile p)
    {
        // Zero keys are dropped before grouping. For example, if StopwatchKey and an item named
        // Clock share one nonzero code, one line gives that key's name and then "Stopwatch
        // start/pause, Clock toggle". The slot-key rule is checked on its own because the game
        // slot keys are not part of Actions.
        return Actions(p).Where(a => a.Key != 0).GroupBy(a => a.Key).Where(g => g.Count() > 1)
            .Select(g => Name(g.Key) + ": " + string.Join(", ", g.Select(a => a.Name)))
            .Concat(p.QuickSwapKey != 0 && (p.QuickSwapKey == p.QuickSwapGameKeyA || p.QuickSwapKey == p.QuickSwapGameKeyB)
                ? ["Quick swap shortcut must differ from its Minecraft slot keys."]
                : [])
            .ToArray();
    }

    internal static bool TryChange(HudProfile profile, Action apply, Action undo)
    {
        // The whole profile is checked, not just the changed key, so a conflict that already
        // existed before apply also makes the change roll back.
        apply();
        if (Conflicts(profile).Length == 0)
            return true;
        undo();
        return false;
    }

    internal static void Normalize(HudProfile p)
    {
        foreach (var i in p.Items.Values.Where(i => i is not null))
            if (!Valid(i.Keybind)) i.Keybind = 0;
        foreach (var m in p.ModulePreferences.Values.Where(i => i is not null))
            if (!Valid(m.Keybind)) m.Keybind = 0;
        // Invalid stopwatch and sprint-toggle keys go back to fixed defaults rather than 0. Slots
        // are clamped, so 0 becomes 1 and 12 becomes 9.
        if (!Valid(p.StopwatchKey)) p.StopwatchKey = 0x77;
        if (!Valid(p.StopwatchResetKey)) p.StopwatchResetKey = 0x78;
        if (!Valid(p.QuickSwapKey)) p.QuickSwapKey = 0;
        p.QuickSwapSlotA = Math.Clamp(p.QuickSwapSlotA, 1, 9);
        p.QuickSwapSlotB = Math.Clamp(p.QuickSwapSlotB, 1, 9);
        if (!QuickSwapKeys.Valid(p.QuickSwapGameKeyA)) p.QuickSwapGameKeyA = 0x31;
        if (!QuickSwapKeys.Valid(p.QuickSwapGameKeyB)) p.QuickSwapGameKeyB = 0x32;
        if (!Valid(p.SprintToggleKey)) p.SprintToggleKey = 0x47;
        // These game-side keys are only range-checked and are not tested against Available.
        if (p.SprintGameKey is < 1 or > 254) p.SprintGameKey = 0xA2;
        if (p.ForwardKey is < 1 or > 254) p.ForwardKey = 0x57;
    }
}
