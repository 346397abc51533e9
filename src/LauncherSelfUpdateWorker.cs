/*
 * The worker half of a launcher self-update. RunCoreAsync checks the installation, the stage and
 * the request, re-validates the staged signed feed, answers the launcher with a Ready file, waits
 * for the launcher to exit, then verifies and trusts the release, runs its installer, checks the
 * installed launcher and records the outcome. The runtime interfaces keep process handling
 * replaceable.
 */
namespace QuaviNo.Launcher
{
    /// <summary>
    /// RunCoreAsync does all of its process work through this interface: it captures the parent
    /// launcher, runs the installer and restarts the launcher. Each of the two timeouts bounds one
    /// wait, through a token linked to the caller's token and cancelled once that span has passed.
    /// </summary>
    internal interface ILauncherSelfUpdateRuntime
    {
        /// <summary>
        /// When this span elapses after the Ready file is written, the parent wait is cancelled.
        /// RunCoreAsync then saves the "did not close in time" message and returns 3.
        /// </summary>
        TimeSpan ParentExitTimeout { get; }
        /// <summary>
        /// When this span elapses, the token passed to RunInstallerAsync is cancelled. A resulting
        /// OperationCanceledException ends the run with 3 and that exception's own message, because
        /// the parent has already exited by then.
        /// </summary>
        TimeSpan InstallerTimeout { get; }
        /// <summary>
        /// Called only after the feed and the parent's hash have been checked, and before the Ready
        /// file is written, so the parent is held before it is told it may exit. RunCoreAsync
        /// passes options.ParentLauncherPath and disposes the result when it implements
        /// IDisposable.
        /// </summary>
        ILauncherSelfUpdateParent CaptureParent(LauncherSelfUpdateRequest request, string expectedPath);
        /// <summary>
        /// RunCoreAsync treats exit code 0 as success; any other code becomes an IOException and
        /// result 1. The working directory passed is the stage folder.
        /// </summary>
        Task<int> RunInstallerAsync(string installer, string[] arguments, string workingDirectory, CancellationToken cancellationToken);
        /// <summary>
        /// Called only from RunCoreAsync's finally block, with options.LauncherPath and the
        /// canonical install root.
        /// </summary>
        void StartLauncher(string executable, string workingDirectory);
    }

    internal interface ILauncherSelfUpdateParent
    {
        /// <summary>
        /// When this returns without throwing, RunCoreAsync records that the parent has exited;
        /// that is the only condition that allows a restart.
        /// </summary>
        Task WaitForExitAsync(CancellationToken cancellationToken);
    }

    internal static partial class LauncherSelfUpdateWorker
    {
        /// <summary>
        /// These are file names inside one stage folder. The worker reads the request and the feed,
        /// writes the ready file and runs the installer; the request name also proves that
        /// requestPath is the request of its own stage.
        /// </summary>
        internal const string RequestName = "request.json", ReadyName = "ready.json", FeedName = "feed.json", InstallerName = "setup.exe";

