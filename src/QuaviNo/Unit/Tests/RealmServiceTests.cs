/*
 * Runs RealmService's jobs against a client folder built in a temp directory and the stand-in
 * helper scripts from stubs/, which the stand-in Windows PowerShell beside the tests runs through
 * real PowerShell. Every game client and server the stand-ins start is stopped again.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using QuaviNo.Launcher;

namespace QuaviNo.Unit.Tests;

[TestClass]
public sealed class RealmServiceTests
{
    /// <summary>
    /// The path climbs seven directories up from the test output folder to reach stubs, so it
    /// depends on how deep the build places the binaries; a change in that depth breaks every test
    /// that reads Stubs.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../../../stubs"));

    internal static string TempFolder()
    {
        // The GUID in "N" format is 32 hex digits with no hyphens, so each call gets a folder no
        // other test uses. Nothing here deletes these folders afterwards.
        var path = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A client folder with version.ini and minimal PE images for the files the launcher checks.</summary>
    internal static string Client(string root, string version = "2.7.0.2")
    {
        Directory.CreateDirectory(Path.Combine(root, "bin32"));
        File.WriteAllText(Path.Combine(root, "version.ini"), $"[Client]\nversion = {version}\n");
        // The 68 bytes hold "MZ" at offset 0 and the value 64 at 0x3C, which points to the
        // "PE\0\0" signature written at offsets 64 to 67. The same image is written as both
        // aion.bin and XRenderD3D9.dll.
        var image = new byte[68];
        image[0] = (byte)'M'; image[1] = (byte)'Z'; image[0x3C] = 64;
        "PE\0\0"u8.CopyTo(image.AsSpan(64));
        foreach (var name in new[] { "aion.bin", "XRenderD3D9.dll" }) File.WriteAllBytes(Path.Combine(root, "bin32", name), image);
        return root;
    }

    /// <summary>A server project folder holding the stand-in helper scripts under scripts/.</summary>
    private static string LocalProject()
    {
        var app = TempFolder();
        Directory.CreateDirectory(Path.Combine(app, "scripts"));
        // Each file in stubs/scripts is copied flat into scripts/. File.Copy does not overwrite,
        // which is fine here because the folder is new.
        foreach (var script in Directory.GetFiles(Path.Combine(Stubs, "scripts"))) File.Copy(script, Path.Combine(app, "scripts", Path.GetFileName(script)));
        return app;
    }

    private static void StopClients()
    {
        // Every process named aion.bin on the machine is killed and awaited, including any not
        // started by this test.
        foreach (var process in Process.GetProcessesByName("aion.bin")) using (process) { process.Kill(); process.WaitForExit(); }
        RealmService.InspectClients(() => []);
    }

    [TestMethod]
    [DataRow("2.7.0.2", null)]
    [DataRow("2.6.0.1", "version 2.6.0.1")]
    [DataRow(null, "version.ini or bin32 is missing")]
    public async Task StatusValidatesTheClientFolder(string? version, string? issue)
    {
        var app = TempFolder();
        // ClientRoot is given relative as "client", so the service must resolve it against
        // ProjectRoot. For the null row, the client is built and then its version.ini is deleted.
        var client = Client(Path.Combine(app, "client"), version ?? "2.7.0.2");
        if (version is null) File.Delete(Path.Combine(client, "version.ini"));
        var status = await new RealmService(new LauncherSettings { ProjectRoot = app, ClientRoot = "client" }, app).GetStatusAsync();
        Assert.AreEqual(issue is null, status.ClientPresent);
        if (issue is null) Assert.IsNull(status.Issue);
        else StringAssert.Contains(status.Issue, issue);
    }

    [TestMethod]
    public void ClientInspectionReadsEveryCandidate()
    {
        // sleep and true are started as commands on the PATH, so the test needs them installed.
        // One process stays alive; the other has already exited when it is inspected.
        using var sleeper = Process.Start("sleep", "30");
        using var ended = Process.Start("true");
        ended.WaitForExit();
        try
        {
            // A live candidate means running with no issue, even though another candidate is an
            // unstarted Process that cannot be read.
            Assert.AreEqual((true, (string?)null), RealmService.InspectClients(() => [new Process(), Process.GetProcessById(sleeper.Id)]));
            // A candidate that has exited means not running with no issue.
            Assert.AreEqual((false, (string?)null), RealmService.InspectClients(() => [ended]));
            // An unreadable candidate alone yields an issue instead of a plain "not running".
            Assert.IsNotNull(RealmService.InspectClients(() => [new Process()]).Issue);
            // If listing the candidates throws, InspectClients must return an issue rather than
            // let the exception escape.
            Assert.IsNotNull(RealmService.InspectClients(() => throw new PlatformNotSupportedException()).Issue);
        }
        finally { sleeper.Kill(); }
    }

    [TestMethod]
    public async Task LocalRealmStartsAndTheClientLaunchesOnce()
    {
        var app = LocalProject();
        var service = new RealmService(new LauncherSettings { ProjectRoot = app, ClientRoot = Client(Path.Combine(app, "client")) }, app);
        try
        {
            // The server is started through the copied helper scripts. Before the launch, login
            // and game must be online and no client running.
            await service.StartServerAsync();
            var status = await service.GetStatusAsync();
            Assert.IsTrue(status.LoginOnline && status.GameOnline && !status.ClientRunning);
            await service.LaunchClientAsync();
            Assert.IsTrue((await service.GetStatusAsync()).ClientRunning);
            // A second launch while the first client runs must throw, with "already running" in
            // the message.
            var refused = await Assert.ThrowsExactlyAsync<InvalidOperationException>(() => service.LaunchClientAsync());
            StringAssert.Contains(refused.Message, "already running");
        }
        finally
        {
            var pid = Path.Combine(app, ".local/local-server/server.pid");
            // server.pid under .local/local-server holds the server's process id. The server is
            // killed and the clients stopped whether or not the asserts passed.
            if (File.Exists(pid)) using (var server = Process.GetProcessById(int.Parse(File.ReadAllText(pid)))) server.Kill();
            StopClients();
        }
    }

    [TestMethod]
    public async Task GraphicsProfileIsAppliedOnceConfirmedAndRevertedExactly()
    {
        var app = TempFolder();
        var client = Client(Path.Combine(app, "client"));
        var profile = Path.Combine(client, "system.ovr");
        // The original profile has CRLF line endings and a trailing "-- my cap" note. Applying
        // must change only 60 to 240 and keep the rest; reverting must restore these exact bytes.
        var original = "g_maxfps = 60 -- my cap\r\ng_gamma = 12\r\n"u8.ToArray();
        File.WriteAllBytes(profile, original);
        // Stands in for the game's own renderer hash, which only the real client has.
        var renderer = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(client, "bin32/XRenderD3D9.dll"))));
        var service = new RealmService(new LauncherSettings { ProjectRoot = app, ClientRoot = client }, app, new ClientInstallation(),
            fixtureRenderSupport: _ => new RenderProfileDefinition(renderer, 240, "Unverified on this client.", Experimental: true));
        Assert.IsTrue(await service.GetRenderProfileStatusAsync() is { Available: true, Applied: false, CanRevert: false, Experimental: true });
        // Because the profile is experimental, applying without experimentalConfirmed must be
        // refused with "Confirm" in the message, and the file must stay byte-for-byte unchanged.
        var refused = await Assert.ThrowsExactlyAsync<InvalidOperationException>(() => service.ChangeRenderProfileAsync(revert: false));
        StringAssert.Contains(refused.Message, "Confirm");
        CollectionAssert.AreEqual(original, File.ReadAllBytes(profile));
        await service.ChangeRenderProfileAsync(revert: false, experimentalConfirmed: true);
        Assert.AreEqual("g_maxfps = 240 -- my cap\r\ng_gamma = 12\r\n", File.ReadAllText(profile));
        Assert.IsTrue(await service.GetRenderProfileStatusAsync() is { Applied: true, CanRevert: true });
        // Reverting needs no confirmation.
        await service.ChangeRenderProfileAsync(revert: true);
        CollectionAssert.AreEqual(original, File.ReadAllBytes(profile));
        Assert.IsTrue(await service.GetRenderProfileStatusAsync() is { Applied: false, CanRevert: false });
    }

    [TestMethod]
    public async Task OccupiedPortFailsTheServerStart()
    {
        var app = LocalProject();
        // Loopback port 7777 is held open before the start, and the start must fail with "already
        // occupied". The finally block releases the port even if the assert fails.
        var occupant = new TcpListener(IPAddress.Loopback, 7777);
        occupant.Start();
        try
        {
            var failure = await Assert.ThrowsExactlyAsync<InvalidOperationException>(() => new RealmService(new LauncherSettings { ProjectRoot = app }, app).StartServerAsync());
            StringAssert.Contains(failure.Message, "already occupied");
        }
        finally { occupant.Stop(); }
    }

    [TestMethod]
    public async Task PortablePatchIsCheckedInstalledAndLaunched()
    {
        var app = TempFolder();
        // The portable scripts and start-client.ps1 are copied flat into the app folder, unlike
        // LocalProject, which puts its scripts under scripts/.
        foreach (var script in Directory.GetFiles(Path.Combine(Stubs, "portable")).Append(Path.Combine(Stubs, "scripts/start-client.ps1"))) File.Copy(script, Path.Combine(app, Path.GetFileName(script)));
        var feed = Directory.CreateDirectory(Path.Combine(app, "patch-feed")).FullName;
        var content = Directory.CreateDirectory(Path.Combine(app, "patch")).FullName;
        File.WriteAllText(Path.Combine(content, "patched.txt"), "core.2");
        // The archive holds patched.txt, and feed.json names it under packageId core.2 on the
        // stable channel.
        ZipFile.CreateFromDirectory(content, Path.Combine(feed, "core.2.zip"));
        File.WriteAllText(Path.Combine(feed, "feed.json"), "{\"packageId\":\"core.2\",\"channel\":\"stable\",\"archive\":\"core.2.zip\"}");
        var settings = new LauncherSettings
        {
            Mode = "Portable", ClientRoot = Client(Path.Combine(app, "client")), ServerHost = "localhost",
            PatchFeedUrl = "https://patches.example/stable/feed.json",
            PatchFeedSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(feed, "feed.json")))),
        };
        var service = new RealmService(settings, app);
        try
        {
            // The check must report Available, and the update must report Installed, place
            // patched.txt in the client root and set PatchReady. Launching then starts the client.
            Assert.AreEqual(PatchUpdateState.Available, (await service.CheckClientUpdateAsync()).State);
            Assert.AreEqual(PatchUpdateState.Installed, (await service.UpdateClientAsync()).State);
            Assert.IsTrue(File.Exists(Path.Combine(settings.ClientRoot, "patched.txt")) && service.PatchReady);
            await service.LaunchClientAsync();
            Assert.IsTrue((await service.GetStatusAsync()).ClientRunning);
        }
        finally { StopClients(); }
        // The same settings with a different 64-character pin make the check throw this exact
        // message. This runs after the clients have been stopped.
        var pinnedElsewhere = new RealmService(settings with { PatchFeedSha256 = new string('0', 64) }, app);
        var failure = await Assert.ThrowsExactlyAsync<InvalidOperationException>(() => pinnedElsewhere.CheckClientUpdateAsync());
        Assert.AreEqual("Update failed: the patch feed does not match its pinned SHA-256.", failure.Message);
    }
}
