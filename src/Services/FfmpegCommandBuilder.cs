/*
 * Turns a media item and conversion settings into an ffmpeg argument list, and derives the
 * durations, output size and bitrates that those arguments use. EffectivePreset may first swap the
 * video encoder for a hardware one; BuildArguments then maps the video, audio and subtitle
 * streams, choosing stream copy when EvaluateProFastCopy approves, or delegating encoder options
 * to AddVideoEncoding and AddAudioEncoding. With pass 1 the list drops audio and subtitles and
 * writes to the null muxer, while pass 2 writes the file; both read or write statistics at the
 * same passLog.
 */
using System.Globalization;
using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Compatible decides stream copy in BuildArguments and rules out two-pass in UsesTwoPass; Reason
/// is a sentence explaining the verdict.
/// </summary>
public sealed record FastCopyEvaluation(bool Compatible, string Reason);

/// <summary>Turns conversion settings into ffmpeg arguments; the queue's estimates use the same figures.</summary>
public static class FfmpegCommandBuilder
{
    /// <summary>
    /// Compared literally with the Resolution and FrameRate settings; any other frame rate string
    /// is passed to -r unchanged.
    /// </summary>
    private const string SameAsSource = "Same as source";
    /// <summary>
    /// Twins are listed in preference order; EffectivePreset takes the first one the hardware
    /// supports, so NVENC wins over QSV and AMF when several are present.
    /// </summary>
    private static readonly Dictionary<string, string[]> HardwareTwins = new()
    {
        ["libx264"] = ["h264_nvenc", "h264_qsv", "h264_amf"],
        ["libx265"] = ["hevc_nvenc", "hevc_qsv", "hevc_amf"],
        ["libaom-av1"] = ["av1_nvenc"]
    };
    /// <summary>
    /// Hardware encoders are absent, so UsesTwoPass is false whenever EffectivePreset has swapped
    /// in a twin.
    /// </summary>
    private static readonly string[] TwoPassEncoders = ["libx264", "libx265", "libvpx-vp9", "libaom-av1"];
    /// <summary>
    /// Only these subtitle codecs survive into MP4, MOV or WebM output, where they are converted to
    /// mov_text or webvtt.
    /// </summary>
    private static readonly string[] TextSubtitleCodecs = ["subrip", "ass", "ssa", "mov_text", "webvtt", "text"];
    /// <summary>
    /// Linearizes the HDR signal at a 100-nit reference, tone maps it in float RGB with BT.709
    /// primaries, then returns to BT.709 limited-range 8-bit 4:2:0.
    /// </summary>
    private const string ToneMapFilter = "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p";

    /// <summary>
    /// Flattens the twin table into its seven hardware encoder names.
    /// </summary>
    public static IEnumerable<string> HardwareEncoders => HardwareTwins.Values.SelectMany(encoders => encoders);

    /// <summary>The preset with its video encoder swapped for a detected hardware twin when acceleration is on.</summary>
    public static ConversionPreset EffectivePreset(ConversionSettings settings, HardwareCapabilities hardware)
    {
        var preset = settings.Preset;
        // An audio-only preset, acceleration turned off or an encoder without twins leaves the
        // preset unchanged.
        if (!settings.UseHardwareAcceleration || preset.VideoEncoder is null || !HardwareTwins.TryGetValue(preset.VideoEncoder, out var twins))
            return preset;
        // A null result, meaning no supported twin, keeps the software encoder.
        var twin = twins.FirstOrDefault(hardware.Supports);
        return twin is null ? preset : preset with { VideoEncoder = twin };
    }

    /// <summary>Kept segments replace the trim range; a missing trim end is the full duration.</summary>
    public static TimeSpan OutputDuration(MediaItem item)
    {
        // Segments of 10 s and 20 s give 30 s; with no segments, a 100 s item trimmed from 5 s
        // with no end gives 95 s.
        var duration = item.Segments.Count > 0
            ? TimeSpan.FromTicks(item.Segments.Sum(segment => segment.Duration.Ticks))
            : (item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero);
        // A trim start after the trim end would give a negative span, which becomes zero.
        return duration > TimeSpan.Zero ? duration : TimeSpan.Zero;
    }

