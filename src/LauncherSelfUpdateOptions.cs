/*
 * Holds the settings for one launcher self-update and, before it proceeds, checks that the install
 * folder and launcher path match either a registered install or the recovery folder. The clock,
 * registration lookup and recovery-root lookup are delegates that `init` can replace.
 */
using System;
using System.IO;
namespace QuaviNo.Launcher;
internal sealed record LauncherSelfUpdateOptions(
    string InstallRoot,
    string LauncherPath,
    Version CurrentVersion,
    string PublicKey)
{
    internal bool Recovery { get; init; }
    /// <summary>
    /// Defaults to the constructor's `LauncherPath`, so unless it is set, the parent and the
    /// running launcher are the same path.
    /// </summary>
    internal string ParentLauncherPath { get; init; } = LauncherPath;
    internal Func<string> ResolveRecoveryRoot { get; init; } = LauncherSelfUpdateRecovery.ResolveInstallRoot;
    internal string? UpdatesRoot { get; init; }
    internal Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;
    internal Func<string, bool> IsRegistered { get; init; } = LauncherSelfUpdateStorage.Registered;
    internal TimeSpan DownloadTimeout { get; init; } = TimeSpan.FromMinutes(3);
    internal TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(15);
    internal void ValidateInstallation()
    {
        var root = LauncherSelfUpdateStorage.Canonical(InstallRoot);
        LauncherSelfUpdateStorage.NoReparse(root);
        // Recovery skips the registration lookup. Instead, the canonical root must equal the
        // canonical recovery root, `LauncherPath` must match the root's `LauncherName` child as a
        // case-insensitive string without being canonicalized, and the parent must be an existing
        // `.exe`.
        if (Recovery)
        {
            var parent = LauncherSelfUpdateStorage.Canonical(ParentLauncherPath);
            LauncherSelfUpdateStorage.NoReparse(parent);
            if (!string.Equals(root, LauncherSelfUpdateStorage.Canonical(ResolveRecoveryRoot()),
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    LauncherPath,
                    LauncherSelfUpdateStorage.Child(root, LauncherSelfUpdateStorage.LauncherName),
                    StringComparison.OrdinalIgnoreCase)
                || !parent.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(parent))
                throw new InvalidDataException(
                    "Installer recovery must use the registered or standard user installation folder and the exact running launcher.");
            return;
        }

        // A mismatch throws `InvalidDataException` rather than returning false, so callers must
        // catch it to refuse the update.
        if (!IsRegistered(root) || !string.Equals(
                LauncherPath,
                LauncherSelfUpdateStorage.Child(root, LauncherSelfUpdateStorage.LauncherName),
                StringComparison.OrdinalIgnoreCase) || !File.Exists(LauncherPath))
            throw new InvalidDataException("Automatic launcher updates require a matching current-user installer registration.");
    }
}
