using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Shows detected source tracks in a consolidated keyboard/screen-reader friendly grid.
/// Returning true commits the edited view to data; returning false leaves the original track set unchanged.
/// </summary>
public partial class TrackSelectionDialog : Window
{
    private readonly MediaItem _item;
    private readonly List<TrackRow> _original;
    private readonly bool _singleAudioTrack;
    private bool _updatingAudioSelection;

    /// <summary>Gets the editable rows displayed in the grid.</summary>
    public ObservableCollection<TrackRow> Rows { get; } = new();

    /// <summary>Initializes a dialog for one source's detected tracks.</summary>
    public TrackSelectionDialog(MediaItem item, bool singleAudioTrack = false)
    {
        _singleAudioTrack = singleAudioTrack;
        _item = item;
        InitializeComponent();
        DataContext = this;
        // Audio rows are added before subtitle rows, and the source index restarts at zero for
        // each kind.
        AddRows(item.AudioTracks, item.AudioTrackCount, TrackKind.Audio);
        AddRows(item.SubtitleTracks, item.SubtitleTrackCount, TrackKind.Subtitle);
        if (_singleAudioTrack)
        {
            // This keeps the first audio track that is already selected, or else the first audio
            // track. With no audio rows the result is null and nothing changes.
            var selectedAudio = Rows.FirstOrDefault(row => row.Kind == TrackKind.Audio && row.IsSelected)
                                ?? Rows.FirstOrDefault(row => row.Kind == TrackKind.Audio);
            foreach (var audioRow in Rows.Where(row => row.Kind == TrackKind.Audio))
            {
                audioRow.IsSelected = ReferenceEquals(audioRow, selectedAudio);
            }
        }
        // The snapshot is taken after the single-audio normalization, so Reset restores the
        // already-normalized state. It is also taken before handlers are attached, so the
        // normalization loop above never fires them.
        _original = Rows.Select(row => row.Clone()).ToList();
        AttachAudioSelectionHandlers();
        EmptyText.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TrackGrid.Visibility = Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ApplyLocalization();
    }

    /// <summary>Translates dialog controls for the active application language.</summary>
    public void ApplyLocalization()
    {
        ApplyLocalizedHeaders();
        LocalizationService.Current.Apply(this);
        // The text properties raise no change notification, so the grid must re-read them to show
        // the new language.
        TrackGrid.Items.Refresh();
    }

    private void AddRows(IReadOnlyList<MediaTrackMetadata> tracks, int count, TrackKind kind)
    {
        for (var index = 0; index < count; index++)
        {
            // The detector may report fewer metadata entries than the track count. Missing entries
            // become unnamed tracks that are included by default, so three counted tracks with one
            // entry give one real row and two placeholders.
            var metadata = index < tracks.Count
                ? tracks[index]
                : new MediaTrackMetadata(null, null, true, false, false, false, false, false, false);
            Rows.Add(TrackRow.From(kind, index, metadata));
        }
    }

