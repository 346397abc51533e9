/*
 * Carries login, game and local client status with issue texts.
 */
namespace QuaviNo.Launcher;

public sealed record RealmStatus(bool LoginOnline, bool GameOnline, bool ClientRunning, bool ClientPresent, string ClientVersion, string? Issue, string? ClientProcessIssue = null);
