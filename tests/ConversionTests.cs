/*
 * End-to-end tests that make short clips from ffmpeg's lavfi sources, probe them, run them through
 * the conversion and join services, then probe the results to check codecs, duration, kept tracks
 * and file size. Two tests check the command builder's decisions without encoding anything: when
 * fast copy is allowed, and which encoder the H.264 preset uses when no hardware encoder is
 * detected. Every test shares one FfmpegLocator and the catalogue's "mp4-h264" preset.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class ConversionTests
{
    private static readonly FfmpegLocator Locator = new();
    private static readonly ConversionPreset Mp4 = PresetCatalog.All.First(preset => preset.Id == "mp4-h264");

    private static Task<MediaItem> ProbeAsync(string path) => new MediaProbeService(Locator).ProbeMetadataOnlyAsync(path, CancellationToken.None);

    private static string Clip(string folder, string name, int seconds, int audioTracks = 1)
    {
        // Input 0 is always the video; each audio track i adds a sine input at 440 × (i + 1) Hz,
        // so two tracks give 440 Hz and 880 Hz.
        var arguments = new List<string> { "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=25:duration={seconds}" };
        for (var track = 0; track < audioTracks; track++)
            arguments.AddRange(["-f", "lavfi", "-i", $"sine=frequency={440 * (track + 1)}:duration={seconds}"]);
        // The loop includes audioTracks because input 0 is the video; for two tracks it maps
        // inputs 0, 1 and 2. Without explicit maps ffmpeg would keep only one audio stream.
        for (var input = 0; input <= audioTracks; input++) arguments.AddRange(["-map", $"{input}"]);
        // MPEG-4 video with MP2 audio differs from the preset's H.264 and AAC, so the conversion
        // has to re-encode both streams.
        arguments.AddRange(["-c:v", "mpeg4", "-c:a", "mp2"]);
        return TestEnvironment.MakeClip(Path.Combine(folder, name), [.. arguments]);
    }

    [Fact]
    public async Task ConvertsToTheCatalogsH264Preset()
    {
        var folder = TestEnvironment.NewFolder();
        var item = await ProbeAsync(Clip(folder, "source.mkv", 2));

        var output = await new ConversionService(Locator).ConvertAsync(item, new ConversionSettings { Preset = Mp4 }, CancellationToken.None);

        var result = await ProbeAsync(output);
        // With no output folder set, the output sits beside the source under the same name with
        // the preset's extension.
        Assert.Equal(Path.Combine(folder, "source.mp4"), output);
        Assert.Equal(("h264", "aac"), (result.VideoCodec, result.AudioCodec));
        Assert.InRange(result.Duration.TotalSeconds, 1.8, 2.2);
        // No dot-named working files may be left in the folder after the conversion.
        Assert.Empty(Directory.GetFiles(folder, ".*"));
    }

    [Fact]
    public async Task JoinsTwoClipsInQueueOrder()
    {
        var folder = TestEnvironment.NewFolder();
        var first = await ProbeAsync(Clip(folder, "first.mkv", 2));
        var second = await ProbeAsync(Clip(folder, "second.mkv", 3));

        // Both join strategies run on the same two clips; 2 s plus 3 s gives 5 s, and the range
        // allows 0.3 s either way.
        foreach (var strategy in new[] { JoinStrategy.Reencode, JoinStrategy.FastConcat })
        {
            var output = await new ConversionService(Locator).JoinAsync([first, second], new ConversionSettings { Preset = Mp4, JoinFiles = true, JoinStrategy = strategy }, CancellationToken.None);
            Assert.InRange((await ProbeAsync(output)).Duration.TotalSeconds, 4.7, 5.3);
        }
    }

    [Fact]
    public async Task KeepsOnlySelectedTracksWithTheirEditedLanguage()
    {
        var folder = TestEnvironment.NewFolder();
        var item = await ProbeAsync(Clip(folder, "tracks.mkv", 1, audioTracks: 2));
        // The first track is relabelled French and made default, and the second is deselected;
        // both the conversion and the join must keep exactly one track carrying the new language.
        item.AudioTracks[0] = item.AudioTracks[0] with { Language = "fra", IsDefault = true };
        item.AudioTracks[1] = item.AudioTracks[1] with { IsSelected = false };

        var settings = new ConversionSettings { Preset = Mp4, JoinStrategy = JoinStrategy.FastConcat };
        var service = new ConversionService(Locator);

        // The join reuses the same edited item twice with FastConcat, so it checks that edits
        // survive the concat path as well as a single conversion.
        foreach (var output in new[] { await service.ConvertAsync(item, settings, CancellationToken.None), await service.JoinAsync([item, item], settings, CancellationToken.None) })
        {
            var result = await ProbeAsync(output);
            Assert.Equal(1, result.AudioTrackCount);
            Assert.Equal("fra", result.AudioTracks[0].Language);
        }
    }

    [Fact]
    public async Task TargetSizeLandsNearItsSize()
    {
        var folder = TestEnvironment.NewFolder();
        // Per-frame noise (allf=t) at -qp 10 gives a large source that is hard to compress, so the
        // output size is set by the bitrate target rather than by easy content.
        var source = TestEnvironment.MakeClip(Path.Combine(folder, "noisy.mkv"), "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=25:duration=8,noise=alls=30:allf=t",
            "-f", "lavfi", "-i", "sine=duration=8", "-c:v", "libx264", "-qp", "10", "-c:a", "aac");
        var item = await ProbeAsync(source);
        var settings = new ConversionSettings { Preset = Mp4, RateMode = EncodingRateMode.TargetSize, TargetSizeMb = 2, TwoPass = true, AudioBitrate = 128 };

        var output = await new ConversionService(Locator).ConvertAsync(item, settings, CancellationToken.None);

        // The output must come to 85% to 105% of 2 MiB; for example 2,000,000 bytes ÷ 2,097,152 ≈
        // 0.95 passes.
        Assert.InRange(new FileInfo(output).Length / (2 * 1024d * 1024d), 0.85, 1.05);
    }

    [Fact]
    public void FastCopyIsRefusedWhenASettingNeedsReencoding()
    {
        // The source already matches the preset's codecs, so the plain preset allows fast copy and
        // each following setting alone must refuse it.
        var item = new MediaItem { HasVideo = true, VideoCodec = "h264", HasAudio = true, AudioCodec = "aac", AudioTrackCount = 1, Width = 1920, Height = 1080 };

        Assert.True(FfmpegCommandBuilder.EvaluateProFastCopy(item, new ConversionSettings { Preset = Mp4 }).Compatible);
        Assert.False(FfmpegCommandBuilder.EvaluateProFastCopy(item, new ConversionSettings { Preset = Mp4, Resolution = "1280x720" }).Compatible);
        Assert.False(FfmpegCommandBuilder.EvaluateProFastCopy(item, new ConversionSettings { Preset = Mp4, RateMode = EncodingRateMode.TargetSize }).Compatible);
        Assert.False(FfmpegCommandBuilder.EvaluateProFastCopy(item, new ConversionSettings { Preset = Mp4, EncodingOptions = new() { AudioChannels = 1 } }).Compatible);
        // A trim start alone is also enough to refuse fast copy.
        item.TrimStart = TimeSpan.FromSeconds(1);
        Assert.False(FfmpegCommandBuilder.EvaluateProFastCopy(item, new ConversionSettings { Preset = Mp4 }).Compatible);
    }

    [Fact]
    public async Task HardwareDetectionReportsSoftwareEncodingOnlyHere()
    {
        var hardware = await new HardwareEncoderService(Locator).DetectAsync(CancellationToken.None);

        // The test machine is expected to have no hardware encoders, so asking for acceleration
        // still resolves to the software encoder libx264.
        Assert.Empty(hardware.Encoders);
        Assert.Equal("libx264", FfmpegCommandBuilder.EffectivePreset(new ConversionSettings { Preset = Mp4, UseHardwareAcceleration = true }, hardware).VideoEncoder);
    }
}