    /// <summary>Null for audio output; the source size, or the source fitted into the chosen resolution.</summary>
    public static (int Width, int Height)? OutputDimensions(MediaItem item, ConversionSettings settings)
    {
        if (!settings.Preset.SupportsVideo || !item.HasVideo) return null;
        var box = settings.Resolution.Split('x');
        // A remux preset, a resolution that is not two integers (such as "Same as source") or an
        // unknown source size keeps the source size.
        if (settings.Preset.IsRemux || box.Length != 2 || !int.TryParse(box[0], out var boxWidth) || !int.TryParse(box[1], out var boxHeight) || item.Width <= 0 || item.Height <= 0)
            return (item.Width, item.Height);
        // The smaller ratio fits both sides inside the box and keeps the aspect ratio; a smaller
        // source is enlarged. A 1920x800 source in 1280x720 scales by 0.667 to 1280x534.
        var scale = Math.Min((double)boxWidth / item.Width, (double)boxHeight / item.Height);
        return (Even(item.Width * scale), Even(item.Height * scale));
    }

    /// <summary>Per-track audio kbps; 0 where no fixed rate applies (copy, lossless, variable bitrate).</summary>
    public static int AudioBitrateKbps(MediaItem item, ConversionSettings settings, ConversionPreset preset) =>
        !item.HasAudio || preset.AudioEncoder is null or "copy" or "flac" or "alac" || settings.EncodingOptions.AudioBitrateType == "Variable"
            ? 0 : settings.AudioBitrate;

    /// <summary>
    /// Two kept tracks at 192 kbps give 384 kbps.
    /// </summary>
    public static int TotalAudioBitrateKbps(MediaItem item, ConversionSettings settings, ConversionPreset preset) =>
        AudioBitrateKbps(item, settings, preset) * KeptAudioTracks(item, settings).Count;

    /// <summary>0 in maximum quality mode; in target size mode what is left of the size after the audio.</summary>
    public static int VideoBitrateKbps(MediaItem item, ConversionSettings settings, int totalAudioKbps) =>
        VideoBitrateKbps(OutputDuration(item), settings, totalAudioKbps);

    /// <summary>
    /// 100 MB over 600 s with 128 kbps audio: 838,860,800 bits × 0.98 / 1000 / 600 ≈ 1370, minus
    /// 128 gives 1242 kbps. Math.Max avoids dividing by a zero duration.
    /// </summary>
    public static int VideoBitrateKbps(TimeSpan duration, ConversionSettings settings, int totalAudioKbps) => settings.RateMode switch
    {
        EncodingRateMode.AverageBitrate => settings.VideoBitrateKbps,
        // Two percent of the size is left for the container.
        EncodingRateMode.TargetSize => Math.Clamp((int)(settings.TargetSizeMb * 1024d * 1024d * 8 * 0.98 / 1000 / Math.Max(1, duration.TotalSeconds)) - totalAudioKbps, 100, 200_000),
        _ => 0
    };

    /// <summary>Selected audio tracks in source order; one when the settings or the container keep one.</summary>
    public static List<int> KeptAudioTracks(MediaItem item, ConversionSettings settings)
    {
        // A preset without an audio encoder keeps no audio tracks.
        if (settings.Preset.AudioEncoder is null) return [];
        // Tracks past the end of the metadata list count as selected, so an item with three
        // streams but metadata for two keeps the third.
        var kept = Enumerable.Range(0, item.AudioTrackCount).Where(index => index >= item.AudioTracks.Count || item.AudioTracks[index].IsSelected).ToList();
        return !settings.PreserveAllTracks || !settings.Preset.CanContainMultipleAudioTracks ? kept.Take(1).ToList() : kept;
    }

    /// <summary>Stream copy works for a remux preset, or when the source codecs already match and nothing asks for re-encoding.</summary>
    public static FastCopyEvaluation EvaluateProFastCopy(MediaItem item, ConversionSettings settings)
    {
        // The checks run in order and the first failure gives the reason.
        var preset = settings.Preset;
        if (preset.IsRemux) return new(true, "The output format copies the streams.");
        // The encoder's codec family must equal the probed codec name, so libx264 matches an h264
        // source.
        if (preset.SupportsVideo && (!item.HasVideo || Family(preset.VideoEncoder) != item.VideoCodec))
            return new(false, "The video codec differs from the output format.");
        var audio = KeptAudioTracks(item, settings);
        // Each kept track uses its own codec when metadata exists, else the item-level audio
        // codec.
        if (audio.Any(index => Family(preset.AudioEncoder) != ((index < item.AudioTracks.Count ? item.AudioTracks[index].Codec : null) ?? item.AudioCodec)))
            return new(false, "The audio codec differs from the output format.");
        // A video preset copies only at source size and frame rate, in maximum quality mode, and
        // without HDR tone mapping.
        if (preset.SupportsVideo && (settings.Resolution != SameAsSource || settings.FrameRate != SameAsSource || settings.RateMode != EncodingRateMode.MaximumQuality
            || settings.HdrHandling == HdrHandling.ToneMapToSdr && item.IsHdr))
            return new(false, "The video settings need re-encoding.");
        if (audio.Count > 0 && (settings.EncodingOptions.AudioChannels is not null || settings.EncodingOptions.AudioBitrateType == "Variable"))
            return new(false, "The audio settings need re-encoding.");
        // Any segment or trim point forces encoding, so a copied output is always the whole
        // source.
        if (item.Segments.Count > 0 || item.TrimStart is not null || item.TrimEnd is not null)
            return new(false, "Cutting needs re-encoding.");
        return new(true, "The source codecs already match the output format.");
    }

