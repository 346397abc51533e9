/*
 * Checks, finds and saves the game client folder. A client folder is a local folder without links
 * that holds version.ini naming the supported version and a bin32 folder; the launch, patch and
 * graphics paths also check that the client executable and the renderer carry the PE signature.
 * Discovery looks at each location, its parents and its children, and saving rewrites only
 * ClientRoot in launcher.settings.json.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace QuaviNo.Launcher;

public sealed record ClientValidation(bool Valid, string? Issue, string Version);

public sealed record ClientDiscovery(IReadOnlyList<string> Candidates);

public sealed class ClientInstallation
{
    internal const string SupportedVersion = "2.7.0.2";
    /// <summary>Parents above and child levels below each searched location.</summary>
    private const int ParentLevels = 2, ChildLevels = 2;

    public Task<ClientValidation> ValidateAsync(string root, bool checkSignature) => Task.Run(() => Validate(root, checkSignature));

    private static ClientValidation Validate(string root, bool checkSignature)
    {
        if (string.IsNullOrWhiteSpace(root)) return new(false, "Choose your game client folder.", "");
        if (!IsLocalDirectory(root)) return new(false, "Choose a local client folder without folder links.", "");
        var versionFile = Path.Combine(root, "version.ini");
        if (!File.Exists(versionFile) || !Directory.Exists(Path.Combine(root, "bin32")))
            return new(false, "This folder is not a game client: version.ini or bin32 is missing.", "");
        string version;
        try { version = ReadVersion(versionFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(false, "The client's version.ini could not be read.", ""); }
        if (version != SupportedVersion)
            return new(false, $"This client reports version {(version.Length == 0 ? "unknown" : version)}; an original EU {SupportedVersion} installation is required.", version);
        if (checkSignature && !(PortableExecutable(Path.Combine(root, "bin32", "aion.bin")) && PortableExecutable(Path.Combine(root, "bin32", "XRenderD3D9.dll"))))
            return new(false, "The client executable or renderer is missing or damaged. Repair the installation.", version);
        return new(true, null, version);
    }

    /// <summary>Reads the first "version = ..." line of version.ini, or "" when there is none.</summary>
    private static string ReadVersion(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > 64 * 1024) return "";
        using var reader = new StreamReader(file);
        var match = Regex.Match(reader.ReadToEnd(), @"^[ \t]*version[ \t]*=[ \t]*([^\r\n]*?)[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>True when the file starts with "MZ" and its e_lfanew points at "PE\0\0".</summary>
    private static bool PortableExecutable(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var header = new byte[64];
            if (file.Read(header) != 64 || header[0] != (byte)'M' || header[1] != (byte)'Z') return false;
            var offset = BitConverter.ToInt32(header, 0x3C);
            if (offset < 64 || offset > file.Length - 4) return false;
            file.Position = offset;
            var signature = new byte[4];
            return file.Read(signature) == 4 && signature.AsSpan().SequenceEqual("PE\0\0"u8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// An existing, fully qualified, non-network folder with no link in it or in any parent.
    /// </summary>
    public static bool IsLocalDirectory(string path)
    {
        try
        {
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return false;
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full)) return false;
            for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    public static IReadOnlyList<string> SuggestedLocations(string appRoot, string configuredRoot)
    {
        var locations = new List<string>();
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            try { locations.Add(Path.GetFullPath(configuredRoot, appRoot)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { }
        }
        locations.Add(Path.GetFullPath(appRoot));
        return [.. locations.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Checks each location, its parents and its children, and returns the folders that validate,
    /// each once, in the order found. Blank or unusable locations are skipped.
    /// </summary>
    public Task<ClientDiscovery> DiscoverAsync(IEnumerable<string> locations, IProgress<string>? progress = null) => Task.Run(() =>
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<string>();
        void Check(string folder)
        {
            if (!seen.Add(folder)) return;
            progress?.Report("Checking " + folder);
            if (Validate(folder, checkSignature: true).Valid) found.Add(folder);
        }
        void Children(string folder, int depth)
        {
            if (depth == 0) return;
            string[] children;
            try { children = Directory.GetDirectories(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            foreach (var child in children.Order(StringComparer.OrdinalIgnoreCase))
            {
                if (!IsLocalDirectory(child)) continue;
                Check(child);
                Children(child, depth - 1);
            }
        }
        foreach (var location in locations)
        {
            if (string.IsNullOrWhiteSpace(location) || !IsLocalDirectory(location)) continue;
            var start = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
            Check(start);
            var parent = start;
            for (var level = 0; level < ParentLevels && Path.GetDirectoryName(parent) is { } up; level++) Check(parent = up);
            Children(start, ChildLevels);
        }
        return new ClientDiscovery(found);
    });

    /// <summary>
    /// Re-validates the folder, then writes it as ClientRoot through a temporary file that replaces
    /// the settings in one move; every other setting is kept as it was.
    /// </summary>
    public async Task SaveSelectionAsync(string settingsPath, string clientRoot)
    {
        var client = await ValidateAsync(clientRoot, checkSignature: true).ConfigureAwait(false);
        if (!client.Valid) throw new InvalidOperationException(client.Issue);
        var settings = JsonNode.Parse(await File.ReadAllTextAsync(settingsPath).ConfigureAwait(false))?.AsObject()
            ?? throw new InvalidOperationException("The launcher settings file is empty.");
        settings["ClientRoot"] = Path.GetFullPath(clientRoot);
        var temp = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
            File.Move(temp, settingsPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
