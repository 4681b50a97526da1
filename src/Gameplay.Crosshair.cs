using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfBrush = System.Windows.Media.Brush;

namespace Coastal;

sealed partial class Gameplay
{
    /// <summary>
    /// Every control changes the profile and redraws in place; the page itself is never rebuilt.
    /// </summary>
    private void CrosshairMenu()
    {
        var page = Page("Crosshair", "Shape, size, gap, thickness, color and outline. Changes are live.");
        // The menu rounds and snaps its layout (ClientPolish.Apply) and the live crosshair does
        // neither, so the preview turns both off to draw the same pixels.
        crosshairPreview = new Canvas { Width = 64, Height = 64, UseLayoutRounding = false, SnapsToDevicePixels = false };
        page.Children.Add(new Border { Child = crosshairPreview, Background = new SolidColorBrush(Color.FromRgb(58, 74, 92)), CornerRadius = new(10),
            Padding = new(8), Margin = new(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Left });
        void Changed() { Save(); DrawCrosshair(); }
        page.Children.Add(Switch("Custom crosshair", Profile.Items["Crosshair"].Enabled, value => { Profile.Items["Crosshair"].Enabled = value; Changed(); }));
        page.Children.Add(Copy("Shape", 14, subtle: false));
        page.Children.Add(Choices(["Cross", "Dot", "Ring", "Square", "T"], Profile.CrosshairShape, value => { Profile.CrosshairShape = value; Changed(); }));
        page.Children.Add(Copy("Color", 14, subtle: false));
        // "HUD color" clears the crosshair's own color, so it follows the profile accent again.
        page.Children.Add(Choices(["HUD color", "Coastal blue", "White", "Mint"], Profile.CrosshairColor ?? "HUD color",
            value => { Profile.CrosshairColor = value == "HUD color" ? null : value; Changed(); }));
        // Slider saves and applies the profile, which redraws the crosshair.
        Slider(page, "Size", 2, 16, Profile.CrosshairSize, value => Profile.CrosshairSize = value);
        Slider(page, "Gap", 0, 8, Profile.CrosshairGap, value => Profile.CrosshairGap = value);
        Slider(page, "Thickness", 1, 4, Profile.CrosshairThickness, value => Profile.CrosshairThickness = value);
        page.Children.Add(Switch("Outline", Profile.CrosshairOutline, value => { Profile.CrosshairOutline = value; Changed(); }));
        var custom = new StackPanel();
        var box = new TextBox { Text = ThemeColors.Valid(Profile.CrosshairColor) ? Profile.CrosshairColor! : "", MaxLength = 7, Padding = new(10), Margin = new(0, 0, 0, 8) };
        var status = Copy("", 13, subtle: true);
        custom.Children.Add(Copy("Hex color, such as #FF55AA", 13, subtle: true));
        custom.Children.Add(box);
        custom.Children.Add(SoftAction("Apply color", () =>
        {
            // An invalid entry leaves the current color in place.
            var value = box.Text.Trim();
            if (!ThemeColors.Valid(value)) { status.Text = "Enter # followed by six hexadecimal digits."; return; }
            Profile.CrosshairColor = value; Changed(); status.Text = "Applied.";
        }));
        custom.Children.Add(status);
        page.Children.Add(new Expander { Header = "Custom color", Content = custom, Foreground = Ink, Margin = new(0, 4, 0, 12) });
        page.Children.Add(Copy("Turning the custom crosshair off shows a simple white crosshair.", 13, subtle: true));
        DrawCrosshair();
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");
    }

    /// <summary>
    /// Draws the live crosshair and, while the page is open, its preview, from the same profile
    /// values, so both show the same pixels.
    /// </summary>
    private void DrawCrosshair()
    {
        DrawCrosshair(crosshair);
        if (crosshairPreview is not null) DrawCrosshair(crosshairPreview);
    }

    private void DrawCrosshair(Canvas canvas)
    {
        canvas.Children.Clear();
        bool custom = Profile.Items["Crosshair"].Enabled;
        // The fallback is a plain white cross without an outline.
        string shape = custom ? Profile.CrosshairShape : "Cross";
        double size = custom ? Profile.CrosshairSize : 6, gap = custom ? Profile.CrosshairGap : 2, thickness = custom ? Profile.CrosshairThickness : 2;
        bool outline = custom && Profile.CrosshairOutline;
        WpfBrush fill = custom ? Accent : Brushes.White;
        // Both canvases are 64×64 and the crosshair is centred in them.
        const double centre = 32;
        void Add(Shape part, double x, double y)
        {
            Canvas.SetLeft(part, x); Canvas.SetTop(part, y);
            canvas.Children.Add(part);
        }
        void Bar(double x, double y, double width, double height)
        {
            if (outline) Add(new Rectangle { Width = width + 2, Height = height + 2, Fill = Brushes.Black }, x - 1, y - 1);
            Add(new Rectangle { Width = width, Height = height, Fill = fill }, x, y);
        }
        void Outlined(Func<Shape> make, double extent)
        {
            // Ring and Square are strokes; the outline is the same shape one pixel wider on each side.
            if (outline) { var back = make(); back.Width = back.Height = extent + 2; back.Stroke = Brushes.Black; back.StrokeThickness = thickness + 2; Add(back, centre - extent / 2 - 1, centre - extent / 2 - 1); }
            var front = make(); front.Width = front.Height = extent; front.Stroke = fill; front.StrokeThickness = thickness;
            Add(front, centre - extent / 2, centre - extent / 2);
        }
        switch (shape)
        {
            case "Dot":
                double diameter = thickness + size / 2;
                if (outline) Add(new Ellipse { Width = diameter + 2, Height = diameter + 2, Fill = Brushes.Black }, centre - diameter / 2 - 1, centre - diameter / 2 - 1);
                Add(new Ellipse { Width = diameter, Height = diameter, Fill = fill }, centre - diameter / 2, centre - diameter / 2);
                break;
            case "Ring": Outlined(() => new Ellipse(), 2 * gap + size); break;
            case "Square": Outlined(() => new Rectangle(), 2 * gap + size); break;
            default:
                // Cross, and T, which is a cross without its top arm.
                Bar(centre - gap - size, centre - thickness / 2, size, thickness);
                Bar(centre + gap, centre - thickness / 2, size, thickness);
                if (shape != "T") Bar(centre - thickness / 2, centre - gap - size, thickness, size);
                Bar(centre - thickness / 2, centre + gap, thickness, size);
                break;
        }
    }
}
