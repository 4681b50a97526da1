/*
 * Keeps the client's own settings file and manages the video options it writes into the game's
 * options.txt files. Settings loads from and saves to a JSON file under local application data and
 * falls back to defaults when the file can't be read. PerformanceSettings validates a profile's
 * Video map and can fill it with a fixed preset. Apply rewrites matching lines in every options
 * file, and a per-file journal records original and applied values so keys that are dropped can be
 * restored.
 */
using System.IO;
using System.Text.Json;

namespace Coastal;
public sealed class Settings
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoastalClient");
    public static Settings Load()
    {
        // A missing, unreadable or malformed file, or a JSON null, yields defaults. Exceptions of
        // other types still propagate.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Folder, "settings.json"))) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
    public bool Keys { get; set; } = true;
    public bool Clicks { get; set; } = true;
    public double X { get; set; } = 30;
    public double Y { get; set; } = 100;
    public string UpdateFeed { get; set; } = "http://localhost:8000/release.json";
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, "settings.json");
        // The JSON goes to a .tmp file that is then moved over settings.json, so a failure while
        // writing leaves the previous file untouched.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(file + ".tmp", file, true);
    }
}
internal static class PerformanceSettings
{
    /// <summary>
    /// Journal entry for one options key: the value the file held before the client took over, and
    /// the value the client last wrote.
    /// </summary>
    internal sealed class ManagedValue { public string Original { get; set; } = ""; public string Applied { get; set; } = ""; }

    internal static readonly string[] BooleanKeys = ["gfx_vsync", "gfx_bubble_particles", "gfx_toggleclouds", "gfx_fancyskies", "gfx_smoothlighting", "gfx_transparentleaves", "gfx_viewbobbing", "gfx_damagebobbing", "screen_animations", "ctrl_autojump_mouse", "ctrl_autojump_gamepad"];
    /// <summary>
    /// Accepts only keys the client manages. Boolean keys take "0" or "1", numeric keys must parse
    /// as finite invariant-culture numbers within their ranges, and any other key is rejected.
    /// </summary>
    internal static bool Valid(string key, string value)
    {
        if (BooleanKeys.Contains(key)) return value is "0" or "1";
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) return false;
        // Frame rate is 0 or a whole number from 30 to 240. View distance is a multiple of 16 from
        // 64 to 1536, so 80 passes and 72 fails. Particle distance is a fraction from 0 to 1.
        return key switch
        {
            "gfx_max_framerate" => number == 0 || (number is >= 30 and <= 240 && number == (int)number),
            "gfx_viewdistance" => number is >= 64 and <= 1536 && number % 16 == 0,
            "gfx_particleviewdistance" => number is >= 0 and <= 1,
            _ => false
        };
    }

    /// <summary>
    /// Drops every Video entry that Valid rejects, unknown keys included. ToArray lets entries be
    /// removed during the loop.
    /// </summary>
    internal static void Normalize(HudProfile profile)
    {
        profile.Video ??= [];
        foreach (var key in profile.Video.Keys.ToArray())
            if (!Valid(key, profile.Video[key])) profile.Video.Remove(key);
    }

    /// <summary>
    /// Values written by Performance Mode. ApplyPreset matches against them again when the mode is
    /// turned off.
    /// </summary>
    static readonly Dictionary<string, string> PresetValues = new()
    {
        ["gfx_vsync"] = "0", ["gfx_max_framerate"] = "0", ["gfx_viewdistance"] = "128",
        ["gfx_particleviewdistance"] = "0.25", ["gfx_bubble_particles"] = "0", ["gfx_toggleclouds"] = "0",
        ["gfx_fancyskies"] = "0", ["gfx_transparentleaves"] = "0", ["gfx_smoothlighting"] = "0",
        ["screen_animations"] = "0"
    };

    internal static void Preset(HudProfile profile)
    {
        // Normalize makes sure Video exists before the preset overwrites its keys, and other valid
        // entries are kept.
        Normalize(profile);
        foreach (var (key, value) in PresetValues) profile.Video[key] = value;
    }

    /// <summary>
    /// Turns Performance Mode on or off. On applies the preset; off removes the preset's keys that
    /// still hold its value, so a manual choice stays.
    /// </summary>
    internal static void ApplyPreset(HudProfile profile, bool on)
    {
        profile.Performance = on;
        if (on) Preset(profile);
        else foreach (var (key, value) in PresetValues) if (profile.Video.GetValueOrDefault(key) == value) profile.Video.Remove(key);
    }

    /// <summary>
    /// Reconciles the options text with the desired values for every key that is desired or
    /// journaled. A valid desired value replaces the line and is journaled. A key no longer desired
    /// is set back to its journaled original, but only if the line still holds what the client
    /// wrote, and its journal entry is dropped either way. Keys with no matching line are skipped
    /// and keep their journal entries.
    /// </summary>
    internal static string Rewrite(string content, Dictionary<string, string> desired, Dictionary<string, ManagedValue> journal)
    {
        foreach (var key in journal.Keys.Union(desired.Keys).ToArray())
        {
            // Matches a whole line starting with "key:" and captures the rest of it as the current
            // value. Only the first match is read.
            var match = System.Text.RegularExpressions.Regex.Match(content, "(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + @":([^\r\n]*)");
            if (!match.Success) continue;
            var current = match.Groups[1].Value;
            if (desired.TryGetValue(key, out var next) && Valid(key, next))
            {
                // The first time a key is managed, the file's value becomes its original. If the
                // file later differs from the last applied value, that value is adopted instead.
                // For example, with original 256 and applied 128, a file showing 192 makes 192 the
                // value restored later.
                if (!journal.TryGetValue(key, out var old)) journal[key] = old = new ManagedValue { Original = current };
                else if (current != old.Applied) old.Original = current;
                // A match evaluator inserts the replacement literally, with no $ substitution, and
                // every line for the key is replaced.
                content = System.Text.RegularExpressions.Regex.Replace(content, "(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + @":[^\r\n]*", _ => key + ":" + next);
                old.Applied = next;
            }
            else if (journal.Remove(key, out var old) && current == old.Applied)
                content = System.Text.RegularExpressions.Regex.Replace(content, "(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + @":[^\r\n]*", _ => key + ":" + old.Original);
        }
        return content;
    }

    /// <summary>
    /// Applies the profile's Video map to every game profile folder that has an options file, and
    /// skips folders without one.
    /// </summary>
    internal static void Apply(HudProfile profile)
    {
        Normalize(profile);
        foreach (var dir in HomeInstaller.Locations().Profiles)
        {
            var options = Path.Combine(dir, "minecraftpe", "options.txt");
            if (!File.Exists(options)) continue;
            var journalPath = options + ".coastal-video.json";
            // A missing journal starts empty, and a journal file holding JSON null also becomes
            // empty.
            var journal = File.Exists(journalPath) ? JsonSerializer.Deserialize<Dictionary<string, ManagedValue>>(File.ReadAllText(journalPath)) ?? [] : new();
            var current = File.ReadAllText(options);
            var content = Rewrite(current, profile.Video, journal);
            // The journal is saved before the options file, and each is written through a temp
            // file and a move.
            File.WriteAllText(journalPath + ".tmp", JsonSerializer.Serialize(journal));
            File.Move(journalPath + ".tmp", journalPath, true);
            // The options file is rewritten only when its text changed.
            if (content != current) { File.WriteAllText(options + ".coastal-tmp", content); File.Move(options + ".coastal-tmp", options, true); }
        }
    }
}
