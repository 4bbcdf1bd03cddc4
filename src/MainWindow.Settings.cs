using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private AppSettings _appSettings;
    private EncodingRateMode _rateMode;
    private bool _twoPass;
    private JoinStrategy _joinStrategy;

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);

    /// <summary>Items may carry their canonical value in Tag while their content is translated.</summary>
    private static string ComboValue(ComboBox combo) =>
        combo.SelectedItem is ComboBoxItem item ? (item.Tag ?? item.Content)?.ToString() ?? string.Empty : string.Empty;

    private static void SelectComboByContent(ComboBox combo, string? value, int fallbackIndex)
    {
        var match = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (item.Tag ?? item.Content)?.ToString() == value);
        combo.SelectedIndex = match is null ? fallbackIndex : combo.Items.IndexOf(match);
    }

    private void RestoreSavedControls()
    {
        SelectComboByContent(RateModeCombo, _rateMode.ToString(), 0);
        SelectComboByContent(JoinStrategyCombo, _joinStrategy.ToString(), 0);
        VideoBitrateText.Text = _videoBitrateKbps.ToString(CultureInfo.InvariantCulture);
        TargetSizeText.Text = _targetSizeMb.ToString(CultureInfo.InvariantCulture);
        TwoPassCheck.IsChecked = _twoPass;
        // The audio controls rebuild the options as each is set, so the restored values are read first.
        var options = _proEncodingOptions;
        SelectComboByContent(AudioModeCombo, options.AudioBitrateType, 0);
        AudioQualitySlider.Value = options.AudioQuality;
        SelectComboByContent(AudioChannelsCombo, options.AudioChannels?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, 0);
        ThemeService.Current.SetTheme(_appSettings.DarkTheme);
        ThemeService.Current.Apply(Resources);
    }

    private ConversionSettings CreateCurrentSettings(ConversionPreset preset, string outputDirectory, bool joinFiles) => new()
    {
        Preset = preset,
        OutputDirectory = outputDirectory,
        Resolution = ComboValue(ResolutionCombo),
        FrameRate = ComboValue(FrameRateCombo),
        Quality = (int)QualitySlider.Value,
        AudioBitrate = int.TryParse(ComboValue(AudioBitrateCombo).Split(' ')[0], out var audioBitrate) ? audioBitrate : 192,
        UseHardwareAcceleration = HardwareCheck.IsChecked == true,
        PreserveMetadata = MetadataCheck.IsChecked == true,
        PreserveAllTracks = TracksCheck.IsChecked == true,
        HdrHandling = Enum.TryParse<HdrHandling>(ComboValue(HdrCombo), out var hdr) ? hdr : HdrHandling.Preserve,
        RateMode = _rateMode,
        VideoBitrateKbps = _videoBitrateKbps,
        TargetSizeMb = _targetSizeMb,
        TwoPass = _twoPass,
        JoinFiles = joinFiles,
        JoinStrategy = _joinStrategy,
        EncodingOptions = _proEncodingOptions
    };

    private void SaveSettings()
    {
        // Read through the same control mapping that conversions use.
        var current = CreateCurrentSettings(PresetCombo.SelectedItem as ConversionPreset ?? PresetCatalog.All[0], OutputFolderText.Text.Trim(), false);
        _appSettings.LastPresetId = current.Preset.Id;
        (_appSettings.OutputDirectory, _appSettings.Resolution, _appSettings.FrameRate) = (current.OutputDirectory, current.Resolution, current.FrameRate);
        (_appSettings.AudioBitrate, _appSettings.Quality, _appSettings.UseHardwareAcceleration) = (current.AudioBitrate, current.Quality, current.UseHardwareAcceleration);
        (_appSettings.PreserveMetadata, _appSettings.PreserveAllTracks, _appSettings.HdrHandling) = (current.PreserveMetadata, current.PreserveAllTracks, current.HdrHandling.ToString());
        (_appSettings.RateMode, _appSettings.JoinStrategy, _appSettings.TwoPass) = (current.RateMode.ToString(), current.JoinStrategy.ToString(), current.TwoPass);
        (_appSettings.VideoBitrateKbps, _appSettings.TargetSizeMb, _appSettings.EncodingOptions) = (current.VideoBitrateKbps, current.TargetSizeMb, current.EncodingOptions);
        _appSettings.Language = LocalizationService.Current.LanguageCode;
        _appSettings.DarkTheme = ThemeService.Current.IsDark;
        // The components window saves the disc tool folders on its own; keep what it wrote.
        var saved = _settingsService.Load();
        (_appSettings.DvdToolsDirectory, _appSettings.BluRayToolsDirectory) = (saved.DvdToolsDirectory, saved.BluRayToolsDirectory);
        try { _settingsService.Save(_appSettings); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DetailStatusText.Text = T("Settings could not be saved: {0}", exception.Message);
        }
    }

    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        SaveSettings();
        UpdateFormatPage();
        UpdateQueueState();
    }

    private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (QualityValueText is null) return;
        QualityValueText.Text = T("Quality: {0} (lower is better)", (int)QualitySlider.Value);
        Setting_Changed(sender, e);
    }

    private void HardwareCheck_Click(object sender, RoutedEventArgs e)
    {
        // Re-applies the choice to what was detected at start; detection is not run again.
        _hardware = ApplyProAccelerationPreferences(_proDetectedHardware);
        HardwareSummaryText.Text = _hardware.Summary;
        Setting_Changed(sender, e);
    }

    private HardwareCapabilities ApplyProAccelerationPreferences(HardwareCapabilities detected)
    {
        _proDetectedHardware = detected;
        return HardwareCheck.IsChecked == true ? detected : HardwareCapabilities.None;
    }

    private void JoinStrategy_Changed(object sender, SelectionChangedEventArgs e)
    {
        _joinStrategy = Enum.TryParse<JoinStrategy>(ComboValue(JoinStrategyCombo), out var strategy) ? strategy : JoinStrategy.FastConcat;
        if (JoinHintText is not null)
            JoinHintText.Text = _joinStrategy == JoinStrategy.FastConcat
                ? T("Fast join copies the streams: the files must share their format, size and codecs.")
                : T("Re-encoding joins any files: each is converted to the first video's size and rate.");
        Setting_Changed(sender, e);
    }

    private void RateMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        _rateMode = Enum.TryParse<EncodingRateMode>(ComboValue(RateModeCombo), out var mode) ? mode : EncodingRateMode.MaximumQuality;
        Setting_Changed(sender, e);
    }

    private void CompressionValue_Changed(object sender, TextChangedEventArgs e)
    {
        // Out-of-range or unreadable input keeps the last valid value.
        if (int.TryParse(VideoBitrateText?.Text, out var kbps) && kbps is >= 100 and <= 200_000) _videoBitrateKbps = kbps;
        if (int.TryParse(TargetSizeText?.Text, out var megabytes) && megabytes is >= 1 and <= 1_000_000) _targetSizeMb = megabytes;
        Setting_Changed(sender, e);
    }

    private void TwoPass_Click(object sender, RoutedEventArgs e)
    {
        _twoPass = TwoPassCheck.IsChecked == true;
        Setting_Changed(sender, e);
    }

    private void AudioOptions_Changed(object sender, RoutedEventArgs e)
    {
        if (ProVariableQualityText is null || AudioChannelsCombo is null) return;
        _proEncodingOptions = new ProEncodingOptions
        {
            AudioBitrateType = ComboValue(AudioModeCombo) is "Variable" ? "Variable" : "Average",
            AudioQuality = (int)AudioQualitySlider.Value,
            AudioChannels = int.TryParse(ComboValue(AudioChannelsCombo), out var channels) ? channels : null
        };
        ProVariableQualityText.Text = T("Variable audio quality: {0}/10", _proEncodingOptions.AudioQuality);
        Setting_Changed(sender, e);
    }

    private void UpdateFormatPage()
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset) return;
        VideoSettingsPanel.IsEnabled = preset.SupportsVideo && !preset.IsRemux;
        QualitySlider.IsEnabled = SupportsProQualitySlider(preset) && _rateMode == EncodingRateMode.MaximumQuality;
        AudioBitrateCombo.IsEnabled = preset.AudioEncoder is not (null or "copy" or "flac" or "alac") && _proEncodingOptions.AudioBitrateType == "Average";
        AudioQualitySlider.IsEnabled = _proEncodingOptions.AudioBitrateType == "Variable";
        VideoBitrateText.IsEnabled = _rateMode == EncodingRateMode.AverageBitrate;
        TargetSizeText.IsEnabled = _rateMode == EncodingRateMode.TargetSize;
        TwoPassCheck.IsEnabled = _rateMode != EncodingRateMode.MaximumQuality;
        JoinStrategyCombo.IsEnabled = JoinCheck.IsChecked == true;
        QualityValueText.Text = T("Quality: {0} (lower is better)", (int)QualitySlider.Value);
        ProVariableQualityText.Text = T("Variable audio quality: {0}/10", _proEncodingOptions.AudioQuality);
    }

    private void UpdateProDestinationHelp()
    {
        var directory = OutputFolderText.Text.Trim();
        ProDestinationHelpText.Text = directory.Length == 0
            ? T("Each output is saved next to its source file.")
            : T("Outputs are saved to {0}", directory);
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = T("Choose output folder") };
        if (Directory.Exists(OutputFolderText.Text.Trim())) dialog.InitialDirectory = OutputFolderText.Text.Trim();
        if (dialog.ShowDialog(this) == true)
            OutputFolderText.Text = dialog.FolderName;
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || LanguageCombo.SelectedItem is not LanguageOption language || language.Code == LocalizationService.Current.LanguageCode) return;
        LocalizationService.Current.SetLanguage(language.Code);
        foreach (Window window in Application.Current.Windows)
            LocalizationService.Current.Apply(window);
        // Rebuilt rows take the new language: their buttons through LocalizeOnLoad, their texts through the bindings.
        foreach (var list in new ItemsControl[] { PresetCombo, DeviceCombo, QueueList }) list.Items.Refresh();
        InitializeProWorkspace();
        UpdateFormatPage();
        UpdateProDestinationHelp();
        SaveSettings();
        UpdateQueueState();
    }

    private void LightTheme_Click(object sender, RoutedEventArgs e) => SetTheme(false);

    private void DarkTheme_Click(object sender, RoutedEventArgs e) => SetTheme(true);

    private void SetTheme(bool dark)
    {
        ThemeService.Current.SetTheme(dark);
        UpdateThemeButtons();
        SaveSettings();
    }

    private void ThemeService_ThemeChanged(object? sender, EventArgs e)
    {
        ThemeService.Current.Apply(Resources);
        UpdateThemeButtons();
    }

    private void UpdateThemeButtons()
    {
        LightThemeButton.IsChecked = !ThemeService.Current.IsDark;
        DarkThemeButton.IsChecked = ThemeService.Current.IsDark;
    }
}
