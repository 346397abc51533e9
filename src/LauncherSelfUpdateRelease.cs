/*
 * Describes one launcher self-update release: its sequence, version, validity window, download
 * location, size and hashes.
 */
namespace QuaviNo.Launcher;

internal sealed record LauncherSelfUpdateRelease(
    long Sequence, string Version, DateTimeOffset PublishedUtc, DateTimeOffset ExpiresUtc,
    Uri Url, long Bytes, string Sha256, string LauncherSha256, string PayloadHash);
