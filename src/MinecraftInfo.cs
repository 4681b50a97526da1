/*
 * Collects the player name, installed game version, saved skin path, xuid and whether the game is
 * running. The minecraftpe/options.txt file of each root is read in turn, and then the registry
 * supplies the newest installed version. An Xbox name from AccountIdentity replaces the options
 * name when one is found. Read or permission errors keep the defaults or whatever was gathered
 * before the error.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Coastal;

internal sealed record MinecraftInfo(string Username, string Version, string? Skin, string SkinStatus, string State)
{
    public string Xuid { get; init; } = "";

    public static MinecraftInfo Read()
    {
        string username = "Not available", version = "Not detected", xuid = "", status = "No supported saved skin";
        string? skin = null;
        try
        {
            var (current, roots) = HomeInstaller.Locations();
            // Other roots come first, with the newest options.txt first, and the current root
            // comes last, so a saved skin is looked for in those roots before the current one.
            foreach (var root in roots.Where(r => !string.Equals(r, current, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(r => File.GetLastWriteTimeUtc(Path.Combine(r, "minecraftpe", "options.txt")))
                         .Append(current)
                         .Distinct().ToArray())
            {
                string opts = Path.Combine(root, "minecraftpe", "options.txt");
                if (!File.Exists(opts)) continue;
                var lines = File.ReadAllLines(opts);
                string? optionsName = lines.FirstOrDefault(l => l.StartsWith("mp_username:"))?[12..].Trim();
                // Only the first nonempty last_xuid found across the roots is kept. The slices
                // drop the prefixes "last_xuid:" (10 characters) and "mp_username:" (12
                // characters).
                if (xuid.Length == 0) xuid = lines.FirstOrDefault(l => l.StartsWith("last_xuid:"))?[10..].Trim() ?? "";
                // This keeps the text after the last underscore. A value with no underscore leaves
                // the whole line, which then fails Guid parsing.
                string? id = lines.FirstOrDefault(l => l.StartsWith("game_skintypefull:"))?.Split('_', StringSplitOptions.None).Last();
                if (skin is null && Guid.TryParse(id, out var guid))
                {
                    string saved = Path.Combine(root, "custom_skins", guid.ToString("D") + ".png");
                    // The loop stops at the first root whose skin file exists, and only that
                    // root's mp_username is used.
                    if (File.Exists(saved)) { skin = saved; status = "Saved Minecraft skin"; if (!string.IsNullOrEmpty(optionsName)) { username = optionsName!; } break; }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
            var newest = key?.GetSubKeyNames().Where(n => n.StartsWith("Microsoft.MinecraftUWP_"))
                .Select(n => Regex.Match(n, @"_(\d+\.\d+\.\d+\.\d+)_"))
                .Where(m => m.Success).Select(m => System.Version.Parse(m.Groups[1].Value))
                .OrderByDescending(v => v).FirstOrDefault();
            if (newest is not null) version = newest.ToString();
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { }
        bool running = HomeInstaller.GameRunning();
        string xboxName = AccountIdentity.NameFor(xuid, running);
        if (xboxName.Length > 0) username = xboxName;
        return new MinecraftInfo(username, version, skin, status, running ? "Running" : "Ready") { Xuid = xuid };
    }
}
