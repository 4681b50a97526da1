using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Coastal;

/// <summary>
/// The launcher's small keystrokes and clicks-per-second window. It shows while Minecraft runs and
/// Settings.Keys or Settings.Clicks is on, and lets clicks pass through to the game. In EditMode it
/// also shows without the game, takes the mouse, and a drag moves it and saves Settings.X/Y.
/// </summary>
internal sealed class Overlay : Window
{
    [DllImport("user32")] static extern int GetWindowLong(nint window, int index);
    [DllImport("user32")] static extern int SetWindowLong(nint window, int index, int value);
    const int ExStyle = -20, Transparent = 0x20, ToolWindow = 0x80, NoActivate = 0x08000000;

    static readonly SolidColorBrush Idle = Frozen(Color.FromArgb(150, 0, 0, 0)), Pressed = Frozen(Color.FromArgb(220, 255, 255, 255));
    readonly Settings settings;
    readonly Action save;
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(15) };
    readonly StackPanel keyPanel = new();
    readonly Border clickBox;
    readonly TextBlock clickText = Label("0 CPS");
    readonly List<(int Key, Border Box, TextBlock Text)> keys = [];
    readonly Queue<long> clicks = new();
    bool mouseWasDown, editMode, gameRunning;
    long nextGameCheck;

    internal Overlay(Settings settings, Action save)
    {
        this.settings = settings; this.save = save;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.Manual;
        Left = settings.X; Top = settings.Y;
        // W above A S D, in the game's default layout.
        foreach (var row in new[] { new[] { 0x57 }, new[] { 0x41, 0x53, 0x44 } })
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var key in row)
            {
                var text = Label(Keybinds.Name(key));
                var box = new Border { Width = 36, Height = 36, Margin = new Thickness(2), CornerRadius = new CornerRadius(4), Background = Idle, Child = text };
                keys.Add((key, box, text)); line.Children.Add(box);
            }
            keyPanel.Children.Add(line);
        }
        clickBox = new Border { Height = 28, Margin = new Thickness(2), CornerRadius = new CornerRadius(4), Background = Idle, Child = clickText };
        Content = new Border { Padding = new Thickness(4), BorderThickness = new Thickness(1), Child = new StackPanel { Children = { keyPanel, clickBox } } };
        SourceInitialized += (_, _) => SetClickThrough();
        MouseLeftButtonDown += (_, _) =>
        {
            if (!editMode) return;
            DragMove();
            settings.X = Left; settings.Y = Top; save();
        };
        timer.Tick += (_, _) => Tick();
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    internal bool EditMode
    {
        get => editMode;
        set
        {
            editMode = value;
            ((Border)Content).BorderBrush = value ? Brushes.White : null;
            Cursor = value ? Cursors.SizeAll : null;
            SetClickThrough();
            Tick();
        }
    }

    void Tick()
    {
        var now = Environment.TickCount64;
        // Looking for the game's process is slower than reading keys, so it runs once a second.
        if ((settings.Keys || settings.Clicks) && !editMode && now >= nextGameCheck) { gameRunning = HomeInstaller.GameRunning(); nextGameCheck = now + 1000; }
        if (!(settings.Keys || settings.Clicks) || !(editMode || gameRunning)) { if (IsVisible) Hide(); return; }
        keyPanel.Visibility = settings.Keys ? Visibility.Visible : Visibility.Collapsed;
        clickBox.Visibility = settings.Clicks ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (key, box, text) in keys)
        {
            bool down = Native.Down(key);
            box.Background = down ? Pressed : Idle;
            text.Foreground = down ? Brushes.Black : Brushes.White;
        }
        // A click is counted when the left button goes down; the count covers the last second.
        bool mouseDown = Native.Down(0x01);
        if (mouseDown && !mouseWasDown) clicks.Enqueue(now);
        mouseWasDown = mouseDown;
        while (clicks.Count > 0 && now - clicks.Peek() >= 1000) clicks.Dequeue();
        clickText.Text = clicks.Count + " CPS";
        if (!IsVisible) Show();
    }

    /// <summary>Outside EditMode the window never takes focus or clicks, so play is not interrupted.</summary>
    void SetClickThrough()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        var style = GetWindowLong(handle, ExStyle) | ToolWindow | NoActivate;
        SetWindowLong(handle, ExStyle, editMode ? style & ~Transparent : style | Transparent);
    }

    static TextBlock Label(string text) => new() { Text = text, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    static SolidColorBrush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
}