    /// <summary>
    /// The arguments that write one range of an item. size and frameRate override the settings so joined parts
    /// match; videoKbps overrides the computed bitrate; pass 1 and 2 are the two-pass runs.
    /// </summary>
    internal static List<string> BuildArguments(MediaItem item, ConversionSettings settings, ConversionPreset preset, string output,
        TimeSpan? start = null, TimeSpan? end = null, (int Width, int Height)? size = null, string? frameRate = null, int? videoKbps = null,
        int pass = 0, string? passLog = null)
    {
        // Errors only on stderr, key=value progress on stdout, no stdin reads, and overwriting an
        // existing output.
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-progress", "pipe:1", "-nostats", "-y" };
        // Placed before -i, -ss seeks in the input; a zero start is left out.
        if (start is { } from && from > TimeSpan.Zero) arguments.AddRange(["-ss", Seconds(from)]);
        arguments.AddRange(["-i", item.FilePath]);
        // -t takes a length, not an end time: start 10 s and end 25 s give -t 15.
        if (end is { } to) arguments.AddRange(["-t", Seconds(to - (start ?? TimeSpan.Zero))]);
        // One copy decision covers both video and audio.
        var copy = preset.IsRemux || EvaluateProFastCopy(item, settings).Compatible;
        var extension = Path.GetExtension(output).ToLowerInvariant();

        if (preset.SupportsVideo && item.HasVideo)
        {
            // Capital V leaves out cover art, which is stored as a video stream.
            arguments.AddRange(["-map", "0:V:0"]);
            if (copy) arguments.AddRange(["-c:v", "copy"]);
            else AddVideoEncoding(arguments, item, settings, preset, size, frameRate, videoKbps, pass, passLog);
        }
        else arguments.Add("-vn");

        // Pass 1 only gathers video statistics, so it maps no audio and adds -an.
        var audio = pass == 1 ? new List<int>() : KeptAudioTracks(item, settings);
        foreach (var index in audio) arguments.AddRange(["-map", $"0:a:{index}"]);
        if (audio.Count == 0) arguments.Add("-an");
        else if (copy) arguments.AddRange(["-c:a", "copy"]);
        else AddAudioEncoding(arguments, item, settings, preset, size is not null);

        // Subtitles are kept only when all tracks are preserved and the preset carries video.
        var subtitles = pass == 1 || !preset.SupportsVideo || !settings.PreserveAllTracks ? new List<int>() : KeptSubtitleTracks(item, extension);
        foreach (var index in subtitles) arguments.AddRange(["-map", $"0:s:{index}"]);
        if (subtitles.Count == 0) arguments.Add("-sn");
        else arguments.AddRange(["-c:s", extension switch { ".mp4" or ".m4v" or ".mov" => "mov_text", ".webm" => "webvtt", _ => "copy" }]);

        // With metadata off, -1 strips the container tags and chapters instead of copying them
        // from input 0.
        arguments.AddRange(settings.PreserveMetadata ? ["-map_metadata", "0", "-map_chapters", "0"] : ["-map_metadata", "-1", "-map_chapters", "-1"]);
        // Track metadata is addressed by output index, so kept audio [0, 2] puts source track 2's
        // tags on output stream 1.
        AddTrackMetadata(arguments, "a", audio, item.AudioTracks);
        AddTrackMetadata(arguments, "s", subtitles, item.SubtitleTracks);
        if (pass == 1) arguments.AddRange(["-f", "null", "-"]);
        else
        {
            // Moving the index to the front lets MP4 and MOV files start playing before they are
            // fully downloaded.
            if (extension is ".mp4" or ".m4v" or ".mov") arguments.AddRange(["-movflags", "+faststart"]);
            arguments.Add(output);
        }
        return arguments;
    }

