namespace Coastal;

/// <summary>
/// Game keys that quick swap presses to select a hotbar slot. Minecraft's defaults are the number
/// keys; a remapped control may use any key a shortcut may use, except unassigned (0).
/// </summary>
internal static class QuickSwapKeys
{
    internal static bool Valid(int gameKey) => gameKey != 0 && Keybinds.Valid(gameKey);

    /// <summary>The number-row key for hotbar slot 1..9: slot 3 is '3' (51).</summary>
    internal static int ForSlot(int slot) => '0' + slot;

    internal static void Check()
    {
        for (int slot = 1; slot <= 9; slot++)
            if (!Valid(ForSlot(slot))) throw new InvalidOperationException($"Slot {slot} has no usable default game key.");
        // Unassigned, a mouse button, the menu key and codes outside 1..254 are refused.
        if (new[] { 0, 1, 161, 255, -1 }.Any(Valid)) throw new InvalidOperationException("Invalid quick-swap game key accepted.");
        var profile = new HudProfile { QuickSwapGameKeyA = 0, QuickSwapGameKeyB = 0x5A };
        Keybinds.Normalize(profile);
        if (profile.QuickSwapGameKeyA != ForSlot(1) || profile.QuickSwapGameKeyB != 0x5A) throw new InvalidOperationException("Quick-swap game keys were not normalized.");
    }
}
