/*
 * Shows the titles a DVD will contain, gathers authoring options from the dialog's controls and
 * runs the job: each media item is prepared by the source preparation service in turn, then the
 * whole list goes to the authoring service. Both services' progress events are marshalled onto the
 * UI thread with Dispatcher.Invoke before any control is touched. The _running and _completed
 * flags are shared by the click handlers, SetEditing and RefreshDiscComponents to decide which
 * controls are live. After a successful run, Start stays disabled and Cancel turns into Close,
 * which ends the dialog with a true result.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FreeVideoConverter;

public partial class DiscAuthoringDialog : Window
{
    private readonly IReadOnlyList<MediaItem> _items;
    private readonly DiscAuthoringService _service = new(new FfmpegLocator(), new DiscToolLocator());
    private readonly OnlineSourcePreparationService _sourcePreparationService = new(new FfmpegLocator());
    private CancellationTokenSource? _cancellation;
    private DiscAuthoringResult? _result;
    private bool _running;
    private bool _completed;

    public DiscAuthoringResult? Result => _result;

    public void ApplyLocalization()
    {
        LocalizationService.Current.Apply(this);
        DiscTitleText.Text = T("My Video DVD");
        TitleColumn.Header = T("Title");
        DurationColumn.Header = T("Duration");
    }

    public DiscAuthoringDialog(IReadOnlyList<MediaItem> items, string outputDirectory)
    {
        _items = items;
        InitializeComponent();
        // Flattens items into one row per segment, or one row per item without segments, numbering
        // rows across the whole flattened list. For example, an item of 10:00 with TrimStart 1:00
        // and no TrimEnd and no segments gives 10:00 - 1:00 = 9:00, shown as "09:00".
        TitleList.ItemsSource = items
            .SelectMany(item => item.Segments.Count > 0
                ? item.Segments.Select(segment => (Name: string.IsNullOrWhiteSpace(segment.Name) ? item.Title : segment.Name,
                    segment.Duration))
                : new[] { (Name: item.Title,
                    Duration: (item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero)) })
            .Select((item, index) => new { Number = index + 1, Title = item.Name, Duration = FormatDuration(item.Duration) })
            .ToArray();
        DiscTitleText.Text = T("My Video DVD");
        OutputFolderText.Text = string.IsNullOrWhiteSpace(outputDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            : outputDirectory;
        // Index 1 is chosen when the current region is in UsesPalByDefault's list, otherwise index
        // 0.
        StandardCombo.SelectedIndex = UsesPalByDefault() ? 1 : 0;
        AspectCombo.SelectedIndex = 0;
        CapacityCombo.SelectedIndex = 0;
        QualityCombo.SelectedIndex = 0;
        ThemeCombo.SelectedIndex = 0;

        // Dispatcher.Invoke blocks the reporting thread until the controls are updated.
        _service.ProgressChanged += (_, value) => Dispatcher.Invoke(() =>
        {
            Progress.Value = value.Percent;
            StatusText.Text = value.Phase;
            DetailText.Text = value.Detail;
        });
        _sourcePreparationService.ProgressChanged += (_, value) => Dispatcher.Invoke(() =>
        {
            Progress.Value = value.Percent;
            // Preparation messages are translated here, while authoring phase text is shown
            // exactly as the service supplies it.
            StatusText.Text = T(value.Message);
            DetailText.Text = value.Item.FileName;
        });
        ApplyLocalization();
        LocalizationService.MarkLiveText(DiscComponentsStatusText);
        RefreshDiscComponents();
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Ignores repeated clicks while a run is in progress.
        if (_running)
        {
            return;
        }
        // Checked again on each click because the components window can change the configuration.
        // When the tools are missing, the status text and Start button are refreshed instead of
        // starting a run.
        var locator = new DiscToolLocator();
        if (!locator.IsDvdConfigured)
        {
            RefreshDiscComponents();
            return;
        }

        bool reopenAfterDiagnostics = false;
        try
        {
            // GetFullPath throws on empty or invalid text. That lands in the general catch as a
            // warning box before _running is set.
            var outputDirectory = Path.GetFullPath(OutputFolderText.Text.Trim());
            // Widescreen is true for any aspect tag other than "Classic", including when nothing
            // is selected.
            var options = new DiscAuthoringOptions
            {
                DiscTitle = DiscTitleText.Text.Trim(),
                OutputDirectory = outputDirectory,
                Standard = SelectedTag<DiscStandard>(StandardCombo),
                Capacity = SelectedTag<DiscCapacity>(CapacityCombo),
                Quality = SelectedTag<DiscQuality>(QualityCombo),
                MenuTheme = SelectedTag<DiscMenuTheme>(ThemeCombo),
                Widescreen = (AspectCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() != "Classic",
                CreateFolder = FolderCheck.IsChecked == true,
                CreateIso = IsoCheck.IsChecked == true
            };

            _running = true;
            _cancellation = new CancellationTokenSource();
            SetEditing(false);
            Progress.Value = 0;
            StatusText.Text = T("Preparing DVD project");
            DetailText.Text = T("Validating media and authoring components");

            // Items are prepared one after another with the same token, so a cancel stops
            // preparation before authoring ever starts.
            foreach (var item in _items)
            {
                await _sourcePreparationService.PrepareAsync(item, _cancellation.Token);
            }

            var result = await _service.AuthorAsync(_items, options, _cancellation.Token);
            _result = result;
            OpenFolderButton.IsEnabled = result.DvdFolder is not null;
            OpenIsoButton.IsEnabled = result.IsoPath is not null;
            // Burning needs both an ISO result and isoburn.exe present in the system folder.
            BurnIsoButton.IsEnabled = result.IsoPath is not null &&
                                      File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "isoburn.exe"));
            StatusText.Text = T("DVD creation completed");
            DetailText.Text = result.IsoPath ?? result.DvdFolder ?? outputDirectory;
            _completed = true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = T("DVD creation cancelled");
            DetailText.Text = T("Temporary files were cleaned up.");
            Progress.Value = 0;
        }
        catch (OnlineDownloadException exception)
        {
            StatusText.Text = T("Online input download failed");
            DetailText.Text = exception.Message;
            if (!App.IsDiagnosticMode)
            {
                var dialog = new OnlineImportFailureDialog(exception.Message, exception.DiagnosticLog)
                {
                    Owner = this
                };
                // A true result from the failure dialog schedules a fresh run once the finally
                // block has reset the state.
                reopenAfterDiagnostics = dialog.ShowDialog() == true;
            }
        }
        catch (Exception exception)
        {
            StatusText.Text = T("DVD creation failed");
            DetailText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, T("Create DVD-Video"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _running = false;
            _cancellation?.Dispose();
            _cancellation = null;
            SetEditing(true);
            // SetEditing(true) has just re-enabled Start, so a completed run must disable it
            // again.
            if (_completed)
            {
                StartButton.IsEnabled = false;
                CancelButton.Content = T("Close");
            }
        }
        if (reopenAfterDiagnostics)
        {
            // Starts a new run through the same handler; the current call has nothing left to
            // await.
            Start_Click(sender, e);
        }
    }

    private void SetEditing(bool enabled)
    {
        DiscTitleText.IsEnabled = enabled;
        StandardCombo.IsEnabled = enabled;
        AspectCombo.IsEnabled = enabled;
        CapacityCombo.IsEnabled = enabled;
        QualityCombo.IsEnabled = enabled;
        ThemeCombo.IsEnabled = enabled;
        FolderCheck.IsEnabled = enabled;
        IsoCheck.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        // Start is enabled only when editing is allowed and the DVD tools are configured at that
        // moment.
        StartButton.IsEnabled = enabled && new DiscToolLocator().IsDvdConfigured;
        ConfigureComponentsButton.IsEnabled = enabled;
        CancelButton.Content = enabled ? T("Cancel") : T("Cancel DVD creation");
    }

    private void RefreshDiscComponents()
    {
        var locator = new DiscToolLocator();
        DiscComponentsStatusText.Text = locator.IsDvdConfigured
            ? "Optional DVD tools: " + locator.ToolDirectory
            : "Optional DVD tools are not configured. Install the official components separately to enable creation.";
        // Start stays off during a run and after a successful one, even when the tools are
        // configured.
        StartButton.IsEnabled = !_running && !_completed && locator.IsDvdConfigured;
    }

    private void ConfigureComponents_Click(object sender, RoutedEventArgs e)
    {
        // Shown modally, so the refresh below sees any change made in the components window.
        new DiscComponentsWindow { Owner = this }.ShowDialog();
        RefreshDiscComponents();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = T("Choose output folder"),
            InitialDirectory = Directory.Exists(OutputFolderText.Text)
                ? OutputFolderText.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Only the text box changes; the path is read and resolved when Start is clicked.
            OutputFolderText.Text = dialog.FolderName;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            // Both the token and the service's own CancelActive are triggered, and the dialog
            // stays open until the run unwinds.
            _cancellation?.Cancel();
            _service.CancelActive();
            return;
        }
        if (_completed)
        {
            // Setting DialogResult closes the dialog with true, so the caller can read Result.
            DialogResult = true;
        }
        else
        {
            Close();
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_running)
        {
            return;
        }
        // A close request during a run is refused and turned into a cancel; the user can close the
        // dialog once the run has stopped.
        e.Cancel = true;
        _cancellation?.Cancel();
        _service.CancelActive();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenPath(_result?.DvdFolder);

    private void OpenIso_Click(object sender, RoutedEventArgs e)
    {
        var iso = _result?.IsoPath;
        // Opens the folder that contains the ISO rather than the ISO file itself.
        OpenPath(iso is null ? null : Path.GetDirectoryName(iso));
    }

    private void BurnIso_Click(object sender, RoutedEventArgs e)
    {
        // The ISO is checked again because the file may have been moved or deleted since the run
        // finished.
        if (_result?.IsoPath is not { } iso || !File.Exists(iso))
        {
            return;
        }
        var isoBurn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "isoburn.exe");
        if (File.Exists(isoBurn))
        {
            // The ISO path goes in ArgumentList, so a path containing spaces stays a single
            // argument.
            Process.Start(new ProcessStartInfo(isoBurn) { UseShellExecute = true, ArgumentList = { iso } });
        }
    }

    private static void OpenPath(string? path)
    {
        // Does nothing for a null, blank or missing path, so the open buttons can pass results
        // straight through.
        if (!string.IsNullOrWhiteSpace(path) && (Directory.Exists(path) || File.Exists(path)))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// A missing tag, or one that does not parse as TEnum, yields default(TEnum), the enum's zero
    /// value.
    /// </summary>
    private static TEnum SelectedTag<TEnum>(ComboBox combo) where TEnum : struct
        => Enum.TryParse<TEnum>((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var value) ? value : default;

    /// <summary>
    /// Uses hours only at one hour or more: 1:05:30 gives "1:05:30", and 9 minutes gives "09:00".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
        => value.ToString(value.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    private static bool UsesPalByDefault()
    {
        try
        {
            // The region is matched on its two-letter ISO code.
            return new[] { "GB", "DE", "FR", "ES", "PT", "IT", "NL", "BE", "RU", "CN", "IN", "ID", "AU", "NZ" }
                .Contains(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
        }
        catch
        {
            // Any failure to read the current region falls back to index 0 in the standard list.
            return false;
        }
    }

    /// <summary>
    /// Every piece of user-facing text in the dialog passes through this lookup, including the
    /// button captions set in SetEditing.
    /// </summary>
    private static string T(string english, params object[] arguments)
        => LocalizationService.Current.Text(english, arguments);
}
