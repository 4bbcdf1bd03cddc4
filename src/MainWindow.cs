/*
 * Hosts the main window's construction, startup and project reset. The constructor restores
 * persisted settings, with ranges clamped and fallbacks for unparseable enums, before creating
 * controls. It then creates services that share one FfmpegLocator, populates combos, and starts
 * recovery autosave over the media collection. On Loaded, it cleans up pending online downloads,
 * starts the tool-update check, and detects hardware encoders. A recovered queue is offered only
 * if the engine started and the app was launched without arguments. NewProject_Click clears the
 * queue and recovery file with autosave paused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

/// <summary>
/// Main window exposing the expert workflow for queueing, joining and converting media files.
/// </summary>
public partial class MainWindow : Window
{
    private readonly FfmpegLocator _locator = new();
    private readonly AppSettingsService _settingsService = new();
    private readonly ConversionHistoryService _historyService = new();
    private readonly PresetCatalogService _presetCatalogService = new();
    private readonly DiscSourceImportService _discSourceImportService = new();
    private readonly ObservableCollection<MediaItem> _mediaItems = [];
    private readonly ObservableCollection<OutputTargetViewModel> _outputTargets = [];
    /// <summary>
    /// Paths compare case-insensitively, so paths differing only in letter case count as one entry;
    /// cleared together with the queue.
    /// </summary>
    private readonly HashSet<string> _knownPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled tokens from here stop hardware detection and, through a linked source, the startup
    /// update check.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private HardwareCapabilities _hardware = HardwareCapabilities.None;
    private int _videoBitrateKbps = 4000;
    private int _targetSizeMb = 700;
    private readonly List<string> _proRecentPresetIds = [];
    private ProEncodingOptions _proEncodingOptions = new();
    private double _proCompressionUnitBytes = 1_000_000;
    private double _proSampleSeconds = 30;
    private List<ProAudioTrackChoice> _proAudioChoices = [];
    // A user may customize the default with nothing loaded; applying those settings to
    // the next file is the work they saved them for, not a surprise overwrite.
    private ProPreferences _proPreferences = ProPreferencesService.Current.Load();
    private HardwareCapabilities _proDetectedHardware = HardwareCapabilities.None;
    private readonly Queue<MediaItem> _proVolumeQueue = [];
    private readonly HashSet<string> _proAnalyzedVolumeSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<MediaItem, ProVolumeAnalysis> _proLowVolumeSuggestions = [];
    private readonly Guid _proQueueDragOwner = Guid.NewGuid();
    private MediaItem[] _proQueueDragItems = [];
    private readonly ObservableCollection<ProFormatCard> _proFormatCards = [];
    private string _proCategory = "Popular";

    public ObservableCollection<MediaItem> MediaItems => _mediaItems;
    public ObservableCollection<OutputTargetViewModel> OutputTargets => _outputTargets;

    /// <summary>
    /// Settings are loaded first because every restored field and control below reads them.
    /// </summary>
    public MainWindow()
    {
        _appSettings = _settingsService.Load();
        // An unknown or corrupted rate mode falls back to MaximumQuality, and an unknown join
        // strategy falls back to FastConcat.
        _rateMode = Enum.TryParse<EncodingRateMode>(_appSettings.RateMode, out var restoredMode)
            ? restoredMode : EncodingRateMode.MaximumQuality;
        // Out-of-range values are clamped, so a saved 50 kbps becomes 100 and a 0 MB target
        // becomes 1.
        _videoBitrateKbps = Math.Clamp(_appSettings.VideoBitrateKbps, 100, 200_000);
        _targetSizeMb = Math.Clamp(_appSettings.TargetSizeMb, 1, 1_000_000);
        _twoPass = _appSettings.TwoPass;
        _proEncodingOptions = _appSettings.EncodingOptions ?? new ProEncodingOptions();
        _joinStrategy = Enum.TryParse<JoinStrategy>(_appSettings.JoinStrategy, out var restoredStrategy)
            ? restoredStrategy : JoinStrategy.FastConcat;
        LocalizationService.Current.SetLanguage(_appSettings.Language);
        InitializeComponent();
        StartupToolUpdatesMenu.IsChecked = _appSettings.CheckYtDlpUpdatesOnStartup;
        // A prompt can miss its idle window (busy dialogs/conversion); retry on
        // activation so the offer still appears the moment the user comes back.
        Activated += (_, _) => Dispatcher.BeginInvoke(TryPromptToolUpdate, System.Windows.Threading.DispatcherPriority.Background);
        // Registered as live text so a language switch re-tags the still-current user
        // copy (sentinel-derived join hint and the initial/empty-queue status); once the
        // user has an actual diagnostic the join tag moves on to overwrite these with
        // a fresh "show reasons" pointer.
        LocalizationService.MarkLiveText(JoinHintText);
        LocalizationService.MarkLiveText(OverallStatusText);
        LocalizationService.MarkLiveText(DetailStatusText);
        // Same for the Compress panel's queue-derived figures — recomputed on every
        // queue/portal change while the panel is open, so a language switch alone
        // would leave them stale until the next edit.
        foreach (var live in new[] { QueueCountText, TotalOutputSizeText, CurrentOutputText, CompressionTitleText, CompressionEstimateText, CompressionQualityText, ProVariableQualityText })
            LocalizationService.MarkLiveText(live);
        OverallStatusText.Text = T("Ready — add files to begin");
        DetailStatusText.Text = T("All processing stays on this computer.");
        ThemeService.Current.ThemeChanged += ThemeService_ThemeChanged;
        // ThemeService.Current outlives the window, so the handler is removed on close to stop
        // callbacks into a closed window.
        Closed += (_, _) => ThemeService.Current.ThemeChanged -= ThemeService_ThemeChanged;
        UpdateThemeButtons();
        // Bindings resolve against this window, for example MediaItems and OutputTargets.
        DataContext = this;
        _probeService = new MediaProbeService(_locator);
        _conversionService = new ConversionService(_locator);
        _onlineMediaService = new OnlineMediaService(_locator);
        _discTitleAdapter = new DiscTitleMediaItemAdapter(_locator);
        // Progress handlers are attached once here, for the lifetime of the window.
        _conversionService.ProgressChanged += ConversionService_ProgressChanged;
        _onlineSourcePreparationService = new OnlineSourcePreparationService(_locator);
        _onlineSourcePreparationService.ProgressChanged += OnlineSourcePreparation_ProgressChanged;

        PresetCombo.ItemsSource = PresetCatalog.All;
        // A missing or unknown last preset id falls back to the first catalog preset.
        PresetCombo.SelectedItem = PresetCatalog.All.FirstOrDefault(x => x.Id == _appSettings.LastPresetId) ?? PresetCatalog.All[0];
        OutputFolderText.Text = _appSettings.OutputDirectory;
        SelectComboByContent(ResolutionCombo, _appSettings.Resolution, 0);
        SelectComboByContent(FrameRateCombo, _appSettings.FrameRate, 0);
        // The audio combo is matched by text built from the stored number, such as "192 kbps".
        SelectComboByContent(AudioBitrateCombo, $"{_appSettings.AudioBitrate} kbps", 2);
        QualitySlider.Value = _appSettings.Quality;
        HardwareCheck.IsChecked = _appSettings.UseHardwareAcceleration;
        MetadataCheck.IsChecked = _appSettings.PreserveMetadata;
        TracksCheck.IsChecked = _appSettings.PreserveAllTracks;
        SelectComboByContent(HdrCombo, _appSettings.HdrHandling, 0);

        // WPF refuses ItemsSource while the Items collection holds entries, so items declared in
        // markup are removed first.
        LanguageCombo.Items.Clear();
        LanguageCombo.ItemsSource = LocalizationService.Languages;
        LanguageCombo.DisplayMemberPath = nameof(LanguageOption.NativeName);
        // First throws if the current language code is not in the list.
        LanguageCombo.SelectedItem = LocalizationService.Languages.First(language => language.Code == LocalizationService.Current.LanguageCode);
        LocalizationService.Current.Apply(this);
        UpdateDvdImportLabel();
        UpdateFormatPage();

        // The controller watches the media collection, saves through SaveRecovery, and marks the
        // project dirty on changes.
        _recoveryAutosave = new RecoveryAutosaveController(_mediaItems, SaveRecovery, Dispatcher, onDirty: () => _isDirty = true);
        InitializeProWorkspace();
        InitializeProPreferences();
        UpdateProDestinationHelp();

        Loaded += MainWindow_Loaded;
        UpdateQueueState();
    }

    public void LoadInitialPaths(IEnumerable<string> paths) => _ = AddPathsAsync(paths);

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.Current.Apply(this);
        // Pending cleanup from a previous session finishes before update checks and engine
        // detection start.
        await _onlineMediaService.RecoverPendingCleanupAsync();
        if (!App.IsDiagnosticMode) _ = CheckForToolUpdatesOnStartupAsync();
        try
        {
            // An engine that cannot be located or started ends in the catch below, which disables
            // Convert and skips the recovery offer.
            _locator.EnsureAvailable();
            _hardware = ApplyProAccelerationPreferences(await new HardwareEncoderService(_locator).DetectAsync(_lifetime.Token));
            HardwareSummaryText.Text = _hardware.Summary;
            UpdateQueueState();
            DetailStatusText.Text = T("Ready. Video preview, trimming, joining and local conversion are available.");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception)
        {
            HardwareSummaryText.Text = T("Software engine could not be started");
            OverallStatusText.Text = T("Media engine needs attention");
            DetailStatusText.Text = T("The media engine could not be initialized. Reinstall the application and try again.");
            ConvertButton.IsEnabled = false;
            _proKeepUnrestoredRecovery = true;
            return;
        }

        // GetCommandLineArgs includes the executable path, so a length of 1 means no files were
        // passed on launch.
        if (Environment.GetCommandLineArgs().Length == 1 && File.Exists(ProjectService.RecoveryPath))
            await OfferRecoveryAsync();
    }

    private async Task OfferRecoveryAsync()
    {
        try
        {
            var project = ProjectService.Load(ProjectService.RecoveryPath);
            // An empty recovered project is neither offered nor deleted.
            if (project.Items.Count == 0) return;
            var result = MessageBox.Show(
                this,
                T("A previous queue was recovered. Resume {0} item(s)?", project.Items.Count),
                T("Resume previous project"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // The flag stays set while loading and is cleared only if the load succeeds.
                _proKeepUnrestoredRecovery = true;
                var loaded = await LoadProjectAsync(project, restorePreferences: true);
                _proKeepUnrestoredRecovery = !loaded;
            }
            else
            {
                File.Delete(ProjectService.RecoveryPath);
            }
        }
        catch
        {
            // A failed load, prompt or delete renames the file to ".corrupt", replacing an older
            // one, so it is not offered again; a failed rename is ignored.
            try { File.Move(ProjectService.RecoveryPath, ProjectService.RecoveryPath + ".corrupt", overwrite: true); }
            catch { }
        }
    }

    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is cleared during a conversion or if the user cancels the save/discard prompt.
        if (_isConverting || !ConfirmDiscardOrSaveCurrentProject()) return;
        // Autosave is paused so that clearing the queue and removing the recovery file are not
        // followed by a fresh save.
        _recoveryAutosave.Suspended = true;
        // Prepared disc titles are released while the items are still in the collection.
        ReleasePreparedDiscTitles(_mediaItems);
        _mediaItems.Clear();
        _knownPaths.Clear();
        _currentProjectPath = null;
        _isDirty = false;
        try
        {
            if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath);
        }
        catch
        {
            // A stale recovery file is only harmless bookkeeping; never block clearing on I/O.
        }
        _recoveryAutosave.Suspended = false;
        UpdateQueueState();
        OverallStatusText.Text = T("New project");
        DetailStatusText.Text = T("Drop media here or choose Add files.");
    }
}
