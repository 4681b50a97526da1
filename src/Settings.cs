/*
 * Holds the persisted HUD configuration and a frame-time monitor. GameplaySettings keeps named
 * HudProfile objects. Load reads gameplay.json, falling back to its .bak copy, then removes
 * unknown HUD items, clamps numbers and re-adds missing default items. Save writes through a .tmp
 * file and backs up the previous file only if it still parses with profiles. FrameMonitor parses
 * CSV frame-time lines into a short rolling window under a lock and reports FPS text, while a
 * timer restarts capture when frames stop arriving.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Diagnostics;
using System.Threading;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Coastal;

/// <summary>
/// Settings for one HUD element; Load clamps X and Y to 0–0.95, Scale to 0.6–1.8 and Opacity to
/// 0.25–1, and replaces non-finite values with defaults.
/// </summary>
sealed class HudItem
{
    public bool Enabled {
        get;
        set;
    } = true;
    public double X {
        get;
        set;
    } = .03;
    public double Y {
        get;
        set;
    } = .08;
    public double Scale {
        get;
        set;
    } = 1;
    public string Font {
        get;
        set;
    } = "Classic";
    public double Opacity {
        get;
        set;
    } = 1;
    /// <summary>
    /// Load resets any value outside 0–254 to 0.
    /// </summary>
    public int Keybind {
        get;
        set;
    }
    public bool Favorite {
        get;
        set;
    }
    public string? ImportedFont {
        get;
        set;
    }
    public bool? Background {
        get;
        set;
    }
    public string? Accent {
        get;
        set;
    }
}

sealed class HudProfile
{
    /// <summary>
    /// The key set here decides which items survive Load: keys missing from a fresh profile are
    /// deleted. System.Text.Json replaces this dictionary on deserialization by default, so Load
    /// must re-add absent default items itself.
    /// </summary>
    public Dictionary<string, HudItem> Items { get; set; } = new()
    {
        ["Script HUD"] = new() { Enabled = false, X = .45, Y = .45 },
        ["Keystrokes"] = new(),
        ["CPS"] = new() { Y = .36 },
        ["Frame graph"] = new() { Enabled = false, X = .8, Y = .25 },
        ["Toggle sprint"] = new() { Enabled = false, X = .03, Y = .55 },
        ["Stopwatch"] = new() { Enabled = false, X = .8, Y = .15 },
        ["Server ping"] = new() { Enabled = false, X = .72, Y = .4 },
        ["ArrayList"] = new() { Enabled = false, X = .8, Y = .35 },
        ["Watermark"] = new() { Enabled = false, X = .03, Y = .03 },
        ["Memory"] = new() { Enabled = false, X = .8, Y = .65 },
        ["Clock"] = new() { Enabled = false, X = .8, Y = .75 },
        ["Coordinates"] = new() { Enabled = false, X = .45, Y = .04 },
        ["Compass"] = new() { Enabled = false, X = .45, Y = .09 },
        ["Speed"] = new() { Enabled = false, X = .45, Y = .14 },
        ["Altitude"] = new() { Enabled = false, X = .45, Y = .19 },
        ["Item counters"] = new() { Enabled = false, X = .65, Y = .6 },
        ["Held item"] = new() { Enabled = false, X = .45, Y = .24 },
        ["Armor"] = new() { Enabled = false, X = .7, Y = .3 },
        ["Potion effects"] = new() { Enabled = false, X = .7, Y = .45 },
        ["Low durability"] = new() { Enabled = false, X = .4, Y = .7 },
        ["Death coordinates"] = new() { Enabled = false, X = .45, Y = .38 },
        ["Waypoints"] = new() { Enabled = false, X = .45, Y = .30 },
        ["Inventory preview"] = new() { Enabled = false, X = .6, Y = .5 },
        ["Performance"] = new() { X = .8, Y = .05 },
        ["Crosshair"] = new() { Enabled = false, X = .5, Y = .5 }
    };
    /// <summary>
    /// Load restores this host when Uri.CheckHostName reports Unknown, for example for an empty
    /// string.
    /// </summary>
    public string PingHost { get; set; } = "play.harbor.example";
    public string HudScript { get; set; } = "";
    public string PlayMode { get; set; } = "Utility";
    public int QuickSwapSlotA { get; set; } = 1;
    public int QuickSwapSlotB { get; set; } = 2;
    public bool QuickSwapEnabled { get; set; }
    public int QuickSwapKey { get; set; }
    public int QuickSwapGameKeyA { get; set; } = 49;
    public int QuickSwapGameKeyB { get; set; } = 50;
    public List<Waypoint> Waypoints { get; set; } = new();
    public List<Waypoint> DeathLocations { get; set; } = new();
    public string WaypointGroup { get; set; } = "My world";
    public string ActiveWaypoint { get; set; } = "";
    public int DurabilityWarningPercent { get; set; } = 10;
    public bool NetherCoordinateConversion { get; set; }
    public Dictionary<string, ModulePreference> ModulePreferences { get; set; } = [];
    public int PingPort { get; set; } = 25727;
    public CameraSettings Camera { get; set; } = new();
    public string WatermarkText { get; set; } = "Coastal Client";
    public bool JavaChat { get; set; }
    public bool HotbarCustom { get; set; }
    public int HotbarRaise { get; set; }
    public Dictionary<string, string> Video { get; set; } = [];
    public string ThemeTop { get; set; } = "#7EC8F8";
    public string ThemeBottom { get; set; } = "#91BECD";
    public bool MenuAnimations { get; set; } = true;
    public string HotbarStyle { get; set; } = "Bedrock";
    public bool PotionCustom { get; set; }
    public int PotionOffset { get; set; } = 24;
    public int SprintToggleKey { get; set; } = 71;
    public int SprintGameKey { get; set; } = 162;
    public int ForwardKey { get; set; } = 87;
    public int StopwatchResetKey { get; set; } = 120;
    public int StopwatchKey { get; set; } = 119;
    public bool Background { get; set; } = true;
    public string Accent { get; set; } = "Coastal blue";
    public double CrosshairSize { get; set; } = 8;
    public double CrosshairGap { get; set; } = 3;
    public double CrosshairThickness { get; set; } = 2;
    public bool CrosshairOutline { get; set; } = true;
    public string CrosshairShape { get; set; } = "Cross";
    public string? CrosshairColor { get; set; }
    public bool Performance { get; set; }
    /// <summary>
    /// Deep copy through a JSON round trip, so only public get/set properties carry over and no
    /// collection is shared with the source.
    /// </summary>
    public HudProfile Clone() => JsonSerializer.Deserialize<HudProfile>(JsonSerializer.Serialize(this))!;
    /// <summary>
    /// Runs after the property initializers, so every new instance, including those built by
    /// deserialization or Clone, passes through HudDefaults.Apply before JSON values are assigned.
    /// </summary>
    public HudProfile() => HudDefaults.Apply(this);
}

sealed class GameplaySettings
{
    /// <summary>
    /// Name of the selected profile; Load resets it to the first profile key when it is null or
    /// unknown.
    /// </summary>
    public string Active { get; set; } = "PvP";
    public bool DiscordPresence { get; set; }
    public Dictionary<string, HudProfile> Profiles { get; set; } = new()
    { ["PvP"] = new(), ["Survival"] = new(), ["Recording"] = new() };

    static string PathName => Path.Combine(Settings.Folder, "gameplay.json");

    /// <summary>
    /// Tries the file, then path + ".bak"; the first that parses with at least one profile wins.
    /// Read, access and JSON errors, a literal null, or an empty Profiles object all fall through,
    /// so a file holding {"Profiles":{}} yields the backup, and when both fail the result is the
    /// three default profiles.
    /// </summary>
    internal static GameplaySettings ReadSettings(string path)
    {
        foreach (var candidate in new[] { path, path + ".bak" })
            try
            {
                var loaded = JsonSerializer.Deserialize<GameplaySettings>(File.ReadAllText(candidate));
                if (loaded?.Profiles is { Count: > 0 }) return loaded;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new();
    }

    public static GameplaySettings Load()
    {
        try
        {
            var s = ReadSettings(PathName); s.Profiles ??= [];
            if (s.Profiles.Count == 0) s.Profiles["PvP"] = new();
            // Iterates over a copy of the keys because the body may assign s.Profiles[name], which
            // would break a live key enumeration.
            foreach (var name in s.Profiles.Keys.ToArray())
            {
                // A profile stored as JSON null is replaced by a fresh default profile.
                if (!s.Profiles.TryGetValue(name, out HudProfile? profile) || profile is null) s.Profiles[name] = profile = new();
                profile.Items ??= [];
                // ToArray snapshots the keys to delete before Remove changes the dictionary.
                foreach (var removed in profile.Items.Keys.Except(new HudProfile().Items.Keys).ToArray())
                    profile.Items.Remove(removed);
                ModulePreferences.Normalize(profile);
                PerformanceSettings.Normalize(profile);
                ThemeColors.Normalize(profile);
                WaypointMath.Normalize(profile);
                if (Uri.CheckHostName(profile.PingHost ?? "") == UriHostNameType.Unknown) profile.PingHost = "play.harbor.example";
                // Keeps the port a valid UDP port number for BedrockQuery.Measure.
                profile.PingPort = Math.Clamp(profile.PingPort, 1, 65535);
                Keybinds.Normalize(profile);
                profile.Camera ??= new(); profile.Camera.Normalize();
                // NaN or infinity falls back to the default; finite values are clamped, so a size
                // of 20 becomes 16.
                profile.CrosshairSize = double.IsFinite(profile.CrosshairSize) ? Math.Clamp(profile.CrosshairSize, 2, 16) : 8;
                profile.CrosshairGap = double.IsFinite(profile.CrosshairGap) ? Math.Clamp(profile.CrosshairGap, 0, 8) : 3;
                profile.CrosshairThickness = double.IsFinite(profile.CrosshairThickness) ? Math.Clamp(profile.CrosshairThickness, 1, 4) : 2;
                // A new HudProfile is built for each profile, so default items added here are
                // separate objects and not shared between profiles.
                foreach (var d in new HudProfile().Items)
                {
                    if (!profile.Items.TryGetValue(d.Key, out HudItem? o) || o is null)
                        profile.Items[d.Key] = o = d.Value;
                    if (o.Keybind is < 0 or > 254) o.Keybind = 0;
                    // Out-of-range positions are pulled back on-screen, for example X = 1.2
                    // becomes 0.95; NaN restores that item's own default position.
                    o.X = double.IsFinite(o.X) ? Math.Clamp(o.X, 0, .95) : d.Value.X;
                    o.Y = double.IsFinite(o.Y) ? Math.Clamp(o.Y, 0, .95) : d.Value.Y;
                    o.Scale = double.IsFinite(o.Scale) ? Math.Clamp(o.Scale, .6, 1.8) : 1;
                    o.Opacity = double.IsFinite(o.Opacity) ? Math.Clamp(o.Opacity, .25, 1) : 1;
                }
            }
            // Cannot hit an empty dictionary, because an empty one already received a "PvP"
            // profile above.
            if (s.Active is null || !s.Profiles.ContainsKey(s.Active)) s.Active = s.Profiles.Keys.First();
            return s;
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException)
        {
            // A failure during normalization discards the partly fixed settings and returns fresh
            // defaults.
            return new();
        }
    }

    /// <summary>
    /// The existing file is copied to .bak only when it still parses with profiles, so a corrupt
    /// current file never overwrites a good backup. I/O errors are not caught here and reach the
    /// caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(PathName + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(PathName))
        {
            try
            {
                System.Collections.Generic.Dictionary<string, HudProfile>? previous = JsonSerializer.Deserialize<GameplaySettings>(File.ReadAllText(PathName))?.Profiles;
                if (previous is { Count: > 0 }) File.Copy(PathName, PathName + ".bak", true);
            }
            catch (JsonException) { }
        }
        // The live file is replaced only after the full JSON is on disk in .tmp, so a failed
        // serialization or write leaves the old file in place.
        File.Move(PathName + ".tmp", PathName, true);
    }
}

sealed partial class FrameMonitor : IDisposable
{
    /// <summary>
    /// External capture process whose output feeds ReadLine; null between StopCapture and the next
    /// StartCapture.
    /// </summary>
    Process? capture;
    string sessionName = "";
    /// <summary>
    /// lifecycle guards the process, timer and stopped flag; gate guards samples, durationColumn
    /// and lastFrameAt. Recover takes gate while holding lifecycle, and ReadLine takes only gate,
    /// so the order is lifecycle then gate.
    /// </summary>
    readonly object lifecycle = new(), gate = new();
    /// <summary>
    /// Pairs of (TickCount64 at arrival, frame milliseconds), capped at 240 entries and 1.5 s of
    /// age.
    /// </summary>
    readonly Queue<(long Time, double Ms)> samples = [];
    string status = "Waiting for game frames…";
    Timer? recovery;
    bool stopped;
    /// <summary>
    /// durationColumn stays -1 until a header line naming msBetweenPresents is seen, and every line
    /// before that is ignored.
    /// </summary>
    int targetPid, attempt, durationColumn = -1;
    /// <summary>
    /// Recover measures staleness from the later of these two, so a newly started capture gets the
    /// full 15 s grace before any frame arrives.
    /// </summary>
    long startedAt, lastFrameAt;
    bool loggedFirst;

    /// <summary>
    /// The timer first fires 5 s after Start and then every 5 s; because Start holds lifecycle, the
    /// first Recover cannot run until capture has started.
    /// </summary>
    public void Start(int pid)
    {
        lock (lifecycle)
        {
            targetPid = pid;
            StartCapture();
            recovery = new(_ => Recover(), null, 5000, 5000);
        }
    }

    /// <summary>
    /// Runs on a timer thread. Restarts when the process is gone or has exited, or when more than
    /// 15 s have passed; for example, last frame at T+20000 and now T+36000 gives 16000 &gt; 15000
    /// and a restart.
    /// </summary>
    void Recover()
    {
        lock (lifecycle)
        {
            if (stopped) return;
            // lastFrameAt is written by ReadLine on the output thread, so it is read under gate.
            long last; lock (gate) last = lastFrameAt;
            if (capture is null || capture.HasExited ||
                Environment.TickCount64 - Math.Max(startedAt, last) > 15000)
            {
                Log("Capture has no recent frames; restarting for PID " + targetPid);
                StopCapture(); StartCapture();
            }
        }
    }

    /// <summary>
    /// Appends one UTC ISO-8601 line to frame-capture.log; IOException is swallowed so logging
    /// cannot interrupt capture or recovery.
    /// </summary>
    static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            File.AppendAllText(Path.Combine(Settings.Folder, "frame-capture.log"), DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// e.Data is null when the output stream ends; ReadLine drops it with blank lines.
    /// </summary>
    void OutputReceived(object sender, DataReceivedEventArgs e) => ReadLine(e.Data);

    /// <summary>
    /// A line containing a msBetweenPresents field, matched case-insensitively, only sets the
    /// column index. Later lines parse that column with the invariant culture and keep values
    /// strictly between 0 and 1000 ms. Example: header "App,PID,msBetweenPresents" sets column 2,
    /// and then "game,42,16.7" enqueues 16.7.
    /// </summary>
    internal void ReadLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        string[] fields = line.Split(',');
        lock (gate)
        {
            int headerColumn = Array.FindIndex(fields, f => f.Equals("msBetweenPresents", StringComparison.OrdinalIgnoreCase));
            if (headerColumn >= 0)
            {
                durationColumn = headerColumn;
                return;
            }
            if (durationColumn < 0 || fields.Length <= durationColumn) return;
            if (double.TryParse(fields[durationColumn], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double ms) && ms is > 0 and < 1000)
            {
                long now = Environment.TickCount64; lastFrameAt = now;
                if (!loggedFirst) { loggedFirst = true; Log("First real frame received in " + sessionName + ": " + ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms"); }
                samples.Enqueue((now, ms));
                // Trims from the oldest end until at most 240 samples remain and none is more than
                // 1500 ms older than the newest.
                while (samples.Count > 240 ||
                    (samples.TryPeek(out var oldest) && now - oldest.Time > 1500)) samples.Dequeue();
            }
        }
    }

    /// <summary>
    /// Trimming happens only when frames arrive, so after frames stop the 2 s filter keeps stale
    /// samples out; the array is a copy that callers can use outside the lock.
    /// </summary>
    public double[] Snapshot()
    {
        lock (gate)
            return samples.Where(sample => Environment.TickCount64 - sample.Time < 2000)
                .Select(sample => sample.Ms).ToArray();
    }

    public string Read()
    {
        lock (gate)
        {
            // Fewer than two samples, or a newest sample older than 2 s, shows the status text
            // instead of a rate.
            if (samples.Count < 2 || Environment.TickCount64 - samples.Last().Time > 2000) return status;
            double average = samples.Average(s => s.Ms);
            // Example: an average of 16.7 ms gives 1000 / 16.7 ≈ 59.9, printed as "60 FPS  ·  16.7
            // ms".
            return $"{1000 / average:0} FPS  ·  {average:0.0} ms";
        }
    }

    // Runs the monitor against the live game and records the result for diagnosis.
    public static int ValidateLive(int pid)
    {
        using FrameMonitor monitor = new();
        monitor.Start(pid);
        string result = "";
        // Polls every 100 ms for up to 240 rounds, about 24 s, stopping at the first text
        // containing " FPS"; the return value is 0 on success and 1 otherwise.
        for (int i = 0; i < 240; i++)
        {
            Thread.Sleep(100);
            result = monitor.Read();
            if (result.Contains(" FPS")) break;
        }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "live-frame-check.txt"), result);
        return result.Contains(" FPS") ? 0 : 1;
    }

    public static int ValidateCapture(string path)
    {
        using FrameMonitor monitor = new();
        // Replays a saved CSV with no process. Each sample is stamped with the replay time, so
        // only the last 240 accepted lines count toward the result.
        foreach (var line in File.ReadLines(path)) monitor.ReadLine(line);
        string result = monitor.Read();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "frame-capture-check.txt"), result);
        return result.Contains(" FPS") ? 0 : 1;
    }

    public void Dispose()
    {
        // Setting stopped under lifecycle makes a timer callback already waiting on the lock
        // return without restarting capture.
        lock (lifecycle) { stopped = true; recovery?.Dispose(); StopCapture(); }
    }

    /// <summary>
    /// Callers hold lifecycle. It asks the same executable to end the named session, then kills the
    /// helper or the capture if either outlasts its wait. The finally block disposes and clears
    /// capture even when this fails, so StartCapture can begin from a clean state.
    /// </summary>
    void StopCapture()
    {
        if (capture is null) return;
        try
        {
            if (!capture.HasExited)
            {
                using Process? stop = Process.Start(new ProcessStartInfo(capture.StartInfo.FileName,
                    $"--session_name {sessionName} --terminate_existing_session --no_csv --no_console_stats")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true });
                // Bounded waits in case the external tool lingers.
                if (stop is not null && !stop.WaitForExit(1500)) stop.Kill();
                // The capture gets 1 s to exit after the termination request before it is killed.
                if (!capture.WaitForExit(1000)) capture.Kill();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        finally { capture.Dispose(); capture = null; }
    }
}
