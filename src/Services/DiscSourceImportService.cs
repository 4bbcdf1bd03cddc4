using System.Buffers.Binary;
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
    internal const int SectorSize = 2048;
    /// <summary>Menus, logos and trailers are shorter than this.</summary>
    private static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(30);
    private readonly MediaProbeService _probe = new(locator ?? new FfmpegLocator());

    public async Task<DiscSourceScanResult> ScanAsync(string folder, CancellationToken token)
    {
        var candidates = FindTitles(new DirectoryInfo(folder));
        if (candidates.Count == 0) throw new InvalidDataException(LocalizationService.Current.Text("No VIDEO_TS or BDMV folder was found in {0}.", folder));
        var kept = new List<(DiscSourceTitle Title, long Bytes)>();
        var filtered = new List<DiscSourceTitle>();
        // The titles of a DVD title set share its VOBs, which are probed once for their tracks.
        var probes = new Dictionary<string, MediaItem>();
        foreach (var (candidate, bytes, complete) in candidates)
        {
            var title = candidate;
            try
            {
                if (!complete || bytes == 0) { filtered.Add(title); continue; }
                var source = title.SourceFiles[0];
                if (!probes.TryGetValue(source, out var probed)) probes[source] = probed = await _probe.ProbeMetadataOnlyAsync(source, token);
                // A DVD title's length and chapters come from its IFO; a Blu-ray clip's from the probe.
                title = title.Sectors.Count > 0 ? title with { AudioTracks = probed.AudioTracks, SubtitleTracks = probed.SubtitleTracks }
                    : title with { Duration = probed.Duration, Chapters = probed.Chapters, AudioTracks = probed.AudioTracks, SubtitleTracks = probed.SubtitleTracks };
                var duration = title.Duration;
                var duplicate = kept.Any(other => (other.Title.Duration - duration).Duration() < TimeSpan.FromSeconds(1) && Math.Abs(other.Bytes - bytes) <= bytes / 100);
                if (!probed.HasVideo || duration < MinimumDuration || duplicate) filtered.Add(title);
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

    /// <summary>
    /// A DVD title per program chain of each title set's IFO, over VOB parts 1 and up (part 0 is the menu), or a
    /// Blu-ray title per clip. A gap in the parts, cells past their end or an unreadable IFO make a title incomplete.
    /// </summary>
    private static List<(DiscSourceTitle Title, long Bytes, bool Complete)> FindTitles(DirectoryInfo folder)
    {
        var label = folder.Name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase) || folder.Name.Equals("BDMV", StringComparison.OrdinalIgnoreCase) ? folder.Parent?.Name ?? folder.Name : folder.Name;
        string Name(int number) => $"{label} · {LocalizationService.Current.Text("Title {0}", number)}";
        var titles = new List<(DiscSourceTitle Title, long Bytes, bool Complete)>();
        DiscSourceTitle Title(string id, TimeSpan duration, IReadOnlyList<TimeSpan> chapters, IReadOnlyList<string> files) =>
            new(id, Name(titles.Count + 1), duration, false, chapters, [], [], files);
        if (Child(folder, "VIDEO_TS") is { } videoTs)
        {
            foreach (var group in videoTs.EnumerateFiles().Select(file => (File: file, Match: VobPattern().Match(file.Name))).Where(entry => entry.Match.Success && entry.Match.Groups[2].Value != "0")
                .GroupBy(entry => int.Parse(entry.Match.Groups[1].Value)).OrderBy(group => group.Key))
            {
                var parts = group.OrderBy(entry => int.Parse(entry.Match.Groups[2].Value)).ToList();
                var complete = parts.Select((entry, index) => int.Parse(entry.Match.Groups[2].Value) == index + 1).All(matches => matches);
                var files = parts.Select(entry => entry.File.FullName).ToList();
                var size = parts.Sum(entry => entry.File.Length);
                try
                {
                    var ifo = videoTs.EnumerateFiles().FirstOrDefault(file => file.Name.Equals($"VTS_{group.Key:00}_0.IFO", StringComparison.OrdinalIgnoreCase))
                        ?? throw new FileNotFoundException(null, $"VTS_{group.Key:00}_0.IFO");
                    foreach (var (chain, index) in ReadProgramChains(File.ReadAllBytes(ifo.FullName)).Select((chain, index) => (chain, index)))
                        titles.Add((Title($"VTS_{group.Key:00}_{index + 1}", chain.Duration, chain.Chapters, files) with { Sectors = chain.Sectors },
                            chain.Sectors.Sum(range => (range.Last - range.First + 1) * SectorSize), complete && chain.Sectors.All(range => (range.Last + 1) * SectorSize <= size)));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException or IndexOutOfRangeException)
                {
                    titles.Add((Title($"VTS_{group.Key:00}", TimeSpan.Zero, [], files), size, false));
                }
            }
        }
        else if (Child(folder, "BDMV") is { } bdmv && Child(bdmv, "STREAM") is { } stream)
        {
            foreach (var file in stream.EnumerateFiles().Where(file => file.Extension.Equals(".m2ts", StringComparison.OrdinalIgnoreCase)).OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase))
                titles.Add((Title($"BD_{Path.GetFileNameWithoutExtension(file.Name)}", TimeSpan.Zero, [], [file.FullName]), file.Length, true));
        }
        return titles;
    }

    /// <summary>
    /// The title program chain table (VTS_PGCIT, at the sector that offset 0xCC names): per chain its BCD playback
    /// time, its programs' first cells (the chapters) and its cells' times and sector ranges. Numbers are big-endian.
    /// </summary>
    private static List<(TimeSpan Duration, List<TimeSpan> Chapters, List<(long First, long Last)> Sectors)> ReadProgramChains(byte[] ifo)
    {
        var table = (int)BinaryPrimitives.ReadUInt32BigEndian(ifo.AsSpan(0xCC)) * SectorSize;
        var chains = new List<(TimeSpan, List<TimeSpan>, List<(long, long)>)>();
        for (var index = 0; index < BinaryPrimitives.ReadUInt16BigEndian(ifo.AsSpan(table)); index++)
        {
            var chain = table + (int)BinaryPrimitives.ReadUInt32BigEndian(ifo.AsSpan(table + 8 + index * 8 + 4));
            var (programs, cells) = (ifo[chain + 2], ifo[chain + 3]);
            var (programMap, cellTable) = (chain + BinaryPrimitives.ReadUInt16BigEndian(ifo.AsSpan(chain + 0xE6)), chain + BinaryPrimitives.ReadUInt16BigEndian(ifo.AsSpan(chain + 0xE8)));
            var cellStarts = new List<TimeSpan> { TimeSpan.Zero };
            var sectors = new List<(long, long)>();
            for (var cell = 0; cell < cells; cell++)
            {
                var entry = cellTable + cell * 24;
                cellStarts.Add(cellStarts[^1] + PlaybackTime(ifo, entry + 4));
                sectors.Add((BinaryPrimitives.ReadUInt32BigEndian(ifo.AsSpan(entry + 8)), BinaryPrimitives.ReadUInt32BigEndian(ifo.AsSpan(entry + 20))));
            }
            chains.Add((PlaybackTime(ifo, chain + 4), Enumerable.Range(0, programs).Select(program => cellStarts[ifo[programMap + program] - 1]).ToList(), sectors));
        }
        return chains;
    }

    /// <summary>BCD hours, minutes, seconds and frames; the frames byte's top two bits give the rate (01 = 25, 11 = 29.97).</summary>
    private static TimeSpan PlaybackTime(byte[] ifo, int at)
    {
        static int Bcd(int value) => (value >> 4) * 10 + (value & 0x0F);
        var frames = ifo[at + 3];
        return TimeSpan.FromSeconds(Bcd(ifo[at]) * 3600 + Bcd(ifo[at + 1]) * 60 + Bcd(ifo[at + 2]) + Bcd(frames & 0x3F) / (frames >> 6 == 3 ? 30000 / 1001d : 25));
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

/// <summary>Turns chosen disc titles into queue items; a DVD title's cells are copied into one prepared file that the queue owns.</summary>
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
                        await CopySectorsAsync(title, source, token);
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

    /// <summary>Copies a DVD title's cells, whose sectors run on across the title set's VOB parts in order.</summary>
    private static async Task CopySectorsAsync(DiscSourceTitle title, string target, CancellationToken token)
    {
        await using var output = File.Create(target);
        var buffer = new byte[1 << 20];
        foreach (var (first, last) in title.Sectors)
        {
            var (position, remaining) = (first * DiscSourceImportService.SectorSize, (last - first + 1) * DiscSourceImportService.SectorSize);
            foreach (var part in title.SourceFiles)
            {
                await using var input = File.OpenRead(part);
                if (position >= input.Length) { position -= input.Length; continue; }
                input.Position = position;
                int read;
                while (remaining > 0 && (read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    remaining -= read;
                }
                if (remaining == 0) break;
                position = 0;
            }
        }
    }

    /// <summary>Deletes the prepared files of disc titles among the given items.</summary>
    public void ReleasePreparedDiscTitles(IEnumerable<MediaItem> items)
    {
        foreach (var item in items.Where(item => item.IsPreparedDiscTitle))
        {
            try { if (File.Exists(item.FilePath)) File.Delete(item.FilePath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