        /// <summary>
        /// Returns 0 after a verified install, 1 after a failure and 3 after a cancelled handoff;
        /// every outcome past the request check is saved as last-result.json. The launcher is
        /// restarted when the request asks for it once the parent has exited, whatever the outcome.
        /// </summary>
        internal static async Task<int> RunCoreAsync(string requestPath, LauncherSelfUpdateOptions options, string processPath, ILauncherSelfUpdateRuntime runtime, CancellationToken cancellationToken)
        {
            // These checks run before the try block, so a failure here or in the request match
            // below escapes RunCoreAsync with no last-result.json saved.
            options.ValidateInstallation();
            var root = LauncherSelfUpdateStorage.Canonical(options.InstallRoot);
            var home = LauncherSelfUpdateStorage.Home(root, options.UpdatesRoot);
            var request = LauncherSelfUpdateStorage.ReadJson<LauncherSelfUpdateRequest>(requestPath);
            var stage = LauncherSelfUpdateStorage.Stage(home, request.StageId);
            // Each condition ties the request to this run: schema 1, the same recovery mode, the
            // same canonical install root, the request being the one inside its own stage, this
            // process running from that stage's worker copy, and a strictly newer version. For
            // example, request 1.0.1 over current 1.0.0 passes, while 1.0.0 over 1.0.0 throws.
            if (request.SchemaVersion != 1 || request.Recovery != options.Recovery
                || !string.Equals(LauncherSelfUpdateStorage.Canonical(request.InstallRoot), root, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(LauncherSelfUpdateStorage.Canonical(requestPath), LauncherSelfUpdateStorage.Child(stage, RequestName), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(LauncherSelfUpdateStorage.Canonical(processPath), LauncherSelfUpdateStorage.Child(stage, LauncherSelfUpdateStorage.WorkerName), StringComparison.OrdinalIgnoreCase)
                || LauncherSelfUpdateFeed.ParseVersion(request.Version) <= options.CurrentVersion)
                throw new InvalidDataException("The launcher update request does not match this installation.");
            // These flags pick the cancellation message and the restart: the timeout message only
            // when the wait began and never finished, and a restart only after the wait finished.
            bool waiting = false, parentExited = false;
            try
            {
                // The feed is read again from the stage with a size limit and validated with the
                // public key and the current time. Its payload hash and version must then equal
                // the ones the request recorded.
                var release = LauncherSelfUpdateFeed.Validate(LauncherSelfUpdateStorage.ReadBounded(LauncherSelfUpdateStorage.Child(stage, FeedName), LauncherSelfUpdateFeed.MaxFeedBytes), options.PublicKey, options.UtcNow());
                if (release.PayloadHash != request.PayloadHash || release.Version != request.Version)
                    throw new InvalidDataException("The staged launcher release does not match the update request.");
                // The running launcher's file must match the hash the request recorded before any
                // handoff happens.
                await LauncherSelfUpdateStorage.VerifyFileAsync(options.ParentLauncherPath, null, request.ParentSha256, cancellationToken);
                // This check is made once before the handoff and again at 225, after the parent
                // has exited.
                CheckCancelled(stage, request.Nonce);
                var parent = runtime.CaptureParent(request, options.ParentLauncherPath);
                try
                {
                    // The ready file carries the request's nonce and this process id, and is
                    // written only once the parent has been captured.
                    LauncherSelfUpdateStorage.AtomicJson(LauncherSelfUpdateStorage.Child(stage, ReadyName), new LauncherSelfUpdateReady(request.Nonce, Environment.ProcessId));
                    // The linked source ends the wait either on the caller's cancellation or after
                    // ParentExitTimeout, whichever comes first.
                    using var parentWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    parentWait.CancelAfter(runtime.ParentExitTimeout);
                    waiting = true;
                    await parent.WaitForExitAsync(parentWait.Token);
                    parentExited = true;
                }
                finally { (parent as IDisposable)?.Dispose(); }
                CheckCancelled(stage, request.Nonce);
                var installer = LauncherSelfUpdateStorage.Child(stage, InstallerName);
                // The installer is checked against the release's size and hash after the parent
                // has exited, immediately before it is run.
                await LauncherSelfUpdateStorage.VerifyFileAsync(installer, release.Bytes, release.Sha256, cancellationToken);
                await LauncherSelfUpdateStorage.TrustAsync(home, release, cancellationToken);
                using var installWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                installWait.CancelAfter(runtime.InstallerTimeout);
                var exitCode = await runtime.RunInstallerAsync(installer, InstallerArguments(root), stage, installWait.Token);
                if (exitCode != 0) throw new IOException($"The launcher installer failed (exit {exitCode}).");
                // Success is saved only if the installed launcher's hash equals the one the
                // release names.
                await LauncherSelfUpdateStorage.VerifyFileAsync(options.LauncherPath, null, release.LauncherSha256, cancellationToken);
                SaveResult(home, new LauncherSelfUpdateResult(true, $"The launcher was updated to {release.Version}.", release.Version, options.UtcNow()));
                return 0;
            }
            catch (OperationCanceledException exception)
            {
                // Example: a cancellation raised at 213 leaves waiting false, so the exception's
                // own message is saved; a timeout during the wait leaves waiting true and
                // parentExited false, so the timeout message is saved.
                SaveResult(home, new LauncherSelfUpdateResult(false, !waiting || parentExited ? exception.Message : "The launcher did not close in time; the update was not installed.", request.Version, options.UtcNow()));
                return 3;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or FormatException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
            {
                // Only these exception types become result 1; any other exception propagates, and
                // the finally block still runs.
                SaveResult(home, new LauncherSelfUpdateResult(false, "The launcher update failed: " + exception.Message, request.Version, options.UtcNow()));
                return 1;
            }
            finally
            {
                // The restart depends only on the parent having exited and on the request, so a
                // failed install after the handoff still starts the launcher, while a timed-out
                // wait never does.
                if (parentExited && request.RestartLauncher) runtime.StartLauncher(options.LauncherPath, root);
            }
        }
    }
}
