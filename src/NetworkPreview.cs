/*
 * Renders the network page of the embedded home pack's start screen to a PNG without showing a
 * window. Render reads the JSON layout from the zipped resource. Node walks its control tree
 * recursively, turning images into Image elements, labels into TextBlocks and everything else into
 * nested Canvases sized through Dimension. The finished tree is laid out at 460 by 260, drawn at
 * four times scale and encoded to the output file.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Coastal;
internal static class NetworkPreview
{
    internal static void Render(string output)
    {
        // Forces software rendering for the process, set before the Application and visuals below
        // are created.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        var app = new Application();
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Coastal.HomePack")!;
        using var zip = new ZipArchive(source);
        using var reader = new StreamReader(zip.GetEntry("ui/start_screen.json")!.Open());
        var controls = JsonNode.Parse(reader.ReadToEnd())!["start_screen_content"]!["controls"]!.AsArray();
        // Each page is found by the single key of its wrapper object in the top-level controls
        // array, and First throws if either is absent.
        var network = Node(controls.First(x => x!["coastal_network_page"] is not null)!["coastal_network_page"]!, 460, 260, zip);
        var toggle = Node(controls.First(x => x!["coastal_home_toggle"] is not null)!["coastal_home_toggle"]!, 65, 24, zip);
        // The toggle sits at 10,8 over the network page on layer 100, so it draws above children
        // whose layer values are lower.
        Canvas.SetLeft(toggle, 10); Canvas.SetTop(toggle, 8); Panel.SetZIndex(toggle, 100); network.Children.Add(toggle);
        // The canvas is never hosted in a window, so this explicit measure and arrange pass is
        // what gives it and its children a size before drawing.
        network.Measure(new Size(460, 260)); network.Arrange(new Rect(0, 0, 460, 260)); network.UpdateLayout();
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // Scaling by 4 maps the 460 by 260 layout onto the 1840 by 1040 bitmap below, which at
            // 96 DPI has one pixel per unit before scaling.
            drawing.PushTransform(new ScaleTransform(4, 4));
            drawing.DrawRectangle(new VisualBrush(network), null, new(0, 0, 460, 260));
        }
        var bitmap = new RenderTargetBitmap(1840, 1040, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(output)) encoder.Save(file);
        app.Shutdown();
    }

    /// <summary>
    /// Converts a size or offset value to pixels against the parent extent. "50%" of 460 gives 230,
    /// "100% + 4px" of 260 gives 264, a plain number is taken as is, and null or unparsable text
    /// gives the fallback.
    /// </summary>
    static double Dimension(JsonNode? value, double parent, double fallback = 0)
    {
        if (value is null) return fallback;
        var text = value.ToString();
        if (text.EndsWith('%')) return double.Parse(text[..^1], CultureInfo.InvariantCulture) * parent / 100;
        // The slice drops the seven-character prefix and the two-character unit, so only the form
        // "100% + Npx" is read.
        if (text.StartsWith("100% + ")) return parent + double.Parse(text[7..^2], CultureInfo.InvariantCulture);
        return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var pixels) ? pixels : fallback;
    }

    /// <summary>
    /// Builds a Canvas of the given size and adds one element per child control, positioned by its
    /// offset and stacked by its layer. Nested controls recurse with the child's resolved size as
    /// the new parent size.
    /// </summary>
    static Canvas Node(JsonNode data, double width, double height, ZipArchive zip)
    {
        var canvas = new Canvas { Width = width, Height = height };
        var children = data["controls"]?.AsArray();
        // A toggle contributes only the controls of its unchecked state, so the preview always
        // draws toggles as off.
        if (data["type"]?.ToString() == "toggle") children = data["controls"]!.AsArray().First(x => x!["unchecked"] is not null)!["unchecked"]!["controls"]!.AsArray();
        if (children is null) return canvas;
        foreach (var childWrapper in children)
        {
            // Each array entry is an object wrapping one control under its name, and only the
            // first property's value is used.
            var child = childWrapper!.AsObject().First().Value!;
            // A missing size falls back to the parent's full width or height.
            var childWidth = Dimension(child["size"]?[0], width, width);
            var childHeight = Dimension(child["size"]?[1], height, height);
            FrameworkElement element;
            if (child["type"]?.ToString() == "image")
            {
                using var input = zip.GetEntry(child["texture"]?.ToString() + ".png")!.Open();
                // The compressed entry stream is copied into a seekable MemoryStream. OnLoad and
                // Freeze decode the image fully before both streams are disposed at the end of
                // this block.
                using var copy = new MemoryStream(); input.CopyTo(copy); copy.Position = 0;
                var source = BitmapFrame.Create(copy, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); source.Freeze();
                element = new Image { Source = source, Width = childWidth, Height = childHeight, Stretch = Stretch.Fill };
            }
            else if (child["type"]?.ToString() == "label")
            {
                var color = child["color"]!;
                // Label colors are RGB fractions from 0 to 1, so 0.5 becomes byte 127 after
                // truncation.
                var brush = new SolidColorBrush(Color.FromRgb((byte)(color[0]!.GetValue<double>() * 255), (byte)(color[1]!.GetValue<double>() * 255), (byte)(color[2]!.GetValue<double>() * 255)));
                // Font size is 10 times font_scale_factor, so a factor of 1.5 gives 15. Only
                // center alignment is recognized, and any other value renders left aligned.
                element = new TextBlock { Text = child["text"]!.ToString(), Width = childWidth, Height = childHeight, Foreground = brush, FontSize = 10 * (child["font_scale_factor"]?.GetValue<double>() ?? 1), FontFamily = new FontFamily("Consolas"), TextAlignment = child["text_alignment"]?.ToString() == "center" ? TextAlignment.Center : TextAlignment.Left };
            }
            else element = Node(child, childWidth, childHeight, zip);
            // Offsets resolve against this canvas's own size. A missing offset places the element
            // at 0 and a missing layer gives z-index 0.
            Canvas.SetLeft(element, Dimension(child["offset"]?[0], width)); Canvas.SetTop(element, Dimension(child["offset"]?[1], height)); Panel.SetZIndex(element, child["layer"]?.GetValue<int>() ?? 0);
            canvas.Children.Add(element);
        }
        return canvas;
    }
}
