/*
 * Declares immutable records for self-update status, a staged update's identifier and version, and
 * the outcome of a finished update. The service checks the signed feed against the running
 * version, stages a verified installer with a worker copy of the launcher, hands the stage to that
 * worker through a request file and waits for its Ready answer, cancelling the handoff when none
 * comes. Each step reports a status instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
namespace QuaviNo.Launcher {
public enum LauncherSelfUpdateState { Unavailable, Checking, Current, Available, Downloading, Staged, Restarting, Failed }
public sealed record LauncherSelfUpdateStatus(LauncherSelfUpdateState State,string Message,string? Version=null,LauncherSelfUpdateStage? StagedUpdate=null);
public sealed record LauncherSelfUpdateStage(string StageId,string Version);
public sealed record LauncherSelfUpdateResult(bool Success,string Message,string Version,DateTimeOffset CompletedUtc);

public sealed class LauncherSelfUpdateService : IDisposable
{
    private readonly LauncherSelfUpdateOptions options;
    private readonly HttpClient http;
    /// <summary>Starts the worker copy with its request path and returns the worker's process id.</summary>
    private readonly Func<string, string, int> startWorker;
    private LauncherSelfUpdateRelease? release;
    private byte[]? feed;

    public LauncherSelfUpdateService() : this(CurrentOptions(), new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, StartWorker) { }

    internal LauncherSelfUpdateService(LauncherSelfUpdateOptions options, HttpMessageHandler handler, Func<string, string, int> startWorker)
    {
        this.options = options;
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        this.startWorker = startWorker;
    }

    /// <summary>The running launcher's own folder, path and Major.Minor.Build version.</summary>
    private static LauncherSelfUpdateOptions CurrentOptions()
    {
        var product = typeof(LauncherSelfUpdateService).Assembly.GetName().Version!;
        return new LauncherSelfUpdateOptions(AppContext.BaseDirectory, Environment.ProcessPath ?? "", new Version(product.Major, product.Minor, product.Build), EmbeddedKey());
    }

    /// <summary>The feed's RSA-3072 public key, shipped as a resource of this assembly.</summary>
    internal static string EmbeddedKey()
    {
        using var stream = typeof(LauncherSelfUpdateService).Assembly.GetManifestResourceStream("launcher-update-key.xml")
            ?? throw new InvalidDataException("The embedded launcher update key is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static int StartWorker(string worker, string requestPath)
    {
        var info = new ProcessStartInfo(worker) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(worker)! };
        info.ArgumentList.Add("--launcher-update-worker");
        info.ArgumentList.Add(requestPath);
        using var process = Process.Start(info) ?? throw new IOException("The launcher update worker could not start.");
        return process.Id;
    }

    private string Home() => LauncherSelfUpdateStorage.Home(options.InstallRoot, options.UpdatesRoot);

    public async Task<LauncherSelfUpdateStatus> CheckAsync(IProgress<LauncherSelfUpdateStatus>? progress = null, CancellationToken cancellationToken = default)
    {
        release = null; feed = null;
        progress?.Report(new(LauncherSelfUpdateState.Checking, "Checking for a launcher update…"));
        try
        {
            options.ValidateInstallation();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Report(progress, new(LauncherSelfUpdateState.Unavailable, exception.Message));
        }
        return await Step(progress, async () =>
        {
            var bytes = await DownloadAsync(new Uri(LauncherSelfUpdateFeed.FeedUrl), LauncherSelfUpdateFeed.MaxFeedBytes, null, cancellationToken);
            var checkedRelease = LauncherSelfUpdateFeed.Validate(bytes, options.PublicKey, options.UtcNow());
            if (LauncherSelfUpdateFeed.ParseVersion(checkedRelease.Version) <= options.CurrentVersion)
                return new LauncherSelfUpdateStatus(LauncherSelfUpdateState.Current, "The launcher is up to date.", checkedRelease.Version);
            (release, feed) = (checkedRelease, bytes);
            return new LauncherSelfUpdateStatus(LauncherSelfUpdateState.Available, $"Launcher {checkedRelease.Version} is available.", checkedRelease.Version);
        });
    }

    /// <summary>
    /// Downloads and verifies the release that the last check found available into a new stage
    /// folder, beside the signed feed and a worker copy of the running launcher.
    /// </summary>
    public Task<LauncherSelfUpdateStatus> StageAsync(IProgress<LauncherSelfUpdateStatus>? progress = null, CancellationToken cancellationToken = default) => Step(progress, async () =>
    {
        if (release is null || feed is null) throw new InvalidOperationException("Check for a launcher update first.");
        progress?.Report(new(LauncherSelfUpdateState.Downloading, $"Downloading launcher {release.Version}…", release.Version));
        var home = Home();
        Directory.CreateDirectory(home);
        var id = Guid.NewGuid().ToString("N");
        var stage = LauncherSelfUpdateStorage.Stage(home, id);
        Directory.CreateDirectory(stage);
        var installer = LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateWorker.InstallerName);
        await File.WriteAllBytesAsync(installer, await DownloadAsync(release.Url, LauncherSelfUpdateFeed.MaxInstallerBytes, release.Bytes, cancellationToken), cancellationToken);
        await LauncherSelfUpdateStorage.VerifyFileAsync(installer, release.Bytes, release.Sha256, cancellationToken);
        await File.WriteAllBytesAsync(LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateWorker.FeedName), feed, cancellationToken);
        File.Copy(LauncherSelfUpdateStorage.Canonical(options.ParentLauncherPath), LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateStorage.WorkerName));
        var staged = new LauncherSelfUpdateStage(id, release.Version);
        return new LauncherSelfUpdateStatus(LauncherSelfUpdateState.Staged, $"Launcher {release.Version} is ready to install.", release.Version, staged);
    });

    /// <summary>
    /// Writes the request, starts the worker and waits HandshakeTimeout for its Ready file with the
    /// same nonce. Restarting means the launcher must now close; without an answer the handoff is
    /// cancelled through cancelled.json.
    /// </summary>
    public Task<LauncherSelfUpdateStatus> ApplyAsync(LauncherSelfUpdateStage staged, IProgress<LauncherSelfUpdateStatus>? progress = null, CancellationToken cancellationToken = default) => Step(progress, async () =>
    {
        if (release is null || release.Version != staged.Version) throw new InvalidOperationException("Check for a launcher update first.");
        var stage = LauncherSelfUpdateStorage.Stage(Home(), staged.StageId);
        using var current = Process.GetCurrentProcess();
        var nonce = Guid.NewGuid().ToString("N");
        var parentHash = LauncherSelfUpdateFeed.Hash(await File.ReadAllBytesAsync(LauncherSelfUpdateStorage.Canonical(options.ParentLauncherPath), cancellationToken));
        var requestPath = LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateWorker.RequestName);
        LauncherSelfUpdateStorage.AtomicJson(requestPath, new LauncherSelfUpdateRequest(1, LauncherSelfUpdateStorage.Canonical(options.InstallRoot), staged.StageId,
            current.Id, current.StartTime.ToUniversalTime().Ticks, parentHash, release.PayloadHash, release.Version, true, nonce,
            options.Recovery, options.Recovery ? options.ParentLauncherPath : null));
        var workerPid = startWorker(LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateStorage.WorkerName), requestPath);
        var readyPath = LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateWorker.ReadyName);
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < options.HandshakeTimeout)
        {
            if (File.Exists(readyPath) && LauncherSelfUpdateStorage.ReadJson<LauncherSelfUpdateReady>(readyPath).Nonce == nonce)
                return new LauncherSelfUpdateStatus(LauncherSelfUpdateState.Restarting, "Closing the launcher to install the update…", staged.Version, staged);
            await Task.Delay(100, cancellationToken);
        }
        LauncherSelfUpdateStorage.AtomicJson(LauncherSelfUpdateStorage.Child(stage, "cancelled.json"), new LauncherSelfUpdateReady(nonce, workerPid));
        return new LauncherSelfUpdateStatus(LauncherSelfUpdateState.Failed, "The launcher update worker did not answer; the update was cancelled.", staged.Version, staged);
    });

    /// <summary>The outcome the last worker saved, or null when there is none or it can't be read.</summary>
    public LauncherSelfUpdateResult? LastResult()
    {
        try
        {
            var path = LauncherSelfUpdateStorage.Child(Home(), "last-result.json");
            return File.Exists(path) ? LauncherSelfUpdateStorage.ReadJson<LauncherSelfUpdateResult>(path) : null;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    private async Task<byte[]> DownloadAsync(Uri uri, long maximum, long? expected, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(options.DownloadTimeout);
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode) throw new IOException($"The launcher update server answered {(int)response.StatusCode}.");
        if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException("The launcher update download is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = await stream.ReadAsync(buffer, timeout.Token)) > 0;)
        {
            body.Write(buffer, 0, read);
            if (body.Length > (expected ?? maximum)) throw new InvalidDataException("The launcher update download is too large.");
        }
        return body.ToArray();
    }

    private static async Task<LauncherSelfUpdateStatus> Step(IProgress<LauncherSelfUpdateStatus>? progress, Func<Task<LauncherSelfUpdateStatus>> work)
    {
        try { return Report(progress, await work()); }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or InvalidOperationException or FormatException or System.Text.Json.JsonException or System.Xml.XmlException or System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception)
        {
            return Report(progress, new(LauncherSelfUpdateState.Failed, exception is OperationCanceledException ? "The launcher update check timed out or was cancelled." : exception.Message));
        }
    }

    private static LauncherSelfUpdateStatus Report(IProgress<LauncherSelfUpdateStatus>? progress, LauncherSelfUpdateStatus status)
    {
        progress?.Report(status);
        return status;
    }

    public void Dispose() => http.Dispose();
}
}
