/*
 * Drives an overlay window attached to one running game process, plus two entry points that render
 * its menus offscreen for screenshots and self-checks. Camera features are toggled in the active
 * profile, filtered through PlayModes, and published at most every 100 ms as a JSON request file
 * keyed by the game pid; a separate CoastalClient.exe helper is started to act on it, and its
 * status file is echoed into the open camera page. Death positions observed from world telemetry
 * are stored per waypoint group in the shared config and shown with distance and bearing. Run
 * admits only one overlay per game pid through a named mutex.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using WpfBrush = System.Windows.Media.Brush;

namespace Coastal;

/// <summary>Transparent, click-through HUD and menu launcher for the current run.</summary>
internal sealed partial class Gameplay : Window
{
    private System.Diagnostics.Process? cameraHelper;
    /// <summary>
    /// TickCount64 of the last request push; EnableCamera zeroes it so the next tick pushes at once
    /// instead of waiting out the 100 ms throttle.
    /// </summary>
    private long cameraPushed;
    /// <summary>
    /// Earliest TickCount64 at which a new helper process may be started, pushed 5000 ms ahead
    /// after every start and after every detected exit.
    /// </summary>
    private long cameraRetry;
    private TextBlock? cameraStatusLabel;
    /// <summary>
    /// Set when the last death write threw, so RefreshDeath shows an error instead of possibly
    /// stale coordinates.
    /// </summary>
    private bool deathSaveFailed;
    private readonly Process game;

    /// <summary>
    /// Only these three names are routed to the camera pages; CameraEnabled treats every name other
    /// than Zoom and Freelook as Fullbright.
    /// </summary>
    private static bool CameraFeature(string name) => name is "Zoom" or "Freelook" or "Fullbright";
    private bool CameraEnabled(string name) => name switch { "Zoom" => Profile.Camera.Zoom, "Freelook" => Profile.Camera.Freelook, _ => Profile.Camera.Fullbright };
    private void EnableCamera(string name, bool enabled)
    {
        var camera = Profile.Camera ??= new();
        if (name == "Zoom") camera.Zoom = enabled;
        else if (name == "Freelook") camera.Freelook = enabled;
        else camera.Fullbright = enabled;
        // When turning a feature on and Keybinds.Conflicts reports any conflict, the Zoom or
        // Freelook hold key is reset to 0; Fullbright has no key, so nothing changes for it.
        if (enabled && Keybinds.Conflicts(Profile).Length > 0)
        {
            if (name == "Zoom") camera.ZoomKey = 0;
            if (name == "Freelook") camera.FreelookKey = 0;
        }
        Save();
        cameraPushed = 0;
    }
    /// <summary>
    /// Called with whether the game is in play. Preview windows never touch the helper or request
    /// files.
    /// </summary>
    private void TickCamera(bool playing)
    {
        if (previewMode) return;
        long now = Environment.TickCount64;
        if (now - cameraPushed < 100) return;
        cameraPushed = now;
        var camera = Profile.Camera ??= new CameraSettings();
        camera.Normalize();
        // With everything off and no helper alive there is nothing to tell anyone, so the tick
        // ends. If a helper is still running, the request is still written so it receives the
        // all-off state, but no new helper is started.
        bool active = camera.Zoom || camera.Freelook || camera.Fullbright;
        if (!active && cameraHelper is null) return;
        try
        {
            // Each flag is ANDed with PlayModes.Allows, so a feature the current play mode forbids
            // goes out as false while the user's own setting stays untouched in the profile.
            var allowed = new CameraSettings
            {
                Zoom = camera.Zoom && PlayModes.Allows(Profile, "Zoom"),
                Fullbright = camera.Fullbright && PlayModes.Allows(Profile, "Fullbright"),
                Freelook = camera.Freelook && PlayModes.Allows(Profile, "Freelook"),
                ZoomKey = camera.ZoomKey, FreelookKey = camera.FreelookKey,
                Strength = camera.Strength, Transition = camera.Transition,
                Sensitivity = camera.Sensitivity, Smoothing = camera.Smoothing,
                Brightness = camera.Brightness
            };
            // The pid and the UTC start-time ticks together name this exact process start, since a
            // pid alone can later belong to another process. The player address comes from
            // telemetry and is 0 when there is none.
            WriteCameraRequest(new CameraRequest(game.Id, game.StartTime.ToUniversalTime().Ticks, now, playing,
                telemetry?.PlayerAddress ?? 0, allowed));
            // A helper that has exited is dropped, and a restart is held back for 5 s so a helper
            // that keeps failing is not relaunched on every 100 ms tick.
            if (cameraHelper?.HasExited == true)
            {
                cameraHelper.Dispose();
                cameraHelper = null;
                cameraRetry = now + 5000;
            }
            if (active && cameraHelper is null && now >= cameraRetry)
            {
                cameraHelper = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "CoastalClient.exe"),
                    "--camera-session " + game.Id)
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                cameraRetry = now + 5000;
            }
            // The helper's status file is read only while the camera page's label is on screen;
            // before the file exists the label reads as starting.
            if (cameraStatusLabel is { IsVisible: true })
            {
                string statusFile = CameraRuntime.StatusFile(game.Id);
                cameraStatusLabel.Text = File.Exists(statusFile)
                    ? File.ReadAllText(statusFile)
                    : "Starting…";
            }
        }
        catch (Exception error) when (error is IOException or InvalidOperationException
            or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            if (cameraStatusLabel is not null) cameraStatusLabel.Text = "Camera features could not start.";
        }
    }
    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the target with overwrite, so a reader sees
    /// either the previous request or the complete new one, never a half-written file.
    /// Settings.Folder is created first, and HomeInstaller.RejectLink is applied to both the target
    /// and the .tmp path before anything is written.
    /// </summary>
    private static void WriteCameraRequest(CameraRequest state)
    {
        string file = CameraRuntime.RequestFile(state.GamePid);
        Directory.CreateDirectory(Settings.Folder);
        HomeInstaller.RejectLink(file);
        HomeInstaller.RejectLink(file + ".tmp");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(state));
        File.Move(file + ".tmp", file, true);
    }
    /// <summary>
    /// Publishes a request with playing false, a zero player address and a fresh CameraSettings,
    /// ignoring any failure so shutdown continues. Disposing the Process object only releases the
    /// handle; it does not end the helper.
    /// </summary>
    private void StopCamera()
    {
        if (previewMode) return;
        try
        {
            WriteCameraRequest(new CameraRequest(game.Id, game.StartTime.ToUniversalTime().Ticks,
                Environment.TickCount64, false, 0, new CameraSettings()));
        }
        catch { }
        cameraHelper?.Dispose();
        cameraHelper = null;
    }
    /// <summary>
    /// The page is rebuilt from scratch after each switch toggle so the switches show the new
    /// state. Values are stored in seconds or fractions but shown as ms or percent: a Transition of
    /// 0.2 appears as 200, and a Sensitivity of 0.5 as 50.
    /// </summary>
    private void CameraMenu(string name)
    {
        Profile.Camera ??= new CameraSettings();
        var camera = Profile.Camera;
        camera.Normalize();
        var page = Page(name, name == "Zoom" ? "Hold to zoom. Release to return." : name == "Freelook" ? "Hold to look around. Release to return." : "Brighten dark areas.");
        page.Children.Add(Switch("Enabled", CameraEnabled(name), enabled => { EnableCamera(name, enabled); CameraMenu(name); }));
        if (name == "Zoom")
        {
            KeyRow("Hold key", () => camera.ZoomKey, value => camera.ZoomKey = value);
            Slider(page, "Zoom strength", 1.5, 8, camera.Strength, value => camera.Strength = value);
            Slider(page, "Zoom transition (ms)", 30, 500, camera.Transition * 1000, value => camera.Transition = value / 1000);
            Slider(page, "Mouse sensitivity (%)", 5, 100, camera.Sensitivity * 100, value => camera.Sensitivity = value / 100);
            Slider(page, "Camera smoothing (ms)", 0, 500, camera.Smoothing * 1000, value => camera.Smoothing = value / 1000);
        }
        else if (name == "Freelook")
            KeyRow("Hold key", () => camera.FreelookKey, value => camera.FreelookKey = value);
        else
            Slider(page, "Brightness", 1, 16, camera.Brightness, value => camera.Brightness = value);
        // ModulePreferences.Normalize runs on the profile before the preference for this name is
        // looked up.
        ModulePreferences.Normalize(Profile);
        var preference = Profile.ModulePreferences[name];
        page.Children.Add(Switch("Favorite", preference.Favorite, enabled => { preference.Favorite = enabled; Save(); CameraMenu(name); }));
        // A new status label replaces the old one on every rebuild; TickCamera fills it while it
        // is visible.
        cameraStatusLabel = Copy("", 12, true);
        page.Children.Add(cameraStatusLabel);
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");
    }
    /// <summary>
    /// Observe returns null when there is nothing new to record. Otherwise the list keeps one entry
    /// per waypoint group, newest first, capped at 20: with 20 groups stored and a death in a 21st,
    /// the new point goes to index 0 and the last entry is dropped.
    /// </summary>
    private void TrackDeath(long now)
    {
        var point = deathTracker.Observe(worldState, now, Profile.WaypointGroup, config.Active, ModuleEnabled("Death coordinates"));
        if (point is null) return;
        try
        {
            ProfileSharing.Transaction(config, () =>
            {
                Profile.DeathLocations.RemoveAll(candidate => candidate.Group == point.Group);
                Profile.DeathLocations.Insert(0, point);
                Profile.DeathLocations = [.. Profile.DeathLocations.Take(20)];
            }, () => { if (!previewMode) config.Save(); });
            deathSaveFailed = false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            deathSaveFailed = true;
        }
    }
    /// <summary>
    /// A save failure takes precedence over any stored point. Because TrackDeath inserts at index
    /// 0, the first match for the current group is the newest death there.
    /// </summary>
    private void RefreshDeath()
    {
        deathText.Foreground = WidgetAccent("Death coordinates");
        if (deathSaveFailed)
        {
            deathText.Text = "Death location could not be saved";
            return;
        }
        var point = Profile.DeathLocations.FirstOrDefault(point => point.Group == Profile.WaypointGroup);
        if (point is null) { deathText.Text = "No death recorded"; return; }
        // Coordinates are floored, not rounded: -32.7 shows as -33 and 64.9 as 64.
        deathText.Text = $"Last death · {Math.Floor(point.X):0} {Math.Floor(point.Y):0} {Math.Floor(point.Z):0}\n{point.Dimension}";
        var current = worldState;
        // Distance and direction are appended only while in a world and in the same dimension as
        // the death, since a bearing across dimensions is not computed.
        if (current is { InWorld: true } && current.Dimension == point.Dimension)
        {
            var (distance, direction) = WaypointMath.Bearing(point, current);
            deathText.Text += $" · {distance:0} blocks · {direction}";
        }
    }

    private void HelpMenu()
    {
        var page = Page("Help", "Controls and troubleshooting");
        var search = new TextBox { Margin = new Thickness(0, 8, 0, 16), Padding = new Thickness(12), ToolTip = "Search help", MaxLength = 200 };
        AutomationProperties.SetName(search, "Search help");
        page.Children.Add(search);
        var articles = new StackPanel();
        page.Children.Add(articles);
        // The help list is rendered once now and again on every keystroke in the search box.
        search.TextChanged += (_, _) => RenderHelp();
        RenderHelp();
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");
    }
    /// <summary>
    /// Indexes the config's profiles by config.Active on every access, so switching the active
    /// profile changes what every member here reads and writes.
    /// </summary>
    private HudProfile Profile => config.Profiles[config.Active];
    /// <summary>
    /// One stopwatch per active profile, created on first use; switching profiles shows a separate
    /// timer, and the old one keeps its state.
    /// </summary>
    private Stopwatch ActiveStopwatch
    {
        get
        {
            if (!stopwatches.TryGetValue(config.Active, out var stopwatch))
                stopwatches[config.Active] = stopwatch = new Stopwatch();
            return stopwatch;
        }
    }
    private bool stopwatchKeyWasDown;
    private bool stopwatchResetWasDown;
    private TextBlock? stopwatchPreview;
    private Button? stopwatchAction;
    private Canvas? crosshairPreview;
    /// <summary>
    /// Set only by Preview; it stops camera helper traffic and config saves so screenshot runs
    /// leave no files or processes behind.
    /// </summary>
    private bool previewMode;
    private Border? menu;

    private Border? editBar;
    private UIElement? editGuide;
    private bool inspectorOnLeft;
    private nint handle;
    private nint gameWindow;
    private bool menuOpen;
    private bool editing;
    private bool shiftWasDown;
    private long previousGeometry;
    private Point dragOrigin;
    private double dragX;
    private double dragY;
    private string? dragged;
    private bool disposed;
    private int cursorIncrements;
    private CancellationTokenSource? pingRequest;
    private long nextPing;
    private bool sprintOn;
    private bool sprintKeyWasDown;
    private long graphAt;
    private TextBlock? discordStatus;
    private Task<ScriptSandbox.Result>? scriptTask;
    private HudProfile? scriptOwner;
    private long scriptNext;
    private GameTelemetry? telemetry;
    private GameTelemetry.Snapshot? worldState;
    private long worldReadAt;
    private Task<GameTelemetry.Snapshot>? worldRead;
    private long worldSampleAt;
    private long actualMovementAt;
    private bool capturingKey;
    private long utilityRefresh;

    [DllImport("user32")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32")] private static extern bool ClipCursor(nint rect);
    [DllImport("user32")] private static extern nint SetCursor(nint cursor);
    [DllImport("user32")] private static extern nint LoadCursor(nint instance, int name);
    [DllImport("user32")] private static extern int ShowCursor(bool show);
    [DllImport("user32")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("kernel32")] private static extern uint GetCurrentThreadId();
    [DllImport("user32")] private static extern nint SetFocus(nint window);
    [DllImport("user32")] private static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// Names accepted by ThemeColors.Valid are parsed with WPF's ColorConverter. Otherwise "White"
    /// and "Mint" have fixed brushes, and any other name falls back to the blue (69, 160, 224).
    /// </summary>
    private static WpfBrush ColorBrush(string name)
    {
        if (ThemeColors.Valid(name))
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(name));
        return name switch
        {
            "White" => Brushes.White,
            "Mint" => new SolidColorBrush(Color.FromRgb(101, 221, 188)),
            _ => new SolidColorBrush(Color.FromRgb(69, 160, 224))
        };
    }
    /// <summary>
    /// The crosshair colour, when set, overrides the profile accent here.
    /// </summary>
    private WpfBrush Accent => ColorBrush(Profile.CrosshairColor ?? Profile.Accent);
    /// <summary>
    /// A per-widget Background or Accent of null falls back to the profile-wide value.
    /// </summary>
    private bool WidgetBackground(string name) => Profile.Items[name].Background ?? Profile.Background;
    private WpfBrush WidgetAccent(string name) => ColorBrush(Profile.Items[name].Accent ?? Profile.Accent);

    private static TextBlock Label(string text, double size = 14)
        => new() { Text = text, FontSize = size, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private static TextBlock Copy(string text, double size = 14, bool subtle = false)
        => new() { Text = text, FontSize = size, Foreground = subtle ? Muted : Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private static Button ActionButton(string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(16, 9, 16, 9),
            Margin = new Thickness(0, 4, 8, 4),
            Background = Brushes.White,
            Foreground = Ink,
            BorderBrush = new SolidColorBrush(Color.FromRgb(205, 226, 242)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        // ClientPolish.Button is applied to the finished button before its Click handler is
        // attached.
        ClientPolish.Button(button);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Builds an unshown window against the current process and captures a fixed sequence of pages
    /// into the folder. Each step sets up profile or HUD state and then calls Capture, so the order
    /// of the calls matters. Returns 0 when done.
    /// </summary>
    public static int Preview(string folder)
    {
        Directory.CreateDirectory(folder);
        var application = new Application();
        using var current = Process.GetCurrentProcess();
        var window = new Gameplay(current) { Width = 1152, Height = 720 };
        window.previewMode = true;
        window.root.Background = new SolidColorBrush(Color.FromRgb(163, 209, 225));
        window.ApplyProfile();
        window.OpenMenu();
        window.hud.Visibility = Visibility.Hidden;
        Capture("gameplay-menu", window, folder);
        window.PerformanceMenu();
        Capture("performance-settings", window, folder);
        window.hud.Visibility = Visibility.Hidden;
        window.CrosshairMenu();
        Capture("crosshair-editor", window, folder);
        // The crosshair shape is switched to Cross only for the second capture and then restored,
        // so later captures use the profile's own shape.
        string shape = window.Profile.CrosshairShape;
        window.Profile.CrosshairShape = "Cross";
        window.CrosshairMenu();
        Capture("crosshair-cross-editor", window, folder);
        window.Profile.CrosshairShape = shape;
        window.StopwatchMenu();
        Capture("stopwatch", window, folder);
        window.hud.Visibility = Visibility.Visible;
        window.BeginEdit();
        Capture("hud-editor", window, folder);
        window.FinishEdit(false);
        if (window.menu is not null) window.menu.Visibility = Visibility.Collapsed;
        // Every widget is disabled first so only the fixture widgets appear in the capture.
        foreach (var item in window.Profile.Items) item.Value.Enabled = false;
        string[] fixture = ["Coordinates", "Compass", "Speed", "Altitude", "Item counters", "Held item", "Armor", "Potion effects", "Low durability"];
        for (int index = 0; index < fixture.Length; index++)
        {
            var item = window.Profile.Items[fixture[index]];
            item.Enabled = true;
            // Lays the nine fixtures out on a 3 × 3 grid. % and / bind before * and use integer
            // division, so index 4 gives X = 0.04 + 1 × 0.32 = 0.36 and Y = 0.08 + 1 × 0.3 = 0.38.
            item.X = 0.04 + index % 3 * 0.32;
            item.Y = 0.08 + index / 3 * 0.3;
            item.Scale = 1;
            item.Background = true;
        }
        // Thirty-six empty slots, with a sword left at 61 durability (1561 − 1500) in the selected
        // slot 0. A chestplate at 15 (528 − 513) gives the durability widgets low values to show.
        var inventory = Enumerable.Range(0, 36).Select(_ => new GameTelemetry.ItemEntry("", 0)).ToArray();
        inventory[0] = new GameTelemetry.ItemEntry("minecraft:diamond_sword", 1) { MaxDurability = 1561, Damage = 1500 };
        inventory[1] = new GameTelemetry.ItemEntry("minecraft:ender_pearl", 16);
        window.worldState = new GameTelemetry.Snapshot(true, true, 128.0, 64.0, -32.0, 0.0, 90.0)
        {
            Dimension = "Overworld",
            SelectedSlot = 0,
            Inventory = inventory,
            Armor = new GameTelemetry.ItemEntry[]
            {
                new("minecraft:diamond_helmet", 1) { MaxDurability = 363, Damage = 26 },
                new("minecraft:diamond_chestplate", 1) { MaxDurability = 528, Damage = 513 },
                new("", 0), new("", 0), new("", 0)
            },
            Effects = new GameTelemetry.EffectEntry[] { new(1, 1234, 1), new(12, -1, 0) }
        };
        window.ApplyProfile();
        // The fixture snapshot is fed straight to RenderWorldTelemetry in place of live telemetry.
        window.RenderWorldTelemetry(null, 0.1);
        window.hud.Visibility = Visibility.Visible;
        Capture("world-hud-fixture", window, folder);
        foreach (var item in window.Profile.Items) item.Value.Enabled = false;
        window.Profile.Items["Inventory preview"].Enabled = true;
        window.Profile.Items["Inventory preview"].X = 0.08;
        window.Profile.Items["Inventory preview"].Y = 0.2;
        window.ApplyProfile();
        window.RefreshInventoryPreview();
        Capture("inventory-preview-fixture", window, folder);
        window.WaypointMenu();
        Capture("waypoints-menu", window, folder);
        window.Close();
        application.Shutdown();
        return 0;
    }

    /// <summary>
    /// Renders the live crosshair and its menu preview into 64 × 64 Pbgra32 bitmaps and compares
    /// the raw bytes. The checks are: a size change alters the pixels, the live crosshair matches
    /// the preview, a shape or colour change alters them again, and disabling the crosshair still
    /// leaves a visible fallback. Throws on the first check that fails and returns 0 otherwise.
    /// </summary>
    public static int TestLiveCrosshair()
    {
        static byte[] Pixels(Canvas canvas)
        {
            canvas.Measure(new Size(64, 64));
            canvas.Arrange(new Rect(0, 0, 64, 64));
            var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(canvas);
            // Pbgra32 uses 4 bytes per pixel, so a row stride is 64 × 4 = 256 bytes and the whole
            // image is 16384 bytes.
            var pixels = new byte[64 * 64 * 4];
            bitmap.CopyPixels(pixels, 64 * 4, 0);
            return pixels;
        }
        using var current = Process.GetCurrentProcess();
        var window = new Gameplay(current);
        window.crosshairPreview = new Canvas { Width = 64, Height = 64 };
        var profile = window.Profile;
        profile.Items["Crosshair"].Enabled = true;
        profile.CrosshairShape = "Cross";
        profile.CrosshairSize = 4;
        profile.CrosshairGap = 2;
        profile.CrosshairThickness = 2;
        profile.Accent = "White";
        window.ApplyProfile();
        byte[] small = Pixels(window.crosshair);
        profile.CrosshairSize = 14;
        profile.CrosshairThickness = 4;
        window.ApplyProfile();
        byte[] large = Pixels(window.crosshair);
        if (small.AsSpan().SequenceEqual(large) || !large.AsSpan().SequenceEqual(Pixels(window.crosshairPreview)))
            throw new InvalidOperationException("Live size update or preview parity failed.");
        profile.CrosshairShape = "Dot";
        profile.Accent = "Mint";
        window.DrawCrosshair();
        byte[] dot = Pixels(window.crosshair);
        if (dot.AsSpan().SequenceEqual(large) || !dot.AsSpan().SequenceEqual(Pixels(window.crosshairPreview)))
            throw new InvalidOperationException("Live shape/color update failed.");
        profile.Items["Crosshair"].Enabled = false;
        window.ApplyProfile();
        // With the Crosshair item disabled, the widget must still be visible and must draw
        // something different from the dot.
        if (Pixels(window.crosshair).AsSpan().SequenceEqual(dot) || window.widgets["Crosshair"].Visibility != Visibility.Visible)
            throw new InvalidOperationException("Fallback crosshair failed.");
        window.root.Measure(new Size(1000, 700));
        window.root.Arrange(new Rect(0, 0, 1000, 700));
        window.PositionWidgets();
        // In a 1000 × 700 root, 468 = 500 − 32 and 318 = 350 − 32: the offsets a 64 × 64 box needs
        // to sit centred.
        if (Canvas.GetLeft(window.widgets["Crosshair"]) != 468 || Canvas.GetTop(window.widgets["Crosshair"]) != 318)
            throw new InvalidOperationException("Crosshair centering failed.");
        window.Close();
        return 0;
    }

    /// <summary>
    /// Returns 0 when another overlay already holds the mutex for this pid or the process is gone,
    /// 1 when the pid is not a Minecraft.Windows process, and 0 after the window closes.
    /// </summary>
    public static int Run(int pid)
    {
        using var mutex = new Mutex(false, "Local\\CoastalGameplay-" + pid);
        try
        {
            // Waits with a zero timeout, so a second launch for the same pid exits at once instead
            // of blocking.
            if (!mutex.WaitOne(0)) return 0;
        }
        catch (AbandonedMutexException) { }
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.ProcessName != "Minecraft.Windows") return 1;
            // Blocks until the overlay window closes, because the shutdown mode ends the
            // application with its main window.
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new Gameplay(process));
            return 0;
        }
        catch (ArgumentException)
        {
            // Process.GetProcessById throws ArgumentException when no process has that pid, which
            // is treated as a normal exit.
            return 0;
        }
        finally
        {
            // The finally is reached only after the mutex was acquired; the early return when
            // WaitOne fails happens before this try.
            mutex.ReleaseMutex();
        }
    }
}
