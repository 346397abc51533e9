/*
 * Coordinates the launcher's long-running actions by running helper PowerShell scripts and reading
 * their exit codes and output markers: client validation, graphics profile changes, patch check
 * and install, local server start and game launch. Every launch, preparation, patch and graphics
 * call takes the static LaunchGate with a zero timeout, so these calls reject each other instead
 * of queueing. Server start uses its own ServerGate. A patch run records the installed and
 * required patch identities and, on a current or installed result, a timestamped verified patch
 * that portable launches pass to the start script. Static launch state guarded by StateLock
 * records a pending launch and the launched process or an unverified PID.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaviNo.Launcher;

/// <summary>Runs the project-owned local-server scripts without exposing a shell to the UI.</summary>
public sealed partial class RealmService
{
    /// <summary>
    /// One slot, and every caller uses WaitAsync(0), so a second request fails at once with
    /// InvalidOperationException instead of waiting; being static, it spans every RealmService
    /// instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim LaunchGate = new(1, 1);
    /// <summary>
    /// Used only by StartServerAsync, so a server start neither waits for nor blocks LaunchGate
    /// holders.
    /// </summary>
    private static readonly SemaphoreSlim ServerGate = new(1, 1);
    /// <summary>
    /// Guards the static launchPending, launchedClient and unverifiedClientId fields, which
    /// LaunchClientAsync writes at several points, some of them after the awaited script run.
    /// </summary>
    private static readonly object StateLock = new();
    private readonly LauncherSettings settings;
    private readonly ClientInstallation installation;
    /// <summary>
    /// Returns whether a game client process is running, plus an Issue string when that state could
    /// not be determined; every caller here treats a non-null Issue as blocking.
    /// </summary>
    private readonly Func<(bool RunningClient, string? Issue)> inspectClients;
    private readonly TimeProvider clock;
    private readonly Func<string, RenderProfileDefinition?>? fixtureRenderSupport;
    /// <summary>
    /// Set only when a patch run ends Current or Installed, and cleared at the start of every patch
    /// run and after any failed portable launch.
    /// </summary>
    private PatchUpdateResult? verifiedPatch;
    /// <summary>
    /// Clock timestamp taken when verifiedPatch was set; PatchReady measures elapsed time from it.
    /// </summary>
    private long verifiedTimestamp;
    /// <summary>
    /// Example: a patch verified at time t keeps PatchReady true until t plus 60 seconds, after
    /// which it turns false with no call needed.
    /// </summary>
    internal static readonly TimeSpan PatchCheckLifetime = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Set just before the start script runs; the code here clears it only when PowerShell could
    /// not start, the script reports a blocked launch, or the reported PID has no live process.
    /// </summary>
    private static bool launchPending;
    private static Process? launchedClient;
    /// <summary>
    /// PID reported by the script whose process could not be opened because access was denied; it
    /// is kept instead of being dropped.
    /// </summary>
    private static int? unverifiedClientId;
    public GamePatchIdentity? InstalledPatchIdentity { get; private set; }
    public GamePatchIdentity? RequiredPatchIdentity { get; private set; }
    public bool PatchReady => verifiedPatch is not null && clock.GetElapsedTime(verifiedTimestamp) < PatchCheckLifetime;
    /// <summary>
    /// Returns null once the one-minute window has passed, even though verifiedPatch itself is
    /// still set.
    /// </summary>
    public string? VerifiedPackageId => PatchReady ? verifiedPatch?.PackageId : null;
    public LauncherSettings Configuration => settings;
    public string ProjectRoot { get; }
    public string ClientRoot { get; }
    public string ApplicationRoot { get; }
    public bool IsPortable => settings.IsPortable;
    public string CommunityUrl => settings.CommunityUrl;
    /// <summary>
    /// In portable mode, a configured host shows as the host, a colon and LoginPort formatted with
    /// the invariant culture, so no digit grouping appears; a blank host shows a fixed placeholder.
    /// </summary>
    public string ConnectionLabel => IsPortable
        ? (string.IsNullOrWhiteSpace(settings.ServerHost)
            ? "Not configured"
            : settings.ServerHost + ":" + settings.LoginPort.ToString(CultureInfo.InvariantCulture))
        : "Local · EU";
    /// <summary>
    /// Exposed only in portable mode; local mode reports problems through GetStatusAsync instead.
    /// </summary>
    public string? ServerIssue => IsPortable ? settings.ServerIssue : null;
    public string? UpdateIssue => settings.UpdateIssue;

    /// <summary>
    /// Wraps the two paths in a fresh LauncherSettings and resolves relative paths against
    /// AppContext.BaseDirectory.
    /// </summary>
    public RealmService(string projectRoot, string clientRoot)
        : this(new LauncherSettings { ProjectRoot = projectRoot, ClientRoot = clientRoot }, AppContext.BaseDirectory)
    {
    }

    public RealmService(LauncherSettings configuration, string applicationRoot)
        : this(configuration, applicationRoot, new ClientInstallation(), null, null, null)
    {
    }

    /// <summary>
    /// Lets the validator, client-state inspector, time source and render fixture be substituted;
    /// null arguments fall back to InspectClients and TimeProvider.System.
    /// </summary>
    internal RealmService(LauncherSettings configuration, string applicationRoot, ClientInstallation validator,
        Func<(bool RunningClient, string? Issue)>? clientInspector = null,
        TimeProvider? timeProvider = null,
        Func<string, RenderProfileDefinition?>? fixtureRenderSupport = null)
    {
        settings = configuration;
        installation = validator;
        inspectClients = clientInspector ?? InspectClients;
        clock = timeProvider ?? TimeProvider.System;
        this.fixtureRenderSupport = fixtureRenderSupport;
        // Serves as the base against which relative ClientRoot and ProjectRoot settings are
        // resolved.
        ApplicationRoot = Path.GetFullPath(applicationRoot);
        try
        {
            // A blank setting becomes an empty string, which the graphics and status paths test
            // with IsNullOrWhiteSpace before doing any work.
            ClientRoot = string.IsNullOrWhiteSpace(settings.ClientRoot)
                ? ""
                : Path.GetFullPath(settings.ClientRoot, ApplicationRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // A path GetFullPath rejects also collapses to empty instead of failing construction.
            ClientRoot = "";
        }
        // In portable mode everything lives in the launcher folder; there is
        // no server project to locate.
        ProjectRoot = IsPortable
            ? ApplicationRoot
            : Path.GetFullPath(settings.ProjectRoot, ApplicationRoot);
    }

    /// <summary>
    /// A new profile object is built on each call; its validator blocks on ValidateAsync with
    /// signature checking, and both callers run it inside Task.Run so the blocking wait happens on
    /// a pool thread.
    /// </summary>
    private ClientRenderProfile RenderManager() => new(ClientRoot,
        () => installation.ValidateAsync(ClientRoot, checkSignature: true).GetAwaiter().GetResult(), inspectClients,
        fixtureRenderSupport);

    public async Task<RenderProfileStatus> GetRenderProfileStatusAsync()
    {
        // Returns early without touching the disk or inspecting processes.
        if (string.IsNullOrWhiteSpace(ClientRoot)) return new RenderProfileStatus(false, false, false, "Choose your verified game client before changing graphics.", false);
        return await Task.Run(() =>
        {
            var status = RenderManager().Inspect();
            var (running, issue) = inspectClients();
            // A running client or an unknown running state keeps the inspected status but forces
            // Available and CanRevert to false and replaces the message.
            return !running && issue is null ? status : status with
            {
                Available = false,
                CanRevert = false,
                Message = running ? "Close Aion yourself before changing graphics, then choose Check again." : "The game's running state is unknown. Graphics changes are blocked."
            };
        }).ConfigureAwait(false);
    }

    public async Task<string> ChangeRenderProfileAsync(bool revert, bool experimentalConfirmed = false)
    {
        // Shares LaunchGate, so a graphics change cannot overlap a launch, preparation or patch
        // run.
        if (!await LaunchGate.WaitAsync(0).ConfigureAwait(false)) throw new InvalidOperationException("Client preparation, launch or a graphics change is already in progress.");
        try
        {
            if (string.IsNullOrWhiteSpace(ClientRoot)) throw new InvalidOperationException("Choose your verified game client first.");
            // experimentalConfirmed is passed only to Apply; a revert ignores it.
            return await Task.Run(() => revert ? RenderManager().Revert() : RenderManager().Apply(experimentalConfirmed)).ConfigureAwait(false);
        }
        finally { LaunchGate.Release(); }
    }

    public async Task<RealmStatus> GetStatusAsync()
    {
        // Portable mode never probes local ports and always reports both services as not ready.
        var listeners = IsPortable
            ? (LoginReady: false, GameReady: false, Issue: settings.ServerIssue)
            : await Task.Run(ReadListeners).ConfigureAwait(false);
        // The status check passes checkSignature: false, whereas the launch, patch and graphics
        // paths pass true.
        var client = await installation.ValidateAsync(ClientRoot, checkSignature: false).ConfigureAwait(false);
        var aionState = await Task.Run(inspectClients).ConfigureAwait(false);
        // Only the first non-null problem is reported, in this order: client running-state issue,
        // client validation issue, then listener or server issue.
        var problem = aionState.Issue ?? client.Issue ?? listeners.Issue;
        // A missing project folder is reported only when no earlier problem was found.
        if (!IsPortable && !Directory.Exists(ProjectRoot) && problem is null)
            problem = "The server project folder is missing.";
        return new RealmStatus(listeners.LoginReady, listeners.GameReady, aionState.RunningClient,
            client.Valid, client.Version, problem, aionState.Issue);
    }

    public async Task LaunchClientAsync(IProgress<string>? progress = null, IProgress<PatchUpdateState>? stateProgress = null)
    {
        if (!await LaunchGate.WaitAsync(0).ConfigureAwait(false)) throw new InvalidOperationException("A client launch is already in progress. Please wait.");
        try
        {
            // The running-client and unknown-state checks come before the signature validation.
            var currentGame = inspectClients();
            if (currentGame.RunningClient) throw new InvalidOperationException("Aion is already running. Switch to the existing game window.");
            if (currentGame.Issue is not null) throw new InvalidOperationException(currentGame.Issue);
            var client = await installation.ValidateAsync(ClientRoot, checkSignature: true).ConfigureAwait(false);
            if (!client.Valid) throw new InvalidOperationException(client.Issue!);
            // The script is located before any readiness check, so a missing script or project
            // folder fails first.
            var script = RequireScript(IsPortable ? "Start-AionForever.ps1" : "start-client.ps1");
            PatchUpdateResult? expectedPatch = null;
            // Portable mode targets a remote realm, so the local listener probe
            // does not apply: the client connects to the configured server.
            if (IsPortable)
            {
                if (settings.ServerIssue is not null) throw new InvalidOperationException(settings.ServerIssue);
                // The gate is already held here, so this calls the core routine directly;
                // PrepareClientAsync would fail its own zero-timeout wait.
                expectedPatch = await PrepareClientCoreAsync(progress, stateProgress).ConfigureAwait(false);
            }
            else
            {
                var local = ReadListeners();
                if (local.Issue is not null) throw new InvalidOperationException(local.Issue);
                // Local mode requires both the login listener (port 2106) and the game listener
                // (port 7777) on loopback.
                if (!local.LoginReady || !local.GameReady)
                    throw new InvalidOperationException("The local realm is not ready. Start the realm and wait for both login and game services before launching Aion.");
            }
            // Set before the script so a concurrent status reader sees the launch as pending; only
            // ScriptNotStartedException resets it in this block.
            lock (StateLock) launchPending = true;
            ScriptResult result;
            try
            {
                // In portable mode expectedPatch holds the preparation result, and its package id
                // and archive hash are passed so the script can compare them against the installed
                // patch.
                string[] scriptArguments = IsPortable
                    ? ["-ClientRoot", ClientRoot, "-ServerHost", settings.ServerHost, "-LoginPort", settings.LoginPort.ToString(CultureInfo.InvariantCulture),
                        "-ExpectedPackageId", expectedPatch!.PackageId, "-ExpectedArchiveSha256", expectedPatch.ArchiveSha256]
                    : ["-ClientRoot", ClientRoot];
                result = await RunScriptAsync(script, scriptArguments).ConfigureAwait(false);
            }
            catch (ScriptNotStartedException)
            {
                lock (StateLock) launchPending = false;
                throw;
            }
            // Captures the decimal PID from a line such as "...started (PID 4120)".
            var pidMatch = Regex.Match(result.Output, @"Aion client started \(PID (\d+)\)");
            var statusLines = result.Output.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.StartsWith("AF_LAUNCH_STATUS=", StringComparison.Ordinal))
                .ToArray();
            // The list pattern matches only when exactly one status line exists and it equals the
            // blocked marker; two status lines, or any PID line, fall through to the generic
            // failure further down.
            if (result.ExitCode != 0 && !pidMatch.Success && statusLines is ["AF_LAUNCH_STATUS=blocked"])
            {
                lock (StateLock) launchPending = false;
                // Uses the last "Launch blocked: " line, cut to at most 500 characters.
                var blockedDetail = result.Output.Split('\n')
                    .Select(line => line.Trim())
                    .LastOrDefault(line => line.StartsWith("Launch blocked: ", StringComparison.Ordinal));
                throw new InvalidOperationException(blockedDetail is null
                    ? "The game was not started. Retry preparation and check your client and server address."
                    : blockedDetail[..Math.Min(blockedDetail.Length, 500)] + " Retry setup before playing.");
            }
            // int.TryParse rejects a digit run too large for an int, which skips recording any
            // process.
            if (pidMatch.Success && int.TryParse(pidMatch.Groups[1].Value, out var clientId))
            {
                try
                {
                    // Throws ArgumentException when no process has that id.
                    var process = Process.GetProcessById(clientId);
                    // Reading Handle forces Windows to open the process; on failure the Process is
                    // disposed before rethrowing, so the Win32Exception branch holds no handle.
                    try { _ = process.Handle; }
                    catch { process.Dispose(); throw; }
                    // The static field takes ownership of the live Process, and any earlier
                    // unverified PID is cleared.
                    lock (StateLock) { launchedClient = process; unverifiedClientId = null; }
                }
                catch (ArgumentException)
                {
                    // A successful script can be followed by immediate client exit. Clear the
                    // guard rather than making the player quit the launcher for a dead PID.
                    lock (StateLock) launchPending = false;
                    throw new InvalidOperationException("Aion exited immediately after starting. Check the client installation before trying again.");
                }
                catch (Win32Exception)
                {
                    // Windows denied inspection. Keep the guard and remember the PID as unverified.
                    lock (StateLock) unverifiedClientId = clientId;
                }
            }
            // A nonzero exit still fails the launch even after the PID was recorded above, and
            // launchPending stays set in that case.
            if (result.ExitCode != 0) throw new InvalidOperationException(
                $"The client script failed (exit {result.ExitCode}). {SafeError(result.Error)} Check for an existing game window before trying again.");
            // Exit 0 alone does not close the launch guard when the script does not
            // report the Aion PID.
            if (!pidMatch.Groups[1].Success) throw new InvalidOperationException("The launch script finished without confirming the game PID. Check for an existing Aion window; another launch is blocked for this launcher session.");
        }
        catch
        {
            // Any portable failure discards the verified patch, so the next launch re-checks it
            // before starting.
            if (IsPortable) verifiedPatch = null;
            throw;
        }
        finally
        {
            LaunchGate.Release();
        }
    }

    /// <summary>
    /// Rejects portable mode before taking the gate.
    /// </summary>
    public async Task StartServerAsync()
    {
        if (IsPortable) throw new InvalidOperationException("Portable mode connects to the configured server; it cannot start a local realm.");

        if (!await ServerGate.WaitAsync(0).ConfigureAwait(false)) throw new InvalidOperationException("The local server is already starting. Please wait.");
        try
        {
            var script = RequireScript("local-server.ps1");
            var result = await RunScriptAsync(script, ["-Action", "start"]).ConfigureAwait(false);
            if (result.ExitCode != 0)
                throw new InvalidOperationException(
                    $"The local server did not start (exit {result.ExitCode}). {SafeError(result.Error)} See .local\\local-server\\logs in the project folder.");
        }
        finally
        {
            ServerGate.Release();
        }
    }

    /// <summary>
    /// Runs a check-only patch pass under LaunchGate.
    /// </summary>
    public Task<PatchUpdateResult> CheckClientUpdateAsync(IProgress<string>? progress = null) => RunClientUpdateAsync(true, progress);

    /// <summary>
    /// Runs an install pass under LaunchGate without a preceding check.
    /// </summary>
    public Task<PatchUpdateResult> UpdateClientAsync(IProgress<string>? progress = null) => RunClientUpdateAsync(false, progress);

    public async Task<PatchUpdateResult> PrepareClientAsync(IProgress<string>? progress = null, IProgress<PatchUpdateState>? stateProgress = null)
    {
        // Preparation owns and updates its own state; Update-AionForever.ps1 receives progress only
        // for detail and never publishes a concurrent terminal state.
        if (!await LaunchGate.WaitAsync(0).ConfigureAwait(false)) throw new InvalidOperationException("A client launch or update is already in progress.");
        try { return await PrepareClientCoreAsync(progress, stateProgress).ConfigureAwait(false); }
        finally { LaunchGate.Release(); }
    }

    /// <summary>
    /// The caller must already hold LaunchGate. Example: a check returning Available reports
    /// Installing and reruns without -CheckOnly, returning the install result; any other check
    /// state is returned unchanged.
    /// </summary>
    private async Task<PatchUpdateResult> PrepareClientCoreAsync(IProgress<string>? progress, IProgress<PatchUpdateState>? stateProgress)
    {
        stateProgress?.Report(PatchUpdateState.Checking);
        var result = await RunClientUpdateCoreAsync(true, progress).ConfigureAwait(false);
        if (result.State == PatchUpdateState.Available)
        {
            stateProgress?.Report(PatchUpdateState.Installing);
            result = await RunClientUpdateCoreAsync(false, progress).ConfigureAwait(false);
        }
        return result;
    }

    private async Task<PatchUpdateResult> RunClientUpdateAsync(bool checkOnly, IProgress<string>? progress)
    {
        if (!await LaunchGate.WaitAsync(0).ConfigureAwait(false)) throw new InvalidOperationException("A client launch or update is already in progress.");
        try { return await RunClientUpdateCoreAsync(checkOnly, progress).ConfigureAwait(false); }
        finally { LaunchGate.Release(); }
    }

    private async Task<PatchUpdateResult> RunClientUpdateCoreAsync(bool checkOnly, IProgress<string>? progress)
    {
        // Cleared first so that any exception below leaves PatchReady false; the identities are
        // cleared only on check runs, while install runs keep them until their outcome is known.
        verifiedPatch = null;
        // No check or update may leave a previous player's observation visible.
        if (checkOnly)
        {
            InstalledPatchIdentity = null;
            RequiredPatchIdentity = null;
        }

        // The mode and configuration checks run after the clearing, so a rejected call still
        // removes stale state.
        if (!IsPortable) throw new InvalidOperationException("Client patch updates are available in the portable launcher.");
        if (settings.UpdateIssue is not null) throw new InvalidOperationException(settings.UpdateIssue);

        var client = await installation.ValidateAsync(ClientRoot, checkSignature: true).ConfigureAwait(false);
        if (!client.Valid) throw new InvalidOperationException(client.Issue!);

        // Only an install requires the client to be closed; a check may run while the game is
        // open.
        if (!checkOnly)
        {
            var state = inspectClients();
            if (state.RunningClient) throw new InvalidOperationException("Close Aion yourself before updating the client.");
            if (state.Issue is not null) throw new InvalidOperationException(state.Issue);
        }

        var script = RequireScript("Update-AionForever.ps1");
        // A configured public key selects key and channel arguments; otherwise the feed is pinned
        // by its SHA-256 digest.
        var arguments = new List<string> { "-ClientRoot", ClientRoot, "-FeedUrl", settings.PatchFeedUrl };
        // A signed channel intentionally has no per-build digest: otherwise every
        // patch would still require a source edit despite a valid signature.
        if (!string.IsNullOrEmpty(settings.PatchFeedPublicKey))
            arguments.AddRange(["-FeedPublicKey", settings.PatchFeedPublicKey, "-Channel", settings.PatchChannel]);
        else
            arguments.AddRange(["-FeedSha256", settings.PatchFeedSha256]);
        if (checkOnly) arguments.Add("-CheckOnly");

        ScriptResult result;
        try { result = await RunScriptAsync(script, [.. arguments], progress).ConfigureAwait(false); }
        catch
        {
            // A failed patch must not leave a previous player's identity visible instead.
            if (!checkOnly) InstalledPatchIdentity = null;
            throw;
        }
        // Observations are read even from a failed run, so the identities shown reflect whatever
        // this run printed.
        var observation = GamePatchObservations.Parse(result.Output);
        InstalledPatchIdentity = observation.Installed;
        RequiredPatchIdentity = observation.Required;
        if (result.ExitCode != 0)
        {
            if (!checkOnly) InstalledPatchIdentity = null;
            var failure = result.Output.Split('\n')
                .Select(line => line.Trim())
                .LastOrDefault(line => line.StartsWith("Update failed: ", StringComparison.Ordinal));
            // Prefers the script's last "Update failed: " line, cut to 500 characters, over the
            // generic message.
            throw new InvalidOperationException(failure is not null
                ? failure[..Math.Min(failure.Length, 500)]
                : (checkOnly ? "The patch check did not complete. " : "The client update did not complete. ")
                    + SafeError(result.Error) + " Review the update message before trying again.");
        }

        PatchUpdateResult patchResult;
        try
        {
            // A parse failure leaves the identities from this run's observations but clears the
            // installed one on install runs.
            patchResult = PatchUpdateResult.Parse(result.Output, checkOnly);
        }
        catch
        {
            // Do not keep a known older identity visible when this run's result was unparsable.
            if (!checkOnly) InstalledPatchIdentity = null;
            throw;
        }
        // The parsed result's package id and archive hash override the observed required identity.
        RequiredPatchIdentity = new GamePatchIdentity(patchResult.PackageId, patchResult.ArchiveSha256);
        // Only Current or Installed marks the client as matching the required patch and starts the
        // one-minute verification window.
        if (patchResult.State is PatchUpdateState.Current or PatchUpdateState.Installed)
        {
            InstalledPatchIdentity = RequiredPatchIdentity;
            verifiedTimestamp = clock.GetTimestamp();
            verifiedPatch = patchResult;
        }
        return patchResult;
    }

    private string RequireScript(string name)
    {
        // In portable mode ProjectRoot equals ApplicationRoot, so this checks the launcher folder.
        if (!Directory.Exists(ProjectRoot))
            throw new InvalidOperationException("The server project folder is missing: " + ProjectRoot);
        // In portable mode the script ships and runs next to the launcher rather
        // than inside a server project.
        var script = IsPortable ? Path.Combine(ApplicationRoot, name)
            : Path.Combine(ProjectRoot, "scripts", name);
        if (!File.Exists(script)) throw new InvalidOperationException("The required script is missing: " + script);
        return script;
    }

    /// <summary>
    /// Supplies ReadAionCandidates as the source of candidate processes.
    /// </summary>
    private static (bool RunningClient, string? Issue) InspectClients() => InspectClients(ReadAionCandidates);

    /// <summary>
    /// Decides from the launch state and the candidate processes, disposing each candidate. A
    /// launched client that has exited, or an unverified PID that is confirmed gone, clears the
    /// launch guard; a pending launch without a confirmed PID, an unconfirmed PID or an unreadable
    /// candidate leaves the running state unknown.
    /// </summary>
    internal static (bool RunningClient, string? Issue) InspectClients(Func<Process[]> readCandidates)
    {
        const string unknown = "The game's running state could not be confirmed. Close Aion yourself, then choose Check again.";
        lock (StateLock)
        {
            if (launchedClient is not null)
            {
                try
                {
                    launchedClient.Refresh();
                    if (!launchedClient.HasExited) return (true, null);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return (false, unknown); }
                launchedClient.Dispose();
                launchedClient = null;
                launchPending = false;
            }
            if (unverifiedClientId is { } id)
            {
                if (!ConfirmExitedOrReused(id)) return (false, unknown);
                unverifiedClientId = null;
                launchPending = false;
            }
            if (launchPending) return (false, "A client launch was not confirmed. Another launch is blocked for this launcher session.");
        }
        Process[] candidates;
        try { candidates = readCandidates(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException) { return (false, unknown); }
        var running = false;
        string? issue = null;
        foreach (var candidate in candidates)
        {
            using (candidate)
            {
                try { running |= !candidate.HasExited; }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { issue = unknown; }
            }
        }
        return running ? (true, null) : (false, issue);
    }

    /// <summary>
    /// The caller owns and must dispose every returned Process; if collecting fails, the ones
    /// already gathered are disposed here before rethrowing.
    /// </summary>
    private static Process[] ReadAionCandidates()
    {
        var processes = new List<Process>();
        try
        {
            foreach (var name in ClientProcessIdentity.Names) processes.AddRange(Process.GetProcessesByName(name));
            // Transfer the collected inspection lifetime to the caller. If
            // collection/materialization fails, nobody else owns the handles.
            return [.. processes];
        }
        catch
        {
            foreach (var process in processes) process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns true when the PID has exited, no longer exists, or now belongs to a process whose
    /// name is not a client candidate; returns false when that cannot be established.
    /// </summary>
    private static bool ConfirmExitedOrReused(int id)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            process.Refresh();
            return process.HasExited || !ClientProcessIdentity.Candidate(process.ProcessName);
        }
        catch (ArgumentException)
        {
            return true; // the PID has no current process, so the running state is known.
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Denied or unreadable process state counts as not confirmed.
            return false;
        }
    }

    private static (bool LoginReady, bool GameReady, string? Issue) ReadListeners()
    {
        try
        {
            var endpoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            return (endpoints.Any(endpoint => endpoint.Address.Equals(IPAddress.Loopback) && endpoint.Port == 2106),
                endpoints.Any(endpoint => endpoint.Address.Equals(IPAddress.Loopback) && endpoint.Port == 7777), null);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return (false, false, "Windows could not inspect local TCP listeners. Realm readiness is unknown; client launch is blocked.");
        }
    }

    private async Task<ScriptResult> RunScriptAsync(string script, string[] arguments, IProgress<string>? progress = null)
    {
        // Uses the full path to Windows PowerShell under the system folder and sets ProjectRoot as
        // the working directory; the window is hidden and both output streams are redirected.
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            WorkingDirectory = ProjectRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList quotes whole arguments individually; client paths therefore stay atomic.
        foreach (var value in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script }.Concat(arguments))
            start.ArgumentList.Add(value);
        using var process = new Process { StartInfo = start };
        // Start failures are wrapped in ScriptNotStartedException so LaunchClientAsync can tell a
        // script that never ran apart from one that failed.
        try { if (!process.Start()) throw new ScriptNotStartedException("Windows could not start the local PowerShell script."); }
        catch (Win32Exception) { throw new ScriptNotStartedException("Windows could not start PowerShell. Check that Windows PowerShell is available and the script folder is accessible."); }
        using var captureCancellation = new CancellationTokenSource();
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Stream redirected descendants but bound UI memory; unfinished readers cannot block exit.

        var outputReader = CaptureAsync(process.StandardOutput, stdout, captureCancellation.Token, progress);
        var errorReader = CaptureAsync(process.StandardError, stderr, captureCancellation.Token);
        // After the exit, the readers get at most 300 ms more to finish, and then capture is
        // cancelled so pipes held open by descendant processes cannot stall the result.
        await process.WaitForExitAsync().ConfigureAwait(false);
        var completedReaders = Task.WhenAll(outputReader, errorReader);
        _ = await Task.WhenAny(completedReaders, Task.Delay(300)).ConfigureAwait(false);
        captureCancellation.Cancel();
        string output, error;
        // The lock is needed because a reader may still be appending when the text is read.
        lock (stdout) output = stdout.ToString();
        lock (stderr) error = stderr.ToString();
        return new ScriptResult(process.ExitCode, output, error);
    }

    private sealed record ScriptResult(int ExitCode, string Output, string Error);

    /// <summary>
    /// Derives from InvalidOperationException, so callers other than the launch path treat it like
    /// any other failure.
    /// </summary>
    private sealed class ScriptNotStartedException(string message) : InvalidOperationException(message);

    private static async Task CaptureAsync(StreamReader reader, StringBuilder output,
        CancellationToken cancellation, IProgress<string>? progress = null)
    {
        // Continue draining and discarding past the cap; otherwise verbose child
        // output can fill its pipe and suspend the launch after the script exits.
        var buffer = new char[4096];
        // Used only for progress reporting; it holds the recent output with line breaks flattened.
        var lineBuffer = new StringBuilder();
        var visibleLength = 0;
        // Caps retained output at 524,288 characters per stream.
        const int maximum = 512 * 1024;
        while (await reader.ReadAsync(buffer, cancellation).ConfigureAwait(false) is > 0 and var read)
        {
            lock (output)
            {
                var remaining = maximum - visibleLength;
                // Example: with visibleLength at 524,000 and a 4,096-character read, 288
                // characters are kept; later reads keep nothing but are still drained.
                if (remaining > 0) { var append = Math.Min(remaining, read); output.Append(buffer.AsSpan(0, append)); visibleLength += append; }
                if (progress is not null)
                {
                    var before = lineBuffer.Length;
                    for (var index = 0; index < read; index++)
                        lineBuffer.Append(buffer[index] is '\r' or '\n' ? ' ' : buffer[index]);
                    if (lineBuffer.Length > before)
                        try { progress.Report(lineBuffer.ToString(before, lineBuffer.Length - before)); }
                        catch { }
                    // Keeps only the most recent 65,536 characters.
                    if (lineBuffer.Length > 65536) lineBuffer.Remove(0, lineBuffer.Length - 65536);
                }
            }
        }
    }

    /// <summary>
    /// Checks the known phrases in this order and returns the first fixed message that matches; raw
    /// stderr text is never returned, and any other content maps to a generic sentence.
    /// </summary>
    private static string SafeError(string error)
    {
        if (error.Contains("Run a successful setup first", StringComparison.OrdinalIgnoreCase))
            return "The existing local runtime has not completed setup.";
        if (error.Contains("already occupied", StringComparison.OrdinalIgnoreCase))
            return "A required local port is already occupied; no process was replaced.";
        if (error.Contains("Expected an original Aion 2.7", StringComparison.OrdinalIgnoreCase))
            return "The client script requires an original Aion 2.7 installation.";
        if (error.Contains("Missing client executable", StringComparison.OrdinalIgnoreCase))
            return "The Aion client executable is missing.";
        return "The script reported an error.";
    }
}

/// <summary>The game client's process names, as the client start scripts start it.</summary>
internal static class ClientProcessIdentity
{
    internal static readonly string[] Names = ["aion.bin"];

    internal static bool Candidate(string name) => Names.Contains(name, StringComparer.OrdinalIgnoreCase);
}
