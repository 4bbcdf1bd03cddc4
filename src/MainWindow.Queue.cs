using System.IO;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private readonly MediaProbeService _probeService;
    private readonly ConversionService _conversionService;
    private CancellationTokenSource? _conversionCancellation;
    private bool _isConverting;
    private bool _isClosing;
    private bool _proRefreshing;

    private List<MediaItem> IncludedItems => _mediaItems.Where(item => item.IsIncluded).ToList();

    private void InitializeProWorkspace()
    {
        FillOutputTargets();
        RestoreSavedControls();
        InitializePresetPanel();
    }

    private void FillOutputTargets()
    {
        _outputTargets.Clear();
        foreach (var preset in PresetCatalog.All)
        {
            var requirement = preset.SupportsVideo ? OutputMediaRequirement.Video : OutputMediaRequirement.Audio;
            _outputTargets.Add(new OutputTargetViewModel
            {
                Definition = new OutputTargetDefinition(preset.Id, preset.Name, preset.SupportsVideo ? "video" : "audio", preset.SupportsVideo ? "#4B5BD6" : "#2E9E6B",
                    T(preset.SupportsVideo ? "Video" : "Audio"), requirement),
                Label = preset.DisplayName
            });
        }
    }

    private async Task AddPathsAsync(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (path.EndsWith(ProjectService.Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                await OpenProjectFileAsync(path);
            else if (Directory.Exists(path))
                files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase));
            else
                files.Add(path);
        }
        var added = 0;
        var failed = new List<string>();
        foreach (var file in files.Select(Path.GetFullPath))
        {
            if (!_knownPaths.Add(file)) continue;
            try
            {
                var item = await _probeService.ProbeMetadataOnlyAsync(file, _lifetime.Token);
                item.JobOptions = _proPreferences.DefaultJobOptions;
                _mediaItems.Add(item);
                added++;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                _knownPaths.Remove(file);
                failed.Add(Path.GetFileName(file));
            }
        }
        UpdateQueueState();
        if (added > 0) OverallStatusText.Text = T("{0} file(s) added", added);
        if (failed.Count > 0) DetailStatusText.Text = T("{0} file(s) could not be read as media: {1}", failed.Count, string.Join(", ", failed.Take(5)));
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = T("Add files"), Filter = $"{T("All files")}|*.*|{T("Project files")}|*{ProjectService.Extension}" };
        if (dialog.ShowDialog(this) == true) await AddPathsAsync(dialog.FileNames);
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await AddPathsAsync(paths);
    }

    private void QueueItemIncluded_Changed(object sender, RoutedEventArgs e) => UpdateQueueState();

    private void QueueList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateQueueState();

    /// <summary>Translates the buttons of a queue row, which live in a template outside the window's logical tree.</summary>
    private void LocalizeOnLoad(object sender, RoutedEventArgs e) => LocalizationService.Current.Apply((DependencyObject)sender);

    private void UpdateQueueState()
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset) return;
        var included = IncludedItems;
        EmptyQueueText.Visibility = _mediaItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        QueueCountText.Text = T("{0} file(s) in the queue, {1} included", _mediaItems.Count, included.Count);
        ConvertButton.IsEnabled = _isConverting || included.Count > 0 && File.Exists(_locator.FfmpegPath);
        CreateDvdButton.IsEnabled = CreateBluRayButton.IsEnabled = !_isConverting && DiscItems.Count > 0;
        foreach (var target in _outputTargets)
        {
            var targetPreset = PresetCatalog.All.First(candidate => candidate.Id == target.Definition.Id);
            // Online items that are not downloaded yet have no streams to judge.
            target.IsEnabled = !_isConverting && included.Where(item => item.HasVideo || item.HasAudio).All(item => ProItemCompatible(item, targetPreset));
        }
        var settings = CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), JoinCheck.IsChecked == true);
        CompressionTitleText.Text = T("Compress {0} included file(s)", included.Count);
        var first = included.FirstOrDefault();
        CompressionQualityText.Text = _rateMode switch
        {
            EncodingRateMode.AverageBitrate => T("Video at {0} kbps on average.", _videoBitrateKbps),
            EncodingRateMode.TargetSize when first is not null => T("About {0} kbps of video to reach {1} MB for {2}.", ProVideoBitrate(first, settings, ProTotalAudioBitrate(first, settings, ProEffectivePreset(settings))), _targetSizeMb, first.Title),
            EncodingRateMode.TargetSize => T("Each file is sized to about {0} MB.", _targetSizeMb),
            _ => T("Constant quality {0}: the size follows the content.", settings.Quality)
        };
        ProVariableQualityText.Text = T("Variable audio quality: {0}/10", _proEncodingOptions.AudioQuality);
        RefreshProRows();
        var shown = QueueList.SelectedItem as MediaItem ?? first;
        CompressionEstimateText.Text = shown is null ? T("Add files to see an estimate.") : T("{0}: {1}", shown.Title, shown.EstimateText);
        CurrentOutputText.Text = shown is null ? T("Output: {0}", preset.DisplayName) : T("Output: {0} · {1}", shown.FormatText, shown.SizeText);
    }

    private ConversionPreset ProEffectivePreset(ConversionSettings settings) => FfmpegCommandBuilder.EffectivePreset(settings, _hardware);

    private string ProOutputDimensions(MediaItem item, ConversionSettings settings) =>
        FfmpegCommandBuilder.OutputDimensions(item, settings) is { } size ? $"{size.Width}×{size.Height}" : T("Audio only");

    private static int ProVideoBitrate(MediaItem item, ConversionSettings settings, int totalAudioKbps) =>
        FfmpegCommandBuilder.VideoBitrateKbps(item, settings, totalAudioKbps);

    private static int ProAudioBitrate(MediaItem item, ConversionSettings settings, ConversionPreset preset) =>
        FfmpegCommandBuilder.AudioBitrateKbps(item, settings, preset);

    private static int ProTotalAudioBitrate(MediaItem item, ConversionSettings settings, ConversionPreset preset) =>
        FfmpegCommandBuilder.TotalAudioBitrateKbps(item, settings, preset);

    private void OutputTarget_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not OutputTargetViewModel target) return;
        switch (target.Definition.Id)
        {
            case "DVD":
                CreateDvd();
                break;
            case "Blu-ray":
                _ = CreateBluRayAsync();
                break;
            default:
                PresetCombo.SelectedItem = PresetCatalog.All.First(preset => preset.Id == target.Definition.Id);
                break;
        }
    }

    private void Tracks_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MediaItem item) return;
        var settings = ProSettingsFor(item);
        var dialog = new TrackSelectionDialog(item, singleAudioTrack: !settings.PreserveAllTracks || !settings.Preset.CanContainMultipleAudioTracks) { Owner = this };
        if (dialog.ShowDialog() == true) UpdateQueueState();
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (_isConverting)
        {
            _conversionCancellation?.Cancel();
            return;
        }
        var items = IncludedItems;
        if (items.Count == 0 || PresetCombo.SelectedItem is not ConversionPreset preset) return;
        var join = JoinCheck.IsChecked == true && items.Count > 1;
        var token = BeginBusy();
        var written = new List<string>();
        var retry = false;
        try
        {
            // Online sources are downloaded first, so a failed download stops before any output is written.
            foreach (var item in items) await _onlineSourcePreparationService.PrepareAsync(item, token);
            OverallStatusText.Text = T("Converting…");
            if (join)
                written.Add(await _conversionService.JoinAsync(items, CreateCurrentSettings(preset, OutputFolderText.Text.Trim(), true), token));
            else
                foreach (var item in items) written.Add(await _conversionService.ConvertAsync(item, ProSettingsFor(item), token));
            OverallStatusText.Text = T("Conversion completed");
            DetailStatusText.Text = T("{0} file(s) written. Last: {1}", written.Count, written[^1]);
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Conversion cancelled");
            DetailStatusText.Text = T("{0} file(s) written before cancelling.", written.Count);
        }
        catch (OnlineDownloadException exception)
        {
            OverallStatusText.Text = T("Online input download failed");
            DetailStatusText.Text = exception.Message;
            retry = ShowOnlineFailure(exception);
        }
        catch (Exception exception)
        {
            OverallStatusText.Text = T("Conversion failed");
            DetailStatusText.Text = exception.Message;
        }
        finally
        {
            EndBusy();
        }
        if (retry) Convert_Click(sender, e);
    }

    /// <summary>Conversion and Blu-ray authoring share the Convert button as their Cancel button.</summary>
    private CancellationToken BeginBusy()
    {
        _isConverting = true;
        _conversionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _conversionService.Hardware = _hardware;
        ConvertButton.Content = T("Cancel");
        UpdateQueueState();
        return _conversionCancellation.Token;
    }

    private void EndBusy()
    {
        _isConverting = false;
        _conversionCancellation?.Dispose();
        _conversionCancellation = null;
        ConvertButton.Content = T("Convert");
        OverallProgress.Value = 0;
        UpdateQueueState();
    }

    private void ConversionService_ProgressChanged(object? sender, ConversionProgress progress) => Dispatcher.BeginInvoke(() =>
    {
        OverallProgress.Value = progress.Percent;
        if (progress.Item is not null) DetailStatusText.Text = T("Converting {0}: {1:0}%", progress.Item.Title, progress.Percent);
    });
}
