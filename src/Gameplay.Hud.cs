using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Coastal;

sealed partial class Gameplay
{
    private static readonly SolidColorBrush SoftBackground = Frozen(Color.FromArgb(120, 12, 20, 32)), EditOutline = Frozen(Color.FromArgb(90, 255, 255, 255)),
        KeyIdle = Frozen(Color.FromArgb(90, 0, 0, 0)), KeyPressed = Frozen(Color.FromArgb(220, 255, 255, 255));
    private readonly List<(int Key, Border Box, TextBlock Text)> keyBoxes = [];
    private readonly Queue<long> leftClicks = new(), rightClicks = new();
    private bool leftWasDown, rightWasDown;
    // Keys seen down and not yet released; a key counts as a press only on its first down.
    private readonly HashSet<int> heldModuleKeys = [];

    /// <summary>Puts a widget on the HUD inside a frame that carries its background, scale, opacity, accent and font.</summary>
    private void AddWidget(string name, FrameworkElement content)
    {
        // The crosshair frame adds nothing around the 64×64 canvas, so the widget is 64×64 too.
        bool bare = name == "Crosshair";
        var frame = new Border
        {
            Child = content, CornerRadius = new CornerRadius(8),
            Padding = bare ? new Thickness(0) : new Thickness(10, 6, 10, 6), BorderThickness = new Thickness(bare ? 0 : 1)
        };
        frame.MouseLeftButtonDown += (_, e) => StartDrag(name, frame, e);
        frame.MouseMove += (_, e) => Drag(name, e);
        frame.MouseLeftButtonUp += (_, _) => EndDrag();
        widgets[name] = frame;
        hud.Children.Add(frame);
    }

