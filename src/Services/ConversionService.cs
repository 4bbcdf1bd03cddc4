/*
 * Turns queue items into finished media files by running ffmpeg. ConvertAsync handles one item and
 * JoinAsync several. Each picks a free output name, expands items into parts (their kept segments,
 * or else their single trimmed range) and passes them to WriteAsync. WriteAsync either encodes
 * directly, stream-copies the sources through a concat list, or encodes each part and then
 * concatenates the results. Output goes to a temporary path plus a per-run scratch folder and is
 * moved to the final name only after the run finishes uncancelled, while ffmpeg's out_time_us
 * lines become ProgressChanged percentages over the summed length of all parts.
 */
using System.Globalization;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Item is null for progress that belongs to no single item, namely the fast join and the closing
/// 100 percent.
/// </summary>
public sealed record ConversionProgress(MediaItem? Item, double Percent);

/// <summary>Converts or joins queue items with ffmpeg, writing beside the final file and moving it into place.</summary>
public sealed class ConversionService(FfmpegLocator locator)
{
    private sealed record Part(MediaItem Item, TimeSpan? Start, TimeSpan? End)
    {
        /// <summary>
        /// A missing end means the item's end and a missing start means zero, so Start 10 s with no
        /// End on a 60 s item gives 50 s. The 1 ms floor keeps the summed total above zero, which
        /// Report divides by.
        /// </summary>
        public double Seconds => Math.Max(0.001, ((End ?? Item.Duration) - (Start ?? TimeSpan.Zero)).TotalSeconds);
    }

    public event EventHandler<ConversionProgress>? ProgressChanged;

    /// <summary>
    /// Passed to EffectivePreset on every conversion, so set it before converting to let hardware
    /// encoders be chosen.
    /// </summary>
    public HardwareCapabilities Hardware { get; set; } = HardwareCapabilities.None;

    public async Task<string> ConvertAsync(MediaItem item, ConversionSettings settings, CancellationToken token)
    {
        locator.EnsureAvailable();
        var preset = FfmpegCommandBuilder.EffectivePreset(settings, Hardware);
        var final = OutputPathService.CreateAvailableNamedPath(OutputDirectory(item, settings), item.OutputNameOverride ?? item.Title, preset.Extension);
        // Kept segments take precedence; the item's trim range applies only when it has no
        // segments.
        var parts = item.Segments.Count > 0 ? item.Segments.Select(segment => new Part(item, segment.Start, segment.End)).ToList() : [new Part(item, item.TrimStart, item.TrimEnd)];
        // Several kept segments are written as parts with the same settings, then joined without re-encoding.
        await WriteAsync(final, parts, settings, preset, false, token);
        return final;
    }

    public async Task<string> JoinAsync(IReadOnlyList<MediaItem> items, ConversionSettings settings, CancellationToken token)
    {
        locator.EnsureAvailable();
        var preset = FfmpegCommandBuilder.EffectivePreset(settings, Hardware);
        // The name and output folder come from the first item, so an empty list fails at items[0].
        var final = OutputPathService.CreateAvailableNamedPath(OutputDirectory(items[0], settings), LocalizationService.Current.Text("{0} (joined)", items[0].OutputNameOverride ?? items[0].Title), preset.Extension);
        // Parts follow queue order, each item adding its segments in order or its one trimmed
        // range.
        var parts = items.SelectMany(item => item.Segments.Count > 0
            ? item.Segments.Select(segment => new Part(item, segment.Start, segment.End))
            : [new Part(item, item.TrimStart, item.TrimEnd)]).ToList();
        await WriteAsync(final, parts, settings, preset, true, token);
        return final;
    }

