/*
 * Finds the launcher's install folder through its per-user uninstall registration and builds
 * recovery options around it. ResolveInstallRoot falls back to a fixed per-user folder only when
 * no registration exists. Options pairs that root with the checked parent launcher path.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace QuaviNo.Launcher {
internal static class LauncherSelfUpdateRecovery {
  internal static string ResolveInstallRoot() {
    // The 64-bit view is tried first, and the first view that holds the registration decides the
    // result. A wrongly named registration, or one without a folder, throws instead of falling
    // back.
    foreach (var registryView in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
      using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
      using var registration = baseKey.OpenSubKey(LauncherSelfUpdateStorage.RegistryKey, writable: false);
      if (registration == null) continue;
      if (!LauncherSelfUpdateStorage.ExpectedRegistrationName(registration.GetValue("DisplayName") as string, registration.GetValue("DisplayVersion") as string)) throw new InvalidDataException("The existing launcher registration needs repair with the official installer.");
      // The Inno Setup path is preferred over InstallLocation. The first non-blank value is
      // canonicalized, passed to NoReparse and returned.
      foreach (string name in new[] { "Inno Setup: App Path", "InstallLocation" }) {
        string? raw = registration.GetValue(name) as string;
        if (raw == null || string.IsNullOrWhiteSpace(raw)) continue;
        string root = LauncherSelfUpdateStorage.Canonical(raw);
        LauncherSelfUpdateStorage.NoReparse(root);
        return root;
      }
      throw new InvalidDataException("The existing launcher registration has no installation folder.");
    }
    string fallback = LauncherSelfUpdateStorage.Canonical(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PrinoZa"));
    LauncherSelfUpdateStorage.NoReparse(fallback);
    return fallback;
  }
  internal static LauncherSelfUpdateOptions Options(string parentPath, Version version, string publicKey) {
    // The parent path is checked before the registry is read, so a bad parent fails first.
    string parent = LauncherSelfUpdateStorage.Canonical(parentPath);
    LauncherSelfUpdateStorage.NoReparse(parent);
    string root = ResolveInstallRoot();
    return new LauncherSelfUpdateOptions(root, LauncherSelfUpdateStorage.Child(root, LauncherSelfUpdateStorage.LauncherName), version, publicKey) { Recovery = true, ParentLauncherPath = parent };
  }
}
}