    /// <summary>
    /// Two-pass needs a bitrate-driven mode, real encoding rather than copy, and one of the
    /// software encoders listed.
    /// </summary>
    internal static bool UsesTwoPass(MediaItem item, ConversionSettings settings, ConversionPreset preset) =>
        settings.TwoPass && settings.RateMode != EncodingRateMode.MaximumQuality && preset.SupportsVideo && item.HasVideo
        && !preset.IsRemux && !EvaluateProFastCopy(item, settings).Compatible && TwoPassEncoders.Contains(preset.VideoEncoder);

    /// <summary>
    /// Invariant culture keeps a dot as separator in any locale, with up to millisecond precision:
    /// 90.5 s gives "90.5".
    /// </summary>
    internal static string Seconds(TimeSpan value) => value.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    private static void AddVideoEncoding(List<string> arguments, MediaItem item, ConversionSettings settings, ConversionPreset preset,
        (int Width, int Height)? size, string? frameRate, int? videoKbps, int pass, string? passLog)
    {
        var encoder = preset.VideoEncoder!;
        var filters = new List<string>();
        var toneMap = settings.HdrHandling == HdrHandling.ToneMapToSdr && item.IsHdr;
        if (toneMap) filters.Add(ToneMapFilter);
        // An explicit size for joined parts overrides the fitted size; no scale filter is added
        // when the target already equals the source.
        if ((size ?? OutputDimensions(item, settings)) is { } target && (target.Width != item.Width || target.Height != item.Height))
            filters.Add($"scale={target.Width}:{target.Height}:flags=lanczos,setsar=1");
        if (filters.Count > 0) arguments.AddRange(["-vf", string.Join(",", filters)]);
        if ((frameRate ?? settings.FrameRate) is var rate && rate != SameAsSource) arguments.AddRange(["-r", rate]);
        arguments.AddRange(["-c:v", encoder]);
        // Players expect 4:2:0 H.264; libx264 would otherwise keep an RGB or 4:4:4 source's layout.
        if (encoder == "libx264") arguments.AddRange(["-pix_fmt", "yuv420p"]);
        var quality = settings.Quality.ToString(CultureInfo.InvariantCulture);
        if (settings.RateMode == EncodingRateMode.MaximumQuality)
        {
            // Quality 23 becomes -crf 23 for x264, -cq 23 for NVENC and -q:v 14 (23 × 31 / 51 ≈
            // 13.98) for mpeg2video; an unlisted encoder gets no quality option.
            arguments.AddRange(encoder switch
            {
                "libx264" or "libx265" => ["-crf", quality],
                "libvpx-vp9" or "libaom-av1" => ["-crf", quality, "-b:v", "0"],
                _ when encoder.EndsWith("_nvenc", StringComparison.Ordinal) => ["-rc", "vbr", "-cq", quality, "-b:v", "0"],
                _ when encoder.EndsWith("_qsv", StringComparison.Ordinal) => ["-global_quality", quality],
                _ when encoder.EndsWith("_amf", StringComparison.Ordinal) => ["-rc", "cqp", "-qp_i", quality, "-qp_p", quality],
                // Quantizer-based encoders take 2 (best) to 31; the slider's 1 to 51 is scaled onto it.
                "mpeg2video" or "mpeg1video" or "mpeg4" or "h263" or "flv1" or "libtheora" => ["-q:v", Math.Clamp((int)Math.Round(settings.Quality * 31 / 51d), 2, 31).ToString(CultureInfo.InvariantCulture)],
                _ => []
            });
        }
        else
        {
            // An explicit bitrate keeps joined parts and both passes at one rate.
            var kbps = videoKbps ?? VideoBitrateKbps(item, settings, TotalAudioBitrateKbps(item, settings, preset));
            arguments.AddRange(["-b:v", $"{kbps}k"]);
        }
        // The null muxer of pass 1 passes frames through while pass 2's muxer may drop or repeat them; both passes must encode the same frames.
        if (pass > 0) arguments.AddRange(["-fps_mode", "cfr"]);
        // libx265 reads its pass and stats file through -x265-params; the other two-pass encoders
        // take -pass and -passlogfile.
        if (pass > 0)
            arguments.AddRange(encoder == "libx265" ? ["-x265-params", $"pass={pass}:stats={passLog}"] : ["-pass", pass.ToString(CultureInfo.InvariantCulture), "-passlogfile", passLog!]);
    }

