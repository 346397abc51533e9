/*
 * Checks the settings rules the launcher's screens rest on: the theme preference file and the
 * patch feed's trust configuration, including a key-mode feed with the project's own key.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using QuaviNo.Launcher;

namespace QuaviNo.Unit.Tests;

[TestClass]
public sealed class LauncherSettingsTests
{
    [TestMethod]
    public void ThemeRoundTripsThroughThePreferenceFile()
    {
        // TempFolder returns a new empty directory and the "theme" subfolder under it does not
        // exist yet, so the first Load must fall back to Elyos when there is no file, and the save
        // below succeeds even though its folder is missing.
        var file = Path.Combine(RealmServiceTests.TempFolder(), "theme", "launcher-theme.json");
        // A new LauncherThemePreference is built for every call, so each Load reads what is on
        // disk and cannot return a value held in memory from an earlier save.
        Assert.AreEqual(LauncherTheme.Elyos, new LauncherThemePreference(file).Load());
        Assert.IsTrue(new LauncherThemePreference(file).TrySave(LauncherTheme.Asmodian));
        Assert.AreEqual(LauncherTheme.Asmodian, new LauncherThemePreference(file).Load());
        // An integer cast to LauncherTheme is refused by TrySave, and the next Load still returns
        // Asmodian, so a refused save leaves the stored theme as it was.
        Assert.IsFalse(new LauncherThemePreference(file).TrySave((LauncherTheme)7));
        Assert.AreEqual(LauncherTheme.Asmodian, new LauncherThemePreference(file).Load());
    }

    [TestMethod]
    public void KeyModeFeedNeedsAWellFormedKeyAndChannel()
    {
        // With the key from EmbeddedKey, an https feed URL and no channel or SHA-256 pin set, the
        // settings must report no update issue.
        var key = LauncherSelfUpdateService.EmbeddedKey();
        var settings = new LauncherSettings { PatchFeedUrl = "https://patches.example/stable/feed.json", PatchFeedPublicKey = key };
        Assert.IsNull(settings.UpdateIssue);
        // Each `with` copy changes one property of the valid settings, and each must report an
        // issue: another value in the Exponent element, a cut-off key string with only an opening
        // Modulus, a channel of "Stable", and a 64-character hex pin set alongside the key.
        Assert.IsNotNull((settings with { PatchFeedPublicKey = key.Replace("<Exponent>AQAB<", "<Exponent>Aw==<") }).UpdateIssue);
        Assert.IsNotNull((settings with { PatchFeedPublicKey = "<RSAKeyValue><Modulus>AQAB" }).UpdateIssue);
        Assert.IsNotNull((settings with { PatchChannel = "Stable" }).UpdateIssue);
        Assert.IsNotNull((settings with { PatchFeedSha256 = new string('a', 64) }).UpdateIssue);
    }
}
