/*
 * Turns launcher configuration values into readable problem messages, and stores the player's
 * visual theme in a small per-user file. The settings record exposes computed checks: ServerIssue
 * and UpdateIssue each yield one message, or null when valid. LauncherThemePreference reads and
 * writes one JSON file. Any read problem falls back to Elyos. Saves go through a temporary file
 * that is moved into place, with failures reported as false instead of thrown.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace QuaviNo.Launcher;

public sealed partial record LauncherSettings
{
    public string Mode { get; init; } = "Local";
    public string ProjectRoot { get; init; } = "";
    public string ClientRoot { get; init; } = "..";
    public string ServerHost { get; init; } = "";
    public int LoginPort { get; init; } = 2106;
    public string CommunityUrl { get; init; } = "https://discord.gg/example-invite";
    public string PatchFeedUrl { get; init; } = "";
    public string PatchFeedSha256 { get; init; } = "";
    public string PatchFeedPublicKey { get; init; } = "";
    public string PatchChannel { get; init; } = "stable";

    /// <summary>
    /// The comparison ignores case, so any Mode other than a spelling of "Portable", including the
    /// default "Local", counts as not portable.
    /// </summary>
    public bool IsPortable => string.Equals(Mode, "Portable", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Checks run in order and the first failure's message wins: blank host, then host shape, then
    /// port. " game.example" fails the Trim check. "game.example:2106" fails because it is neither
    /// an IP address nor a plain DNS name. 253 is the longest DNS name.
    /// </summary>
    public string? ServerIssue => string.IsNullOrWhiteSpace(ServerHost)
        ? "Set the server address in launcher.settings.json before playing."
        : ServerHost != ServerHost.Trim() ||
          ServerHost.Length > 253 ||
          (!IPAddress.TryParse(ServerHost, out _) && Uri.CheckHostName(ServerHost) != UriHostNameType.Dns)
            ? "The configured server address is invalid. Use a hostname or IP address without a port or URL."
            : LoginPort is < 1 or > 65535
                ? "The login port must be between 1 and 65535."
                : null;

    /// <summary>
    /// Needs an HTTPS feed and exactly one trust mode: the emptiness comparison rejects both key
    /// and hash set, or neither. The hash mode needs 64 hex digits, a SHA-256 value. Key mode needs
    /// a channel of 1 to 40 lowercase letters, digits or hyphens, starting with a letter or digit,
    /// plus a passing IsPublicFeedKey check. Every failure gives the same message.
    /// </summary>
    public string? UpdateIssue => !IsHttps(PatchFeedUrl)
        ? "Client updates are not configured. An authenticated HTTPS patch feed with one trust mode is required."
        : string.IsNullOrEmpty(PatchFeedPublicKey) == string.IsNullOrEmpty(PatchFeedSha256)
        ? "Client updates are not configured. An authenticated HTTPS patch feed with one trust mode is required."
        : !string.IsNullOrEmpty(PatchFeedSha256)
        ? PatchFeedSha256?.Length == 64 && PatchFeedSha256.All(Uri.IsHexDigit)
            ? null
            : "Client updates are not configured. An authenticated HTTPS patch feed with one trust mode is required."
        : PatchChannel is not null &&
          Regex.IsMatch(PatchChannel, "\\A[a-z0-9][a-z0-9-]{0,39}\\z") &&
          IsPublicFeedKey(PatchFeedPublicKey)
        ? null
        : "Client updates are not configured. An authenticated HTTPS patch feed with one trust mode is required.";

    /// <summary>
    /// Holds the public-key rules of the launcher's own update feed: an RSA-3072 key in
    /// RSAKeyValue XML with exponent 65537. Anything those rules refuse is not a feed key.
    /// </summary>
    internal static bool IsPublicFeedKey(string? value)
    {
        try
        {
            using var key = LauncherSelfUpdateFeed.LoadPublicKey(value ?? "");
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or
                                          FormatException or
                                          System.Xml.XmlException or
                                          CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null or relative values fail TryCreate. Embedded user info or a fragment also rejects an
    /// otherwise valid https URL.
    /// </summary>
    public static bool IsHttps(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.UserInfo.Length == 0 &&
        uri.Fragment.Length == 0;
}

public enum LauncherTheme { Elyos, Asmodian }

public sealed class LauncherThemePreference
{
    private readonly string filePath;

    /// <summary>
    /// Lies under the per-user local application data folder, so each account keeps its own theme.
    /// </summary>
    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AionForever", "launcher-theme.json");

    public LauncherThemePreference(string? filePath = null)
        => this.filePath = filePath ?? DefaultFilePath;

    /// <summary>
    /// Only the exact, case-sensitive string "Asmodian" selects Asmodian. A missing file, a file
    /// over 4096 bytes, bad JSON, a non-object root or a non-string "theme" all give Elyos.
    /// </summary>
    public LauncherTheme Load()
    {
        try
        {
            // The wide sharing lets TrySave's move replace the file while it is being read.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Caps the size before parsing, so a large file is never loaded into the parser.
            if (stream.Length > 4096)
                return LauncherTheme.Elyos;
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("theme", out var theme) ||
                theme.ValueKind != JsonValueKind.String)
            {
                return LauncherTheme.Elyos;
            }
            return theme.GetString() == nameof(LauncherTheme.Asmodian)
                ? LauncherTheme.Asmodian
                : LauncherTheme.Elyos;
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException or
                                          System.Security.SecurityException or
                                          JsonException or
                                          ArgumentException or
                                          NotSupportedException)
        {
            return LauncherTheme.Elyos;
        }
    }

    /// <summary>
    /// Rejects enum values outside the two named themes, such as a cast integer. The rejected name
    /// would otherwise be written.
    /// </summary>
    public bool TrySave(LauncherTheme theme)
    {
        if (theme is not LauncherTheme.Elyos and not LauncherTheme.Asmodian)
            return false;

        string? tempPath = null;
        try
        {
            var target = Path.GetFullPath(filePath);
            var directory = Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(directory);
            // A fresh GUID name in the target's own directory keeps the final move on one volume.
            // CreateNew then fails instead of reusing an existing file.
            tempPath = Path.Combine(
                directory,
                $".launcher-theme-{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                // The theme is one of two plain enum names, so the JSON needs no escaping.
                // Asmodian writes {"theme":"Asmodian"} followed by a newline.
                stream.Write(Encoding.UTF8.GetBytes($"{{\"theme\":\"{theme}\"}}\n"));
                // Flushes through to disk before the move, so the renamed file already holds its
                // content.
                stream.Flush(true);
            }
            // Replacing the target in one move means readers see either the old file or the new
            // one, never a partial write.
            File.Move(tempPath, target, true);
            // Clearing the path stops the finally block from trying to delete a file that was just
            // renamed.
            tempPath = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException or
                                          System.Security.SecurityException or
                                          ArgumentException or
                                          NotSupportedException)
        {
            return false;
        }
        finally
        {
            // Reached only when writing or moving failed. Cleanup errors are swallowed so the
            // method still returns false.
            if (tempPath is not null)
            {
                try { File.Delete(tempPath); }
                catch (Exception cleanupException) when (cleanupException is IOException or
                                                         UnauthorizedAccessException or
                                                         System.Security.SecurityException)
                {
                }
            }
        }
    }
}
