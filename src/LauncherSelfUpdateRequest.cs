/*
 * Defines two update-worker messages: a request naming the install, stage, parent process, hashes
 * and nonce, and a ready reply with a nonce and worker process id.
 */
namespace QuaviNo.Launcher;
internal sealed record LauncherSelfUpdateRequest(
    int SchemaVersion,
    string InstallRoot,
    string StageId,
    int ParentPid,
    long ParentStartUtcTicks,
    string ParentSha256,
    string PayloadHash,
    string Version,
    bool RestartLauncher,
    string Nonce,
    bool Recovery = false,
    string? ParentLauncherPath = null);
internal sealed record LauncherSelfUpdateReady(
    string Nonce,
    int WorkerPid);
