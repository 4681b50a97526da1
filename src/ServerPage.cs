using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Coastal;

/// <summary>
/// The saved servers, favourites first. Join starts Minecraft through GameSession when it is not
/// running, waits for the home screen, then opens the server's connection link. Dispose cancels a
/// pending ping or join.
/// </summary>
internal sealed class ServerPage : UserControl, IDisposable
{
    /// <summary>Time from the game's start until its home screen can take a connection request.</summary>
    static readonly TimeSpan HomeScreenDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// One source for the page's whole life: Dispose cancels it and nothing resets it, so after
    /// Dispose any ping or join still pending returns without writing status text.
    /// </summary>
    readonly CancellationTokenSource pending = new();
    readonly StackPanel list = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 12) };
    readonly TextBox nameBox = Input(160), hostBox = Input(220), portBox = Input(70);
    /// <summary>
    /// Keyed by the SavedServer object itself, so a result survives Render, which rebuilds every
    /// row.
    /// </summary>
    readonly Dictionary<SavedServer, string> pings = [];
    /// <summary>Each listed server's ping line in the list as last drawn.</summary>
    readonly Dictionary<SavedServer, TextBlock> pingTexts = [];
    List<SavedServer> servers = ServerStore.Load(ServerStore.PathName);
    /// <summary>
    /// Set for the whole of one join, so a second Join on any server is ignored until the first
    /// ends.
    /// </summary>
    bool joining;

    internal ServerPage()
    {
        ClientPolish.Apply(this);
        // Bedrock's default port, the same as SavedServer's default.
        portBox.Text = "19132";
        var panel = new StackPanel { Margin = new(30) };
        panel.Children.Add(new TextBlock { Text = "Servers", FontSize = 28, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Join starts Minecraft when needed, waits for the home screen, then requests the connection. Minecraft shows connection errors.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12) });
        var add = new WrapPanel();
        foreach (var (label, box) in new[] { ("Name", nameBox), ("Address", hostBox), ("Port", portBox) })
        {
            var field = new StackPanel { Margin = new(0, 0, 8, 0) };
            field.Children.Add(new TextBlock { Text = label, Margin = new(0, 0, 0, 2) });
            field.Children.Add(box);
            add.Children.Add(field);
        }
        add.Children.Add(Command("Add server", AddServer));
        panel.Children.Add(add);
        panel.Children.Add(status);
        panel.Children.Add(list);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Render();
    }

    public void Dispose() => pending.Cancel();

    void AddServer()
    {
        // An unparsable port becomes 0, which Valid refuses, so it gets the same message as an
        // out-of-range one.
        var server = new SavedServer { Name = nameBox.Text.Trim(), Host = hostBox.Text.Trim(), Port = int.TryParse(portBox.Text.Trim(), out var port) ? port : 0 };
        // A blank host leaves the name blank too, but Valid then refuses the entry anyway.
        if (server.Name.Length == 0) server.Name = server.Host;
        if (!server.Valid) { status.Text = "Enter a server address and a port from 1 to 65535."; return; }
        // The boxes are cleared only after a successful save, so a duplicate or a failed write
        // leaves the typed values for correcting.
        if (Persist([.. servers, server])) { nameBox.Clear(); hostBox.Clear(); portBox.Text = "19132"; status.Text = "Added " + server.Name + "."; }
    }

    /// <summary>Saves the list and shows it; a refused save (such as a duplicate) leaves the shown list as it was.</summary>
    bool Persist(List<SavedServer> next)
    {
        try { ServerStore.Save(ServerStore.PathName, next); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { status.Text = "Could not save servers: " + ex.Message; return false; }
        // The shown list changes only after the file has been written.
        servers = next;
        Render();
        return true;
    }

    void Render()
    {
        list.Children.Clear();
        // The old rows are dropped, so ShowPing must find the new text blocks here or write
        // nothing.
        pingTexts.Clear();
        if (servers.Count == 0) list.Children.Add(new TextBlock { Text = "No saved servers. Add one above." });
        // OrderByDescending keeps saved order within favourites and non-favourites; the stored
        // list itself is not reordered.
        foreach (var server in servers.OrderByDescending(s => s.Favorite))
        {
            var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            details.Children.Add(new TextBlock { Text = (server.Favorite ? "★ " : "") + server.Name, FontSize = 16, FontWeight = FontWeights.SemiBold });
            details.Children.Add(new TextBlock { Text = server.Host + ":" + server.Port, Foreground = new SolidColorBrush(Color.FromRgb(54, 95, 122)) });
            if (server.LastConnectionRequest is { } last) details.Children.Add(new TextBlock { Text = "Last join requested " + last.ToLocalTime().ToString("g") });
            var ping = pingTexts[server] = new TextBlock { Text = pings.GetValueOrDefault(server, "") };
            details.Children.Add(ping);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The flag changes on the shared object before saving, so a failed save flips it back
            // to match the file.
            buttons.Children.Add(Command(server.Favorite ? "Unfavorite" : "Favorite", () => { server.Favorite = !server.Favorite; if (!Persist(servers)) server.Favorite = !server.Favorite; }));
            buttons.Children.Add(Command("Check ping", () => _ = CheckPing(server)));
            buttons.Children.Add(Command("Join", () => _ = Join(server)));
            // The cached ping goes before the save so no removed server stays in pings.
            buttons.Children.Add(Command("Remove", () => { pings.Remove(server); Persist(servers.Where(s => s != server).ToList()); }));
            var row = new DockPanel { Margin = new(0, 6, 0, 6) };
            // Buttons are docked and added first so the details, the last child, fill the rest of
            // the row.
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(details);
            list.Children.Add(new Border { Child = row, Padding = new(14, 10, 14, 10), Margin = new(0, 0, 0, 8), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(209, 233, 253)), BorderThickness = new(1), CornerRadius = new(8) });
        }
    }

    async Task CheckPing(SavedServer server)
    {
        ShowPing(server, "Checking…");
        // Linked to pending, so disposing the page also ends the query; the 3 second limit is
        // separate.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(pending.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        string result;
        // The filters tell the page closing (return silently) from the 3 second timeout (shown as
        // no response).
        try { result = await BedrockQuery.Measure(server.Host, server.Port, timeout.Token) + " ms"; }
        catch (OperationCanceledException) when (pending.IsCancellationRequested) { return; }
        catch (OperationCanceledException) { result = "No query response. The server may still be online."; }
        catch (Exception ex) { result = "Ping failed: " + ex.Message; }
        ShowPing(server, result);
    }

    /// <summary>Keeps the text for redraws and shows it in the server's current row; a removed server keeps none.</summary>
    void ShowPing(SavedServer server, string text)
    {
        // A server removed while its ping ran has no row, so its result is neither shown nor kept.
        if (!pingTexts.TryGetValue(server, out var pingText)) return;
        pings[server] = text;
        pingText.Text = text;
    }

    async Task Join(SavedServer server)
    {
        if (joining) return;
        if (!server.Valid) { status.Text = "This server's address or port can't be joined."; return; }
        joining = true;
        // Captured once so the catch filter tests the same token the awaits used.
        var token = pending.Token;
        try
        {
            // Task.Run's token only stops a start that has not begun; once GameSession.Start runs
            // it finishes.
            if (!HomeInstaller.GameRunning()) { status.Text = "Opening Minecraft…"; await Task.Run(GameSession.Start, token); }
            status.Text = "Waiting for Minecraft's home screen…";
            // Also waited when the game was already running; that returns at once if it started
            // over 20 seconds ago.
            await WaitForHomeScreen(token);
            // The link is handed to the shell; Valid was checked above so the host cannot add
            // parts to it. The returned process may be null.
            Process.Start(new ProcessStartInfo(server.ConnectionUri) { UseShellExecute = true })?.Dispose();
            // Recorded only after the link was opened, and saved so the row shows it after the
            // redraw.
            server.LastConnectionRequest = DateTimeOffset.UtcNow;
            if (Persist(servers)) status.Text = "Connection to " + server.Name + " requested. Minecraft shows any connection errors.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex) { status.Text = "Could not join " + server.Name + ": " + ex.Message; }
        finally { joining = false; }
    }

    /// <summary>Waits for the game's window, then until HomeScreenDelay has passed since the game started.</summary>
    static async Task WaitForHomeScreen(CancellationToken token)
    {
        // Two minutes from when waiting begins, not from the game's start.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (true)
        {
            var processes = Process.GetProcessesByName("Minecraft.Windows");
            DateTime? started;
            // Only a process with a main window counts; every handle is disposed even if StartTime
            // throws.
            try { started = processes.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero)?.StartTime.ToUniversalTime(); }
            finally { foreach (var process in processes) process.Dispose(); }
            if (started is { } start)
            {
                // Started 5 seconds ago gives a 15 second wait; started a minute ago gives a
                // negative wait and none.
                var wait = start + HomeScreenDelay - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, token);
                return;
            }
            // Checked after the search, so a window found on the last poll still counts.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Minecraft did not open within two minutes.");
            await Task.Delay(500, token);
        }
    }

    static TextBox Input(double width) => new() { Width = width, Padding = new(6, 4, 6, 4) };

    static Button Command(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new(12, 6, 12, 6), Margin = new(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        ClientPolish.Button(button);
        button.Click += (_, _) => action();
        return button;
    }
}
