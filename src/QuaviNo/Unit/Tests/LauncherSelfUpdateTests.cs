/*
 * Runs the launcher's self-update against the stand-in feed in stubs/update-feed, which signs a
 * release with the key made for this project and serves it on this machine. The worker's core runs
 * in this process with a runtime whose parent exits when the test says so and whose installer is
 * the stand-in installer script; the registration lookup, Windows' own, is replaced through the
 * options.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using QuaviNo.Launcher;

namespace QuaviNo.Unit.Tests;

[TestClass]
public sealed class LauncherSelfUpdateTests
{
    /// <summary>A launcher 1.0.1 of a few hundred bytes, longer than one line of base64.</summary>
    private static readonly byte[] NewLauncher = Encoding.UTF8.GetBytes("launcher 1.0.1\n" + string.Join('\n', Enumerable.Range(0, 40).Select(line => $"line {line}")));

    [TestMethod]
    public async Task OnlyASignedFeedOffersAnUpdate()
    {
        // Each test installs a fresh launcher 1.0.0 in a new temporary folder and starts its own
        // feed process.
        var (feed, options) = await InstallAsync();
        using var service = new LauncherSelfUpdateService(options, feed, (_, _) => 0);
        Assert.AreEqual(LauncherSelfUpdateState.Available, (await service.CheckAsync()).State);
        var envelope = Path.Combine(feed.Folder, "launcher-stable.json");
        var text = File.ReadAllText(envelope);
        // Only the payload changes: its sequence is raised from 1 to 2 and it is encoded again.
        // The rest of the envelope stays as written, so the check fails and the message names the
        // signature.
        var payload = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("payload").GetString()!;
        var altered = Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("\"sequence\":1", "\"sequence\":2");
        File.WriteAllText(envelope, text.Replace(payload, Convert.ToBase64String(Encoding.UTF8.GetBytes(altered))));
        var refused = await service.CheckAsync();
        Assert.AreEqual(LauncherSelfUpdateState.Failed, refused.State);
        StringAssert.Contains(refused.Message, "signature");
    }

    [TestMethod]
    public async Task StagedUpdateIsInstalledByTheWorker()
    {
        var (feed, options) = await InstallAsync();
        // The worker's parent wait completes only when the test sets this result.
        var parentExit = new TaskCompletionSource();
        var runtime = new Runtime(parentExit.Task);
        Task<int>? worker = null;
        using (var service = new LauncherSelfUpdateService(options, feed, (copy, request) =>
        {
            // The launch delegate runs the worker core in this process, with the staged copy and
            // request paths, and reports this process id as the worker's.
            worker = Task.Run(() => LauncherSelfUpdateWorker.RunCoreAsync(request, options, copy, runtime, CancellationToken.None));
            return Environment.ProcessId;
        }))
        {
            var staged = await StageAsync(service);
            // ApplyAsync has returned Restarting while the parent wait is still held, and only
            // then is the parent released.
            Assert.AreEqual(LauncherSelfUpdateState.Restarting, (await service.ApplyAsync(staged)).State);
            parentExit.SetResult();
            Assert.AreEqual(0, await worker!);
            Assert.IsTrue(service.LastResult() is { Success: true, Version: "1.0.1" });
        }
        CollectionAssert.AreEqual(NewLauncher, File.ReadAllBytes(options.LauncherPath));
        // The restart went to the installed launcher path, because the parent had exited and the
        // request asked for a restart.
        Assert.AreEqual(options.LauncherPath, runtime.Restarted);
    }

    [TestMethod]
    public async Task UnansweredHandoffIsCancelled()
    {
        var (feed, options) = await InstallAsync();
        // The launch delegate below only records its paths, so nothing answers within 300 ms and
        // ApplyAsync fails.
        options = options with { HandshakeTimeout = TimeSpan.FromMilliseconds(300) };
        string? copy = null, request = null;
        using (var service = new LauncherSelfUpdateService(options, feed, (worker, path) => { (copy, request) = (worker, path); return 0; }))
        {
            Assert.AreEqual(LauncherSelfUpdateState.Failed, (await service.ApplyAsync(await StageAsync(service))).State);
            var runtime = new Runtime(Task.CompletedTask);
            // The late worker returns 3, and Restarted stays null: the parent task was already
            // complete, so the cancellation came before the wait finished.
            Assert.AreEqual(3, await LauncherSelfUpdateWorker.RunCoreAsync(request!, options, copy!, runtime, CancellationToken.None));
            Assert.IsTrue(service.LastResult() is { Success: false });
            Assert.IsNull(runtime.Restarted);
        }
        // The installed launcher still holds its 1.0.0 contents.
        Assert.AreEqual("launcher 1.0.0", File.ReadAllText(options.LauncherPath));
    }

    private static async Task<LauncherSelfUpdateStage> StageAsync(LauncherSelfUpdateService service)
    {
        Assert.AreEqual(LauncherSelfUpdateState.Available, (await service.CheckAsync()).State);
        var staged = await service.StageAsync();
        Assert.AreEqual(LauncherSelfUpdateState.Staged, staged.State, staged.Message);
        return staged.StagedUpdate!;
    }

    /// <summary>An installed launcher 1.0.0 and the stand-in feed serving release 1.0.1.</summary>
    private static async Task<(StandInFeed Feed, LauncherSelfUpdateOptions Options)> InstallAsync()
    {
        // The registration check always passes, and update data lives in a separate temporary
        // folder.
        var root = RealmServiceTests.TempFolder();
        File.WriteAllText(Path.Combine(root, LauncherSelfUpdateStorage.LauncherName), "launcher 1.0.0");
        var payload = Path.Combine(root, "payload.bin");
        File.WriteAllBytes(payload, NewLauncher);
        var options = new LauncherSelfUpdateOptions(root, LauncherSelfUpdateStorage.Child(root, LauncherSelfUpdateStorage.LauncherName), new Version(1, 0, 0), LauncherSelfUpdateService.EmbeddedKey())
        {
            IsRegistered = _ => true,
            UpdatesRoot = RealmServiceTests.TempFolder(),
        };
        return (await StandInFeed.StartAsync(Path.Combine(root, "feed"), payload), options);
    }

    /// <summary>
    /// Sends the launcher's feed and release requests to the stand-in feed on this machine; the
    /// service that owns it stops the feed.
    /// </summary>
    private sealed class StandInFeed(Process server, int port, string folder) : DelegatingHandler(new HttpClientHandler())
    {
        public string Folder => folder;

        public static async Task<StandInFeed> StartAsync(string folder, string payload)
        {
            // Binding to port 0 makes the system choose a free port. The probe is released so the
            // feed script can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WindowsPowerShell/v1.0/powershell.exe")) { RedirectStandardOutput = true };
            foreach (var argument in new[] { "-NoProfile", "-File", Path.Combine(RealmServiceTests.Stubs, "update-feed/Publish-Feed.ps1"), "-Out", folder, "-Version", "1.0.1", "-Payload", payload, "-Port", port.ToString() })
                info.ArgumentList.Add(argument);
            var server = Process.Start(info)!;
            // Start waits until the script prints its first line, which must begin with "Serving",
            // so requests are sent only once the feed answers.
            var line = await server.StandardOutput.ReadLineAsync();
            Assert.IsTrue(line?.StartsWith("Serving") == true, line);
            return new StandInFeed(server, port, folder);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request goes to loopback on the chosen port with only the path kept, so the
            // original host and query are dropped.
            request.RequestUri = new Uri($"http://127.0.0.1:{port}{request.RequestUri!.AbsolutePath}");
            return base.SendAsync(request, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            // Kill(true) stops the script together with any processes it started.
            if (disposing) { server.Kill(true); server.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// One object serves as both the runtime and the captured parent. Its 30-second limits stay
    /// above the waits these tests expect.
    /// </summary>
    private sealed class Runtime(Task parentExit) : ILauncherSelfUpdateRuntime, ILauncherSelfUpdateParent
    {
        public string? Restarted { get; private set; }
        public TimeSpan ParentExitTimeout => TimeSpan.FromSeconds(30);
        public TimeSpan InstallerTimeout => TimeSpan.FromSeconds(30);
        public ILauncherSelfUpdateParent CaptureParent(LauncherSelfUpdateRequest request, string expectedPath) => this;
        /// <summary>
        /// WaitAsync ends the wait early when the worker's linked token is cancelled.
        /// </summary>
        public Task WaitForExitAsync(CancellationToken cancellationToken) => parentExit.WaitAsync(cancellationToken);
        /// <summary>
        /// The restart is recorded instead of performed, and only the executable path is kept.
        /// </summary>
        public void StartLauncher(string executable, string workingDirectory) => Restarted = executable;

        /// <summary>The stand-in installer is a shell script, so sh runs it with the launcher's arguments.</summary>
        public async Task<int> RunInstallerAsync(string installer, string[] arguments, string workingDirectory, CancellationToken cancellationToken)
        {
            // The installer path becomes sh's first argument, followed by the launcher's installer
            // arguments, and the process runs in the stage folder.
            var info = new ProcessStartInfo("sh") { WorkingDirectory = workingDirectory };
            foreach (var argument in arguments.Prepend(installer)) info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode;
        }
    }
}
