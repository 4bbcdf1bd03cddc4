/*
 * Presents the titles from one disc scan as checkable rows and turns the checked ones into queue
 * items. Each DiscTitleRow calls back into the dialog when its IsSelected changes, so the selected
 * count and Add button stay current without bulk actions refreshing them. Rows are built before
 * InitializeComponent, so those early callbacks are skipped by the IsInitialized guard and the
 * state is computed once afterwards. Add passes the checked title ids to
 * DiscSourceSelection.CreateQueueItems, stores the result in SelectedQueueItems and closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// A foreground task picker for the discrete rows produced by a local DVD/Blu-ray scan.
/// </summary>
public partial class DiscTitlePickerDialog : Window
{
    private readonly DiscSourceScanResult _scan;

    /// <summary>
    /// Rebuilt on every read from the checked rows, in scan order; it follows each row's check
    /// state, not the list's highlighted items.
    /// </summary>
    public IReadOnlyList<string> SelectedTitleIds
        => Rows
            .Where(row => row.IsSelected)
            .Select(row => row.Title.Id)
            .ToArray();

    public ObservableCollection<DiscTitleRow> Rows { get; } = [];

    /// <summary>
    /// Stays empty until CommitSelection succeeds, so it is only meaningful after the dialog
    /// returns true.
    /// </summary>
    public IReadOnlyList<DiscSourceQueueItem> SelectedQueueItems { get; private set; } = [];

    public DiscTitlePickerDialog(DiscSourceScanResult scan)
    {
        _scan = scan ?? throw new ArgumentNullException(nameof(scan));
        // Rejecting an empty scan here is what makes the later Rows[0] accesses valid.
        if (scan.Titles.Count == 0)
            throw new ArgumentException("The scan result contains no selectable titles.", nameof(scan));

        foreach (var title in scan.Titles)
        {
            // Main-feature titles start checked; setting IsSelected fires the callback, which
            // returns early because the window is not initialized yet.
            var row = new DiscTitleRow(title, OnRowSelectionChanged) { IsSelected = title.IsMainFeature };
            Rows.Add(row);
        }

        // When no title is flagged as the main feature, the first row is checked so Add starts
        // enabled.
        if (!Rows.Any(row => row.IsSelected))
            Rows[0].IsSelected = true;

        InitializeComponent();
        DataContext = this;
        ApplyLocalization();
        UpdateSelectionState();

        // Give the title list keyboard focus on its first selected row, so Space toggles rows at once.
        Loaded += (_, _) =>
        {
            // SelectedItem is the list's highlight, which is separate from each row's IsSelected
            // check state.
            TitleList.SelectedItem = Rows.FirstOrDefault(row => row.IsSelected) ?? Rows[0];
            TitleList.Focus();
            Keyboard.Focus(TitleList);
        };
    }

    public void ApplyLocalization()
    {
        Title = T("Disc titles");
        HeadingText.Text = T("Disc titles");
        SubheadingText.Text = T("Select titles to add");
        SelectMainButton.Content = T("Main feature");
        SelectAllButton.Content = T("Select all");
        ClearAllButton.Content = T("Clear all");
        CancelDialogButton.Content = T("Cancel");
        AddSelectedButton.Content = T("Add selected");
        UnencryptedText.Text = T("Only unencrypted DVD-Video and Blu-ray folder structures are supported.");
        NoDecryptionText.Text = T("This importer does not decrypt or bypass CSS, AACS, BD+, or other access controls.");

        // Preserve the independent purposes of the two notices: a filtering notice explains
        // a quality/heuristic choice, not a copy-protection or decryption capability.
        FilteredBanner.Visibility = _scan.FilteredTitles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FilteredText.Text = T("{0} duplicate, empty/menu, short, damaged, or incomplete title(s) were hidden.", _scan.FilteredTitles.Count);
        AutomationProperties.SetName(TitleList, T("Disc titles"));
        // Rows cache their localized strings, so a later language change needs each row rebuilt
        // and the count text redone.
        foreach (var row in Rows)
            row.RefreshLocalization();
        UpdateSelectionState();
    }

    public void SetSelectedTitleIds(IEnumerable<string> titleIds)
    {
        ArgumentNullException.ThrowIfNull(titleIds);
        // Ids match ordinally and case-sensitively; duplicates collapse, ids without a row are
        // ignored, and every row not listed is unchecked.
        var selectedIds = titleIds.ToHashSet(StringComparer.Ordinal);
        foreach (var row in Rows)
            row.IsSelected = selectedIds.Contains(row.Title.Id);

        UpdateSelectionState();
    }

    private void OnRowSelectionChanged()
        => UpdateSelectionState();

    private void UpdateSelectionState()
    {
        // IsInitialized stays false until InitializeComponent has loaded the markup, so callbacks
        // during row setup never reach the unassigned controls.
        if (!IsInitialized)
            return;

        var selectedCount = Rows.Count(row => row.IsSelected);
        AddSelectedButton.IsEnabled = selectedCount > 0;
        SelectionStatusText.Text = T("{0} selected", selectedCount);
    }

    private void SelectMain_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows)
            row.IsSelected = row.Title.IsMainFeature;

        // Highlights the first main-feature row, or clears the highlight when there is none; in
        // that case nothing stays checked and Add is disabled.
        TitleList.SelectedItem = Rows.FirstOrDefault(row => row.Title.IsMainFeature);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // No explicit refresh is needed, because each row that actually changes notifies the
        // dialog through its callback.
        foreach (var row in Rows)
            row.IsSelected = true;
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows)
            row.IsSelected = false;
    }

    private void AddSelected_Click(object sender, RoutedEventArgs e)
    {
        CommitSelection();
    }

    private void CommitSelection()
    {
        // With nothing checked, the user is told to select titles and the dialog stays open.
        if (SelectedTitleIds.Count == 0)
        {
            System.Windows.MessageBox.Show(
                this,
                T("Select titles to add"),
                T("Disc titles"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SelectedQueueItems = DiscSourceSelection.CreateQueueItems(_scan, SelectedTitleIds);
        DialogResult = true;
    }

    private void TitleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking toggles the check state of the highlighted row; it does not add
        // anything.
        if (TitleList.SelectedItem is DiscTitleRow row)
            row.IsSelected = !row.IsSelected;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown runs before the list sees the key, so marking Ctrl+A handled checks every
        // row and stops the list from also processing it.
        if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            foreach (var row in Rows)
                row.IsSelected = true;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space && TitleList.IsKeyboardFocusWithin)
        {
            var focusedRows = TitleList.SelectedItems.Cast<DiscTitleRow>().ToArray();
            if (focusedRows.Length == 0 && TitleList.SelectedItem is DiscTitleRow focusedRow)
                focusedRows = [focusedRow];

            if (focusedRows.Length == 0)
                return;

            // Space checks all highlighted rows if any of them is unchecked, otherwise it unchecks
            // them all. For example, two highlighted rows with one checked both become checked,
            // and a second press clears both.
            var select = focusedRows.Any(row => !row.IsSelected);
            foreach (var row in focusedRows)
                row.IsSelected = select;
            e.Handled = true;
        }
    }

    private static string T(string value, params object[] args)
        => LocalizationService.Current.Text(value, args);

    /// <summary>
    /// View model for one title row. Fixed data comes from the DiscSourceTitle, while localized
    /// strings are cached in fields and re-announced through PropertyChanged by
    /// RefreshLocalization.
    /// </summary>
    public sealed class DiscTitleRow : INotifyPropertyChanged
    {
        private readonly Action _selectionChanged;
        private bool _isSelected;
        private string _summary = string.Empty;
        private string _trackLanguages = string.Empty;
        private string _mainFeatureText = string.Empty;
        private string _selectionAutomationName = string.Empty;
        private string _accessibleSummary = string.Empty;

        public DiscTitleRow(DiscSourceTitle title, Action selectionChanged)
        {
            Title = title;
            _selectionChanged = selectionChanged;
            RefreshLocalization();
        }

        public DiscSourceTitle Title { get; }
        public string Name => Title.Name;
        /// <summary>
        /// Titles of an hour or more include hours: 1 h 32 min 5 s shows as 1:32:05, and 45 min 7 s
        /// as 45:07. The backslashes escape the colons in the TimeSpan format.
        /// </summary>
        public string DurationText => Title.Duration.ToString(Title.Duration.TotalHours >= 1 ? "h\\:mm\\:ss" : "m\\:ss");
        public Visibility MainFeatureVisibility => Title.IsMainFeature ? Visibility.Visible : Visibility.Collapsed;
        public string Summary => _summary;
        public string TrackLanguages => _trackLanguages;
        public string MainFeatureText => _mainFeatureText;
        public string SelectionAutomationName => _selectionAutomationName;
        public string AccessibleSummary => _accessibleSummary;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the same value does nothing, so bulk actions raise events and
                // callbacks only for rows that really change.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged();
                _selectionChanged();
            }
        }

        public void RefreshLocalization()
        {
            _summary = T("{0} chapters · {1} audio tracks · {2} subtitle tracks", Title.Chapters.Count, Title.AudioTracks.Count, Title.SubtitleTracks.Count);
            // Tracks without a language show as und, and repeated codes are listed once, so audio
            // languages en, en and none give "en, und".
            var audioLanguages = string.Join(", ", Title.AudioTracks.Select(track => track.Language ?? "und").Distinct());
            var subtitleLanguages = string.Join(", ", Title.SubtitleTracks.Select(track => track.Language ?? "und").Distinct());
            // A title with no tracks of a kind shows a dash for that list instead of an empty
            // label.
            _trackLanguages = $"{T("Audio")}: {(string.IsNullOrWhiteSpace(audioLanguages) ? "—" : audioLanguages)}   ·   {T("Subtitles")}: {(string.IsNullOrWhiteSpace(subtitleLanguages) ? "—" : subtitleLanguages)}";
            _mainFeatureText = T("Main feature");
            _selectionAutomationName = T("Select {0}", Name);
            // AccessibleSummary joins the name, duration and the two strings built above, so it
            // has to be assembled after them.
            _accessibleSummary = $"{Name}; {DurationText}; {_summary}; {_trackLanguages}";
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(TrackLanguages));
            OnPropertyChanged(nameof(MainFeatureText));
            OnPropertyChanged(nameof(SelectionAutomationName));
            OnPropertyChanged(nameof(AccessibleSummary));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
