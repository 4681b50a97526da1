using Xunit;

namespace Coastal.Tests;

public class ServerStoreTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SavedServersPersistWithTheirDetails()
    {
        string path = Path.Combine(folder, "servers.json");
        var servers = ServerStore.Load(path);
        // Loading a missing file gives one default server.
        Assert.Equal("play.bluehaven.example", Assert.Single(servers).Host);
        var requested = DateTimeOffset.UtcNow;
        servers.Add(new SavedServer { Name = "Local", Host = "localhost", Port = 19133, Favorite = true, LastConnectionRequest = requested });
        ServerStore.Save(path, servers);
        var loaded = ServerStore.Load(path);
        Assert.Equal(2, loaded.Count);
        Assert.True(loaded[1] is { Name: "Local", Host: "localhost", Port: 19133, Favorite: true, Valid: true });
        Assert.Equal(requested, loaded[1].LastConnectionRequest);
        // Host and port become query values of the game's connect URI.
        Assert.Equal("minecraft://connect?serverUrl=localhost&serverPort=19133", loaded[1].ConnectionUri);
        // An & in the host would add another parameter to the connect URI, so the server is
        // invalid.
        Assert.False(new SavedServer { Host = "example.org&other=1" }.Valid);
        // 65536 is one past the largest TCP/UDP port.
        Assert.False(new SavedServer { Host = "example.org", Port = 65536 }.Valid);
    }

    [Fact]
    public void BackupRecoversAMissingOrCorruptList()
    {
        string path = Path.Combine(folder, "servers.json");
        ServerStore.Save(path, [new SavedServer { Host = "a.example" }, new SavedServer { Host = "b.example" }]);
        // The second save keeps the previous two-server list as the backup.
        ServerStore.Save(path, [new SavedServer { Host = "a.example" }]);
        Assert.Single(ServerStore.Load(path));
        File.WriteAllText(path, "{broken");
        // A corrupt live file falls back to the backup's two servers.
        Assert.Equal(2, ServerStore.Load(path).Count);
        // Saving over the corrupt list keeps the good backup.
        ServerStore.Save(path, [new SavedServer { Host = "c.example" }]);
        File.Delete(path);
        Assert.Equal(new[] { "a.example", "b.example" }, ServerStore.Load(path).Select(s => s.Host));
    }

    [Fact]
    public void DuplicateServersAreRejectedAndNothingIsWritten()
    {
        string path = Path.Combine(folder, "servers.json");
        ServerStore.Save(path, [new SavedServer { Host = "a.example" }]);
        // Hosts are compared without case on the same default port, so this is a duplicate even
        // with another name.
        Assert.Throws<IOException>(() => ServerStore.Save(path, [new SavedServer { Host = "a.example" }, new SavedServer { Name = "Other", Host = "A.example" }]));
        // The failed save leaves the earlier single-server file in place.
        Assert.Single(ServerStore.Load(path));
        // The same host on another port is a different server.
        ServerStore.Save(path, [new SavedServer { Host = "a.example" }, new SavedServer { Host = "a.example", Port = 19133 }]);
        // The second entry differs only by port.
        Assert.Equal(2, ServerStore.Load(path).Count);
    }
}