    private void ApplyLocalizedHeaders()
    {
        IncludeColumn.Header = T("Include");
        TypeColumn.Header = T("Type");
        IndexColumn.Header = T("Track");
        LanguageColumn.Header = T("Language");
        TitleColumn.Header = T("Title");
        DefaultColumn.Header = T("Default");
        ForcedColumn.Header = T("Forced");
        OriginalColumn.Header = T("Original");
        CommentaryColumn.Header = T("Commentary");
        HearingColumn.Header = T("Hearing impaired");
        VisualColumn.Header = T("Visual impaired");
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var selectedAudio = Rows.FirstOrDefault(row => row.Kind == TrackKind.Audio && row.IsSelected)
                            ?? Rows.FirstOrDefault(row => row.Kind == TrackKind.Audio);
        foreach (var row in Rows)
        {
            // In single-audio mode this selects every subtitle row but only one audio row: the
            // first selected one, or else the first audio row.
            row.IsSelected = !_singleAudioTrack || row.Kind != TrackKind.Audio || ReferenceEquals(row, selectedAudio);
        }
        // The refresh re-reads every cell from the rows after the bulk change. An open cell edit is
        // committed first, since the grid refuses a refresh during one.
        TrackGrid.CommitEdit(DataGridEditingUnit.Row, true);
        TrackGrid.Items.Refresh();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in Rows)
        {
            row.IsSelected = false;
        }
        TrackGrid.CommitEdit(DataGridEditingUnit.Row, true);
        TrackGrid.Items.Refresh();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Clearing and re-adding replaces the row objects, so handlers attached to the old rows no
        // longer affect the grid.
        Rows.Clear();
        foreach (var row in _original)
        {
            Rows.Add(row.Clone());
        }
        // Cloned rows carry no SelectionChanged delegate, so the rebuilt rows need the handlers
        // attached again. Without this, Reset would lift the single-audio rule.
        AttachAudioSelectionHandlers();
    }

    private void AttachAudioSelectionHandlers()
    {
        if (!_singleAudioTrack)
        {
            return;
        }
        foreach (var row in Rows.Where(row => row.Kind == TrackKind.Audio))
        {
            row.SelectionChanged = chosen =>
            {
                // The flag stops re-entry when the loop clears the other rows. Clearing a box is
                // ignored, so the user can leave zero audio rows selected; Apply rejects that
                // state.
                if (_updatingAudioSelection || !chosen.IsSelected)
                {
                    return;
                }
                _updatingAudioSelection = true;
                try
                {
                    foreach (var other in Rows.Where(other => other.Kind == TrackKind.Audio && !ReferenceEquals(other, chosen)))
                    {
                        other.IsSelected = false;
                    }
                }
                finally
                {
                    _updatingAudioSelection = false;
                }
            };
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Two commits are needed because one call may leave part of the edit open. Without them, a
        // value still being typed would be missed by validation and by the write-back.
        TrackGrid.CommitEdit();
        TrackGrid.CommitEdit();
        if (_singleAudioTrack && Rows.Any(row => row.Kind == TrackKind.Audio) && !Rows.Any(row => row.Kind == TrackKind.Audio && row.IsSelected))
        {
            MessageBox.Show(
                this,
                T("Select one audio track for this output format."),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        // Unselected rows count here too, so two default flags on the same kind are rejected even
        // if only one track is kept.
        if (Rows.GroupBy(row => row.Kind).Any(group => group.Count(row => row.IsDefault) > 1))
        {
            MessageBox.Show(
                this,
                T("Only one track of each type can be marked as default."),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (Rows.Any(row => !ValidText(row.Language, 32) || !ValidText(row.Title, 256)))
        {
            MessageBox.Show(
                this,
                T("Track language is limited to 32 characters and title to 256 characters."),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The lists are overwritten only after every check passes, so a rejected Apply leaves the
        // item unchanged.
        Replace(_item.AudioTracks, Rows.Where(row => row.Kind == TrackKind.Audio));
        Replace(_item.SubtitleTracks, Rows.Where(row => row.Kind == TrackKind.Subtitle));
        _item.NotifyEditSummary();
        DialogResult = true;
    }

    /// <summary>
    /// A null value passes. Length is checked before ToMetadata trims, so surrounding spaces count
    /// toward the limit: 30 letters plus 3 spaces fail the 32 limit.
    /// </summary>
    private static bool ValidText(string? value, int maximum) =>
        value is null || value.Length <= maximum && value.All(character => !char.IsControl(character));

    private static void Replace(List<MediaTrackMetadata> target, IEnumerable<TrackRow> rows)
    {
        target.Clear();
        // Rows are written back in source order, whatever order the grid shows.
        target.AddRange(rows.OrderBy(row => row.SourceIndex).Select(row => row.ToMetadata()));
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static string T(string value, params object[] args) =>
        LocalizationService.Current.Text(value, args);

    /// <summary>Distinguishes audio and subtitle rows in the grid.</summary>
    public enum TrackKind
    {
        /// <summary>An audio elementary stream.</summary>
        Audio,
        /// <summary>A subtitle elementary stream.</summary>
        Subtitle
    }

    /// <summary>Mutable grid row retaining its original type-order index.</summary>
    public sealed class TrackRow : INotifyPropertyChanged
    {
        bool _isSelected;

        /// <summary>Gets the stream type. This cannot be edited by the user.</summary>
        public required TrackKind Kind { get; init; }

        /// <summary>Gets the zero-based index within the stream type.</summary>
        public required int SourceIndex { get; init; }

        /// <summary>Gets the user-visible one-based track number.</summary>
        public int Number => SourceIndex + 1;

        /// <summary>Gets the localized stream-kind name for this row.</summary>
        public string TypeLabel => TrackSelectionDialog.T(Kind == TrackKind.Audio ? "Audio track" : "Subtitle track");

        /// <summary>Gets the screen-reader name for the row's Include checkbox.</summary>
        public string IncludeAutomationName => TrackSelectionDialog.T(Kind == TrackKind.Audio
            ? "Include audio track {0}" : "Include subtitle track {0}", Number);

        /// <summary>Gets a concise accessibility summary of this row.</summary>
        public string AccessibleSummary => $"{TypeLabel} {Number}; {Language ?? "—"}; {Title ?? "—"}";

        /// <summary>Called when keyboard or mouse editing changes this row's Include flag.</summary>
        internal Action<TrackRow>? SelectionChanged { get; set; }

        /// <summary>Gets or sets whether this track is retained in the output mapping.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                // The handler runs before PropertyChanged is raised, so the other audio rows are
                // already cleared when the grid sees this change.
                SelectionChanged?.Invoke(this);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>Raised when the Include flag changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Gets or sets the language in BCP 47-like user editable form.</summary>
        public string? Language { get; set; }

        /// <summary>Gets or sets the track title.</summary>
        public string? Title { get; set; }

        /// <summary>Gets or sets the default-track marker.</summary>
        public bool IsDefault { get; set; }

        /// <summary>Gets or sets the forced-track marker.</summary>
        public bool IsForced { get; set; }

        /// <summary>Gets or sets the original-language marker.</summary>
        public bool IsOriginal { get; set; }

        /// <summary>Gets or sets the commentary marker.</summary>
        public bool IsCommentary { get; set; }

        /// <summary>Gets or sets the hearing-impaired marker.</summary>
        public bool IsHearingImpaired { get; set; }

        /// <summary>Gets or sets the visual-impaired marker.</summary>
        public bool IsVisualImpaired { get; set; }

        /// <summary>Gets or sets the detected codec of the track.</summary>
        public string? Codec { get; set; }

        /// <summary>Creates an editable row from one detector track.</summary>
        public static TrackRow From(TrackKind kind, int sourceIndex, MediaTrackMetadata track) => new()
        {
            Kind = kind,
            SourceIndex = sourceIndex,
            IsSelected = track.IsSelected,
            Language = track.Language,
            Title = track.Title,
            IsDefault = track.IsDefault,
            IsForced = track.IsForced,
            IsOriginal = track.IsOriginal,
            IsCommentary = track.IsCommentary,
            IsHearingImpaired = track.IsHearingImpaired,
            IsVisualImpaired = track.IsVisualImpaired,
            Codec = track.Codec
        };

        /// <summary>Creates an independent copy of this row.</summary>
        public TrackRow Clone() => From(Kind, SourceIndex, ToMetadata());

        /// <summary>Converts the edited row back to the immutable application model.</summary>
        public MediaTrackMetadata ToMetadata() => new(
            Language?.Trim(),
            Title?.Trim(),
            IsSelected,
            IsDefault,
            IsForced,
            IsOriginal,
            IsCommentary,
            IsHearingImpaired,
            IsVisualImpaired)
        { Codec = Codec };
    }
}
