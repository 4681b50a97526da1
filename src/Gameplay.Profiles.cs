using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Coastal;

sealed partial class Gameplay
{
    /// <summary>
    /// Taps the game key for the target slot; Hold followed at once by Release makes one press.
    /// </summary>
    private readonly KeyHolder quickSwapInput = new();
    /// <summary>
    /// Shortcut state from the previous tick, so a held shortcut switches only once.
    /// </summary>
    private bool quickSwapKeyWasDown;
    /// <summary>The profile whose script stopped with an error; Save script clears it.</summary>
    private HudProfile? pausedScriptProfile;
    /// <summary>
    /// Top and Bottom are the two hex colours of the menu background. ThemeMenu finds the current
    /// preset by matching both colours.
    /// </summary>
    private static readonly (string Name, string Top, string Bottom)[] ThemePresets =
        [("Coastal", "#7EC8F8", "#91BECD"), ("Mint", "#AFE4D2", "#8CCFBA"), ("Sunrise", "#F3D8C8", "#E9B99F"), ("Lavender", "#D9D2F3", "#B8ACE0"), ("Sand", "#F1E3BF", "#D8C59A")];

    private void QuickSwapMenu()
    {
        var page = Page("Quick swap", "One key switches between two chosen hotbar slots.");
        page.Children.Add(Switch("Enabled", Profile.QuickSwapEnabled, value => { Profile.QuickSwapEnabled = value; Save(); }));
        var status = Copy("", 13, subtle: true);
        var slotA = new ComboBox { ItemsSource = Enumerable.Range(1, 9).ToArray(), SelectedItem = Profile.QuickSwapSlotA, Width = 120 };
        var slotB = new ComboBox { ItemsSource = Enumerable.Range(1, 9).ToArray(), SelectedItem = Profile.QuickSwapSlotB, Width = 120 };
        var keyA = ShortcutBox(false, () => Profile.QuickSwapGameKeyA, value => Profile.QuickSwapGameKeyA = value, status);
        var keyB = ShortcutBox(false, () => Profile.QuickSwapGameKeyB, value => Profile.QuickSwapGameKeyB = value, status);
        // Choosing a slot resets its game key to that slot's number key. The two slots must differ.
        void Slot(ComboBox box, ComboBox keyBox, Func<int> slot, Func<int> other, Action<int, int> set, Func<int> gameKey)
        {
            // Reverting the box below sets it back to the current slot. That raises this handler
            // again, and the equality check ends it.
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is not int chosen || chosen == slot()) return;
                int previous = slot(), previousKey = gameKey();
                // The condition short-circuits, so a clash between the two slots is refused before
                // Keybinds is asked. The undo action restores both the slot and its old game key.
                if (chosen != other() && Keybinds.TryChange(Profile, () => set(chosen, QuickSwapKeys.ForSlot(chosen)), () => set(previous, previousKey)))
                {
                    // The change also set the game key to the slot's default key, so the key box
                    // is updated to show it.
                    Save(); status.Text = ""; keyBox.SelectedItem = Keybinds.Name(gameKey());
                    return;
                }
                box.SelectedItem = previous;
                // If the slots differ, Keybinds refused the slot's key.
                status.Text = chosen == other() ? "Choose two different slots." : "That slot's key is the quick swap shortcut.";
            };
        }
        // Each box checks against the other slot, so the first and second slot stay distinct.
        Slot(slotA, keyA, () => Profile.QuickSwapSlotA, () => Profile.QuickSwapSlotB, (s, k) => { Profile.QuickSwapSlotA = s; Profile.QuickSwapGameKeyA = k; }, () => Profile.QuickSwapGameKeyA);
        Slot(slotB, keyB, () => Profile.QuickSwapSlotB, () => Profile.QuickSwapSlotA, (s, k) => { Profile.QuickSwapSlotB = s; Profile.QuickSwapGameKeyB = k; }, () => Profile.QuickSwapGameKeyB);
        page.Children.Add(Grid("First slot", slotA));
        page.Children.Add(Grid("Second slot", slotB));
        page.Children.Add(Copy("Minecraft key for each slot, if you remapped the hotbar controls", 14, subtle: false));
        page.Children.Add(Grid("First slot key", keyA));
        page.Children.Add(Grid("Second slot key", keyB));
        page.Children.Add(Copy("Quick swap shortcut", 14, subtle: false));
        page.Children.Add(ShortcutBox(true, () => Profile.QuickSwapKey, value => Profile.QuickSwapKey = value, status));
        page.Children.Add(status);
        page.Children.Add(Copy("Each press switches from the first slot to the second, or from any other slot to the first. Held keys do not repeat. It needs the selected slot from the game and works only in play.", 13, subtle: true));
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");
    }

    /// <summary>
    /// One switch per press of the shortcut: the game key of the second slot when the first is
    /// selected, else the first slot's key, pressed and released at once.
    /// </summary>
    private void TickQuickSwap(bool playing)
    {
        bool down = Native.Down(Profile.QuickSwapKey);
        bool pressed = down && !quickSwapKeyWasDown;
        // The state is stored before the checks below. A press made outside play is used up, so it
        // does not fire later.
        quickSwapKeyWasDown = down;
        if (!pressed || !playing || !Profile.QuickSwapEnabled || !PlayModes.Allows(Profile, "Quick swap")) return;
        // SelectedSlot counts from 0 to 8, while profile slots are 1 to 9. Any other value means
        // no slot is known.
        if (worldState is not { InWorld: true, SelectedSlot: >= 0 and <= 8 } world) return;
        // For example, with the first slot 3, SelectedSlot 2 sends the second slot's key, and any
        // other slot sends the first slot's key.
        int key = world.SelectedSlot == Profile.QuickSwapSlotA - 1 ? Profile.QuickSwapGameKeyB : Profile.QuickSwapGameKeyA;
        quickSwapInput.Hold(key);
        quickSwapInput.Release();
    }

    private void ScriptMenu()
    {
        var page = Page("Script HUD", "JavaScript that returns a short text. It runs once a second in a separate, limited process.");
        var editor = new TextBox
        {
            Text = Profile.HudScript, AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, MaxLength = ScriptSandbox.SourceLimit,
            MinHeight = 120, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"),
            Padding = new(10), Margin = new(0, 0, 0, 8)
        };
        // The pause message is shown only when the profile being edited is the one that was
        // paused.
        var status = Copy(ReferenceEquals(pausedScriptProfile, Profile) ? scriptText.Text : "", 13, subtle: true);
        page.Children.Add(Switch("Show Script HUD", Profile.Items["Script HUD"].Enabled, value => { Profile.Items["Script HUD"].Enabled = value; Save(); ApplyProfile(); }));
        page.Children.Add(editor);
        var actions = new WrapPanel();
        actions.Children.Add(SoftAction("Use height example", () => editor.Text = ScriptSandbox.Example));
        actions.Children.Add(SoftAction("Save script", () =>
        {
            // Saving also retries a script that stopped with an error.
            Profile.HudScript = editor.Text; pausedScriptProfile = null; scriptNext = 0; Save();
            status.Text = Profile.Items["Script HUD"].Enabled ? "Saved." : "Saved. Turn on Show Script HUD to run it.";
        }));
        page.Children.Add(actions);
        page.Children.Add(status);
        page.Children.Add(Copy("The game object has X, Y, Z, Pitch, Yaw, Dimension, Inventory, SelectedSlot, Armor, Effects and Attributes; missing data is null. Return at most 512 characters on eight lines. There are no file, network or game-control APIs.", 13, subtle: true));
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");
    }

    /// <summary>
    /// Runs the saved script at most once a second while in play, one run at a time. A result is
    /// shown only if its profile is still active; an error pauses that profile's script.
    /// </summary>
    private void TickScriptHud(bool playing)
    {
        // A finished run is collected before a new one may start, so only one run exists at a
        // time.
        if (scriptTask is { IsCompleted: true } done)
        {
            // A faulted or cancelled run becomes an error result, so it pauses the script like a
            // script error.
            var result = done.IsCompletedSuccessfully ? done.Result : new ScriptSandbox.Result("", "Script could not run.");
            // Reading Exception marks the fault as observed, so it is not reported as an
            // unobserved task exception.
            if (done.IsFaulted) _ = done.Exception;
            scriptTask = null;
            // scriptOwner is the profile that was active when the run started. After a profile
            // switch, the result is dropped.
            if (ReferenceEquals(scriptOwner, Profile))
            {
                if (result.Error is null) scriptText.Text = result.Text;
                else { pausedScriptProfile = Profile; scriptText.Text = "Script paused · " + result.Error; }
            }
        }
        // A paused profile stays idle until Save script clears pausedScriptProfile.
        if (!playing || previewMode || scriptTask is not null || !ModuleEnabled("Script HUD") || ReferenceEquals(pausedScriptProfile, Profile)) return;
        if (string.IsNullOrWhiteSpace(Profile.HudScript)) { scriptText.Text = "No script saved"; return; }
        // The script's game object is the latest world sample; without one there is nothing to read.
        if (worldState is null) { scriptText.Text = "Script HUD · waiting for game data"; return; }
        long now = Environment.TickCount64;
        if (now < scriptNext) return;
        // TickCount64 is monotonic. A start at 5000 allows the next start at 6000 or later.
        // Setting scriptNext to 0 makes the next tick run.
        scriptNext = now + 1000;
        scriptOwner = Profile;
        scriptTask = ScriptSandbox.Run(Profile.HudScript, worldState);
    }

    private void ThemeMenu()
    {
        var page = Page("Theme", "Background of the Coastal menu and launcher for this profile.");
        // FirstOrDefault on a tuple array gives a default tuple whose Name is null. The result is
        // "" when no preset matches.
        string current = ThemePresets.FirstOrDefault(p => p.Top == Profile.ThemeTop && p.Bottom == Profile.ThemeBottom).Name ?? "";
        page.Children.Add(Choices(ThemePresets.Select(p => p.Name).ToArray(), current, name =>
        {
            // Choices offers only preset names, so First finds a match.
            var preset = ThemePresets.First(p => p.Name == name);
            Profile.ThemeTop = preset.Top; Profile.ThemeBottom = preset.Bottom; Save();
            // The background is changed at once only if the menu exists.
            if (menu is not null) menu.Background = ThemeBackground;
        }));
        page.Children.Add(Switch("Menu animations", Profile.MenuAnimations, value => { Profile.MenuAnimations = value; Save(); }));
        page.Children.Add(Copy("The launcher picks up the theme the next time it refreshes.", 13, subtle: true));
        ShowMenuPage(page, "Features");
    }

    private void ShareProfileMenu()
    {
        var page = Page("Share layout code", "Includes settings, keybinds and HUD placement. Local font files are not included.");
        var status = Copy("", 13, subtle: true);
        string code = "";
        // When Encode rejects the profile, the code stays empty and the reason is shown.
        try { code = ProfileSharing.Encode(Profile); } catch (InvalidDataException error) { status.Text = error.Message; }
        page.Children.Add(Copy("Code for " + config.Active, 14, subtle: false));
        var output = new TextBox { Text = code, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 90, Padding = new(10), Margin = new(0, 0, 0, 4) };
        page.Children.Add(output);
        page.Children.Add(SoftAction("Copy code", () =>
        {
            // Clipboard.SetText throws ExternalException while another process holds the
            // clipboard.
            try { Clipboard.SetText(output.Text); status.Text = "Copied."; }
            catch (System.Runtime.InteropServices.ExternalException) { status.Text = "The clipboard is busy. Try again."; }
        }));
        page.Children.Add(Copy("Paste a code to add it as a new profile", 14, subtle: false));
        var input = new TextBox { TextWrapping = TextWrapping.Wrap, MaxHeight = 90, MaxLength = 1_000_000, Padding = new(10), Margin = new(0, 0, 0, 4) };
        page.Children.Add(input);
        page.Children.Add(SoftAction("Import code", async () =>
        {
            try
            {
                // Decoding and normalising come before the prompt, so an invalid code fails
                // without asking.
                var imported = ProfileSharing.Decode(input.Text);
                NormalizeImport(imported);
                // Importing keeps every existing profile; the layout gets a name of its own.
                if (!await MayAddProfiles(1)) return;
                var name = FreeProfileName("Shared layout");
                config.Profiles[name] = imported; config.Active = name; Save(); ApplyProfile(); ProfilesMenu();
            }
            catch (Exception error) { status.Text = error is FormatException or JsonException ? "This isn't a Coastal layout code." : error.Message; }
        }));
        page.Children.Add(status);
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");
    }

    private void ProfileBackupMenu()
    {
        var page = Page("Back up all profiles", "Export every profile to one file, or import a backup. Importing keeps your existing profiles.");
        var status = Copy("", 13, subtle: true);
        page.Children.Add(SoftAction("Export all profiles", () =>
        {
            var dialog = new SaveFileDialog { Filter = "Coastal profiles|*.json", FileName = "coastal-profiles.json" };
            if (dialog.ShowDialog() != true) return;
            try { File.WriteAllText(dialog.FileName, ProfileSharing.ExportAll(config)); status.Text = $"Exported {config.Profiles.Count} profiles."; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { status.Text = error.Message; }
        }));
        page.Children.Add(SoftAction("Import backup", async () =>
        {
            var dialog = new OpenFileDialog { Filter = "Coastal profiles|*.json" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Backed-up profiles pass through the same NormalizeImport as a shared code.
                var backup = ProfileSharing.ImportAll(File.ReadAllText(dialog.FileName), NormalizeImport);
                // Every backed-up profile is added; a name already in use gets a number.
                if (!await MayAddProfiles(backup.Profiles.Count)) return;
                // FreeProfileName checks the profiles added so far, so the new names do not
                // collide.
                foreach (var (name, profile) in backup.Profiles) config.Profiles[FreeProfileName(name)] = profile;
                Save(); status.Text = $"Imported {backup.Profiles.Count} profiles.";
            }
            catch (Exception error) { status.Text = error is JsonException ? "This isn't a Coastal profile backup." : error.Message; }
        }));
        page.Children.Add(status);
        page.Children.Add(Copy("Local font files are not included in backups.", 12, subtle: true));
        ShowMenuPage(page, "Features");
    }

    /// <summary>The name itself if free, else the name with the first free number, within 40 characters.</summary>
    private string FreeProfileName(string name)
    {
        var candidate = name;
        // For example, if "Shared layout" is taken, the candidates are "Shared layout 2", then
        // "Shared layout 3", and so on.
        for (int number = 2; config.Profiles.ContainsKey(candidate); number++)
        {
            var suffix = " " + number;
            // The cut is taken from the original name, so suffixes never pile up. A 40-character
            // name keeps 38 characters before " 2".
            candidate = name[..Math.Min(name.Length, 40 - suffix.Length)] + suffix;
        }
        return candidate;
    }
}
