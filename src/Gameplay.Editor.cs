using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Coastal;

sealed partial class Gameplay
{
    /// <summary>
    /// The HUD layout editor: the menu closes, every widget the play mode allows shows, the
    /// selected one is outlined and styled in the inspector, and any can be dragged.
    /// </summary>
    private void BeginEdit()
    {
        if (menuOpen) CloseMenu(false);
        editing = true;
        // The crosshair is never offered in the editor. A missing or crosshair selection falls
        // back to Keystrokes.
        if (selected is null || selected == "Crosshair" || !widgets.ContainsKey(selected)) selected = "Keystrokes";
        // The guide ignores hit tests, so clicks reach the widgets beneath it.
        editGuide = new Border
        {
            Child = Label("Select a widget and drag it · Esc or Right Shift returns to Minecraft", 14),
            Background = SoftBackground, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 0, 0), IsHitTestVisible = false
        };
        editBar = Surface(new StackPanel(), new Thickness(16));
        editBar.VerticalAlignment = VerticalAlignment.Top;
        editBar.Margin = new Thickness(24);
        root.Children.Add(editGuide);
        root.Children.Add(editBar);
        ShowInspector();
        // Width and Height are NaN while the window sizes to its content, so FitMenu is skipped
        // then.
        if (double.IsFinite(Width) && double.IsFinite(Height)) FitMenu();
        // The inventory preview is built while editing even when it is off.
        RefreshInventoryPreview();
        ApplyProfile();
    }

    /// <summary>Leaves the editor, saving the layout; with toMenu the Coastal menu opens again.</summary>
    private void FinishEdit(bool toMenu)
    {
        // Ending any drag first releases mouse capture and saves the dragged position.
        EndDrag();
        editing = false;
        if (editGuide is not null) root.Children.Remove(editGuide);
        if (editBar is not null) root.Children.Remove(editBar);
        // Cleared so PlaceInspector and ShowInspector see that no editor is open.
        editGuide = null;
        editBar = null;
        Save();
        ApplyProfile();
        if (toMenu) OpenMenu();
    }

    /// <summary>Fills the inspector for the selected widget.</summary>
    private void ShowInspector()
    {
        if (editBar is null || selected is null) return;
        // Copied so the closures below keep this widget even after the selection changes.
        string name = selected;
        var item = Profile.Items[name];
        var panel = new StackPanel();
        panel.Children.Add(Heading(name, 20));
        panel.Children.Add(Copy("Position & style", 13, true));
        panel.Children.Add(Switch("Soft background", WidgetBackground(name), value => { item.Background = value; Save(); ApplyProfile(); }));
        panel.Children.Add(Copy("Color", 14));
        panel.Children.Add(Choices(["Coastal blue", "Mint", "White"], item.Accent ?? Profile.Accent, value => { item.Accent = value; Save(); ApplyProfile(); }));
        Slider(panel, "Size", .6, 1.8, item.Scale, value => item.Scale = value);
        Slider(panel, "Opacity", .25, 1, item.Opacity, value => item.Opacity = value);
        // Three widgets have an option of their own.
        if (name == "Watermark")
        {
            var label = new TextBox { Text = Profile.WatermarkText, MaxLength = 64, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            label.TextChanged += (_, _) => { Profile.WatermarkText = label.Text; Save(); ApplyProfile(); };
            panel.Children.Add(Copy("Label", 14));
            panel.Children.Add(label);
        }
        if (name == "Coordinates")
            panel.Children.Add(Switch("Nether conversion", Profile.NetherCoordinateConversion, value => { Profile.NetherCoordinateConversion = value; Save(); ApplyProfile(); }));
        if (name == "Low durability")
            Slider(panel, "Warn at (% left)", 1, 50, Math.Clamp(Profile.DurabilityWarningPercent, 1, 50), value => Profile.DurabilityWarningPercent = (int)value);
        panel.Children.Add(Copy("Font · all widgets", 14));
        panel.Children.Add(Choices(["Classic", "Mono"], item.Font, value => SetSharedFont(value, null!)));
        panel.Children.Add(SoftAction("Import font", ImportFont));
        panel.Children.Add(SoftAction("Reset position", () =>
        {
            // A fresh HudProfile supplies the default position for this widget.
            var home = new HudProfile().Items[name];
            item.X = home.X; item.Y = home.Y;
            Save(); PositionWidgets();
        }));
        // Declared before assignment so the click handler can relabel its own button.
        Button side = null!;
        side = SoftAction(inspectorOnLeft ? "Panel: left" : "Panel: right", () =>
        {
            inspectorOnLeft = !inspectorOnLeft;
            side.Content = inspectorOnLeft ? "Panel: left" : "Panel: right";
            PlaceInspector();
        });
        panel.Children.Add(side);
        panel.Children.Add(SoftAction("← Features", () => FinishEdit(true)));
        editBar.Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PlaceInspector();
    }

    private void PlaceInspector()
    {
        if (editBar is not null) editBar.HorizontalAlignment = inspectorOnLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    private void StartDrag(string name, FrameworkElement frame, MouseButtonEventArgs e)
    {
        if (!editing || name == "Crosshair") return;
        // Handled stops the press from reaching elements beneath the widget.
        e.Handled = true;
        if (selected != name)
        {
            selected = name;
            ShowInspector();
            ApplyProfile();
        }
        // Before layout the root has no size, and the fractions below would divide by zero. The
        // selection change above still happens.
        double width = root.ActualWidth, height = root.ActualHeight;
        if (width <= 0 || height <= 0) return;
        // The drag starts from where the widget shows, which may be kept inside the window.
        dragged = name;
        dragOrigin = e.GetPosition(root);
        double left = Canvas.GetLeft(frame), top = Canvas.GetTop(frame);
        // Canvas.GetLeft is NaN when no position is set; the stored fraction is used then.
        dragX = double.IsFinite(left) ? left / width : Profile.Items[name].X;
        dragY = double.IsFinite(top) ? top / height : Profile.Items[name].Y;
        frame.CaptureMouse();
    }

    private void Drag(string name, MouseEventArgs e)
    {
        if (dragged != name) return;
        double width = root.ActualWidth, height = root.ActualHeight;
        if (width <= 0 || height <= 0) return;
        var at = e.GetPosition(root);
        var item = Profile.Items[name];
        // Positions are fractions of the root, clamped to 0–0.95. For example, width 1000, a start
        // of .5 and a move of 100 give .6.
        item.X = Math.Clamp(dragX + (at.X - dragOrigin.X) / width, 0, .95);
        item.Y = Math.Clamp(dragY + (at.Y - dragOrigin.Y) / height, 0, .95);
        PositionWidgets();
    }

    private void EndDrag()
    {
        if (dragged is null) return;
        dragged = null;
        Mouse.Capture(null);
        // The layout is saved once when the drag ends, not on every move.
        Save();
    }
}
