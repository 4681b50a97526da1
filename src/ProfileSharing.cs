/*
 * Shares and backs up gameplay profiles as text. Encode turns one profile into a prefixed Base64
 * string of gzipped JSON and Decode reverses it. ExportAll and ImportAll carry every profile in an
 * indented JSON backup. Transaction snapshots the settings through a JSON round trip and restores
 * profiles, active name and Discord presence if the change or persist throws.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Coastal;
internal static class ProfileSharing
{
    /// <summary>
    /// Limit caps the serialized JSON, the length of a pasted code, the decompressed output and the
    /// UTF-8 size of a backup at 1,000,000.
    /// </summary>
    const string Prefix = "COASTAL1:"; const int Limit = 1_000_000;

    internal static void Transaction(GameplaySettings settings, Action change, Action persist)
    {
        // The JSON round trip gives a separate copy, so later changes don't reach the snapshot.
        // Only the three restored properties roll back, and any others stay changed.
        var previous = JsonSerializer.Deserialize<GameplaySettings>(JsonSerializer.Serialize(settings))!;
        try { change(); persist(); }
        catch { settings.Profiles = previous.Profiles; settings.Active = previous.Active; settings.DiscordPresence = previous.DiscordPresence; throw; }
    }

    internal static string Encode(HudProfile profile)
    {
        var pristine = JsonSerializer.Deserialize<HudProfile>(JsonSerializer.Serialize(profile))!;
        // Fonts are cleared on the copy, so the caller's profile keeps its ImportedFont values.
        foreach (var hud in pristine.Items.Values) hud.ImportedFont = null;
        var json = JsonSerializer.SerializeToUtf8Bytes(pristine);
        if (json.Length > Limit) throw new InvalidDataException("Layout is too large to share.");
        using var buffer = new MemoryStream();
        // Passing true keeps buffer open after the gzip stream is disposed, and disposing it
        // flushes the compressed data before ToArray reads it.
        using (var gzip = new GZipStream(buffer, CompressionLevel.SmallestSize, true)) gzip.Write(json);
        return Prefix + Convert.ToBase64String(buffer.ToArray());
    }

    internal static HudProfile Decode(string code)
    {
        code = code.Trim();
        // Trimming accepts codes pasted with surrounding whitespace. The length check runs before
        // any Base64 decoding.
        if (code.Length > Limit || !code.StartsWith(Prefix, StringComparison.Ordinal)) throw new InvalidDataException("This isn't a Coastal layout code.");
        using var input = new MemoryStream(Convert.FromBase64String(code[Prefix.Length..]));
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream(); var temp = new byte[8192];
        // Decompression stops with an error once the output would pass the limit, so a short code
        // can't expand without bound.
        for (int n; (n = gzip.Read(temp)) > 0;) { if (output.Length + n > Limit) throw new InvalidDataException("Layout exceeds the size limit."); output.Write(temp, 0, n); }
        return JsonSerializer.Deserialize<HudProfile>(output.ToArray()) ?? throw new InvalidDataException("The layout is empty.");
    }

    internal static string ExportAll(GameplaySettings settings)
    {
        var backup = JsonSerializer.Deserialize<GameplaySettings>(JsonSerializer.Serialize(settings))!;
        // Fonts are cleared on the copy only, leaving the live settings unchanged.
        foreach (var profile in backup.Profiles.Values) foreach (var hud in profile.Items.Values) hud.ImportedFont = null;
        return JsonSerializer.Serialize(new ProfileBackup { Format = "Coastal profiles", Settings = backup }, new JsonSerializerOptions { WriteIndented = true });
    }

    internal static GameplaySettings ImportAll(string json, Action<HudProfile> normalize)
    {
        if (Encoding.UTF8.GetByteCount(json) > Limit) throw new InvalidDataException("Profile backup is too large.");
        var backup = JsonSerializer.Deserialize<ProfileBackup>(json) ?? throw new InvalidDataException("Invalid profile backup.");
        // Requires the expected format name, version 1 and between 1 and 1000 profiles.
        if (backup.Format != "Coastal profiles" || backup.Version != 1 || backup.Settings?.Profiles is not { Count: > 0 and <= 1000 }) throw new InvalidDataException("Unsupported profile backup.");
        var settings = backup.Settings!;
        foreach (var (name, profile) in settings.Profiles)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 40 || profile is null) throw new InvalidDataException("Invalid profile name or settings.");
            // Each profile goes through the caller's normalize routine before its keybinds are
            // checked. The first profile with conflicts aborts the import, and its name appears in
            // the message.
            normalize(profile);
            var conflicts = Keybinds.Conflicts(profile);
            if (conflicts.Length > 0) throw new InvalidDataException(name + ": " + string.Join("; ", conflicts));
        }
        // The active name must match one of the imported profiles exactly.
        if (settings.Active is null || !settings.Profiles.ContainsKey(settings.Active)) throw new InvalidDataException("The selected profile is missing.");
        return settings;
    }

    sealed class ProfileBackup { public string Format { get; set; } = ""; public int Version { get; set; } = 1; public GameplaySettings? Settings { get; set; } }
}
