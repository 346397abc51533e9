/*
 * The launcher's main screen. It shows the realm status from RealmService, the public realm status
 * and player count for the configured server, the patch state, the graphics profile and the
 * launcher self-update, and runs each action through the classes that hold its logic. Every
 * failure shows its message on the screen. The theme brushes live in the application's resources,
 * where every window's FindResource finds them.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuaviNo.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// This field is not readonly because ChooseClient_Click replaces it after a client folder is
    /// saved; every handler reads the current instance.
    /// </summary>
    private RealmService realm;
    private readonly LauncherThemePreference themePreference = new();
    private readonly PublicRealmStatusClient publicRealm = new();
    /// <summary>
    /// This handler follows no redirects and sends no cookies; the clock delegate supplies the time
    /// for the client.
    /// </summary>
    private readonly PublicPopulationClient population = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, () => DateTimeOffset.UtcNow);
    /// <summary>
    /// Each tick calls RefreshAsync, which Run skips while another action is busy. The timer is
    /// started only after the first refresh has finished in Loaded.
    /// </summary>
    private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Created on first use, either by RefreshAsync or by SelfUpdate_Click, and disposed when the
    /// window closes.
    /// </summary>
    private LauncherSelfUpdateService? selfUpdate;
    /// <summary>
    /// Null until the first self-update click. Once set, it picks the next self-update step and
    /// stops RefreshAsync from replacing SelfUpdateText with the last saved result.
    /// </summary>
    private LauncherSelfUpdateStatus? selfUpdateStatus;
    /// <summary>
    /// The last state given to ShowPatch; Patch_Click reads it to choose between a check, an
    /// install and a full preparation.
    /// </summary>
    private PatchUpdateState patchState;
    private LauncherTheme theme;
    private bool busy;

    public MainWindow(RealmService realm)
    {
        this.realm = realm;
        // This runs before InitializeComponent, so the brushes are already in the application
        // resources when the window's markup loads.
        ApplyTheme(themePreference.Load());
        InitializeComponent();
        // The button names the theme it switches to, not the current one.
        ThemeButton.Content = theme == LauncherTheme.Elyos ? "Asmodian theme" : "Elyos theme";
        // A reported update issue starts the patch view as NotConfigured; otherwise it starts as
        // Unchecked.
        patchState = realm.UpdateIssue is null ? PatchUpdateState.Unchecked : PatchUpdateState.NotConfigured;
        refreshTimer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) => { await RefreshAsync(); refreshTimer.Start(); };
        Closed += (_, _) => { refreshTimer.Stop(); publicRealm.Dispose(); population.Dispose(); selfUpdate?.Dispose(); };
    }

    /// <summary>
    /// Sets the theme field and replaces the five brushes in the application resources, which
    /// affects every window. The success and error brushes are the same in both themes.
    /// </summary>
    private void ApplyTheme(LauncherTheme value)
    {
        theme = value;
        var asmodian = value == LauncherTheme.Asmodian;
        var resources = Application.Current.Resources;
        resources["BackgroundBrush"] = new SolidColorBrush(asmodian ? Color.FromRgb(0x1E, 0x14, 0x2A) : Color.FromRgb(0xF4, 0xF1, 0xE8));
        resources["ForegroundBrush"] = new SolidColorBrush(asmodian ? Color.FromRgb(0xEA, 0xE0, 0xF5) : Color.FromRgb(0x1F, 0x26, 0x33));
        resources["GoldBrush"] = new SolidColorBrush(asmodian ? Color.FromRgb(0xC9, 0x8E, 0xE8) : Color.FromRgb(0xB8, 0x86, 0x0B));
        resources["SuccessBrush"] = new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x4F));
        resources["ErrorBrush"] = new SolidColorBrush(Color.FromRgb(0xD0, 0x3B, 0x3B));
    }

    /// <summary>
    /// Runs with report set to false, so a successful refresh leaves the message colour unchanged,
    /// while a failure still shows its message in the error colour.
    /// </summary>
    private async Task RefreshAsync()
    {
        await Run(async () =>
        {
            ConnectionText.Text = realm.ConnectionLabel;
            // The server button is hidden in portable mode; the patch button, at 342, is shown
            // only in portable mode.
            StartServerButton.Visibility = realm.IsPortable ? Visibility.Collapsed : Visibility.Visible;
            var status = await realm.GetStatusAsync();
            RealmText.Text = $"Login {(status.LoginOnline ? "online" : "offline")} · Game {(status.GameOnline ? "online" : "offline")} · Client {(status.ClientRunning ? "running" : status.ClientPresent ? "ready " + status.ClientVersion : "not found")}"
                + (status.Issue is null ? "" : "\n" + status.Issue);
            var host = realm.Configuration.ServerHost;
            var port = realm.Configuration.LoginPort;
            var realmView = (await publicRealm.GetAsync(host, port)).GetView(DateTimeOffset.UtcNow);
            PublicRealmText.Text = $"Public realm: {realmView.State} · {realmView.Detail}";
            var populationView = (await population.GetAsync(host, port)).GetView(DateTimeOffset.UtcNow);
            // Shows the player count when one is known, and otherwise only the detail text.
            PopulationText.Text = populationView.OnlinePlayers is { } players ? $"{players} players online · {populationView.Detail}" : populationView.Detail;
            var graphics = await realm.GetRenderProfileStatusAsync();
            GraphicsText.Text = graphics.Message;
            // Apply is enabled only when a profile is available and not yet applied.
            ApplyGraphicsButton.IsEnabled = graphics.Available && !graphics.Applied;
            RevertGraphicsButton.IsEnabled = graphics.CanRevert;
            ExperimentalConfirm.Visibility = graphics.Experimental ? Visibility.Visible : Visibility.Collapsed;
            ShowPatch(patchState);
            // The saved result is shown only until the first self-update click sets
            // selfUpdateStatus.
            var last = (selfUpdate ??= new LauncherSelfUpdateService()).LastResult();
            if (selfUpdateStatus is null && last is not null) SelfUpdateText.Text = last.Message;
        }, report: false);
    }

    /// <summary>
    /// Records the state as well as showing it, so it also serves as the progress callback for
    /// patch state changes.
    /// </summary>
    private void ShowPatch(PatchUpdateState state)
    {
        patchState = state;
        var view = PatchUpdateView.For(state);
        var identity = GamePatchIdentityView.For(state, realm.InstalledPatchIdentity, realm.RequiredPatchIdentity, realm.PatchReady);
        PatchText.Text = view.Status + " · " + identity.State;
        // A reported update issue replaces the view's guidance.
        PatchGuidance.Text = realm.UpdateIssue ?? view.Guidance;
        PatchIdentity.Text = $"Installed {identity.InstalledId} · Required {identity.RequiredId} · {identity.Guidance}";
        PatchButton.Content = view.Button;
        PatchButton.Visibility = realm.IsPortable ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs one action at a time; any exception it throws is shown instead of ending the launcher.
    /// </summary>
    private async Task Run(Func<Task> action, bool report = true)
    {
        // A click during another action returns silently, with no message.
        if (busy) return;
        busy = true;
        // The five action buttons are disabled for the duration of the action. The finally block
        // re-enables all five, whatever their state was before.
        PlayButton.IsEnabled = PatchButton.IsEnabled = StartServerButton.IsEnabled = ChooseClientButton.IsEnabled = SelfUpdateButton.IsEnabled = false;
        try
        {
            await action();
            // On success only the colour changes; the text is whatever the action last wrote.
            if (report) MessageText.Foreground = (Brush)FindResource("GoldBrush");
        }
        catch (Exception ex)
        {
            MessageText.Foreground = (Brush)FindResource("ErrorBrush");
            MessageText.Text = ex.Message;
        }
        finally
        {
            busy = false;
            PlayButton.IsEnabled = PatchButton.IsEnabled = StartServerButton.IsEnabled = ChooseClientButton.IsEnabled = SelfUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Refresh_Click adds nothing of its own: RefreshAsync already goes through Run, so a click
    /// during another action is skipped like any other.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void StartServer_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () => { MessageText.Text = "Starting the local server…"; await realm.StartServerAsync(); MessageText.Text = "The local server was started."; });
        // The refresh runs after Run has cleared busy; inside the action it would be skipped.
        await RefreshAsync();
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Progress<T> captures the UI context when it is created here, so reports raised by the
        // service update the text on the UI thread.
        var progress = new Progress<string>(text => MessageText.Text = text);
        var stateProgress = new Progress<PatchUpdateState>(ShowPatch);
        await Run(async () => { await realm.LaunchClientAsync(progress, stateProgress); MessageText.Text = "The game client was started."; });
        // In portable mode, the patch view is reset from PatchReady after every launch attempt,
        // including a failed one.
        if (realm.IsPortable) ShowPatch(realm.PatchReady ? PatchUpdateState.Current : PatchUpdateState.Unchecked);
        await RefreshAsync();
    }

    /// <summary>
    /// Follows the button the patch view shows: a check when the patch is verified, otherwise a
    /// full preparation, which installs an available patch.
    /// </summary>
    private async void Patch_Click(object sender, RoutedEventArgs e)
    {
        var progress = new Progress<string>(text => MessageText.Text = text);
        // The failure state is fixed from the state at the time of the click. For example,
        // Available maps to InstallFailed, and any other state maps to CheckFailed.
        var failed = patchState is PatchUpdateState.Available ? PatchUpdateState.InstallFailed : PatchUpdateState.CheckFailed;
        await Run(async () =>
        {
            try
            {
                if (patchState is PatchUpdateState.Current or PatchUpdateState.Installed)
                {
                    ShowPatch(PatchUpdateState.Checking);
                    ShowPatch((await realm.CheckClientUpdateAsync(progress)).State);
                }
                else if (patchState is PatchUpdateState.Available)
                {
                    ShowPatch(PatchUpdateState.Installing);
                    ShowPatch((await realm.UpdateClientAsync(progress)).State);
                }
                else ShowPatch((await realm.PrepareClientAsync(progress, new Progress<PatchUpdateState>(ShowPatch))).State);
            }
            catch
            {
                // The failure state is shown, and then the exception is rethrown so Run displays
                // its message.
                ShowPatch(failed);
                throw;
            }
        });
    }

    private async void ApplyGraphics_Click(object sender, RoutedEventArgs e)
    {
        // The first argument selects a revert: false here, true at 427. The experimental
        // confirmation is passed only when its box is checked.
        await Run(async () => MessageText.Text = await realm.ChangeRenderProfileAsync(false, ExperimentalConfirm.IsChecked == true));
        await RefreshAsync();
    }

    private async void RevertGraphics_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () => MessageText.Text = await realm.ChangeRenderProfileAsync(true));
        await RefreshAsync();
    }

    /// <summary>
    /// On confirm the window has saved the folder into launcher.settings.json, so the saved
    /// settings are read again and a new RealmService uses them.
    /// </summary>
    private async void ChooseClient_Click(object sender, RoutedEventArgs e)
    {
        var window = new ClientSelectionWindow(realm.ApplicationRoot, realm.ClientRoot) { Owner = this };
        // Cancelling the dialog leaves the current RealmService untouched.
        if (window.ShowDialog() != true) return;
        await Run(async () =>
        {
            // The dialog has already written the file, so the settings are read back from disk and
            // a new RealmService is built from them.
            var json = await File.ReadAllTextAsync(Path.Combine(realm.ApplicationRoot, "launcher.settings.json"));
            var settings = System.Text.Json.JsonSerializer.Deserialize<LauncherSettings>(json)
                ?? throw new InvalidOperationException("The launcher settings file is empty.");
            realm = new RealmService(settings, realm.ApplicationRoot);
            MessageText.Text = "Client folder saved: " + window.SelectedClientRoot;
        });
        await RefreshAsync();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        ApplyTheme(theme == LauncherTheme.Elyos ? LauncherTheme.Asmodian : LauncherTheme.Elyos);
        ThemeButton.Content = theme == LauncherTheme.Elyos ? "Asmodian theme" : "Elyos theme";
        // A failed save keeps the new theme for this session and only reports the problem.
        if (!themePreference.TrySave(theme)) MessageText.Text = "The theme could not be saved for the next start.";
    }

    /// <summary>
    /// UseShellExecute hands the address to the system's default handler; the returned process
    /// object, when there is one, is disposed at once.
    /// </summary>
    private async void Community_Click(object sender, RoutedEventArgs e) =>
        await Run(() => { Process.Start(new ProcessStartInfo(realm.CommunityUrl) { UseShellExecute = true })?.Dispose(); return Task.CompletedTask; });

    /// <summary>
    /// One button walks the update: check, then download and stage, then hand off to the worker;
    /// a handoff that the worker answered closes the launcher so the installer can run.
    /// </summary>
    private async void SelfUpdate_Click(object sender, RoutedEventArgs e)
    {
        var service = selfUpdate ??= new LauncherSelfUpdateService();
        var progress = new Progress<LauncherSelfUpdateStatus>(status => SelfUpdateText.Text = status.Message);
        await Run(async () =>
        {
            // Available leads to staging, and Staged leads to applying the staged update. A null
            // status or any other state, Failed included, starts a new check.
            selfUpdateStatus = selfUpdateStatus?.State switch
            {
                LauncherSelfUpdateState.Available => await service.StageAsync(progress),
                LauncherSelfUpdateState.Staged => await service.ApplyAsync(selfUpdateStatus.StagedUpdate!, progress),
                _ => await service.CheckAsync(progress),
            };
            // The label names the step the next click will run.
            SelfUpdateButton.Content = selfUpdateStatus.State switch
            {
                LauncherSelfUpdateState.Available => "Download update",
                LauncherSelfUpdateState.Staged => "Install and restart",
                _ => "Check for update",
            };
        });
        // The window closes only after Run has finished and the worker has answered, so the
        // worker's parent wait can complete.
        if (selfUpdateStatus?.State == LauncherSelfUpdateState.Restarting) Close();
    }
}
