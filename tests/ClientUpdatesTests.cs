using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Coastal.Tests;

/// <summary>Runs the update check and download against a release feed served on loopback.</summary>
[Collection("Minecraft data")]
public class ClientUpdatesTests
{
    [Fact]
    public async Task OnlyANewerReleaseIsOfferedAndOnlyItsOwnInstallerIsKept()
    {
        var installer = "coastal installer"u8.ToArray();
        var files = new ConcurrentDictionary<string, byte[]>();
        using var listener = Listen(out var address);
        _ = Serve(listener, files);
        // The feed address comes from the launcher's settings, as in the program.
        new Settings { UpdateFeed = address + "release.json" }.Save();
        files["setup/CoastalClientSetup.exe"] = installer;
        void Feed(string version) => files["release.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, notes = "Fixes", installer = "setup/CoastalClientSetup.exe", sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant()
        });

        // The program's own version, all four parts, is not newer.
        Feed(typeof(ClientUpdates).Assembly.GetName().Version!.ToString());
        Assert.Null(await ClientUpdates.Check(CancellationToken.None));
        Feed("0.3.2");
        var release = await ClientUpdates.Check(CancellationToken.None);
        Assert.NotNull(release);
        Assert.Equal(("0.3.2", "Fixes"), (release.Version, release.Notes));
        var downloaded = await ClientUpdates.Download(release, CancellationToken.None);
        Assert.Equal(installer, File.ReadAllBytes(downloaded));

        // A download whose hash differs from the feed's is refused and removed.
        files["setup/CoastalClientSetup.exe"] = "another installer"u8.ToArray();
        await Assert.ThrowsAsync<CryptographicException>(() => ClientUpdates.Download(release, CancellationToken.None));
        Assert.False(File.Exists(downloaded));
    }

    /// <summary>HttpListener cannot take port 0, so it takes a free port found just before, again if another process took it first.</summary>
    static HttpListener Listen(out string address)
    {
        for (int attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            try
            {
                listener.Start();
                return listener;
            }
            catch (HttpListenerException) when (attempt < 5) { listener.Close(); }
        }
    }

    static async Task Serve(HttpListener listener, ConcurrentDictionary<string, byte[]> files)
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
}