    /// <summary>
    /// joinedPart is set when BuildArguments received an explicit size.
    /// </summary>
    private static void AddAudioEncoding(List<string> arguments, MediaItem item, ConversionSettings settings, ConversionPreset preset, bool joinedPart)
    {
        var encoder = preset.AudioEncoder!;
        var options = settings.EncodingOptions;
        arguments.AddRange(["-c:a", encoder]);
        if (options.AudioBitrateType == "Variable")
        {
            var quality = options.AudioQuality;
            // Quality 4 gives -q:a 6 for libmp3lame, 0.8 for aac, 4 for libvorbis and 96k for
            // libopus; other encoders get no option.
            arguments.AddRange(encoder switch
            {
                "libmp3lame" => ["-q:a", Math.Clamp(10 - quality, 0, 9).ToString(CultureInfo.InvariantCulture)],
                "aac" => ["-q:a", Math.Max(0.1, quality / 5d).ToString("0.0#", CultureInfo.InvariantCulture)],
                "libvorbis" => ["-q:a", quality.ToString(CultureInfo.InvariantCulture)],
                "libopus" => ["-vbr", "on", "-b:a", $"{32 + quality * 16}k"],
                _ => []
            });
        }
        else if (AudioBitrateKbps(item, settings, preset) is > 0 and var kbps)
            arguments.AddRange(["-b:a", $"{kbps}k"]);
        // Joined parts need one audio layout to be concatenated without re-encoding.
        if (options.AudioChannels is { } channels) arguments.AddRange(["-ac", channels.ToString(CultureInfo.InvariantCulture)]);
        else if (joinedPart) arguments.AddRange(["-ac", "2"]);
        // A common 48 kHz rate goes with the stereo layout so parts concatenate.
        if (joinedPart) arguments.AddRange(["-ar", "48000"]);
    }

    /// <summary>
    /// Subtitles past the end of the metadata list count as selected, but for MP4 or WebM a track
    /// whose codec is unknown is dropped.
    /// </summary>
    internal static List<int> KeptSubtitleTracks(MediaItem item, string extension) =>
        Enumerable.Range(0, item.SubtitleTrackCount)
            .Where(index => index >= item.SubtitleTracks.Count || item.SubtitleTracks[index].IsSelected)
            // MP4 and WebM take only text subtitles, converted to their own format.
            .Where(index => extension is not (".mp4" or ".m4v" or ".mov" or ".webm") || index < item.SubtitleCodecs.Count && TextSubtitleCodecs.Contains(item.SubtitleCodecs[index]))
            .ToList();

    /// <summary>
    /// Tracks without metadata get no tags or disposition; the others get language, title and a
    /// disposition, where "0" clears flags the stream would otherwise carry over.
    /// </summary>
    internal static void AddTrackMetadata(List<string> arguments, string kind, List<int> kept, List<MediaTrackMetadata> tracks)
    {
        for (var output = 0; output < kept.Count; output++)
        {
            if (kept[output] >= tracks.Count) continue;
            var track = tracks[kept[output]];
            if (!string.IsNullOrWhiteSpace(track.Language)) arguments.AddRange([$"-metadata:s:{kind}:{output}", $"language={track.Language}"]);
            if (track.Title is not null) arguments.AddRange([$"-metadata:s:{kind}:{output}", $"title={track.Title}"]);
            var flags = new[] { (track.IsDefault, "default"), (track.IsForced, "forced"), (track.IsOriginal, "original"), (track.IsCommentary, "comment"),
                (track.IsHearingImpaired, "hearing_impaired"), (track.IsVisualImpaired, "visual_impaired") }.Where(flag => flag.Item1).Select(flag => flag.Item2).ToList();
            arguments.AddRange([$"-disposition:{kind}:{output}", flags.Count == 0 ? "0" : string.Join("+", flags)]);
        }
    }

    /// <summary>
    /// Maps encoder names to the codec names probing reports; names such as aac or flac map to
    /// themselves.
    /// </summary>
    private static string? Family(string? encoder) => encoder switch
    {
        "libx264" => "h264",
        "libx265" => "hevc",
        "libvpx-vp9" => "vp9",
        "libaom-av1" => "av1",
        "libmp3lame" => "mp3",
        "libopus" => "opus",
        "libvorbis" => "vorbis",
        // Hardware encoders are named after their codec: h264_nvenc, hevc_qsv.
        _ when encoder?.IndexOf('_') is > 0 and var cut => encoder[..cut],
        _ => encoder
    };

    /// <summary>
    /// Rounds to the nearest even size with a minimum of 2, as 4:2:0 encoding needs: 533.33 gives
    /// 534.
    /// </summary>
    private static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
}
