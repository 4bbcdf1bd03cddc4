using System.IO;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public enum EncodingRateMode { MaximumQuality, AverageBitrate, TargetSize }

public enum JoinStrategy { FastConcat, Reencode }

public enum HdrHandling { Preserve, ToneMapToSdr }

public sealed class ConversionSettings
{
    public ConversionPreset Preset { get; init; } = PresetCatalog.All[0];
    /// <summary>Empty means next to each source.</summary>
    public string OutputDirectory { get; init; } = string.Empty;
    public string Resolution { get; init; } = "Same as source";
    public string FrameRate { get; init; } = "Same as source";
    public int Quality { get; init; } = 22;
    public int AudioBitrate { get; init; } = 192;
    public bool UseHardwareAcceleration { get; init; }
    public bool PreserveMetadata { get; init; } = true;
    public bool PreserveAllTracks { get; init; } = true;
    public HdrHandling HdrHandling { get; init; }
    public EncodingRateMode RateMode { get; init; }
    public int VideoBitrateKbps { get; init; } = 4000;
    public int TargetSizeMb { get; init; } = 700;
    public bool TwoPass { get; init; }
    public bool JoinFiles { get; init; }
    public JoinStrategy JoinStrategy { get; init; }
    public ProEncodingOptions EncodingOptions { get; init; } = new();
}

public sealed class ProEncodingOptions
{
    /// <summary>"Average" or "Variable".</summary>
    public string AudioBitrateType { get; set; } = "Average";
    /// <summary>Variable bitrate quality, 0 (smallest) to 10 (best).</summary>
    public int AudioQuality { get; set; } = 5;
    /// <summary>Null keeps the source's channel count.</summary>
    public int? AudioChannels { get; set; }

    public void Validate()
    {
        if (AudioBitrateType is not ("Average" or "Variable") || AudioQuality is < 0 or > 10 || AudioChannels is < 1 or > 8)
            throw new InvalidDataException("Audio encoding options are outside the supported range.");
    }
}

public sealed record ConversionPreset(string Id, string Name, string Extension, string? VideoEncoder, string? AudioEncoder, bool SupportsVideo,
    bool IsRemux = false, bool CanContainMultipleAudioTracks = true, string? RequiredHardwareEncoder = null)
{
    public string DisplayName => LocalizationService.Current.PresetName(Name);
}

public static class PresetCatalog
{
    public static IReadOnlyList<ConversionPreset> All { get; } =
    [
        new("mp4-h264", "MP4 (H.264)", ".mp4", "libx264", "aac", true),
        new("mp4-hevc", "MP4 (HEVC)", ".mp4", "libx265", "aac", true),
        new("webm-vp9", "WebM (VP9)", ".webm", "libvpx-vp9", "libopus", true),
        new("mkv-copy", "MKV (stream copy)", ".mkv", "copy", "copy", true, IsRemux: true),
        new("mp4-h264-nvenc", "MP4 (H.264, NVIDIA)", ".mp4", "h264_nvenc", "aac", true, RequiredHardwareEncoder: "h264_nvenc"),
        new("mp3", "MP3 audio", ".mp3", null, "libmp3lame", false, CanContainMultipleAudioTracks: false),
        new("flac", "FLAC audio", ".flac", null, "flac", false, CanContainMultipleAudioTracks: false)
    ];
}

/// <summary>The encoders ffmpeg offers that also encoded a test frame on this computer.</summary>
public sealed class HardwareCapabilities(IReadOnlyCollection<string> encoders)
{
    public static HardwareCapabilities None { get; } = new([]);

    public IReadOnlyCollection<string> Encoders { get; } = encoders;

    public string Summary => Encoders.Count == 0
        ? LocalizationService.Current.Text("Software encoding only")
        : LocalizationService.Current.Text("Hardware encoding: {0}", string.Join(", ", Encoders));

    public bool Supports(string encoder) => Encoders.Contains(encoder, StringComparer.Ordinal);
}

/// <summary>Per-item job options: a saved profile and where its output goes.</summary>
public sealed record MediaJobOptions(CustomPresetProfile Profile, string OutputDirectory)
{
    public ConversionSettings ToSettings(JoinStrategy joinStrategy) => Profile.ToSettings(OutputDirectory, joinStrategy);
}

public sealed class ProPreferences
{
    /// <summary>Job options new files get; null keeps the window's settings.</summary>
    public MediaJobOptions? DefaultJobOptions { get; set; }
}

// Field types of MainWindow that nothing reads yet.
public sealed class ProAudioTrackChoice;
public sealed class ProVolumeAnalysis;
public sealed class ProFormatCard;
