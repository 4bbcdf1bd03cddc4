/*
 * Shows the installed yt-dlp version beside the latest release and installs the newer one when the
 * user asks. When the window is given a release it displays that result; otherwise it runs a check
 * once it has loaded. The check and the install both disable the buttons, write their status
 * through the localized T helper, and turn Check back on in finally. One cancellation source is
 * shared by both operations and is cancelled when the window closes, so a pending check or
 * download stops and its OperationCanceledException is ignored.
 */
using System.ComponentModel;
using System.Windows;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>Shows the installed and latest yt-dlp and installs the update the user confirms.</summary>
public partial class YtDlpUpdateWindow : Window
{
    private readonly YtDlpUpdateService _service = new();
    /// <summary>
    /// Cancelled only in Window_Closing and never replaced, so it covers every check and install
    /// this window starts.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Holds the release last passed to Show; Install_Click does nothing while it is still null,
    /// which is the case until the first check finishes.
    /// </summary>
    private YtDlpRelease? _release;

    public YtDlpUpdateWindow(YtDlpRelease? release = null)
    {
        InitializeComponent();
        foreach (var text in new[] { InstalledVersionText, LatestVersionText, StatusText })
            LocalizationService.MarkLiveText(text);
        LocalizationService.Current.Apply(this);
        // The check waits for Loaded, so the window and its status text are already on screen
        // while the network call runs.
        Loaded += async (_, _) =>
        {
            if (release is null) await CheckAsync();
            else Show(release);
        };
    }

    /// <summary>True once an update was installed.</summary>
    public bool Updated { get; private set; }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);

    private async Task CheckAsync()
    {
        // Check is turned back on in finally, but Install is turned on only by Show when an update
        // exists, so a failed check leaves Install off.
        CheckButton.IsEnabled = InstallButton.IsEnabled = false;
        StatusText.Text = T("Checking for updates…");
        try
        {
            Show(await _service.CheckForUpdateAsync(_cancellation.Token));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            StatusText.Text = T("The update check failed: {0}", exception.Message);
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private void Show(YtDlpRelease release)
    {
        _release = release;
        string installed;
        // Any exception from reading the installed version shows "not installed" instead of
        // failing the dialog.
        try { installed = _service.GetResolver().Version; }
        catch (Exception) { installed = T("not installed"); }
        InstalledVersionText.Text = T("Installed: {0}", installed);
        LatestVersionText.Text = T("Latest: {0}", release.LatestVersion);
        // The same flag drives both the message and whether Install can be pressed.
        StatusText.Text = release.IsUpdateAvailable ? T("An update is available.") : T("yt-dlp is up to date.");
        InstallButton.IsEnabled = release.IsUpdateAvailable;
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_release is null) return;
        // After a successful install Install stays off, because the installed version now matches
        // the latest; after a failure it is turned back on so the user can retry.
        CheckButton.IsEnabled = InstallButton.IsEnabled = false;
        StatusText.Text = T("Installing yt-dlp {0}…", _release.LatestVersion);
        try
        {
            // Progress<T> posts each report to the context it was created on, here the UI thread,
            // so the handler can set the progress bar directly.
            await _service.InstallAsync(_release, new Progress<double>(percent => Progress.Value = percent), _cancellation.Token);
            // Updated is set only after InstallAsync completes without an exception.
            Updated = true;
            StatusText.Text = T("yt-dlp {0} is installed.", _release.LatestVersion);
            InstalledVersionText.Text = T("Installed: {0}", _release.LatestVersion);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            StatusText.Text = T("The update could not be installed: {0}", exception.Message);
            InstallButton.IsEnabled = true;
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e) => _cancellation.Cancel();
}