    private StackPanel Keystrokes()
    {
        var panel = new StackPanel();
        (int Key, string Name, double Width, double Height)[][] rows =
        [
            [(0x57, "W", 38, 38)],
            [(0x41, "A", 38, 38), (0x53, "S", 38, 38), (0x44, "D", 38, 38)],
            [(0x01, "LMB", 59, 28), (0x02, "RMB", 59, 28)],
            [(0x20, "Space", 122, 22)]
        ];
        foreach (var row in rows)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var (key, name, width, height) in row)
            {
                var text = new TextBlock { Text = name, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var box = new Border { Width = width, Height = height, Margin = new Thickness(2), CornerRadius = new CornerRadius(4), Background = KeyIdle, Child = text };
                keyBoxes.Add((key, box, text));
                line.Children.Add(box);
            }
            panel.Children.Add(line);
        }
        return panel;
    }

    private void RegisterUtilityModules()
    {
        AddWidget("Memory", memoryText);
        AddWidget("Clock", clockText);
        AddWidget("ArrayList", arrayListText);
        AddWidget("Watermark", watermarkText);
    }

    private void RegisterExpansionWidgets()
    {
        AddWidget("Stopwatch", stopwatchText);
        AddWidget("Server ping", pingText);
        AddWidget("Script HUD", scriptText);
    }

    /// <summary>
    /// Shows the widgets the play mode allows and the profile enables (in the editor every allowed
    /// widget, the disabled ones faded), with each item's style. The crosshair always shows, as the
    /// plain white one when its custom design is off, except while editing.
    /// </summary>
    private void ApplyProfile()
    {
        foreach (var (name, widget) in widgets)
        {
            var frame = (Border)widget;
            if (name == "Crosshair")
            {
                frame.Visibility = editing ? Visibility.Hidden : Visibility.Visible;
                continue;
            }
            var item = Profile.Items[name];
            bool enabled = ModuleEnabled(name);
            frame.Visibility = enabled || editing && PlayModes.Allows(Profile, name) ? Visibility.Visible : Visibility.Collapsed;
            frame.Opacity = item.Opacity * (enabled ? 1 : .45);
            frame.RenderTransform = new ScaleTransform(item.Scale, item.Scale);
            // In the editor a widget without a background still needs one that takes the mouse.
            frame.Background = WidgetBackground(name) ? SoftBackground : editing ? Brushes.Transparent : null;
            frame.BorderBrush = !editing ? null : name == selected ? Brushes.White : EditOutline;
            var accent = WidgetAccent(name);
            TextElement.SetForeground(frame, accent);
            // Text the world readouts colour themselves takes the new accent at once too.
            if (frame.Child is TextBlock text) text.Foreground = accent;
            TextElement.SetFontFamily(frame, LocalFonts.Resolve(item));
        }
        watermarkText.Text = Profile.WatermarkText;
        DrawCrosshair();
        PositionWidgets();
    }

    /// <summary>
    /// Places every widget from its item's X/Y fractions of root's size, kept inside root; the
    /// crosshair is centred. The editor and play use this one placement.
    /// </summary>
    private void PositionWidgets()
    {
        double width = root.ActualWidth, height = root.ActualHeight;
        if (width <= 0 || height <= 0) { width = Width; height = Height; }
        if (!(width > 0 && height > 0)) return;
        foreach (var (name, frame) in widgets)
        {
            if (name == "Crosshair")
            {
                Canvas.SetLeft(frame, (width - crosshair.Width) / 2);
                Canvas.SetTop(frame, (height - crosshair.Height) / 2);
                continue;
            }
            var item = Profile.Items[name];
            Canvas.SetLeft(frame, Math.Max(0, Math.Min(item.X * width, width - frame.ActualWidth * item.Scale)));
            Canvas.SetTop(frame, Math.Max(0, Math.Min(item.Y * height, height - frame.ActualHeight * item.Scale)));
        }
    }

    /// <summary>Memory, clock and ArrayList: once a second in play, four times a second otherwise so menu changes show at once.</summary>
    private void TickUtilityModules(bool playing)
    {
        long now = Environment.TickCount64;
        if (now - utilityRefresh < (playing ? 1000 : 250)) return;
        utilityRefresh = now;
        try
        {
            game.Refresh();
            memoryText.Text = $"Memory · {game.WorkingSet64 / (1024 * 1024)} MB";
        }
        catch (InvalidOperationException) { memoryText.Text = "Memory · unavailable"; }
        clockText.Text = DateTime.Now.ToString("t");
        // A feature is listed when its card's switch is on and the play mode lets it run.
        arrayListText.Text = string.Join("\n", ModuleCatalog.All.Where(module => module.Name != "ArrayList" && PlayModes.Allows(Profile, module.Name)
            && FeatureState(module.Name) == true).Select(module => module.Name));
    }

    private void TickExpansion(bool playing)
    {
        long now = Environment.TickCount64;
        // Where telemetry reads the game, the stopwatch waits for measured movement; otherwise
        // for movement keys.
        bool moving = telemetry is not null
            ? now - actualMovementAt < 300
            : new[] { Profile.ForwardKey, 0x41, 0x53, 0x44, 0x20 }.Any(Native.Down);
        TickStopwatch(playing, Native.Down(Profile.StopwatchKey), Native.Down(Profile.StopwatchResetKey), moving);
        if (ModuleEnabled("Server ping")) TickPing(now);
        else { pingRequest?.Cancel(); pingEndpoint = null; }
        TickScriptHud(playing);
        TickQuickSwap(playing);
    }

    /// <summary>Measures the chosen server every 5 s; a new server is measured at once.</summary>
    private void TickPing(long now)
    {
        string endpoint = Profile.PingHost + ":" + Profile.PingPort;
        // QueryPing sets pingRequest at once and, when it ends, schedules the next query. A new
        // server is queried at once, without waiting for the cancelled request to end.
        if (endpoint != pingEndpoint)
        {
            pingRequest?.Cancel();
            pingEndpoint = endpoint;
            pingText.Text = Profile.PingHost + " · …";
        }
        else if (pingRequest is not null || now < nextPing) return;
        QueryPing(Profile.PingHost, Profile.PingPort, endpoint);
    }

    /// <summary>
    /// A HUD shortcut toggles its widget and a feature shortcut opens that feature's settings, on
    /// the press only, during play only. A key that went down outside play must be released
    /// before it counts again.
    /// </summary>
    private void HandleModuleKey(int vk, bool down, bool playing)
    {
        if (!down) { heldModuleKeys.Remove(vk); return; }
        if (!heldModuleKeys.Add(vk) || !playing || menuOpen || editing) return;
        var items = Profile.Items.Values.Where(item => item.Keybind == vk).ToArray();
        foreach (var item in items) item.Enabled = !item.Enabled;
        if (items.Length > 0) { Save(); ApplyProfile(); }
        var feature = Profile.ModulePreferences.FirstOrDefault(preference => preference.Value.Keybind == vk).Key;
        if (feature is null) return;
        OpenMenu();
        OpenFeatureSettings(feature);
    }

    /// <summary>Keystrokes, clicks per second (clicks count only while the overlay lets them through) and the frame rate.</summary>
    private void TickInputWidgets(long now, bool counting)
    {
        foreach (var (key, box, text) in keyBoxes)
        {
            bool down = Native.Down(key);
            box.Background = down ? KeyPressed : KeyIdle;
            if (down) text.Foreground = Brushes.Black;
            else text.ClearValue(TextBlock.ForegroundProperty);
        }
        bool left = Native.Down(0x01), right = Native.Down(0x02);
        if (counting && left && !leftWasDown) leftClicks.Enqueue(now);
        if (counting && right && !rightWasDown) rightClicks.Enqueue(now);
        leftWasDown = left; rightWasDown = right;
        foreach (var clicks in new[] { leftClicks, rightClicks })
            while (clicks.Count > 0 && now - clicks.Peek() >= 1000) clicks.Dequeue();
        cpsText.Text = $"CPS {leftClicks.Count} | {rightClicks.Count}";
        performanceText.Text = frames.Read();
    }
}
