/*
 * Lets the player pick a game client folder. On load it searches suggested locations, while Browse
 * and Check folder each search a single path; every search goes through
 * ClientInstallation.DiscoverAsync, and its results fill the Candidates list. Confirm passes the
 * chosen path to SaveSelectionAsync. On success it exposes the path as SelectedClientRoot and
 * closes with a true dialog result. The busy flag blocks overlapping searches and confirmation,
 * and the saving flag keeps the window from closing until the save finishes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace QuaviNo.Launcher;

public partial class ClientSelectionWindow : Window
{
    private readonly ClientInstallation installation = new();
    private readonly string applicationRoot;
    private readonly string settingsPath;
    private readonly string configuredRoot;
    private bool busy;
    /// <summary>
    /// True only while a save runs; the Closing handler and Close_Click refuse to close while it is
    /// set.
    /// </summary>
    private bool saving;

    public string? SelectedClientRoot { get; private set; }

    public ClientSelectionWindow(string appRoot, string clientRoot)
    {
        applicationRoot = appRoot;
        configuredRoot = clientRoot;
        settingsPath = Path.Combine(appRoot, "launcher.settings.json");
        InitializeComponent();
        // Fits the window to the work area: with a 600-pixel work area, Height becomes 600 and
        // MinHeight 480; with 400, both become 400.
        MaxHeight = SystemParameters.WorkArea.Height;
        Height = Math.Min(650, MaxHeight);
        MinHeight = Math.Min(480, Height);
        LocationBox.Text = clientRoot ?? "";
        Candidates.SelectionChanged += (_, _) => UpdateSelection();
        // Cancels every close attempt while saving is true, including Alt+F4 and the close that
        // setting DialogResult triggers.
        Closing += (_, args) => args.Cancel = saving;
        // The first search covers the locations suggested from the application root and the
        // configured client root.
        Loaded += async (_, _) => await SearchAsync(ClientInstallation.SuggestedLocations(applicationRoot, configuredRoot));
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose your Aion folder or a nearby folder",
            Multiselect = false
        };
        if (Directory.Exists(LocationBox.Text)) dialog.InitialDirectory = LocationBox.Text;
        if (dialog.ShowDialog(this) == true)
        {
            LocationBox.Text = dialog.FolderName;
            await SearchAsync([dialog.FolderName]);
        }
    }
    private async void Retry_Click(object sender, RoutedEventArgs e) => await SearchAsync([LocationBox.Text]);

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (busy || Candidates.SelectedItem is not ClientChoice selected) return;
        // Set before SetBusy so that SetBusy also disables Cancel and the close button.
        saving = true;
        SetBusy(true);
        SetStatus("Saving your selection", "Checking the game files once more before continuing.");
        try
        {
            await installation.SaveSelectionAsync(settingsPath, selected.FullPath);
            SelectedClientRoot = selected.FullPath;
            // Cleared before DialogResult is set, since the Closing handler would otherwise cancel
            // the close that this assignment triggers.
            saving = false;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            // Only these four exception types are reported here, and the window stays open for
            // another attempt.
            SetStatus("Couldn't save this folder", "Check that you can write to the launcher folder, then try again. " + ex.Message, error: true);
        }
        finally
        {
            // Cleared before SetBusy(false) so that Cancel and the close button come back enabled
            // after a failed save.
            saving = false;
            SetBusy(false);
        }
    }

    private async Task SearchAsync(IEnumerable<string> locations)
    {
        if (busy) return;
        SetBusy(true);
        // Clearing the list drops any selection, so Confirm cannot act on a stale result.
        Candidates.Items.Clear();
        EmptyState.Visibility = Visibility.Visible;
        EmptyTitle.Text = "Looking for your game";
        EmptyDetail.Text = "Checking nearby folders for a compatible installation.";
        ResultsCount.Text = "SEARCHING";
        SetStatus("Verifying game files", "This usually takes a moment.");
        try
        {
            // Progress<T> posts each report to the context it was created on, here the UI thread,
            // so the handler may update StatusDetail directly.
            var progress = new Progress<string>(text => { StatusDetail.Text = text; StatusDetail.ToolTip = text; });
            var found = await installation.DiscoverAsync(locations, progress);
            foreach (var candidate in found.Candidates) Candidates.Items.Add(new ClientChoice(candidate));
            EmptyState.Visibility = found.Candidates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ResultsCount.Text = found.Candidates.Count == 1 ? "1 FOUND" : $"{found.Candidates.Count} FOUND";
            // A single result is auto-selected, but Confirm stays disabled until SetBusy(false)
            // reruns UpdateSelection.
            if (found.Candidates.Count == 1) Candidates.SelectedIndex = 0;
            if (found.Candidates.Count == 0)
            {
                EmptyTitle.Text = "No compatible client found";
                EmptyDetail.Text = "Browse to your extracted game folder, then check again.";
                SetStatus("Try another folder", "Look for version.ini and bin32 in an original EU 2.7.0.2 installation. You can also choose a nearby parent or child folder.");
            }
            else if (found.Candidates.Count == 1)
                SetStatus("Your client is ready", "Original EU 2.7.0.2 verified. Confirm this installation to continue.", success: true);
            else SetStatus("Choose an installation", "More than one compatible client was found. Select the copy you'd like to play.", success: true);
        }
        catch (Exception ex)
        {
            EmptyTitle.Text = "This folder couldn't be checked";
            EmptyDetail.Text = "Choose another local folder or check its permissions.";
            ResultsCount.Text = "TRY AGAIN";
            SetStatus("Couldn't read this location", ex.Message, error: true);
        }
        finally { SetBusy(false); }
    }

    private void SetStatus(string title, string detail, bool success = false, bool error = false)
    {
        StatusTitle.Text = title;
        StatusDetail.Text = detail;
        StatusDetail.ToolTip = detail;
        // If both flags are passed, success wins over error; with neither, the gold brush is used.
        StatusDot.Fill = (Brush)FindResource(success ? "SuccessBrush" : error ? "ErrorBrush" : "GoldBrush");
    }

    private void SetBusy(bool value)
    {
        busy = value;
        LocationBox.IsEnabled = Candidates.IsEnabled = BrowseButton.IsEnabled = RetryButton.IsEnabled = !value;
        // Tied to saving rather than busy, so the player may cancel during a search but not during
        // a save.
        CancelButton.IsEnabled = CloseButton.IsEnabled = !saving;
        SearchProgress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Content = value ? "Checking…" : "Check folder";
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        ConfirmButton.IsEnabled = !busy && Candidates.SelectedItem is ClientChoice;
        SelectionHint.Text = Candidates.SelectedItem is ClientChoice c ? c.FolderName : "Select a verified installation to continue";
        SelectionHint.ToolTip = Candidates.SelectedItem is ClientChoice choice ? choice.FullPath : null;
    }

    private void Close_Click(object sender, RoutedEventArgs e) { if (!saving) Close(); }
    /// <summary>
    /// The window has no system chrome, so dragging the title bar moves it.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
}
