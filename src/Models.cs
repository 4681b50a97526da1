namespace Coastal.Models;

/// <summary>
/// One entry of the release feed: the version, its notes, the installer's address (absolute, or
/// relative to the feed) and the installer's SHA-256 in hex.
/// </summary>
internal sealed record ClientRelease(string Version, string Notes, string Installer, string Sha256);
