using System.Text.Json;
using System.Text.Json.Serialization;

namespace Coastal;

internal sealed class SavedServer
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>Bedrock's default port.</summary>
    public int Port { get; set; } = 19132;
    public bool Favorite { get; set; }
    public DateTimeOffset? LastConnectionRequest { get; set; }
    [JsonIgnore] public string ConnectionUri => $"minecraft://connect?serverUrl={Host}&serverPort={Port}";
    /// <summary>A DNS name or IP address (so nothing can be appended to the link) and a port in 1..65535.</summary>
    [JsonIgnore] public bool Valid => Port is >= 1 and <= 65535 && Uri.CheckHostName(Host) != UriHostNameType.Unknown;
}

/// <summary>
/// The saved servers list. Save writes a .tmp file and moves it over the list, after copying a
/// readable previous list to .bak; Load falls back to that backup when the list is missing or
/// unreadable.
/// </summary>
internal static class ServerStore
{
    internal static string PathName => Path.Combine(Settings.Folder, "servers.json");

    internal static List<SavedServer> Load(string path)
    {
        foreach (var candidate in new[] { path, path + ".bak" })
            try
            {
                if (Read(candidate) is { } servers) return servers;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return [new SavedServer { Name = "Bluehaven", Host = "play.bluehaven.example" }];
    }

    static List<SavedServer>? Read(string path) =>
        JsonSerializer.Deserialize<List<SavedServer>>(File.ReadAllText(path), Storage.JsonOptions);

    /// <exception cref="IOException">Two entries share a host and port, or the file cannot be written.</exception>
    internal static void Save(string path, IReadOnlyList<SavedServer> servers)
    {
        if (servers.GroupBy(s => (s.Host.Trim().ToLowerInvariant(), s.Port)).Any(g => g.Count() > 1))
            throw new IOException("This server is already in the list.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(servers, Storage.JsonOptions));
        // A corrupt current file never replaces a good backup.
        try { if (Read(path) is not null) File.Copy(path, path + ".bak", true); }
        catch (Exception ex) when (ex is FileNotFoundException or JsonException) { }
        File.Move(path + ".tmp", path, true);
    }
}
