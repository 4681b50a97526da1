using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Coastal;

/// <summary>One entry of a shortcut picker: the virtual-key code and the name shown for it.</summary>
internal sealed record ModuleKeyChoice(int Code, string Label);

sealed partial class Gameplay
{
    private static readonly SolidColorBrush Ink = Frozen(Color.FromRgb(30, 48, 79));
    private static readonly SolidColorBrush Muted = Frozen(Color.FromRgb(84, 108, 134));
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Key rows made by KeyRow wait here until ShowMenuPage shows them with their page.</summary>
    private StackPanel? keyRows;

    /// <summary>
    /// Preview windows never write the settings file. A failed write is kept in saveNotice for the
    /// menu to show; the settings stay as chosen in memory.
    /// </summary>
    private void Save()
    {
        if (previewMode) return;
        try { config.Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            saveNotice = "Settings could not be saved: " + error.Message;
        }
    }

    /// <summary>
    /// Every element below root, in document order: logical children, and visual children that do
    /// not come from a control's template (a TextBox's inner ScrollViewer is not listed).
    /// </summary>
    private static List<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var found = new List<T>();
        var seen = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance) { root };
        void Walk(DependencyObject node)
        {
            var children = LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToList();
            if (node is Visual or Visual3D)
                for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                    if (VisualTreeHelper.GetChild(node, index) is var child && (child as FrameworkElement)?.TemplatedParent is null)
                        children.Add(child);
            foreach (var child in children)
            {
                if (!seen.Add(child)) continue;
                if (child is T match) found.Add(match);
                Walk(child);
            }
        }
        Walk(root);
        return found;
    }

    /// <summary>Lays the window's content out at the window's size and writes it to folder/name.png.</summary>
    private static void Capture(string name, Gameplay window, string folder)
    {
        var content = window.root;
        var size = new Size(window.Width, window.Height);
        void Layout()
        {
            content.Measure(size);
            content.Arrange(new Rect(size));
            content.UpdateLayout();
        }
        Layout();
        // Widgets are placed from the laid-out size, then laid out again at their new places.
        window.PositionWidgets();
        Layout();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(file);
    }

    /// <summary>
    /// Adds a labelled slider to panel. Each change goes through changed, is saved and applied to
    /// the HUD at once.
    /// </summary>
    private void Slider(Panel panel, string label, double min, double max, double value, Action<double> changed)
    {
        var caption = Copy("", 14);
        caption.Margin = new Thickness(0, 4, 0, 2);
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, Margin = new Thickness(0, 0, 0, 12) };
        void Show() => caption.Text = $"{label} · {slider.Value:0.##}";
        Show();
        slider.ValueChanged += (_, e) =>
        {
            Show();
            changed(e.NewValue);
            Save();
            ApplyProfile();
        };
        panel.Children.Add(caption);
        panel.Children.Add(slider);
    }

    /// <summary>A row with the label on the left and the control on the right.</summary>
    private static UIElement Grid(string label, UIElement control)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var caption = Copy(label, 14);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Margin = new Thickness(0, 0, 12, 0);
        // On a dark backing, such as the keybind list's rows, the label turns white.
        caption.Loaded += (_, _) =>
        {
            for (DependencyObject? node = row; node is not null; node = VisualTreeHelper.GetParent(node))
                if (node is Border { Background: { } backing })
                {
                    if (backing is SolidColorBrush { Color: var c } && c.A > 127 && .2126 * c.R + .7152 * c.G + .0722 * c.B < 128) caption.Foreground = Brushes.White;
                    break;
                }
        };
        row.Children.Add(caption);
        System.Windows.Controls.Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// A shortcut row: "Press a key" captures the next key. Esc cancels, Backspace clears, Right
    /// Shift is reserved, and a clashing key is rejected. The row is shown with the page that
    /// ShowMenuPage shows next.
    /// </summary>
    private void KeyRow(string label, Func<int> get, Action<int> set)
    {
        var button = SoftAction(Keybinds.Name(get()), () => { });
        var status = Copy("", 12, true);
        bool waiting = false;
        void Done(string message)
        {
            waiting = capturingKey = false;
            button.Content = Keybinds.Name(get());
            status.Text = message;
        }
        button.Click += (_, _) =>
        {
            waiting = capturingKey = true;
            button.Content = "Press a key";
            status.Text = "Esc cancels · Backspace clears";
            button.Focus();
        };
        button.PreviewKeyDown += (_, e) =>
        {
            if (!waiting) return;
            e.Handled = true;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { Done(""); return; }
            int code = key == Key.Back ? 0 : KeyInterop.VirtualKeyFromKey(key);
            if (code == 161) { Done("Right Shift is reserved for the Coastal menu."); return; }
            if (!Keybinds.Valid(code)) { Done("That key cannot be assigned."); return; }
            int old = get();
            if (!Keybinds.TryChange(Profile, () => set(code), () => set(old))) { Done("That shortcut is already assigned."); return; }
            Save();
            // The camera helper gets the new key on the next tick.
            cameraPushed = 0;
            Done("Saved.");
        };
        button.LostKeyboardFocus += (_, _) => { if (waiting) Done(""); };
        var row = new StackPanel();
        row.Children.Add(Grid(label, button));
        row.Children.Add(status);
        (keyRows ??= new StackPanel()).Children.Add(row);
    }

    /// <summary>Buttons showing each Label; the one whose Value is current is highlighted, and a click passes its Value.</summary>
    private static WrapPanel Choices((string Label, string Value)[] options, string current, Action<string> changed)
        => Choices([.. options.Select(option => option.Label)], options.FirstOrDefault(option => option.Value == current).Label ?? "",
            label => changed(options.First(option => option.Label == label).Value));

    /// <summary>Minutes, seconds and tenths under an hour ("01:05.2"); hours, minutes and seconds from an hour ("02:00:00").</summary>
    private static string ClockText(TimeSpan time) => time.TotalHours >= 1
        ? $"{(int)time.TotalHours:00}:" + time.ToString(@"mm\:ss")
        : time.ToString(@"mm\:ss\.f");
}