    /// <summary>
    /// One part is written directly. A fast join reads the sources in place through the concat list; otherwise
    /// the parts are encoded one by one and then concatenated with stream copy.
    /// </summary>
    private async Task WriteAsync(string final, List<Part> parts, ConversionSettings settings, ConversionPreset preset, bool join, CancellationToken token)
    {
        var temporary = OutputPathService.CreateTemporaryPath(final);
        // A fresh GUID folder per run keeps concat lists, encoded parts and two-pass logs of
        // parallel runs apart.
        var work = Path.Combine(Path.GetTempPath(), "FreeVideoConverter", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The sum of all part lengths is the denominator for every percentage of this run.
        var total = parts.Sum(part => part.Seconds);
        try
        {
            // Example: ConvertAsync with three segments takes the last branch. A fast join
            // concatenates the sources directly and passes the first item so its track choices
            // apply. The last branch gives its concat a no-op progress because the part encodes
            // already reported up to the end.
            if (parts.Count == 1 && !join)
                await EncodeAsync(parts[0], settings, preset, temporary, work, null, null, null, seconds => Report(parts[0].Item, seconds, total), token);
            else if (join && settings.JoinStrategy == JoinStrategy.FastConcat)
                await ConcatAsync(parts, settings, preset, temporary, work, seconds => Report(null, seconds, total), token, parts[0].Item);
            else
                await ConcatAsync(await EncodePartsAsync(parts, settings, preset, work, join, total, token), settings, preset, temporary, work, _ => { }, token);
            // Checked before the move so that a cancelled run never leaves a finished-looking file
            // at the final path.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, final);
            ProgressChanged?.Invoke(this, new ConversionProgress(null, 100));
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers of a failed or cancelled run.
            if (File.Exists(temporary)) File.Delete(temporary);
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    private async Task<List<Part>> EncodePartsAsync(List<Part> parts, ConversionSettings settings, ConversionPreset preset, string work, bool join, double total, CancellationToken token)
    {
        // Joined sources differ in size and rate, so every part takes the first video's, and the bitrate is
        // worked out over the whole joined length.
        var firstVideo = parts.Select(part => part.Item).FirstOrDefault(item => item.HasVideo);
        // Dimensions and rate are forced only for joins, and only when some part has video.
        var size = join && firstVideo is not null ? FfmpegCommandBuilder.OutputDimensions(firstVideo, settings) : null;
        // A source rate of 29.97002997 is written as 29.97 by the 0.### format, with a dot
        // whatever the user's culture.
        var rate = join && firstVideo is not null && settings.FrameRate == "Same as source" ? firstVideo.FrameRate.ToString("0.###", CultureInfo.InvariantCulture) : null;
        // The bitrate is sized over the joined length using the highest audio bitrate among the
        // parts; without a join each part gets its own rate from the builder.
        int? videoKbps = join ? FfmpegCommandBuilder.VideoBitrateKbps(TimeSpan.FromSeconds(total), settings, parts.Max(part => FfmpegCommandBuilder.TotalAudioBitrateKbps(part.Item, settings, preset))) : null;
        var encoded = new List<Part>();
        var done = 0d;
        foreach (var part in parts)
        {
            // Parts are named part0000, part0001 and so on by position, so the concat list keeps
            // the encode order.
            var path = Path.Combine(work, $"part{encoded.Count:0000}{preset.Extension}");
            // The offset is copied per iteration so each callback adds its own part's progress to
            // the seconds already done. Example: parts of 30 s and 60 s, 15 s into the second
            // reports 45 of 90, which is 50%.
            var before = done;
            await EncodeAsync(part, settings, preset, path, work, size, rate, videoKbps, seconds => Report(part.Item, before + seconds, total), token);
            done += part.Seconds;
            // The encoded file becomes a part without cut points, since its range was already
            // applied while encoding.
            encoded.Add(new Part(new MediaItem { FilePath = path }, null, null));
        }
        return encoded;
    }

    private async Task EncodeAsync(Part part, ConversionSettings settings, ConversionPreset preset, string output, string work,
        (int Width, int Height)? size, string? rate, int? videoKbps, Action<double> progress, CancellationToken token)
    {
        // Both passes share a unique log prefix in the scratch folder and split the progress in
        // halves. For a 40 s part, pass one at 20 s reports 10 s and pass two at 20 s reports 30
        // s.
        if (FfmpegCommandBuilder.UsesTwoPass(part.Item, settings, preset))
        {
            var log = Path.Combine(work, "pass" + Guid.NewGuid().ToString("N"));
            await RunFfmpegAsync(FfmpegCommandBuilder.BuildArguments(part.Item, settings, preset, output, part.Start, part.End, size, rate, videoKbps, 1, log), seconds => progress(seconds / 2), token);
            await RunFfmpegAsync(FfmpegCommandBuilder.BuildArguments(part.Item, settings, preset, output, part.Start, part.End, size, rate, videoKbps, 2, log), seconds => progress((part.Seconds + seconds) / 2), token);
        }
        else await RunFfmpegAsync(FfmpegCommandBuilder.BuildArguments(part.Item, settings, preset, output, part.Start, part.End, size, rate, videoKbps), progress, token);
    }

    /// <summary>Stream-copies parts in order through ffmpeg's concat list, which also carries each part's cut points.</summary>
    private async Task ConcatAsync(List<Part> parts, ConversionSettings settings, ConversionPreset preset, string output, string work, Action<double> progress, CancellationToken token,
        MediaItem? source = null)
    {
        // The list lives in the scratch folder, so entries use full paths, and -safe 0 below lets
        // ffmpeg accept them.
        var list = Path.Combine(work, "concat.txt");
        var lines = new List<string> { "ffconcat version 1.0" };
        foreach (var part in parts)
        {
            // A single quote inside a path is closed, escaped and reopened as '\'' to fit the
            // list's quoting.
            lines.Add($"file '{Path.GetFullPath(part.Item.FilePath).Replace("'", @"'\''")}'");
            // Only sources read in place carry cut points; encoded parts were already cut.
            if (part.Start is { } start) lines.Add("inpoint " + FfmpegCommandBuilder.Seconds(start));
            if (part.End is { } end) lines.Add("outpoint " + FfmpegCommandBuilder.Seconds(end));
        }
        await File.WriteAllLinesAsync(list, lines, token);
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-progress", "pipe:1", "-nostats", "-y", "-f", "concat", "-safe", "0", "-i", list };
        // The trailing ? makes a map optional, so inputs without that stream do not fail the run.
        if (preset.SupportsVideo) arguments.AddRange(["-map", "0:v:0?"]);
        // Subtitles are carried only into MKV video output with all tracks kept.
        var subtitles = settings.PreserveAllTracks && preset.SupportsVideo && preset.Extension == ".mkv";
        if (source is null)
        {
            // Encoded parts keep all audio only when preserving tracks into a container that holds
            // several; otherwise only the first.
            arguments.AddRange(["-map", settings.PreserveAllTracks && preset.CanContainMultipleAudioTracks ? "0:a?" : "0:a:0?"]);
            if (subtitles) arguments.AddRange(["-map", "0:s?"]);
        }
        else
        {
            // Sources read in place keep the first item's chosen tracks with their edits, as a single conversion does.
            var audio = FfmpegCommandBuilder.KeptAudioTracks(source, settings);
            var kept = subtitles ? FfmpegCommandBuilder.KeptSubtitleTracks(source, preset.Extension) : [];
            // Track indexes come from the first item and apply to every entry of the list, so
            // later sources are read by the same numbering.
            foreach (var index in audio) arguments.AddRange(["-map", $"0:a:{index}"]);
            foreach (var index in kept) arguments.AddRange(["-map", $"0:s:{index}"]);
            FfmpegCommandBuilder.AddTrackMetadata(arguments, "a", audio, source.AudioTracks);
            FfmpegCommandBuilder.AddTrackMetadata(arguments, "s", kept, source.SubtitleTracks);
        }
        arguments.AddRange(["-c", "copy"]);
        // 0 copies the input's global metadata, and -1 drops it.
        arguments.AddRange(settings.PreserveMetadata ? ["-map_metadata", "0"] : ["-map_metadata", "-1"]);
        // faststart moves the MP4-family index to the front of the file once writing ends.
        if (preset.Extension is ".mp4" or ".m4v" or ".mov") arguments.AddRange(["-movflags", "+faststart"]);
        arguments.Add(output);
        await RunFfmpegAsync(arguments, progress, token);
    }

    private Task RunFfmpegAsync(List<string> arguments, Action<double> progress, CancellationToken token) =>
        ProAiUpscaleService.RunAsync(locator.FfmpegPath, arguments, token, line =>
        {
            // The key out_time_us= is 12 characters; the rest is the written time in microseconds.
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), out var microseconds))
                progress(microseconds / 1_000_000d);
        });

    private void Report(MediaItem? item, double seconds, double total) =>
        ProgressChanged?.Invoke(this, new ConversionProgress(item, Math.Clamp(seconds * 100 / total, 0, 99.9)));

    private static string OutputDirectory(MediaItem item, ConversionSettings settings)
    {
        // A blank setting writes beside the source file; a named folder is created when missing.
        var directory = string.IsNullOrWhiteSpace(settings.OutputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(item.FilePath))! : settings.OutputDirectory;
        Directory.CreateDirectory(directory);
        return directory;
    }
}
