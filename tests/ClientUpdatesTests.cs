using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Coastal.Tests;

/// <summary>Runs the update check and download against a release feed served on loopback.</summary>
[Collection("Minecraft data")]
public class ClientUpdatesTests : IDisposable
{
    static readonly byte[] Installer = "coastal installer"u8.ToArray();
    readonly ConcurrentDictionary<string, byte[]> files = new();
    readonly HttpListener listener = new();

    public ClientUpdatesTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Serve();
        // The feed address comes from the launcher's settings, as in the program.
        new Settings { UpdateFeed = address + "release.json" }.Save();
        files["setup/CoastalClientSetup.exe"] = Installer;
    }

    public void Dispose() => listener.Close();

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body)) await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    void Feed(string version, byte[] hashed) => files["release.json"] = JsonSerializer.SerializeToUtf8Bytes(new
    {
        version, notes = "Fixes", installer = "setup/CoastalClientSetup.exe", sha256 = Convert.ToHexString(SHA256.HashData(hashed)).ToLowerInvariant()
    });

    [Fact]
    public async Task OnlyANewerReleaseIsOfferedAndItsInstallerIsDownloaded()
    {
        Feed("0.3.1", Installer);
        Assert.Null(await ClientUpdates.Check(CancellationToken.None));
        Feed("0.3.2", Installer);
        var release = await ClientUpdates.Check(CancellationToken.None);
        Assert.NotNull(release);
        Assert.Equal(("0.3.2", "Fixes"), (release.Version, release.Notes));
        Assert.Equal(Installer, File.ReadAllBytes(await ClientUpdates.Download(release, CancellationToken.None)));
    }

    [Fact]
    public async Task AnInstallerWithAnotherHashIsRefusedAndRemoved()
    {
        Feed("0.4.0", "another installer"u8.ToArray());
        var release = await ClientUpdates.Check(CancellationToken.None);
        Assert.NotNull(release);
        await Assert.ThrowsAsync<CryptographicException>(() => ClientUpdates.Download(release, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(Settings.Folder, "updates", "CoastalClientSetup.exe")));
    }
}
