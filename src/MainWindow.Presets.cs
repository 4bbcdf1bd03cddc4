using System.IO;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private static readonly ProDeviceRecommendation[] DeviceRecommendations =
    [
        new("iPhone / iPad", "mp4-h264", "MP4 (H.264)"),
        new("Android", "mp4-h264", "MP4 (H.264)"),
        new("4K TV", "mp4-hevc", "MP4 (HEVC)"),
        new("Web", "webm-vp9", "WebM (VP9)"),
        new("MP3 player", "mp3", "MP3 audio")
    ];
    private readonly CustomPresetService _customPresetService = new();
    private List<CustomPresetProfile> _customPresets = [];

    private void InitializeProPreferences() =>
        DefaultPresetText.Text = _proPreferences.DefaultJobOptions is { } options
            ? T("New files get the preset \"{0}\".", options.Profile.Name)
            : T("New files get the current settings.");

    private void InitializePresetPanel()
    {
        DeviceCombo.ItemsSource = DeviceRecommendations;
        try
        {
            _customPresets = _customPresetService.Load();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            CustomPresetStatusText.Text = exception.Message;
        }
        RefreshCustomPresetList();
    }

    private void RefreshCustomPresetList() =>
        CustomPresetList.ItemsSource = CustomPresetService.Filter(_customPresets, CustomPresetSearchText.Text, CustomPresetFavoritesCheck.IsChecked == true);

    private void CustomPresetFilter_Changed(object sender, RoutedEventArgs e) => RefreshCustomPresetList();

    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceCombo.SelectedItem is ProDeviceRecommendation device)
            PresetCombo.SelectedItem = PresetCatalog.All.FirstOrDefault(preset => preset.Id == device.PresetId) ?? PresetCombo.SelectedItem;
    }

    /// <summary>Saves the library; a profile the service refuses is taken back out and the reason shown.</summary>
    private bool SaveCustomPresets(Action undo)
    {
        try
        {
            _customPresetService.Save(_customPresets);
            _customPresets = [.. CustomPresetService.Filter(_customPresets, null, false)];
            RefreshCustomPresetList();
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            undo();
            CustomPresetStatusText.Text = exception.Message;
            return false;
        }
    }

    private void SaveCustomPreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset) return;
        var profile = CustomPresetProfile.FromSettings(CustomPresetNameText.Text.Trim(), CreateCurrentSettings(preset, string.Empty, false));
        _customPresets.Add(profile);
        if (SaveCustomPresets(() => _customPresets.Remove(profile)))
        {
            CustomPresetNameText.Clear();
            CustomPresetStatusText.Text = T("Preset \"{0}\" saved.", profile.Name);
        }
    }

    private void FavoriteCustomPreset_Click(object sender, RoutedEventArgs e)
    {
        if (CustomPresetList.SelectedItem is not CustomPresetProfile profile) return;
        profile.IsFavorite = !profile.IsFavorite;
        profile.ModifiedUtc = DateTimeOffset.UtcNow;
        SaveCustomPresets(() => profile.IsFavorite = !profile.IsFavorite);
    }

    private void ApplyCustomPreset_Click(object sender, RoutedEventArgs e)
    {
        if (CustomPresetList.SelectedItem is not CustomPresetProfile profile)
        {
            CustomPresetStatusText.Text = T("Choose a preset first.");
            return;
        }
        var options = new MediaJobOptions(profile, OutputFolderText.Text.Trim());
        if (_mediaItems.Count == 0)
        {
            // With nothing loaded the preset becomes what the next files get.
            _proPreferences.DefaultJobOptions = options;
            ProPreferencesService.Current.Save(_proPreferences);
            InitializeProPreferences();
            CustomPresetStatusText.Text = DefaultPresetText.Text;
            return;
        }
        var selected = QueueList.SelectedItems.OfType<MediaItem>().ToList();
        if (selected.Count == 0)
        {
            CustomPresetStatusText.Text = T("Select the queue items that should use this preset.");
            return;
        }
        foreach (var item in selected) item.JobOptions = options;
        CustomPresetStatusText.Text = T("Preset \"{0}\" applied to {1} item(s).", profile.Name, selected.Count);
        UpdateQueueState();
    }

    private void ImportCustomPreset_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = T("Import preset"), Filter = $"{T("Preset files")}|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var profile = _customPresetService.Import(dialog.FileName);
            _customPresets.Add(profile);
            if (SaveCustomPresets(() => _customPresets.Remove(profile)))
                CustomPresetStatusText.Text = T("Preset \"{0}\" imported.", profile.Name);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            CustomPresetStatusText.Text = exception.Message;
        }
    }

    private void ExportCustomPreset_Click(object sender, RoutedEventArgs e)
    {
        if (CustomPresetList.SelectedItem is not CustomPresetProfile profile)
        {
            CustomPresetStatusText.Text = T("Choose a preset first.");
            return;
        }
        var dialog = new SaveFileDialog { Title = T("Export preset"), Filter = $"{T("Preset files")}|*.json", FileName = profile.Name + ".json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            CustomPresetService.Export(dialog.FileName, profile);
            CustomPresetStatusText.Text = T("Preset \"{0}\" exported.", profile.Name);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            CustomPresetStatusText.Text = exception.Message;
        }
    }
}
