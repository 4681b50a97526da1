using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Coastal.Models;

namespace Coastal;

/// <summary>
/// Reads the release feed named by Settings.UpdateFeed, offers a release newer than this assembly
/// and downloads its installer, verified against the feed's SHA-256.
/// </summary>
internal static class ClientUpdates
{
    static readonly HttpClient Http = new();
    static readonly JsonSerializerOptions FeedOptions = new(JsonSerializerDefaults.Web);

    internal static async Task<ClientRelease?> Check(CancellationToken token)
    {
        var feed = RequireHttp(new Uri(Settings.Load().UpdateFeed));
        var release = await Http.GetFromJsonAsync<ClientRelease>(feed, FeedOptions, token);
        // All three fields must be present; a feed missing any of them counts as broken, not as
        // "no update".
        if (release is not { Version: not null, Installer: not null, Sha256: not null }) throw new JsonException("The release feed is incomplete.");
        if (!Version.TryParse(release.Version, out var offered)) throw new FormatException("The release feed's version is not valid: " + release.Version);
        // A relative installer address is read against the feed's own address.
        release = release with { Installer = RequireHttp(new Uri(feed, release.Installer)).AbsoluteUri };
        // The assembly version always has four parts, while a parsed "1.2" leaves Build and
        // Revision unset, so it compares below 1.2.0.0. A feed must therefore give a higher
        // number, not just fewer parts, to count as newer.
        return offered > typeof(ClientUpdates).Assembly.GetName().Version ? release : null;
    }

    internal static async Task<string> Download(ClientRelease release, CancellationToken token)
    {
        var address = new Uri(release.Installer);
        var folder = Path.Combine(Settings.Folder, "updates");
        Directory.CreateDirectory(folder);
        // An address ending in "/" has no file name, so the versioned fallback name is used.
        var name = Path.GetFileName(Uri.UnescapeDataString(address.AbsolutePath));
        var installer = Path.Combine(folder, name.Length == 0 ? "CoastalClientSetup-" + release.Version + ".exe" : name);
        // ResponseHeadersRead streams the body to disk instead of buffering it. The block closes
        // the file before Verify reopens and possibly deletes it.
        using (var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using var file = File.Create(installer);
            await source.CopyToAsync(file, token);
        }
        Verify(installer, release);
        return installer;
    }

    internal static void StartInstaller(string installer, ClientRelease release)
    {
        Diagnostics.Session("Starting the installer for Coastal " + release.Version + ".");
        // The shell opens the installer and the process handle is released at once; nothing waits
        // for it to finish.
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>A file whose hash differs from the feed's is deleted and refused.</summary>
    static void Verify(string installer, ClientRelease release)
    {
        byte[] actual;
        using (var file = File.OpenRead(installer)) actual = SHA256.HashData(file);
        // FromHexString accepts either letter case and throws FormatException on a malformed hash.
        if (actual.SequenceEqual(Convert.FromHexString(release.Sha256))) return;
        File.Delete(installer);
        throw new CryptographicException("The downloaded installer does not match the release's SHA-256.");
    }

    static Uri RequireHttp(Uri address) => address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps ? address : throw new FormatException("Not an http or https address: " + address);
}
