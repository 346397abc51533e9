/*
 * Defines the launcher's entry point and the parsing of the patch helper's text output. Main
 * handles self-update worker runs apart from the single-instance lock, then loads and checks the
 * settings and starts the WPF window. The records turn helper output lines into a status and
 * package identity, compare installed and required identities, and map each PatchUpdateState to
 * the text shown and whether Play is allowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace QuaviNo.Launcher;

public enum PatchUpdateState
{
    NotConfigured,
    Unchecked,
    Checking,
    Available,
    Current,
    Installing,
    Installed,
    CheckFailed,
    InstallFailed,
}

public sealed record PatchUpdateResult(
    PatchUpdateState State,
    string PackageId,
    string ArchiveSha256)
{
    /// <summary>
    /// Both the status line and the identity line must appear exactly once and agree on packageId,
    /// or an exception is thrown. For example, with checkOnly true, "AF_UPDATE_STATUS=available
    /// packageId=core.2" plus "AF_UPDATE_IDENTITY=packageId=core.2 archiveSha256=" and 64 lowercase
    /// hex digits gives State Available, PackageId "core.2" and that digest.
    /// </summary>
    public static PatchUpdateResult Parse(string output, bool checkOnly)
    {
        // Splitting on '\n' and trimming also strips the '\r' of CRLF output, so the anchored
        // patterns below still match.
        var outcomes = output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("AF_UPDATE_STATUS=", StringComparison.Ordinal))
            .ToArray();
        if (outcomes.Length != 1)
            throw new InvalidOperationException(
                "The patch helper did not confirm a single update result. Retry the check before playing.");

        var match = System.Text.RegularExpressions.Regex.Match(
            outcomes[0],
            @"\AAF_UPDATE_STATUS=(current|available|installed) packageId=([A-Za-z0-9][A-Za-z0-9._-]{0,80})\z");
        // && binds tighter than ||, so a check-only run may not report "installed" and an install
        // run may not report "available"; "current" is accepted in both.
        if (!match.Success ||
            checkOnly && match.Groups[1].Value == "installed" ||
            !checkOnly && match.Groups[1].Value == "available")
            throw new InvalidOperationException(
                "The patch helper returned an unexpected update result. Retry the check before playing.");

        var identities = output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("AF_UPDATE_IDENTITY=", StringComparison.Ordinal))
            .ToArray();
        var identity = identities.Length == 1
            ? System.Text.RegularExpressions.Regex.Match(
                identities[0],
                @"\AAF_UPDATE_IDENTITY=packageId=([A-Za-z0-9][A-Za-z0-9._-]{0,80}) archiveSha256=([0-9a-f]{64})\z")
            : null;
        // identity is null unless exactly one identity line was found; the null-conditional test
        // rejects that case and a failed match before Groups is read.
        if (identity?.Success != true ||
            identity.Groups[1].Value != match.Groups[2].Value)
            throw new InvalidOperationException(
                "The patch helper did not confirm a matching authenticated package identity. Retry setup before playing.");
        return new PatchUpdateResult(
            match.Groups[1].Value switch
            {
                "current" => PatchUpdateState.Current,
                "available" => PatchUpdateState.Available,
                _ => PatchUpdateState.Installed,
            },
            match.Groups[2].Value,
            identity.Groups[2].Value);
    }
}

public sealed record GamePatchIdentity(
    string PackageId,
    string ArchiveSha256);

public sealed record GamePatchObservations(
    GamePatchIdentity? Installed,
    GamePatchIdentity? Required)
{
    public static GamePatchObservations Parse(string output) =>
        new(Parse(output, "AF_UPDATE_INSTALLED=", "verified", true),
            Parse(output, "AF_UPDATE_REQUIRED=", "authenticated", false));

    /// <summary>
    /// Returns null instead of throwing when the line is missing, repeated or malformed, so each
    /// side of the observation can be absent on its own.
    /// </summary>
    private static GamePatchIdentity? Parse(
        string output,
        string prefix,
        string status,
        bool allowManual)
    {
        var lines = output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith(prefix, StringComparison.Ordinal))
            .ToArray();
        if (lines.Length != 1)
            return null;
        var identity = System.Text.RegularExpressions.Regex.Match(
            lines[0],
            $@"\A{System.Text.RegularExpressions.Regex.Escape(prefix + status)} packageId=([A-Za-z0-9][A-Za-z0-9._-]{{0,80}}) archiveSha256=([0-9a-f]{{64}}{(allowManual ? "|none" : "")})\z");
        return identity.Success
            ? new GamePatchIdentity(
                identity.Groups[1].Value,
                identity.Groups[2].Value == "none" ? "" : identity.Groups[2].Value)
            : null;
    }
}

public sealed record GamePatchIdentityView(
    string State,
    string InstalledId,
    string RequiredId,
    string Guidance)
{
    public static GamePatchIdentityView For(
        PatchUpdateState state,
        GamePatchIdentity? installed,
        GamePatchIdentity? required,
        bool ready)
    {
        // Record equality compares both PackageId and ArchiveSha256. An installed identity read
        // with "none" has an empty digest and never equals a required one, whose digest must be 64
        // hex characters.
        var match = ready && installed is not null && installed == required &&
                    state is PatchUpdateState.Current or PatchUpdateState.Installed;
        // Current and Installed read "Verified" only when the caller passed ready and both
        // identities match; otherwise they read "Needs verification".
        var readiness = state switch
        {
            PatchUpdateState.Checking => "Checking",
            PatchUpdateState.Installing => "Updating",
            PatchUpdateState.Available => "Update required",
            PatchUpdateState.CheckFailed or PatchUpdateState.InstallFailed => "Failed / unverified",
            PatchUpdateState.Current or PatchUpdateState.Installed => match ? "Verified" : "Needs verification",
            PatchUpdateState.NotConfigured => "Unverified",
            _ => "Unknown",
        };
        // Guidance checks match first, then Installing, then Available. Every other case,
        // including failed and unconfigured states, gets the retry-setup text.
        var verificationGuidance = match
            ? "Installed game files match the authenticated required patch."
            : state == PatchUpdateState.Installing
                ? "Updating game files. Verification must finish before Play."
                : state == PatchUpdateState.Available
                    ? "The required patch differs or installed content needs repair. Play remains blocked."
                    : "Retry Setup to check the required patch and verify your game files before playing.";
        return new GamePatchIdentityView(
            readiness,
            installed?.PackageId ?? "Unknown",
            required?.PackageId ?? "Unknown",
            verificationGuidance);
    }
}

public sealed record PatchUpdateView(
    string Status,
    string Button,
    string Guidance,
    bool AllowsPlay = false)
{
    /// <summary>
    /// AllowsPlay is true only in the Current and Installed arms. The discard arm covers
    /// InstallFailed and any value not listed.
    /// </summary>
    public static PatchUpdateView For(PatchUpdateState state) => state switch
    {
        PatchUpdateState.NotConfigured => new(
            "Not configured",
            "CHECK PATCH",
            "Open Settings to configure a verified HTTPS patch feed before playing."),
        PatchUpdateState.Unchecked => new(
            "Not ready",
            "PREPARE CLIENT",
            "The launcher will verify and apply the required game patch before playing."),
        PatchUpdateState.Checking => new(
            "Checking…",
            "CHECKING…",
            "Checking the authenticated patch feed and your installed game files…"),
        PatchUpdateState.Available => new(
            "Update required",
            "RETRY SETUP",
            "A verified game patch is required. Close Aion yourself, then retry setup to apply it."),
        PatchUpdateState.Current => new(
            "Up to date",
            "CHECK AGAIN",
            "Your game patch is verified. Play checks for required updates again before starting Aion.",
            AllowsPlay: true),
        PatchUpdateState.Installing => new(
            "Installing…",
            "UPDATING…",
            "Downloading, verifying and installing the game patch…"),
        PatchUpdateState.Installed => new(
            "Patch installed",
            "CHECK AGAIN",
            "The game patch was installed and verified. Choose Play when you're ready.",
            AllowsPlay: true),
        PatchUpdateState.CheckFailed => new(
            "Check failed",
            "RETRY SETUP",
            "Client preparation failed. Retry setup before playing."),
        _ => new(
            "Update failed",
            "RETRY SETUP",
            "The update wasn't confirmed. Retry setup before playing."),
    };
}

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Worker runs return before the mutex is created, so they do not count as a second
        // launcher, and the worker's result becomes the process exit code.
        if (LauncherSelfUpdateWorker.IsWorkerInvocation(args))
        {
            Environment.ExitCode = LauncherSelfUpdateWorker.RunAsync(args).GetAwaiter().GetResult();
            return;
        }

        // The named mutex is taken at creation. first is false when another launcher in the same
        // session already holds it.
        using var instance = new Mutex(true, "Local\\QuaviNoLauncher.LocalRealm", out var first);
        if (!first)
        {
            // Processes under either executable name are searched. The first other process that
            // has a main window is shown and brought to the front, and the loop stops there.
            foreach (var process in Process.GetProcessesByName("AionForeverLauncher")
                         .Concat(Process.GetProcessesByName("QuaviNoLauncher")))
            {
                // Each Process object is disposed, including ones skipped by continue.
                using (process)
                {
                    if (process.Id == Environment.ProcessId || process.MainWindowHandle == nint.Zero)
                        continue;
                    ShowWindow(process.MainWindowHandle, 9);
                    SetForegroundWindow(process.MainWindowHandle);
                    break;
                }
            }
            // This path returns before the try block, so ReleaseMutex is never called on a mutex
            // this process does not own.
            return;
        }
        try
        {
            var launcherRoot = AppContext.BaseDirectory;
            // The settings file is read from the executable's directory. A missing file or invalid
            // JSON throws and ends up in the message box below.
            var json = File.ReadAllText(Path.Combine(launcherRoot, "launcher.settings.json"));
            var settings = JsonSerializer.Deserialize<LauncherSettings>(json)
                ?? throw new InvalidOperationException("The launcher settings file is empty.");
            // Portable settings skip the Mode and folder checks; all other settings must use Mode
            // "Local" (any case) and name both folders.
            if (!settings.IsPortable && !string.Equals(settings.Mode, "Local", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Set launcher Mode to Local or Portable.");
            if (!settings.IsPortable &&
                (string.IsNullOrWhiteSpace(settings.ClientRoot) || string.IsNullOrWhiteSpace(settings.ProjectRoot)))
                throw new InvalidOperationException("Set ClientRoot, and ProjectRoot for Local mode, in launcher.settings.json.");
            // The community link is checked in both modes.
            if (!LauncherSettings.IsHttps(settings.CommunityUrl))
                throw new InvalidOperationException("The community link must be an HTTPS URL.");
            // The application exits when the main window closes, and app.Run blocks until then.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(new MainWindow(new RealmService(settings, launcherRoot)));
        }
        catch (Exception ex)
        {
            // Any startup or UI exception that reaches here is shown only by its message, and the
            // launcher then exits.
            MessageBox.Show(ex.Message, "Aion Forever · Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The mutex is released before the using declaration disposes it, so a new launcher
            // can start once this one ends.
            instance.ReleaseMutex();
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);
}
