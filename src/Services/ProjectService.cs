/*
 * Saves and restores the conversion queue as a JSON project and keeps a recovery copy current.
 * ProjectItem captures only what the user chose for each MediaItem, and on load those edits are
 * laid onto a freshly probed item through ApplyTo. ProjectService writes a ConversionProject to
 * disk and reads it back. RecoveryAutosaveController watches the live collection and its items and
 * holds back saves until edits pause, using a timer whose callback is posted to the dispatcher
 * before the save runs.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class ConversionProject
{
    public List<ProjectItem> Items { get; set; } = [];
    public ProPreferences? Preferences { get; set; }
}

/// <summary>A queue item as the user left it: its source and edits, not the probed facts.</summary>
public sealed class ProjectItem
{
    public string FilePath { get; set; } = string.Empty;
    public string? SourceUrl { get; set; }
    public string? OutputNameOverride { get; set; }
    public bool IsIncluded { get; set; } = true;
    public TimeSpan? TrimStart { get; set; }
    public TimeSpan? TrimEnd { get; set; }
    public List<MediaSegment> Segments { get; set; } = [];
    public List<MediaTrackMetadata> AudioTracks { get; set; } = [];
    public List<MediaTrackMetadata> SubtitleTracks { get; set; } = [];
    public MediaJobOptions? JobOptions { get; set; }

    /// <summary>
    /// The segment and track lists are copied into new lists for the snapshot.
    /// </summary>
    public static ProjectItem From(MediaItem item) => new()
    {
        FilePath = item.FilePath, SourceUrl = item.SourceUrl, OutputNameOverride = item.OutputNameOverride, IsIncluded = item.IsIncluded,
        TrimStart = item.TrimStart, TrimEnd = item.TrimEnd, Segments = [.. item.Segments], AudioTracks = [.. item.AudioTracks],
        SubtitleTracks = [.. item.SubtitleTracks], JobOptions = item.JobOptions
    };

    /// <summary>Restores the edits on a freshly probed item; track edits only while the source has the same tracks.</summary>
    public void ApplyTo(MediaItem item)
    {
        (item.SourceUrl, item.OutputNameOverride, item.IsIncluded, item.TrimStart, item.TrimEnd) = (SourceUrl, OutputNameOverride, IsIncluded, TrimStart, TrimEnd);
        (item.Segments, item.JobOptions) = ([.. Segments], JobOptions);
        // Example: the project was saved with two audio tracks, but the source now has three, so
        // the probed tracks stay and the saved track edits are dropped.
        if (AudioTracks.Count == item.AudioTrackCount) item.AudioTracks = [.. AudioTracks];
        if (SubtitleTracks.Count == item.SubtitleTrackCount) item.SubtitleTracks = [.. SubtitleTracks];
        item.NotifyEditSummary();
    }
}

public static class ProjectService
{
    public const string Extension = ".fvcproj";
    /// <summary>
    /// MaxDepth 32 bounds nesting when a project file is read; indented output keeps saved files
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, MaxDepth = 32 };

    public static string RecoveryPath => AppDataPaths.UnderProduct("Recovery", "recovery" + Extension);

    public static ConversionProject Create(IEnumerable<MediaItem> items, ProPreferences preferences) =>
        new() { Items = items.Select(ProjectItem.From).ToList(), Preferences = preferences };

    /// <summary>Throws InvalidDataException for a damaged file.</summary>
    public static ConversionProject Load(string path)
    {
        try
        {
            // A file holding JSON null yields null and is reported as empty.
            return JsonSerializer.Deserialize<ConversionProject>(File.ReadAllBytes(path), JsonOptions) ?? throw new InvalidDataException("The project file is empty.");
        }
        catch (JsonException exception)
        {
            // Malformed JSON surfaces as InvalidDataException. I/O errors are not caught and pass
            // through unchanged.
            throw new InvalidDataException("The project file is damaged.", exception);
        }
    }

    /// <summary>Written to a sibling file first, so a failed write leaves the previous project intact.</summary>
    public static void Save(string path, ConversionProject project)
    {
        // Taking the full path first gives a directory even for a bare relative file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(project, JsonOptions));
        // The overwriting move puts the new project in place in one step, after its bytes are
        // fully written.
        File.Move(temporary, path, true);
    }
}

/// <summary>
/// Marks the project dirty on queue changes and item edits, and saves the recovery file once the edits have
/// been quiet for a moment. Presentation refreshes are not edits.
/// </summary>
public sealed class RecoveryAutosaveController
{
    /// <summary>
    /// Each change restarts this wait, so a burst of edits ends in one save two seconds after the
    /// last edit.
    /// </summary>
    private static readonly TimeSpan QuietTime = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Only changes to these properties count as edits; any other property change is ignored.
    /// </summary>
    private static readonly string[] EditProperties = [nameof(MediaItem.IsIncluded), nameof(MediaItem.EditSummary), nameof(MediaItem.FilePath), nameof(MediaItem.JobOptions)];
    private readonly Action _save;
    private readonly Action _onDirty;
    private readonly Action<Action> _post;
    private readonly Timer _timer;
    private List<MediaItem> _watched = [];

    public RecoveryAutosaveController(ObservableCollection<MediaItem> items, Action save, Dispatcher dispatcher, Action onDirty)
    {
        (_save, _onDirty) = (save, onDirty);
        // Timer callbacks run on a thread-pool thread, so the save is posted to the dispatcher's
        // thread instead.
        _post = action => dispatcher.BeginInvoke(action);
        // Created without a due time, so the timer fires only after Changed arms it.
        _timer = new Timer(_ => _post(SaveNow));
        // Any add, remove or reset rewires the item subscriptions before marking the project
        // dirty, so new items are watched and removed ones are released.
        items.CollectionChanged += (_, _) => { Watch(items); Changed(); };
        Watch(items);
    }

    public bool Suspended { get; set; }

    private void Watch(IEnumerable<MediaItem> items)
    {
        // Unsubscribing the old set first stops an item that stays in the queue from being
        // subscribed twice.
        foreach (var item in _watched) item.PropertyChanged -= Item_PropertyChanged;
        _watched = items.ToList();
        foreach (var item in _watched) item.PropertyChanged += Item_PropertyChanged;
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (EditProperties.Contains(e.PropertyName)) Changed();
    }

    private void Changed()
    {
        // While suspended, edits neither mark the project dirty nor schedule a save.
        if (Suspended) return;
        _onDirty();
        // One-shot: the timer fires once after QuietTime and does not repeat.
        _timer.Change(QuietTime, Timeout.InfiniteTimeSpan);
    }

    private void SaveNow()
    {
        // Checked again here because suspension may have begun after the timer was armed.
        if (!Suspended) _save();
    }
}
