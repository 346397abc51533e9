/*
 * Checks the client folder rules behind the launch, patch, graphics and folder-choice jobs: the
 * file signature check that only those jobs ask for, discovery of a nested client and a saved
 * choice that keeps the other settings.
 */
using System.Text.Json.Nodes;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using QuaviNo.Launcher;

namespace QuaviNo.Unit.Tests;

[TestClass]
public sealed class ClientInstallationTests
{
    [TestMethod]
    public async Task DamagedExecutableFailsOnlyTheSignatureCheck()
    {
        var client = RealmServiceTests.Client(RealmServiceTests.TempFolder());
        // 68 zero bytes lack the "MZ" start, so only the signature check rejects the folder; the
        // version and folder layout still pass.
        File.WriteAllBytes(Path.Combine(client, "bin32", "aion.bin"), new byte[68]);
        Assert.IsTrue((await new ClientInstallation().ValidateAsync(client, checkSignature: false)).Valid);
        Assert.IsFalse((await new ClientInstallation().ValidateAsync(client, checkSignature: true)).Valid);
        // A blank root is rejected with an issue before any file is read.
        Assert.IsNotNull((await new ClientInstallation().ValidateAsync(" ", checkSignature: false)).Issue);
    }

    [TestMethod]
    public async Task DiscoveryFindsANestedClient()
    {
        var root = RealmServiceTests.TempFolder();
        var client = RealmServiceTests.Client(Path.Combine(root, "Games", "Client"));
        // This sibling reports an older version, so it fails the version check even though it has
        // the same layout.
        RealmServiceTests.Client(Path.Combine(root, "Games", "Old"), "2.6.0.1");
        var checkedFolders = new List<string>();
        // An empty configured root leaves the temporary root as the only location, which is
        // searched two levels up and two levels down.
        var found = await new ClientInstallation().DiscoverAsync(ClientInstallation.SuggestedLocations(root, ""), new SynchronousProgress(checkedFolders.Add));
        CollectionAssert.AreEqual(new[] { client }, found.Candidates.ToArray());
        // The temporary root, its parents and the three nested folders are all reported as they
        // are checked.
        Assert.IsTrue(checkedFolders.Count > 2);
    }

    [TestMethod]
    public async Task SavedChoiceKeepsTheOtherSettings()
    {
        var app = RealmServiceTests.TempFolder();
        var client = RealmServiceTests.Client(Path.Combine(app, "client"));
        var settingsPath = Path.Combine(app, "launcher.settings.json");
        // ClientRoot starts as ".."; the other keys must survive the save unchanged.
        File.WriteAllText(settingsPath, "{\"Mode\":\"Local\",\"ProjectRoot\":\"../server\",\"ClientRoot\":\"..\",\"CommunityUrl\":\"https://community.example/\"}");
        await new ClientInstallation().SaveSelectionAsync(settingsPath, client);
        var saved = JsonNode.Parse(File.ReadAllText(settingsPath))!;
        Assert.AreEqual(client, (string?)saved["ClientRoot"]);
        Assert.AreEqual("https://community.example/", (string?)saved["CommunityUrl"]);
        Assert.AreEqual("../server", (string?)saved["ProjectRoot"]);
        // The app folder has no version.ini, so validation throws before anything is written, and
        // 536 finds the earlier choice intact.
        await Assert.ThrowsExactlyAsync<InvalidOperationException>(() => new ClientInstallation().SaveSelectionAsync(settingsPath, app));
        Assert.AreEqual(client, (string?)JsonNode.Parse(File.ReadAllText(settingsPath))!["ClientRoot"]);
    }

    /// <summary>
    /// DiscoverAsync reports from a pool thread. Report calls the action directly, so every folder
    /// is in the list before the task completes; the lock serialises the calls.
    /// </summary>
    private sealed class SynchronousProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) { lock (this) report(value); }
    }
}
