/*
 * A partial of the Gameplay window that holds a scripted self-test of its menus, the registration
 * and drawing of world-data widgets, and the polling of game telemetry. The test builds a preview
 * window, drives menus by raising click events and setting control values, and checks the saved
 * profile and visuals after each step. Later steps rely on state left by earlier ones.
 * RefreshTelemetry runs each memory read as a background task and collects it on a later call, so
 * worldState, worldRead, worldReadAt and worldSampleAt are shared between calls and must be
 * changed only there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace Coastal;

sealed partial class Gameplay : Window
{
/// <summary>
/// Runs the whole menu walkthrough on an unshown preview window and returns 0 when every check
/// passes. The first failed expectation throws with its message. Order matters: the Mint crosshair
/// set early is checked again after the HUD color click, and the Mono font chosen for the stopwatch
/// is later expected on every widget of every profile.
/// </summary>
public static int TestMenuInteractions()
{
    static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    // The window gets the current process, but previewMode is set, so StartTelemetry returns at
    // once and no telemetry reader is ever created here.
    using var game = Process.GetCurrentProcess();
    var window = new Gameplay(game) { previewMode = true, Width = 1152, Height = 720 };
    // First throws when no button has exactly this text, so a missing control also fails the test.
    // RaiseEvent fires the handler without hit testing, so the window never has to be shown.
    void Click(string text) => Descendants<Button>(window.root).First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    // Matches switches by tooltip prefix, for example "Enabled is off", so it finds the switch
    // whatever its current state.
    void Toggle(string name) => Descendants<Button>(window.root).First(b => (b.ToolTip as string)?.StartsWith(name + " is ") == true).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    // Forces measure and arrange at the window's size, then PositionWidgets, so ScrollableHeight,
    // ViewportHeight and Canvas positions read afterwards reflect the current page.
    void Layout() { window.root.Measure(new Size(window.Width, window.Height)); window.root.Arrange(new Rect(0, 0, window.Width, window.Height)); window.root.UpdateLayout(); window.PositionWidgets(); }

    window.OpenMenu(); Layout();
    // Everything remains in one scrollable page; no pagination exists.
    Check(!Descendants<Button>(window.root).Any(b => (b.Content as string)?.Contains("More features") == true), "Pagination still present.");
    Check(Descendants<ScrollViewer>(window.root).Single().ScrollableHeight > 0, "Feature grid does not scroll.");
    // With the search text "CPS", at most one card tooltip may end in " is on".
    Descendants<TextBox>(window.root).Single().Text = "CPS";
    Check(Descendants<Button>(window.root).Count(b => (b.ToolTip as string)?.EndsWith(" is on") == true) <= 1, "Search did not filter feature cards.");
    window.CrosshairMenu(); Layout();
    // Keeps the page instance so the Dot click can be shown not to replace window.menu.
    var page = window.menu; var originalAccent = window.Profile.Accent;
    Click("Mint");
    Check(window.Profile.CrosshairColor == "Mint" && window.Profile.Accent == originalAccent, "Crosshair changed HUD color.");
    Click("Dot");
    Check(ReferenceEquals(page, window.menu), "Changing crosshair rebuilt/flashed the page.");
    Click("Cross");
    Descendants<Slider>(window.root).First().Value = 6;
    Check(window.Profile.CrosshairSize == 6, "Slider did not update live design.");
    foreach (var shape in new[] { "Ring", "Square", "T" }) { Click(shape); Check(window.Profile.CrosshairShape == shape, "Shape control did not update."); Check(window.crosshair.Children.Count > 0, "New crosshair shape is blank."); }
    window.PingMenu(); Layout();
    Check(Descendants<TextBox>(window.root).Count() == 2, "Ping server controls missing.");
    window.ScriptMenu(); Layout(); Click("Use height example"); Click("Save script");
    Check(window.Profile.HudScript == "return 'Height ' + Math.floor(game.Y) + ' · ' + game.Dimension;", "Script editor did not save.");
    Check(window.widgets.ContainsKey("Script HUD"), "Script HUD was not registered.");
    window.QuickSwapMenu(); Layout(); Toggle("Enabled");
    Check(window.Profile.QuickSwapEnabled, "Quick swap switch failed.");
    // Selecting item 3 in the first of the quick swap combo boxes must store slot 3 and game key
    // 51.
    Descendants<ComboBox>(window.root).Take(2).ToArray()[0].SelectedItem = 3;
    Check(window.Profile.QuickSwapSlotA == 3 && window.Profile.QuickSwapGameKeyA == 51, "Quick swap slot/key selection failed.");
    foreach (var section in new[] { "Java chat", "Hotbar", "Potion icons" }) { window.AppearanceMenu(section); Layout(); Check(Descendants<Button>(window.root).Any(b => (b.ToolTip as string)?.Contains(" is ") == true), "Appearance switch missing."); }
    window.AppearanceMenu("Hotbar"); Click("Java"); Check(window.Profile.HotbarStyle == "Java", "Java style did not save.");
    Click("Bedrock"); Check(window.Profile.HotbarStyle == "Bedrock", "Bedrock style did not restore.");
    // A fresh camera settings object gives the three toggles below a known starting state.
    window.Profile.Camera = new();
    foreach (var feature in new[] { "Zoom", "Freelook", "Fullbright" }) {
        window.CameraMenu(feature); Layout(); Toggle("Enabled");
        Check(window.CameraEnabled(feature), feature + " could not be enabled.");
    }
    window.CameraMenu("Zoom"); Layout(); var zoomSliders = Descendants<Slider>(window.root).ToArray();
    Check(zoomSliders.Length == 4, "Zoom controls missing.");
    // The third zoom slider works in percent: a value of 25 is stored as a sensitivity of 0.25.
    zoomSliders[2].Value = 25;
    Check(window.Profile.Camera.Sensitivity == 0.25, "Zoom sensitivity did not save.");
    // Turns the camera features off and opens the HUD editor with CPS selected. The following
    // style clicks apply to CPS, which is why Keystrokes must keep its background.
    window.Profile.Camera.Zoom = false; window.Profile.Camera.Freelook = false; window.Profile.Camera.Fullbright = false; window.selected = "CPS"; window.BeginEdit(); Layout();
    Check(window.widgets["Crosshair"].Visibility == Visibility.Hidden, "Crosshair leaked into HUD editing.");
    var widgetBackground = window.WidgetBackground("Keystrokes");
    Toggle("Soft background");
    Check(window.WidgetBackground("Keystrokes") == widgetBackground, "Widget background changed another widget.");
    Click("Coastal blue");
    Check(window.Profile.CrosshairColor == "Mint", "HUD color changed crosshair.");
    Click("Panel: right"); Check(window.editBar.HorizontalAlignment == HorizontalAlignment.Left, "Inspector did not move.");
    // For each size, positions are recorded in editor mode, then editing is turned off and widgets
    // repositioned. Every visible or hidden widget must land on the same coordinates. Editing is
    // set back on so the next size and the "← Features" click still start from the editor.
    foreach (var size in new[] { new Size(1152, 720), new Size(800, 600) }) { window.Width = size.Width; window.Height = size.Height; Layout(); var before = window.widgets.ToDictionary(x => x.Key, x => (Canvas.GetLeft(x.Value), Canvas.GetTop(x.Value))); window.editing = false; window.PositionWidgets(); foreach (var visual in window.widgets.Where(p => p.Value.Visibility != Visibility.Collapsed)) { var (x, y) = before[visual.Key]; Check(x == Canvas.GetLeft(visual.Value) && y == Canvas.GetTop(visual.Value), "Editor/gameplay placement differs."); } window.editing = true; }
    Click("← Features"); Layout();
    Check(window.menuOpen && !window.editing && window.editGuide == null, "Return to Features failed.");
    // The fitted menu must leave at least 48 pixels of width and of height inside the window.
    window.FitMenu(); Check(window.menu!.Width <= window.Width - 48 && window.menu.Height <= window.Height - 48, "Small-window menu clips.");
    window.StopwatchMenu();
    // Start only arms the timer and enables the Stopwatch item; counting begins on the first tick
    // whose first flag is true, as the next two checks show.
    Click("Start"); Check(window.TimerArmed && !window.ActiveStopwatch.IsRunning && window.Profile.Items["Stopwatch"].Enabled, "Start must arm without counting.");
    window.TickStopwatch(false, false, false, true); Check(!window.ActiveStopwatch.IsRunning, "Movement in menu started timer.");
    window.TickStopwatch(true, false, false, true); Check(window.ActiveStopwatch.IsRunning, "Movement did not start timer.");
    Click("Pause"); Check(!window.ActiveStopwatch.IsRunning, "Stopwatch did not pause.");
    Click("Reset"); Check(window.ActiveStopwatch.Elapsed == TimeSpan.Zero, "Stopwatch did not reset.");
    Descendants<ComboBox>(window.root).First().SelectedItem = "F7";
    Check(window.Profile.StopwatchKey == 118, "Stopwatch binding did not save.");
    // A tick with the third flag set must zero the elapsed time and leave the timer armed.
    window.TickStopwatch(true, false, true, false); Check(window.ActiveStopwatch.Elapsed == TimeSpan.Zero && window.TimerArmed, "Reset key did not arm timer.");
    // The second call sets the second flag, which must disarm the armed timer without starting it.
    window.TickStopwatch(true, false, false, false); window.TickStopwatch(true, true, false, false);
    Check(!window.TimerArmed && !window.ActiveStopwatch.IsRunning, "Pause key did not cancel armed timer.");
    // Under an hour the format is minutes, seconds and tenths: 65200 ms gives "01:05.2". From an
    // hour up it switches to hours, minutes and seconds: 2 hours gives "02:00:00".
    Check(ClockText(TimeSpan.FromMilliseconds(65200)) == "01:05.2" && ClockText(TimeSpan.FromHours(2)) == "02:00:00", "Stopwatch time formatting failed.");
    window.selected = "Stopwatch"; window.BeginEdit(); Click("Mono");
    // The "Mono" choice must reach the stopwatch text as the Consolas family.
    Check(window.Profile.Items["Stopwatch"].Font == "Mono" && window.stopwatchText.FontFamily.Source == "Consolas", "Per-widget font did not apply.");
    window.FinishEdit(false);
    window.SprintMenu(); Click("H"); Click("R"); Click("Up arrow");
    // KeyInterop.VirtualKeyFromKey turns WPF Key values into Win32 virtual-key codes, the form the
    // profile stores.
    Check(window.Profile.SprintToggleKey == KeyInterop.VirtualKeyFromKey(Key.H) && window.Profile.SprintGameKey == KeyInterop.VirtualKeyFromKey(Key.R) && window.Profile.ForwardKey == KeyInterop.VirtualKeyFromKey(Key.Up), "Sprint keys did not update.");
    window.DiscordMenu(); Toggle("Show Coastal on Discord"); Check(window.discordStatus != null, "Discord page missing status.");
    // Profile migration: unknown/broken widget entries must never destabilize startup.
    var imported = new HudProfile();
    // A hand-built profile stands for an import: the script stays, but its widget arrives enabled,
    // which NormalizeImport must undo.
    imported.Items["Script HUD"].Enabled = true; imported.HudScript = "return 'test';";
    // A NaN scale must come back as 1, an opacity of -3 as 0.25, and a font path containing ".."
    // as null.
    imported.Items["CPS"].Scale = double.NaN; imported.Items["CPS"].Opacity = -3; imported.Items["CPS"].ImportedFont = "../bad.ttf";
    NormalizeImport(imported);
    Check(!imported.Items["Script HUD"].Enabled && imported.HudScript == "return 'test';", "Imported script must require explicit enable.");
    Check(imported.Items["CPS"].Scale == 1 && imported.Items["CPS"].Opacity == .25 && imported.Items["CPS"].ImportedFont == null, "Import normalization failed.");
    window.ProfilesMenu(); Check(Descendants<ComboBox>(window.root).Single().Items.Count >= 3, "Profiles missing.");
    window.VideoMenu(); Check(Descendants<Button>(window.root).Any(b => b.Content as string == "VSync off"), "VSync control missing.");
    Check(window.config.Profiles.Values.SelectMany(p => p.Items.Values).All(i => i.Font == "Mono"), "Shared font did not apply across profiles/widgets.");
    window.VideoMenu(); Click("Performance Mode");
    // Performance Mode writes into the active profile's Video dictionary: view distance "128" and
    // vsync "0".
    Check(window.Profile.Video["gfx_viewdistance"] == "128" && window.Profile.Video["gfx_vsync"] == "0", "Performance Mode did not update active profile.");
    Click("Use Minecraft settings"); Check(window.Profile.Video.Count == 0, "Reset left video overrides enabled.");
    window.KeybindMenu(); Layout();
    var controls = Descendants<ComboBox>(window.root).ToArray();
    // The manager shows six fixed shortcut boxes, then one per widget item and one per module
    // preference. Boxes 0 and 1 are the stopwatch start and reset keys.
    Check(controls.Length == 6 + window.Profile.Items.Count + window.Profile.ModulePreferences.Count, "Keybind manager controls missing.");
    controls[0].SelectedValue = KeyInterop.VirtualKeyFromKey(Key.F5);
    Check(window.Profile.StopwatchKey == KeyInterop.VirtualKeyFromKey(Key.F5), "Keybind manager did not update start key.");
    var previousReset = window.Profile.StopwatchResetKey;
    // F5 is already the start key, so giving it to reset must be refused and the old reset key
    // kept.
    controls[1].SelectedValue = KeyInterop.VirtualKeyFromKey(Key.F5);
    Check(window.Profile.StopwatchResetKey == previousReset, "Conflicting shortcut was accepted.");
    var moduleItem = window.Profile.Items["Memory"];
    moduleItem.Keybind = KeyInterop.VirtualKeyFromKey(Key.J); moduleItem.Enabled = false; moduleItem.Favorite = true;
    // With the menu open, a key-down for the module's key must not toggle it.
    window.OpenMenu(); window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), true, true);
    Check(!moduleItem.Enabled, "Open Coastal menu accepted a gameplay shortcut.");
    // The second argument marks press versus release: this releases J, then the menu closes.
    window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), false, true); window.CloseMenu(false);
    window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), true, true); Check(moduleItem.Enabled, "Module shortcut failed.");
    // A second press with no release between counts as a held key and must not toggle again.
    window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), true, true); Check(moduleItem.Enabled, "Held shortcut repeated.");
    // A press whose last argument is false must be ignored.
    window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), false, true); window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), true, false); Check(moduleItem.Enabled, "Menu input toggled module.");
    // J was pressed while the previous press was ignored and never released, so this press still
    // counts as held and must not toggle.
    window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), true, true); Check(moduleItem.Enabled, "Key held across menu close toggled module.");
    window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), false, true); window.HandleModuleKey(KeyInterop.VirtualKeyFromKey(Key.J), true, true); Check(!moduleItem.Enabled, "Second shortcut press failed.");
    // A JSON round trip followed by NormalizeImport must keep the module's keybind and favorite
    // flag.
    var importedModule = System.Text.Json.JsonSerializer.Deserialize<HudProfile>(System.Text.Json.JsonSerializer.Serialize(window.Profile))!;
    NormalizeImport(importedModule);
    Check(importedModule.Items["Memory"].Keybind == KeyInterop.VirtualKeyFromKey(Key.J) && importedModule.Items["Memory"].Favorite, "Profile import lost shortcut or favorite.");
    window.TickUtilityModules(false);
    Check(window.memoryText.Text.Contains("MB") && window.clockText.Text.Length > 0, "Utility HUD data missing.");
    // Theme presets write fixed top colors: Mint gives "#AFE4D2", Sunrise "#F3D8C8".
    window.ThemeMenu(); Layout(); Click("Mint"); Check(window.Profile.ThemeTop == "#AFE4D2", "Theme preset did not apply.");
    Click("Sunrise"); Check(window.Profile.ThemeTop == "#F3D8C8", "Theme switching failed.");
    var importedTheme = System.Text.Json.JsonSerializer.Deserialize<HudProfile>(System.Text.Json.JsonSerializer.Serialize(window.Profile))!;
    NormalizeImport(importedTheme);
    Check(importedTheme.ThemeTop == window.Profile.ThemeTop, "Profile import lost theme.");
    window.CrosshairMenu(); var colorBox = Descendants<TextBox>(window.root).Single();
    colorBox.Text = "#AABBCC"; Click("Apply color"); Check(window.Profile.CrosshairColor == "#AABBCC", "Custom crosshair color failed.");
    // Expanding all color controls exceeds the settings-page height. Keep the same
    // grid cell and scroll container instead of forcing the content to be clipped.
    Descendants<Expander>(window.root).Single().IsExpanded = true; Layout();
    Check(Descendants<ScrollViewer>(window.root).Single().ViewportHeight > 0, "Expanded color controls have no scrollable viewport.");
    // Text that fails validation must leave the last valid custom color in place.
    colorBox.Text = "invalid"; Click("Apply color"); Check(window.Profile.CrosshairColor == "#AABBCC", "Invalid custom color replaced valid design.");
    // The snapshot puts the player at 12 64 30 in the Overworld, and the waypoint list is emptied
    // so the next save is the only entry.
    window.worldState = new GameTelemetry.Snapshot(true, true, 12, 64, 30, 0, 0) { Dimension = "Overworld" }; window.Profile.Waypoints.Clear();
    window.WaypointMenu(); Click("Save current position");
    Check(window.Profile.Waypoints.Count == 1 && window.Profile.Waypoints[0].X == 12, "Waypoint UI failed to save actual position.");
    // The saved waypoint equals the current position, so the HUD must read "0 blocks".
    window.RefreshWaypoint(); Check(window.waypointText.Text.Contains("0 blocks"), "Waypoint HUD not updated.");
    Click("Remove"); Check(window.Profile.Waypoints.Count == 0 && window.Profile.ActiveWaypoint == "", "Waypoint removal failed.");
    // Twelve waypoints in the current group are enough to make the list scroll.
    for (var i = 0; i < 12; i++) window.Profile.Waypoints.Add(new Waypoint { Name = "Point " + i, Group = window.Profile.WaypointGroup });
    window.WaypointMenu(); Layout(); Check(Descendants<ScrollViewer>(window.root).Single().ScrollableHeight > 0, "Waypoint list does not scroll.");
    window.Profile.Items["Inventory preview"].Enabled = true;
    // A 36-slot inventory with 64 arrows in slot 0 and the rest empty; the record's with-copy
    // keeps the position fields.
    window.worldState = window.worldState with { Inventory = Enumerable.Range(0,36).Select(i => new GameTelemetry.ItemEntry(i==0?"minecraft:arrow":"", i==0?64:0)).ToArray(), SelectedSlot = 0 };
    window.RefreshInventoryPreview();
    Check(window.inventoryPanel.Children.Count == 36, "Inventory grid missing slots.");
    // With no snapshot the grid must drop its slots and keep a single child.
    window.worldState = null; window.RefreshInventoryPreview();
    Check(window.inventoryPanel.Children.Count == 1, "Inventory preview retained stale items.");
    window.Profile.Items["Death coordinates"].Enabled = true;
    // The last value of the health attribute falls from 20 to 0 between two TrackDeath calls,
    // which must record exactly one death at 12 64 30.
    window.worldState = new GameTelemetry.Snapshot(true, true, 12, 64, 30, 0, 0) { Dimension = "Overworld", Attributes = new[] { new GameTelemetry.AttributeEntry("minecraft:health", 0, 20, 20) } };
    window.TrackDeath(100);
    window.worldState = window.worldState with { Attributes = new[] { new GameTelemetry.AttributeEntry("minecraft:health", 0, 20, 0) } };
    window.TrackDeath(200); window.RefreshDeath();
    Check(window.Profile.DeathLocations.Count == 1 && window.deathText.Text.Contains("12 64 30"), "Death HUD did not record position.");
    window.Profile.Waypoints.Clear(); window.WaypointMenu(); Click("Save death as waypoint");
    Check(window.Profile.Waypoints.Single().X == 12, "Death waypoint not saved.");
    Click("Clear death location"); Check(window.Profile.DeathLocations.Count == 0, "Death location not cleared.");
    // Preferences are turned on first so the mode switch can be shown to hide these features
    // without clearing them.
    window.Profile.Items["Script HUD"].Enabled = true; window.Profile.QuickSwapEnabled = true;
    window.PlayModeMenu(); Click("Legit"); window.ApplyProfile();
    Check(window.Profile.PlayMode == "Legit" && window.widgets["Script HUD"].Visibility == Visibility.Collapsed && !window.ModuleEnabled("Toggle sprint"), "Legit mode failed to suppress runtime widgets/helpers.");
    Check(window.Profile.Items["Script HUD"].Enabled && window.Profile.QuickSwapEnabled, "Mode switch destroyed preferences.");
    // The module list must not name Script HUD or Quick swap while Legit mode suppresses them.
    window.TickUtilityModules(false); Check(!window.arrayListText.Text.Contains("Script HUD") && !window.arrayListText.Text.Contains("Quick swap"), "ArrayList advertises suppressed modules.");
    Click("Utility"); Check(window.widgets["Script HUD"].Visibility == Visibility.Visible && window.Profile.QuickSwapEnabled, "Utility mode did not restore preferences.");
    var modeJson = System.Text.Json.JsonSerializer.Serialize(window.Profile);
    // The play mode must survive a JSON round trip of the profile.
    Check(System.Text.Json.JsonSerializer.Deserialize<HudProfile>(modeJson)!.PlayMode == "Utility", "Profile lost play mode.");
    window.Close();
    return 0;
}
/// <summary>
/// Each name is also the key under which the widget is looked up in widgets and in Profile.Items.
/// </summary>
void RegisterWorldWidgets() { AddWidget("Death coordinates", deathText); AddWidget("Waypoints", waypointText); AddWidget("Inventory preview", inventoryPanel); AddWidget("Coordinates", coordinatesText); AddWidget("Compass", compassText); AddWidget("Speed", speedText); AddWidget("Altitude", altitudeText); AddWidget("Item counters", countersText); AddWidget("Held item", heldItemText); AddWidget("Armor", armorPanel); AddWidget("Potion effects", effectsText); AddWidget("Low durability", durabilityText); }

/// <summary>
/// Rebuilds the armor panel only when the armor data, the widget accent or the warning percent
/// change; the signature joins all three. Null or any array not of length five shows only the
/// fallback armorText. A durable item adds remaining over maximum, for example max 363 with damage
/// 63 gives "300/363", plus a meter. The meter turns OrangeRed at or below the warning percent
/// clamped to 1..50, so a setting of 80 acts as 50.
/// </summary>
void RefreshArmor(GameTelemetry.ItemEntry[]? armor)
{
    // JsonSerializer writes a null array as "null", so losing armor data also changes the
    // signature and redraws.
    var signature = System.Text.Json.JsonSerializer.Serialize(armor) + WidgetAccent("Armor") + Profile.DurabilityWarningPercent;
    if (signature == armorSignature) return;
    armorSignature = signature;
    armorPanel.Children.Clear();
    var names = new[] { "Head", "Chest", "Legs", "Feet", "Body" };
    if (armor == null || armor.Length != 5) {
        armorPanel.Children.Add(armorText);
        return;
    }
    for (var i = 0; i < armor.Length; i++)
    {
        var item = armor[i];
        // The fifth row, "Body", is left out when its slot is empty; the four others show "Empty"
        // instead.
        if (i == 4 && item.Count == 0) continue;
        var row = Label(names[i] + " · " + (item.Count > 0 ? WorldMetrics.ItemName(item.Id) : "Empty"), 14);
        row.Foreground = WidgetAccent("Armor");
        armorPanel.Children.Add(row);
        if (WorldMetrics.Durability(item) is double percent)
        {
            row.Text += $"  {item.MaxDurability - item.Damage}/{item.MaxDurability}";
            var meter = new ProgressBar { Minimum = 0, Maximum = 100, Value = percent, Height = 4, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,3,0,6), Foreground = percent <= Math.Clamp(Profile.DurabilityWarningPercent,1,50) ? Brushes.OrangeRed : WidgetAccent("Armor"), Background = new SolidColorBrush(Color.FromArgb(60,255,255,255)) };
            armorPanel.Children.Add(meter);
        }
    }
}

async void StartTelemetry()
{
    // Only a process named Minecraft.Windows is read, and never in preview mode.
    if (previewMode || game.ProcessName != "Minecraft.Windows") return;
    try
    {
        // Opening a cross-process handle can wait on the game during startup.
        // Keep it off the WPF dispatcher. The tick owner adopts the finished
        // handle, so GameTelemetry still has one lifetime owner and Close cannot
        // race a continuation into creating a second reader.
        var created = await Task.Run(() => new GameTelemetry(game));
        // After the await the window may already be closed; the reader built meanwhile is then
        // disposed and never stored.
        if (disposed)
        {
            created.Dispose();
            return;
        }
        telemetry = created;
    }
    catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
    {
        // Minecraft can exit or restart while a HUD is opening.
    }
}

/// <summary>
/// Called repeatedly: it collects a finished background read, updates worldState and redraws, and
/// otherwise starts a new read. At most one read is in flight, reads start at least 100 ms apart,
/// and data older than 500 ms is cleared. Elapsed time is taken between the start times of
/// successive reads: reads started at 1000 and 1100 give 0.1 seconds.
/// </summary>
void RefreshTelemetry()
{
    var now = Environment.TickCount64;
    if (worldRead?.IsCompleted == true)
    {
        var previous = worldState;
        var elapsed = (worldReadAt - worldSampleAt) / 1000d;
        worldState = worldRead.IsCompletedSuccessfully ? worldRead.Result : null;
        // Reading Exception marks a faulted task as observed, so its error does not surface as an
        // unobserved task exception; the snapshot simply becomes null.
        if (worldRead.IsFaulted) _ = worldRead.Exception;
        worldSampleAt = worldReadAt; worldRead = null;
        // A failed read cannot refresh the freshness clock by assigning the same
        // timestamp to a null result. Expire the layer once the last valid sample
        // is older than the widget grace period.
        if (now - worldSampleAt > 500) worldState = null;
        // Movement is noted only in play, with the menu and editor closed, the player in a world
        // and the mouse captured.
        if (!menuOpen && !editing && worldState is { InWorld: true, MouseCaptured: true } current && WorldMetrics.Moved(previous, current, elapsed)) actualMovementAt = now;
        TrackDeath(now);
        RenderWorldTelemetry(previous, elapsed);
    }
    // Clears stale data even when no read has finished, for example while a read is still running
    // long after the last good sample.
    if (worldState != null && now - worldSampleAt > 500) { worldState = null; RenderWorldTelemetry(null, 0); }
    // Waits while no reader exists, while a read is pending, or until 100 ms have passed since the
    // last read began.
    if (telemetry == null || worldRead != null || now - worldReadAt < 100) return;
    // VirtualQueryEx/ReadProcessMemory are synchronous. Keep them off the WPF
    // dispatcher and publish only an immutable, already-copied snapshot.
    var reader = telemetry;
    // Stamped before the task starts, so this time becomes worldSampleAt once the read is
    // collected.
    worldReadAt = now;
    worldRead = Task.Run(reader.Read);
}
}
