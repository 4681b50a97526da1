/*
 * WPF main window for the Coastal launcher. It switches between content pages, keeps the Minecraft
 * account panel current, shows status notices, checks for and installs client updates, repairs the
 * home-screen files and starts or refocuses the game. The background and manual update checks
 * share the checkingUpdate flag so they never overlap. PrepareHome and Launch share the one-slot
 * installGate, and Closing reads that gate to keep the window open while it is held. A preview
 * instance skips the timers and the window event handlers, and RenderPreviews uses one to save
 * page screenshots and a character-motion GIF.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Coastal;

public partial class Launcher : Window
{
    /// <summary>
    /// Set before the first await and cleared in finally, so a click that arrives while the
    /// background check runs returns without doing anything.
    /// </summary>
    bool checkingUpdate;
    /// <summary>
    /// Quiet check started once after load, limited to 12 seconds. It only relabels the button and
    /// the state text when a release is found, and it logs the listed failures, timeout
    /// cancellation included, instead of showing them.
    /// </summary>
    async Task CheckUpdateNotice()
    {
        if (checkingUpdate) return;
        checkingUpdate = true;
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)); var release = await ClientUpdates.Check(timeout.Token); if (release is not null) { UpdateButton.Content = "Update available"; UpdateState.Text = "Version " + release.Version + " is ready to download."; } }
        catch (Exception ex) when (ex is IOException or HttpRequestException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException or OperationCanceledException) { Diagnostics.Session("Background update check: " + ex.Message); }
        finally { checkingUpdate = false; }
    }
    /// <summary>
    /// Manual check with no timeout: check, ask the user, require Minecraft to be closed, download
    /// and verify, check for Minecraft again, then start the installer and shut the launcher down.
    /// Every early return still reaches finally, which clears the flag and re-enables the button.
    /// </summary>
    async void CheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        if (checkingUpdate) return;
        checkingUpdate = true; UpdateButton.IsEnabled = false; UpdateState.Text = "Checking…";
        try
        {
            var release = await ClientUpdates.Check(CancellationToken.None);
            if (release is null) { UpdateState.Text = "No newer release is available."; return; }
            UpdateState.Text = "Version " + release.Version + " is available."; if (MessageBox.Show(this, release.Notes + "\n\nDownload and install Coastal " + release.Version + "?", "Coastal update", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            // Checked before downloading so the user is not made to wait for a download that
            // cannot be installed yet.
            if (Process.GetProcessesByName("Minecraft.Windows").Any()) { UpdateState.Text = "Close Minecraft before installing an update."; return; }
            // The game may have been started during the download, so the process check is
            // repeated. If it is running, this attempt stops without starting the installer, and
            // the next click checks and downloads again.
            UpdateState.Text = "Downloading and verifying…"; var installer = await ClientUpdates.Download(release, CancellationToken.None); if (Process.GetProcessesByName("Minecraft.Windows").Any()) { UpdateState.Text = "Close Minecraft, then check again to install."; return; } ClientUpdates.StartInstaller(installer, release); Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException or OperationCanceledException or System.ComponentModel.Win32Exception) { UpdateState.Text = "Update could not be verified. Please try again later."; Diagnostics.Session("Update check: " + ex.Message); }
        finally { checkingUpdate = false; UpdateButton.IsEnabled = true; }
    }
    /// <summary>
    /// Creating the CrashReports folder first lets the shell open it even on a first run. Failures
    /// appear in a message box, not in the status notice.
    /// </summary>
    void ReportsClick(object sender, RoutedEventArgs e)
    {
        try { var folder = Path.Combine(Settings.Folder, "CrashReports"); Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { MessageBox.Show("Could not open local reports: " + ex.Message, "Coastal Client"); }
    }

    /// <summary>
    /// Loaded during field initialisation, before the constructor body runs, and handed to the
    /// overlay as shared state.
    /// </summary>
    readonly Settings settings = Settings.Load();
    readonly Overlay overlay;
    readonly bool previewMode;
    /// <summary>
    /// One slot: CurrentCount is 0 while PrepareHome or Launch holds it, which is what the Closing
    /// handler tests.
    /// </summary>
    readonly SemaphoreSlim installGate = new(1);
    readonly CharacterScene character;
    ServerPage? serverPage;
    bool themeAnimations = true;
    StoreWindow? store;
    /// <summary>
    /// Ticks every 5 seconds to refresh the account identity and the panel. It is only started in
    /// non-preview mode.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer accountTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// Used as a one-shot timer: its Tick handler stops it and then hides the notice.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer noticeTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Used by Launch to bring an already running game window back to the front.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);

    /// <summary>
    /// Public entry for the real window; preview mode is only reachable from inside the assembly.
    /// </summary>
    public Launcher() : this(false) { }

    internal Launcher(bool preview)
    {
        InitializeComponent();
        ClientPolish.Apply(this);
        ClientPolish.ApplyButtons(this);
        HelpContentHost.Content = new HelpPanel();
        previewMode = preview;
        var info = MinecraftInfo.Read();
        // Any failure while building the scene with the detected skin falls back to a scene built
        // without a skin.
        try { character = new CharacterScene(info.Skin); }
        catch { character = new CharacterScene(null); }
        CharacterHost.Children.Add(character);
        RefreshMinecraftInfo();
        // A maximized state is undone at once, so the window always stays Normal, matching
        // MaximizeClick.
        StateChanged += (_, _) => { if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal; };
        // The overlay gets the shared settings and Save, so its changes are written with the same
        // error handling.
        overlay = new Overlay(settings, Save);
        KeysToggle.IsChecked = settings.Keys; ClicksToggle.IsChecked = settings.Clicks;
        // Runs before the preview return, so previews also start on Home with the page highlight
        // set.
        SetPage("Home");
        // Preview windows stop here: no timers, no Loaded work, no mouse tracking and no Closing
        // or Closed handlers.
        if (preview) return;
        accountTimer.Tick += async (_, _) => await RefreshAccountAsync();
        Loaded += async (_, _) =>
        {
            // The account is refreshed once right away instead of waiting for the first 5-second
            // tick. Idle-session cleanup runs off the UI thread, and a failure there becomes an
            // error notice, not a crash.
            character.Start(); accountTimer.Start(); await RefreshAccountAsync();
            try { await Task.Run(GameSession.CleanupIdle); }
            catch (Exception ex) { SetStatus("Previous session cleanup needs attention: " + ex.Message, true); }
            _ = CheckUpdateNotice();
        };
        // Maps the pointer to a look direction scaled around the scene. For a 400-pixel-wide host
        // with X at 300, the first value is (0.75 - 0.5) * 2 = 0.5. Y is centred at 35% of the
        // height instead of half. Math.Max(1, …) avoids dividing by zero before layout.
        MouseMove += (_, e) => { var point = e.GetPosition(CharacterHost); character.LookAt((point.X / Math.Max(1, CharacterHost.ActualWidth) - .5) * 2, (point.Y / Math.Max(1, CharacterHost.ActualHeight) - .35) * 2); };
        MouseLeave += (_, _) => character.LookAt(0, 0);
        noticeTimer.Tick += (_, _) => { noticeTimer.Stop(); HideNotice(); };
        // Closing is cancelled while the gate is held, during repair or launch, so that work is
        // not cut off.
        Closing += (_, e) => { if (installGate.CurrentCount == 0) { e.Cancel = true; SetStatus("Finishing home-screen setup. Close Coastal once setup finishes.", false); } };
        // The Closed handler is only attached outside preview mode, so RenderPreviews does its own
        // cleanup.
        Closed += (_, _) => { accountTimer.Stop(); noticeTimer.Stop(); character.Stop(); Save(); serverPage?.Dispose(); store?.Dispose(); overlay.Close(); };
    }

    async Task RefreshAccountAsync()
    {
        // Refreshes the identity for the current Xuid, then redraws the panel from fresh data.
        await AccountIdentity.Refresh(MinecraftInfo.Read().Xuid);
        RefreshMinecraftInfo();
    }

    /// <summary>
    /// Rebuilds the theme background and the account panel from the active gameplay profile and a
    /// fresh read of the Minecraft info. The values "Not available" and "Running" choose the texts
    /// shown.
    /// </summary>
    void RefreshMinecraftInfo()
    {
        var gameplay = GameplaySettings.Load();
        var profile = gameplay.Profiles[gameplay.Active];
        LauncherCanvas.Background = ThemeColors.Background(profile);
        themeAnimations = profile.MenuAnimations;
        var info = MinecraftInfo.Read();
        // One exact package version is shown under a shorter label; every other version is shown
        // as read.
        var displayVersion = info.Version == "1.26.6301.0" ? "26.63" : info.Version;
        DetectedVersion.Text = displayVersion;
        DetectedVersion.ToolTip = "Installed package: " + info.Version;
        AccountUsername.Text = info.Username == "Not available" ? "Your Minecraft profile" : info.Username;
        AccountVersion.Text = "Bedrock " + displayVersion; AccountVersion.ToolTip = "Package " + info.Version;
        AccountState.Text = info.State == "Running" ? "Minecraft is running" : "Ready to play";
        AccountSkinStatus.Text = info.SkinStatus;
        AccountNote.Text = info.Username == "Not available" ? "Waiting for Minecraft sign-in" : "";
        AccountNote.Visibility = info.Username == "Not available" ? Visibility.Visible : Visibility.Collapsed;
        // Resulting note: not signed in shows the waiting text; signed in and not running shows
        // "Last used Minecraft account"; signed in and running hides the empty note.
        if (info.State != "Running" && info.Username != "Not available") { AccountNote.Text = "Last used Minecraft account"; AccountNote.Visibility = Visibility.Visible; }
        AccountAction.Content = info.State == "Running" ? "Return to Minecraft" : "Open Minecraft";
        // Cleared first, so a missing skin or a failed render leaves no stale head image.
        AccountSkin.Source = null;
        if (info.Skin is not null)
        {
            try
            {
                var sourceImage = new BitmapImage(new Uri(info.Skin));
                // Scales the crop to the skin's resolution. For a 128-pixel-wide skin, scale is 2
                // and the first crop is the 16×16 block at (16, 16).
                var scale = sourceImage.PixelWidth / 64;
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawImage(new CroppedBitmap(sourceImage, new Int32Rect(8 * scale, 8 * scale, 8 * scale, 8 * scale)), new Rect(0, 0, 8, 8));
                    // The second region, at x 40, is drawn into the same 8×8 rectangle after the
                    // first, so its opaque pixels cover the first layer.
                    context.DrawImage(new CroppedBitmap(sourceImage, new Int32Rect(40 * scale, 8 * scale, 8 * scale, 8 * scale)), new Rect(0, 0, 8, 8));
                }
                RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
                // Renders the result as an 8×8 bitmap; nearest-neighbour scaling keeps the pixels
                // sharp when the Image enlarges it.
                var head = new RenderTargetBitmap(8, 8, 96, 96, PixelFormats.Pbgra32);
                head.Render(visual);
                AccountSkin.Source = head;
            }
            catch (IOException) { }
            catch (ArgumentException) { }
        }
    }

    void SetStatus(string message, bool error = false)
    {
        // Stopped first so a timer left over from an earlier message cannot hide this one early.
        noticeTimer.Stop();
        // Any message that is not an error and contains "ready" in any case, such as the progress
        // text in PrepareHome, or starts "Opening Minecraft", goes only to the Play button tooltip
        // and hides the notice.
        if (!error && (message.Contains("ready", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("Opening Minecraft", StringComparison.Ordinal)))
        {
            LaunchButton.ToolTip = message;
            HideNotice();
            return;
        }
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(error ? Color.FromRgb(151, 61, 46) : Color.FromRgb(54, 95, 122));
        StatusNotice.Visibility = Visibility.Visible;
        if (!previewMode && SystemParameters.ClientAreaAnimation) StatusNotice.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        // Only non-error messages auto-hide after 5 seconds. Errors and "Close Minecraft" prompts,
        // such as the one in PrepareHome, stay until dismissed.
        if (!error && !message.StartsWith("Close Minecraft", StringComparison.Ordinal)) noticeTimer.Start();
    }
    void HideNotice()
    {
        // Clearing the animation lets the local Opacity value apply again, reset to 1 for the next
        // fade-in.
        StatusNotice.BeginAnimation(OpacityProperty, null);
        StatusNotice.Opacity = 1;
        StatusNotice.Visibility = Visibility.Collapsed;
    }
    void DismissNotice(object sender, RoutedEventArgs e) => HideNotice();

    internal void SetPage(string page)
    {
        // Every page change re-reads the profile and game info, so theme and account text stay
        // current.
        RefreshMinecraftInfo();
        StoreContent.Visibility = page == "Store" ? Visibility.Visible : Visibility.Collapsed;
        PacksContent.Visibility = page == "Packs" ? Visibility.Visible : Visibility.Collapsed;
        HomePage.Visibility = page == "Home" ? Visibility.Visible : Visibility.Collapsed;
        AccountPage.Visibility = page == "Account" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        ServersContent.Visibility = page == "Servers" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in new (Button Button, string Name)[] {
            (HomeNav, "Home"), (AccountNav, "Account"), (SettingsNav, "Settings"),
            (ServersNav, "Servers"), (PacksNav, "Packs"), (StoreNav, "Store") })
        {
            item.Button.Background = item.Name == page
                ? new SolidColorBrush(Color.FromRgb(209, 233, 253))
                : Brushes.Transparent;
        }
        if (previewMode) return;
        // The 3D character is only animated while Home is visible.
        if (page == "Home") character.Start(); else character.Stop();
        // Any name not matched here falls through to SettingsPage as the page to animate.
        var active = page == "Home" ? HomePage : page == "Account" ? AccountPage : page == "Servers" ? ServersContent : page == "Packs" ? PacksContent : page == "Store" ? StoreContent : (FrameworkElement)SettingsPage;
        // Fade and slide run only when Windows client-area animation and the profile's menu
        // animations are both on.
        if (SystemParameters.ClientAreaAnimation && themeAnimations)
        {
            active.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            var slide = new System.Windows.Media.TranslateTransform();
            active.RenderTransform = slide;
            slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }
    }
    /// <summary>
    /// The packs page is created on first use and kept afterwards.
    /// </summary>
    void PacksClick(object sender, RoutedEventArgs e) { PacksContent.Content ??= new ResourcePackPage(); SetPage("Packs"); }
    void HomeClick(object sender, RoutedEventArgs e) => SetPage("Home");
    void AccountClick(object sender, RoutedEventArgs e) => SetPage("Account");
    void SettingsClick(object sender, RoutedEventArgs e) => SetPage("Settings");
    void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Normal;
    void CloseClick(object sender, RoutedEventArgs e) => Close();
    void KeysChanged(object sender, RoutedEventArgs e) { settings.Keys = KeysToggle.IsChecked == true; Save(); }
    void ClicksChanged(object sender, RoutedEventArgs e) { settings.Clicks = ClicksToggle.IsChecked == true; Save(); }
    void ArrangeClick(object sender, RoutedEventArgs e)
    {
        SetStatus("Launch Minecraft through Coastal, then press Right Shift and choose Arrange my HUD.");
    }
    /// <summary>
    /// The bool result is not needed here; PrepareHome reports its outcome through SetStatus
    /// itself.
    /// </summary>
    async void RepairClick(object sender, RoutedEventArgs e) => await PrepareHome();
    void BackupsClick(object sender, RoutedEventArgs e)
    {
        try { var folder = Path.Combine(Settings.Folder, "backups"); Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch (Exception ex) { SetStatus("Could not open backups: " + ex.Message, true); }
    }
    /// <summary>
    /// Only I/O and access errors become an error notice; other exceptions propagate to the caller.
    /// </summary>
    void Save() { try { settings.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus("Could not save settings: " + ex.Message, true); } }
    /// <summary>
    /// Waits for the gate rather than giving up, so a repair queues behind a launch in progress. It
    /// returns true only after the install step finishes.
    /// </summary>
    async Task<bool> PrepareHome()
    {
        await installGate.WaitAsync();
        try
        {
            if (HomeInstaller.GameRunning()) { SetStatus("Close Minecraft before repairing the home-screen files."); return false; }
            // Contains "ready", so SetStatus only puts it in the Play button tooltip.
            SetStatus("Getting your Coastal home screen ready…");
            // Cleanup runs before the install, both off the UI thread.
            await Task.Run(() => { GameSession.CleanupIdle(); HomeInstaller.Install(false); });
            // Goes to the visible notice and auto-hides after 5 seconds.
            SetStatus("Home-screen files repaired. They activate only when you launch through Coastal.");
            return true;
        }
        catch (Exception ex) { SetStatus("Home-screen setup failed: " + ex.Message, true); return false; }
        finally { installGate.Release(); }
    }

    async void Launch(object sender, RoutedEventArgs e)
    {
        // When the game is already running, it is restored and focused instead of launched;
        // command 9 restores a minimized window.
        if (HomeInstaller.GameRunning())
        {
            using var process = Process.GetProcessesByName("Minecraft.Windows").FirstOrDefault();
            if (process is not null && process.MainWindowHandle != IntPtr.Zero)
            {
                ShowWindow(process.MainWindowHandle, 9);
                SetForegroundWindow(process.MainWindowHandle);
            }
            RefreshMinecraftInfo();
            return;
        }
        // A zero wait returns false at once if a repair or launch holds the gate, and the click is
        // then ignored silently.
        if (!await installGate.WaitAsync(0)) return;
        if (sender is Button launchButton) launchButton.IsEnabled = false;
        try
        {
            // The overlay is taken out of edit mode before the session starts.
            overlay.EditMode = false;
            await Task.Run(GameSession.Start);
            // The "Opening Minecraft" prefix routes this to the tooltip rather than the notice.
            SetStatus("Opening Minecraft. See you on the coast.");
        }
        catch (Exception ex)
        {
            SetStatus("Minecraft could not be opened: " + ex.Message, true);
        }
        finally
        {
            if (sender is Button enabledButton) enabledButton.IsEnabled = true;
            installGate.Release();
        }
    }

    /// <summary>
    /// Offline renderer: creates its own Application and a preview window, saves each listed page
    /// at two sizes as PNG, then 12 character poses as PNG files and one GIF.
    /// </summary>
    internal static void RenderPreviews(string output)
    {
        // Software rendering lets RenderTargetBitmap work without a GPU.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        Directory.CreateDirectory(output);
        var app = new Application();
        var window = new Launcher(true);
        // Contains "ready", so the notice stays hidden in every screenshot.
        window.SetStatus("Your Coastal home screen is ready. Let's play.");
        var root = (FrameworkElement)window.Content;
        foreach (var page in new[] { "Home", "Account", "Settings", "Servers", "Packs" })
        {
            // The click handlers are bypassed here, so the lazily created pages are built
            // directly. Store is not in the list.
            if (page == "Servers") { window.serverPage = new ServerPage(); window.ServersContent.Content = window.serverPage; }
            if (page == "Packs") window.PacksContent.Content = new ResourcePackPage();
            window.SetPage(page);
            foreach (var size in new[] { new Size(1040, 690), new Size(940, 630) })
            {
            root.Measure(size);
            root.Arrange(new Rect(size));
            root.UpdateLayout();
            var image = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            image.Render(root);
            var encoder = new PngBitmapEncoder { };
            encoder.Frames.Add(BitmapFrame.Create(image));
            // Names follow page and width, for example "packs-940.png".
            using var file = File.Create(Path.Combine(output, page.ToLowerInvariant() + "-" + size.Width.ToString() + ".png"));
            encoder.Save(file);
            }
        }
        window.SetPage("Home");
        root.Measure(new Size(1040, 690));
        root.Arrange(new Rect(0, 0, 1040, 690));
        root.UpdateLayout();
        var gif = new System.Windows.Media.Imaging.GifBitmapEncoder();
        for (var frame = 0; frame < 12; frame++)
        {
            // Frame 4, for example, poses at 1.0 with sin(2) × 18 ≈ 16.4 and cos(2) × 8 ≈ −3.3.
            window.character.Pose(frame * 0.25, Math.Sin(frame * .5) * 18, Math.Cos(frame * .5) * 8, false);
            var picture = new RenderTargetBitmap(1040, 690, 96, 96, PixelFormats.Pbgra32);
            picture.Render(root);
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(picture));
            using (var pngFile = File.Create(Path.Combine(output, $"motion-{frame:D2}.png"))) pngEncoder.Save(pngFile);
            var metadata = new System.Windows.Media.Imaging.BitmapMetadata("gif");
            // GIF delays are in hundredths of a second, so each frame lasts 0.15 s. Disposal 2
            // restores the background before the next frame.
            metadata.SetQuery("/grctlext/Delay", (ushort)15);
            metadata.SetQuery("/grctlext/Disposal", (byte)2);
            gif.Frames.Add(BitmapFrame.Create(picture, null, metadata, null));
        }
        using (var stream = new MemoryStream())
        {
            gif.Save(stream);
            // The encoded GIF bytes are passed whole to GifTiming.Save, which writes the output
            // file.
            GifTiming.Save(stream.ToArray(), Path.Combine(output, "character-motion.gif"));
        }
        // Explicit cleanup, because preview windows have no Closed handler.
        window.serverPage?.Dispose();
        window.overlay.Close();
        window.Close();
        app.Shutdown();
    }

    void ServersClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the ServerPage constructor throws, the error goes to a message box, serverPage
            // stays null and the next click tries again.
            if (serverPage is null) { serverPage = new ServerPage(); ServersContent.Content = serverPage; }
            SetPage("Servers");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Servers"); }
    }
    void StoreClick(object sender, RoutedEventArgs e)
    {
        // Created on first visit and reused; unlike ServersClick, errors here are not caught.
        if (store is null) { store = new StoreWindow(); StoreContent.Content = store; }
        SetPage("Store");
    }
}
