using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Coastal;

/// <summary>
/// The embedded store website beside the art capes list. Every top-level navigation and new-window
/// request is checked by Allowed; a refused one is cancelled.
/// </summary>
internal sealed class StoreWindow : UserControl, IDisposable
{
    const string StoreAddress = "https://bluehaven.example/store/";
    readonly WebView2 web = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(12, 8, 12, 8), Visibility = Visibility.Collapsed };
    readonly StackPanel capes = new() { Margin = new(12) };
    /// <summary>
    /// 10 frames a second, one timer and one frame counter for every preview.
    /// </summary>
    readonly DispatcherTimer animation = new() { Interval = TimeSpan.FromMilliseconds(100) };
    readonly List<(Image Image, BitmapSource[] Frames)> previews = [];
    int frame;
    bool started, disposed;

    internal StoreWindow()
    {
        ClientPolish.Apply(this);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        // Row 0 is auto-sized and the status starts collapsed, so it takes no space until Notice
        // shows it.
        Grid.SetColumnSpan(status, 2);
        Grid.SetRow(web, 1);
        var list = new ScrollViewer { Content = capes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(list, 1); Grid.SetColumn(list, 1);
        root.Children.Add(status); root.Children.Add(web); root.Children.Add(list);
        Content = root;
        animation.Tick += (_, _) =>
        {
            frame++;
            // Each preview takes the shared counter modulo its own length: at tick 10 an 8-frame
            // preview shows frame 2 and a 12-frame one frame 10.
            foreach (var (image, frames) in previews) image.Source = frames[frame % frames.Length];
        };
        // Loaded can fire again when the control is re-added; started lets the setup run only
        // once.
        Loaded += async (_, _) =>
        {
            if (started || disposed) return;
            started = true;
            // The capes list is filled before the web view is created.
            await ShowCapes();
            await OpenStore();
        };
    }

    /// <summary>https only, on the store's host or the checkout host exactly, with no user info and the default port.</summary>
    internal static bool Allowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort
        && (uri.Host.Equals("bluehaven.example", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("checkout.stripe.com", StringComparison.OrdinalIgnoreCase));

    async Task OpenStore()
    {
        try
        {
            // The browser profile lives in its own folder under the client's settings.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Settings.Folder, "WebView2"));
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex) { Notice("The store could not open: " + ex.Message); return; }
        // The page may have been disposed while the web view was being created; then no handlers
        // are attached.
        if (disposed) return;
        web.NavigationStarting += (_, e) =>
        {
            if (Allowed(e.Uri)) return;
            e.Cancel = true;
            Notice("Coastal opens only the store and its checkout here. Some payment authentication may require a browser.");
        };
        // Links that ask for a new window open in the store view, so NavigationStarting checks them too.
        web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; web.CoreWebView2.Navigate(e.Uri); };
        web.CoreWebView2.Navigate(StoreAddress);
    }

    /// <summary>Each art cape with its preview, access label and price for this account.</summary>
    async Task ShowCapes()
    {
        await ClientCosmetics.Refresh();
        capes.Children.Add(new TextBlock { Text = "Art capes", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) });
        foreach (var id in ArtworkCapes.Ids)
        {
            var image = new Image { Width = 80, Height = 136, Source = CapePreviewCache.Placeholder, HorizontalAlignment = HorizontalAlignment.Left };
            // Nearest-neighbour keeps the small cape textures sharp when scaled to 80 by 136.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            var card = new StackPanel { Margin = new(0, 0, 0, 14) };
            card.Children.Add(image);
            // Drops the id's first four characters and turns hyphens into underscores so ItemName
            // splits it into words.
            card.Children.Add(new TextBlock { Text = WorldMetrics.ItemName(id[4..].Replace('-', '_')), FontWeight = FontWeights.SemiBold, Margin = new(0, 4, 0, 0) });
            card.Children.Add(new TextBlock { Text = ClientCosmetics.AccessLabel(id) + " · " + ClientCosmetics.Price(id), Foreground = new SolidColorBrush(Color.FromRgb(54, 95, 122)) });
            capes.Children.Add(card);
            // Not awaited, so previews load side by side; LoadPreview catches its own errors.
            _ = LoadPreview(id, image);
        }
    }

    async Task LoadPreview(string id, Image image)
    {
        BitmapSource[] frames;
        try { frames = await CapePreviewCache.Load(id); }
        catch (Exception ex) { Diagnostics.Session("Cape preview " + id + ": " + ex.Message); return; }
        // An empty frame array would make the timer's modulo divide by zero; after Dispose adding
        // would restart the stopped timer.
        if (disposed || frames.Length == 0) return;
        image.Source = frames[0];
        previews.Add((image, frames));
        if (!animation.IsEnabled) animation.Start();
    }

    void Notice(string text) { status.Text = text; status.Visibility = Visibility.Visible; }

    public void Dispose()
    {
        // Set first so a preview load or OpenStore still awaiting drops its work.
        disposed = true;
        animation.Stop();
        web.Dispose();
    }
}
