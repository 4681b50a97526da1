using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Coastal;

/// <summary>
/// The launcher's shared look: one font and crisp text for a page, a hand cursor and the light
/// border for buttons. Values a caller set on the element itself are kept.
/// </summary>
internal static class ClientPolish
{
    static readonly FontFamily Font = new("Segoe UI");
    static readonly SolidColorBrush Border = Frozen(Color.FromRgb(209, 233, 253));
    static readonly SolidColorBrush Face = Brushes.White;

    internal static void Apply(FrameworkElement element)
    {
        TextElement.SetFontFamily(element, Font);
        TextOptions.SetTextFormattingMode(element, TextFormattingMode.Display);
        element.UseLayoutRounding = true;
        element.SnapsToDevicePixels = true;
    }

    /// <summary>Walks the logical tree, so buttons of pages not yet shown are reached too.</summary>
    internal static void ApplyButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is Button button) Button(button);
            ApplyButtons(child);
        }
    }

    internal static void Button(Button button)
    {
        button.Cursor = Cursors.Hand;
        if (button.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue) button.Background = Face;
        if (button.ReadLocalValue(Control.BorderBrushProperty) == DependencyProperty.UnsetValue) button.BorderBrush = Border;
    }

    static SolidColorBrush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
}
