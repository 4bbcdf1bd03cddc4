using System.IO;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Lists the titles of an unencrypted DVD-Video (VIDEO_TS title sets) or Blu-ray (BDMV/STREAM clips) folder with
/// ffprobe. Nothing is decrypted: a protected title does not read and is filtered as damaged.
/// </summary>
public sealed partial class DiscSourceImportService(FfmpegLocator? locator = null)
{
    /// <summary>Menus, logos and trailers are shorter than this.</summary>
    private static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(30);
    private readonly MediaProbeService _probe = new(locator ?? new FfmpegLocator());

    public async Task<DiscSourceScanResult> ScanAsync(string folder, CancellationToken token)
    {
        var candidates = FindTitles(new DirectoryInfo(folder));
        if (candidates.Count == 0) throw new InvalidDataException(LocalizationService.Current.Text("No VIDEO_TS or BDMV folder was found in {0}.", folder));
        var kept = new List<(DiscSourceTitle Title, long Bytes)>();
        var filtered = new List<DiscSourceTitle>();
        foreach (var (id, name, files, complete) in candidates)
        {
            var bytes = files.Sum(file => file.Length);
            var title = new DiscSourceTitle(id, name, TimeSpan.Zero, false, [], [], [], files.Select(file => file.FullName).ToList());
            try
            {
                if (!complete || bytes == 0) { filtered.Add(title); continue; }
                var chapters = new List<TimeSpan>();
                var duration = TimeSpan.Zero;
                MediaItem? first = null;
                foreach (var file in files)
                {
                    var probed = await _probe.ProbeMetadataOnlyAsync(file.FullName, token);
                    first ??= probed;
                    chapters.AddRange(probed.Chapters.Select(chapter => chapter + duration));
                    duration += probed.Duration;
                }
                title = title with { Duration = duration, Chapters = chapters, AudioTracks = first!.AudioTracks, SubtitleTracks = first.SubtitleTracks };
                var duplicate = kept.Any(other => (other.Title.Duration - duration).Duration() < TimeSpan.FromSeconds(1) && Math.Abs(other.Bytes - bytes) <= bytes / 100);
                if (!first.HasVideo || duration < MinimumDuration || duplicate) filtered.Add(title);
                else kept.Add((title, bytes));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                filtered.Add(title);
            }
        }
        var main = kept.Select(entry => entry.Title).MaxBy(title => title.Duration);
        return new DiscSourceScanResult(kept.Select(entry => entry.Title == main ? entry.Title with { IsMainFeature = true } : entry.Title).ToList(), filtered);
    }

    /// <summary>Title sets from VOB parts 1 and up (part 0 is the menu), or Blu-ray clips; a gap in the parts is incomplete.</summary>
    private static List<(string Id, string Name, List<FileInfo> Files, bool Complete)> FindTitles(DirectoryInfo folder)
    {
        var label = folder.Name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase) || folder.Name.Equals("BDMV", StringComparison.OrdinalIgnoreCase) ? folder.Parent?.Name ?? folder.Name : folder.Name;
        string Name(int number) => $"{label} · {LocalizationService.Current.Text("Title {0}", number)}";
        if (Child(folder, "VIDEO_TS") is { } videoTs)
        {
            return videoTs.EnumerateFiles().Select(file => (File: file, Match: VobPattern().Match(file.Name))).Where(entry => entry.Match.Success && entry.Match.Groups[2].Value != "0")
                .GroupBy(entry => int.Parse(entry.Match.Groups[1].Value)).OrderBy(group => group.Key)
                .Select(group =>
                {
                    var parts = group.OrderBy(entry => int.Parse(entry.Match.Groups[2].Value)).ToList();
                    var complete = parts.Select((entry, index) => int.Parse(entry.Match.Groups[2].Value) == index + 1).All(matches => matches);
                    return ($"VTS_{group.Key:00}", Name(group.Key), parts.Select(entry => entry.File).ToList(), complete);
                }).ToList();
        }
        if (Child(folder, "BDMV") is { } bdmv && Child(bdmv, "STREAM") is { } stream)
        {
            return stream.EnumerateFiles().Where(file => file.Extension.Equals(".m2ts", StringComparison.OrdinalIgnoreCase)).OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Select((file, index) => ($"BD_{Path.GetFileNameWithoutExtension(file.Name)}", Name(index + 1), new List<FileInfo> { file }, true)).ToList();
        }
        return [];
    }

    /// <summary>The folder itself when it has that name, else its child of that name, in any letter case.</summary>
    private static DirectoryInfo? Child(DirectoryInfo folder, string name) =>
        folder.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ? folder
            : folder.Exists ? folder.EnumerateDirectories().FirstOrDefault(child => child.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) : null;

    [GeneratedRegex(@"^VTS_(\d\d)_(\d)\.VOB$", RegexOptions.IgnoreCase)]
    private static partial Regex VobPattern();
}

public static class DiscSourceSelection
{
    /// <summary>The chosen titles in the order given; ids that name no title are skipped.</summary>
    public static IReadOnlyList<DiscSourceQueueItem> CreateQueueItems(DiscSourceScanResult scan, IEnumerable<string> titleIds) =>
        titleIds.Select(id => scan.Titles.FirstOrDefault(title => title.Id == id)).OfType<DiscSourceTitle>().Select(title => new DiscSourceQueueItem(title)).ToList();
}

/// <summary>Turns chosen disc titles into queue items; a DVD title's VOBs are joined into one prepared file that the queue owns.</summary>
public sealed class DiscTitleMediaItemAdapter(FfmpegLocator locator)
{
    private readonly MediaProbeService _probe = new(locator);

    public async Task<List<MediaItem>> CreateMediaItemsAsync(IReadOnlyList<DiscSourceQueueItem> titles, CancellationToken token)
    {
        var items = new List<MediaItem>();
        try
        {
            foreach (var title in titles.Select(queued => queued.Title))
            {
                var source = title.SourceFiles[0];
                var prepared = !source.EndsWith(".m2ts", StringComparison.OrdinalIgnoreCase);
                if (prepared)
                {
                    var folder = AppDataPaths.UnderProduct("DiscTitles");
                    Directory.CreateDirectory(folder);
                    source = Path.Combine(folder, $"{Guid.NewGuid():N}.vob");
                    try
                    {
                        await ProAiUpscaleService.RunAsync(locator.FfmpegPath, ["-hide_banner", "-nostdin", "-loglevel", "error", "-fflags", "+genpts",
                            "-i", "concat:" + string.Join("|", title.SourceFiles), "-map", "0:v:0", "-map", "0:a?", "-map", "0:s?", "-c", "copy", "-y", source], token);
                    }
                    catch
                    {
                        if (File.Exists(source)) File.Delete(source);
                        throw;
                    }
                }
                var item = await _probe.ProbeMetadataOnlyAsync(source, token);
                (item.Title, item.IsPreparedDiscTitle) = (title.Name, prepared);
                items.Add(item);
            }
            return items;
        }
        catch
        {
            // A failed or cancelled import leaves none of its prepared files behind.
            ReleasePreparedDiscTitles(items);
            throw;
        }
    }

    /// <summary>Deletes the joined files of prepared disc titles among the given items.</summary>
    public void ReleasePreparedDiscTitles(IEnumerable<MediaItem> items)
    {
        foreach (var item in items.Where(item => item.IsPreparedDiscTitle))
        {
            try { if (File.Exists(item.FilePath)) File.Delete(item.FilePath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
