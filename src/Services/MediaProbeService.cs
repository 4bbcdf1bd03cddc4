/*
 * Runs ffprobe on one file and turns its JSON into a MediaItem. Duration and size come from the
 * format section. The first non-cover video stream and the first audio stream supply the item's
 * main facts, every audio and subtitle stream becomes a track, and each chapter contributes its
 * start time. Small helpers read fields leniently, giving null, false or 0 when a property is
 * missing or has the wrong JSON kind, so a sparse probe still builds an item. It throws
 * InvalidDataException when ffprobe reports plain text or finds neither audio nor video.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Reads a source's streams, tracks and chapters from ffprobe's JSON.</summary>
public sealed class MediaProbeService(FfmpegLocator locator)
{
    public async Task<MediaItem> ProbeMetadataOnlyAsync(string path, CancellationToken token)
    {
        var json = await ProAiUpscaleService.RunAsync(locator.FfprobePath, ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", path], token);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A default JsonElement has an Undefined kind, which the object check below rejects.
        var format = root.TryGetProperty("format", out var formatElement) ? formatElement : default;
        // ffprobe reads plain text as the "tty" format; that is never media.
        if (format.ValueKind != JsonValueKind.Object || Text(format, "format_name") == "tty")
            throw new InvalidDataException(LocalizationService.Current.Text("{0} is not a media file.", Path.GetFileName(path)));
        var item = new MediaItem
        {
            FilePath = path,
            Title = Path.GetFileNameWithoutExtension(path),
            Duration = TimeSpan.FromSeconds(Number(format, "duration")),
            FileSize = long.TryParse(Text(format, "size"), out var size) ? size : new FileInfo(path).Length
        };
        foreach (var stream in root.TryGetProperty("streams", out var streams) ? streams.EnumerateArray() : default)
        {
            switch (Text(stream, "codec_type"))
            {
                // Cover art is a video stream marked attached_pic; it is not the video.
                case "video" when !item.HasVideo && !Flag(stream, "attached_pic"):
                    // Only the first such stream fills the video facts; later video streams are
                    // passed over.
                    item.HasVideo = true;
                    item.Width = stream.TryGetProperty("width", out var width) ? width.GetInt32() : 0;
                    item.Height = stream.TryGetProperty("height", out var height) ? height.GetInt32() : 0;
                    // Prefers the average rate and falls back to the nominal rate when the average
                    // is 0/0 or missing. For example, "30000/1001" gives about 29.97.
                    item.FrameRate = Ratio(Text(stream, "avg_frame_rate")) is > 0 and var average ? average : Ratio(Text(stream, "r_frame_rate"));
                    item.VideoCodec = Text(stream, "codec_name") ?? string.Empty;
                    // The PQ and HLG transfer characteristics mark the item as HDR.
                    item.IsHdr = Text(stream, "color_transfer") is "smpte2084" or "arib-std-b67";
                    break;
                case "audio":
                    // The first audio stream sets the item's audio facts, but every audio stream
                    // is still added as a track.
                    if (!item.HasAudio)
                    {
                        item.HasAudio = true;
                        item.AudioCodec = Text(stream, "codec_name") ?? string.Empty;
                        item.AudioChannels = stream.TryGetProperty("channels", out var channels) ? channels.GetInt32() : 0;
                        // Matroska keeps the bitrate only in its BPS statistics tag.
                        item.AudioBitrateKbps = (int)((Number(stream, "bit_rate") is > 0 and var rate ? rate : Number(Tags(stream), "BPS")) / 1000);
                    }
                    item.AudioTracks.Add(Track(stream));
                    break;
                case "subtitle":
                    item.SubtitleTracks.Add(Track(stream));
                    item.SubtitleCodecs.Add(Text(stream, "codec_name") ?? string.Empty);
                    break;
            }
        }
        foreach (var chapter in root.TryGetProperty("chapters", out var chapters) ? chapters.EnumerateArray() : default)
            item.Chapters.Add(TimeSpan.FromSeconds(Number(chapter, "start_time")));
        (item.AudioTrackCount, item.SubtitleTrackCount) = (item.AudioTracks.Count, item.SubtitleTracks.Count);
        if (!item.HasVideo && !item.HasAudio)
            throw new InvalidDataException(LocalizationService.Current.Text("{0} has no audio or video stream.", Path.GetFileName(path)));
        return item;
    }

    private static MediaTrackMetadata Track(JsonElement stream)
    {
        var tags = Tags(stream);
        var language = Text(tags, "language");
        // The language "und", meaning undetermined, is stored as no language.
        return new MediaTrackMetadata(language is null or "und" ? null : language, Text(tags, "title"), true, Flag(stream, "default"),
            Flag(stream, "forced"), Flag(stream, "original"), Flag(stream, "comment"),
            Flag(stream, "hearing_impaired"), Flag(stream, "visual_impaired")) { Codec = Text(stream, "codec_name") };
    }

    private static JsonElement Tags(JsonElement stream) => stream.TryGetProperty("tags", out var tags) ? tags : default;

    /// <summary>
    /// Disposition flags are 0 or 1; a missing disposition or a missing flag reads as false.
    /// </summary>
    private static bool Flag(JsonElement stream, string name) =>
        stream.TryGetProperty("disposition", out var disposition) && disposition.TryGetProperty(name, out var flag) && flag.GetInt32() == 1;

    /// <summary>
    /// Only string values count. A number, or an element that is not an object, gives null, which
    /// is why numeric fields are parsed from their text.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Uses the invariant culture, so "12.5" parses the same under any system locale; unparsable or
    /// missing text gives 0.
    /// </summary>
    private static double Number(JsonElement element, string name) =>
        double.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Parses ffprobe's "num/den" rates. A zero denominator, as in "0/0", or any other shape gives
    /// 0.
    /// </summary>
    private static double Ratio(string? text)
    {
        var parts = (text ?? "").Split('/');
        return parts.Length == 2 && double.TryParse(parts[0], CultureInfo.InvariantCulture, out var numerator)
            && double.TryParse(parts[1], CultureInfo.InvariantCulture, out var denominator) && denominator > 0 ? numerator / denominator : 0;
    }
}
