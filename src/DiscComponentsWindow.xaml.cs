/*
 * Shows and edits the two disc-tool folder settings. The constructor loads both paths from
 * AppSettingsService, and every text change re-runs DiscToolLocator.IsConfigured to refresh a
 * status line. The browse buttons only fill the text boxes. Nothing is written until Save checks
 * each non-empty path the same way and stores both, then closes the dialog by setting
 * DialogResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// Lets the user point to the official DVDStyler and tsMuxeR component folders that enable
/// DVD and Blu-ray creation.
/// </summary>
public partial class DiscComponentsWindow : Window
{
    public DiscComponentsWindow()
    {
        InitializeComponent();

        // Setting the box texts can raise Path_Changed early, but TextChanged does not fire when
        // the text is unchanged, so the explicit UpdateStatus call at the end is still needed.
        var settings = new AppSettingsService().Load();
        DvdDirectoryText.Text = settings.DvdToolsDirectory;
        BluRayDirectoryText.Text = settings.BluRayToolsDirectory;
        foreach (var statusText in new[] { DvdStatusText, BluRayStatusText, ErrorText })
            LocalizationService.MarkLiveText(statusText);
        LocalizationService.Current.Apply(this);
        UpdateStatus();
    }

    private void Path_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => UpdateStatus();

    private void UpdateStatus()
    {
        // TextChanged may fire while InitializeComponent is still creating controls, before both
        // status blocks are assigned; this guard skips that pass.
        if (DvdStatusText is null || BluRayStatusText is null)
            return;

        // The DVD folder must hold three named executables and the Blu-ray folder one; trimming
        // keeps stray spaces out of both the check and the status text.
        DvdStatusText.Text = DiscToolLocator.IsConfigured(DvdDirectoryText.Text.Trim(), "dvdauthor.exe", "spumux.exe", "mkisofs.exe")
            ? "Configured: " + DvdDirectoryText.Text.Trim()
            : "Not configured. DVD creation remains disabled.";

        BluRayStatusText.Text = DiscToolLocator.IsConfigured(BluRayDirectoryText.Text.Trim(), "tsMuxeR.exe")
            ? "Configured: " + BluRayDirectoryText.Text.Trim()
            : "Not configured. Blu-ray creation remains disabled.";
    }

    private void BrowseDvd_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose your DVDStyler bin folder"
        };

        if (dialog.ShowDialog(this) != true)
            return;

        // Accept the application folder as well: use its bin subfolder when one exists.
        DvdDirectoryText.Text = Directory.Exists(Path.Combine(dialog.FolderName, "bin"))
            ? Path.Combine(dialog.FolderName, "bin")
            : dialog.FolderName;
    }

    private void BrowseBluRay_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose your tsMuxeR folder"
        };

        if (dialog.ShowDialog(this) == true)
            BluRayDirectoryText.Text = dialog.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dvdDirectory = DvdDirectoryText.Text.Trim();
        var bluRayDirectory = BluRayDirectoryText.Text.Trim();
        // An empty field is accepted and keeps that feature off; only a non-empty path that fails
        // its check blocks saving, and the window stays open with the message.
        if ((dvdDirectory.Length > 0 && !DiscToolLocator.IsConfigured(dvdDirectory, "dvdauthor.exe", "spumux.exe", "mkisofs.exe"))
            || (bluRayDirectory.Length > 0 && !DiscToolLocator.IsConfigured(bluRayDirectory, "tsMuxeR.exe")))
        {
            ErrorText.Text = "Choose the complete official component folder, or leave its field empty to keep that feature disabled.";
            return;
        }

        try
        {
            // Loading the stored settings and changing just the two fields keeps every other saved
            // value; a load or save failure is shown in ErrorText and the dialog does not close.
            var settingsService = new AppSettingsService();
            var settings = settingsService.Load();
            settings.DvdToolsDirectory = dvdDirectory;
            settings.BluRayToolsDirectory = bluRayDirectory;
            settingsService.Save(settings);
            DialogResult = true;
        }
        catch (Exception exception)
        {
            ErrorText.Text = exception.Message;
        }
    }

    private void OfficialLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        var uri = e.Uri.AbsoluteUri;
        // Only these two exact addresses are opened with the shell's default handler; Handled is
        // set for every link, so any other URI is ignored.
        if (uri is "https://www.dvdstyler.org/en/downloads"
            or "https://github.com/justdan96/tsMuxer/releases")
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        e.Handled = true;
    }
}
