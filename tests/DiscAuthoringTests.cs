/*
 * Tests DVD and Blu-ray authoring with real command-line tools. ConfigureTools saves the tool
 * folders into the app settings and returns a new DiscToolLocator. The DVD folder holds symbolic
 * links with .exe names pointing at the system's dvdauthor, spumux and genisoimage, and the
 * Blu-ray folder is the repository's stubs folder. Each authoring test starts from two probed
 * clips of 2 s and 3 s and checks the VIDEO_TS, ISO or BDMV output.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class DiscAuthoringTests
{
    private static readonly FfmpegLocator Locator = new();

    /// <summary>Debian's tools linked under the names the tool folder check expects; Blu-ray through stubs/.</summary>
    private static DiscToolLocator ConfigureTools(bool dvd = true)
    {
        var folder = TestEnvironment.NewFolder();
        // With dvd false no links are created, and both tool folders are later set to this empty
        // folder.
        if (dvd)
            foreach (var (name, program) in new[] { ("dvdauthor.exe", "dvdauthor"), ("spumux.exe", "spumux"), ("mkisofs.exe", "genisoimage") })
                File.CreateSymbolicLink(Path.Combine(folder, name), "/usr/bin/" + program);
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs"))) repository = repository.Parent!;
        var settings = new AppSettingsService();
        var saved = settings.Load();
        (saved.DvdToolsDirectory, saved.BluRayToolsDirectory) = (folder, dvd ? Path.Combine(repository.FullName, "stubs") : folder);
        // The locator reads the saved settings; the last test relies on this when an existing
        // locator's IsDvdConfigured changes after the settings are saved again.
        settings.Save(saved);
        return new DiscToolLocator();
    }

    private static async Task<List<MediaItem>> TwoTitlesAsync(string folder)
    {
        var items = new List<MediaItem>();
        foreach (var (name, seconds) in new[] { ("first.mkv", 2), ("second.mkv", 3) })
        {
            var clip = TestEnvironment.MakeClip(Path.Combine(folder, name), "-f", "lavfi", "-i", $"testsrc=size=320x240:duration={seconds}", "-f", "lavfi", "-i", $"sine=duration={seconds}", "-c:v", "mpeg4", "-c:a", "mp2");
            items.Add(await new MediaProbeService(Locator).ProbeMetadataOnlyAsync(clip, CancellationToken.None));
        }
        return items;
    }

    [Fact]
    public async Task TwoTitleDiscWithMenuGivesVideoTsAndIso()
    {
        var folder = TestEnvironment.NewFolder();
        var service = new DiscAuthoringService(Locator, ConfigureTools());
        var options = new DiscAuthoringOptions { DiscTitle = "Holiday: 'Two' titles", OutputDirectory = folder, Standard = DiscStandard.Ntsc, Widescreen = true, MenuTheme = DiscMenuTheme.Simple };

        var result = await service.AuthorAsync(await TwoTitlesAsync(folder), options, CancellationToken.None);

        var videoTs = Path.Combine(result.DvdFolder!, "VIDEO_TS");
        Assert.True(File.Exists(Path.Combine(videoTs, "VIDEO_TS.IFO")));
        // With a menu theme the first title set's menu VOB must exist.
        Assert.True(File.Exists(Path.Combine(videoTs, "VTS_01_0.VOB")), "the menu");
        Assert.True(new FileInfo(result.IsoPath!).Length > 1_000_000);
        // Working folders named .dvd-* must be removed once authoring ends.
        Assert.Empty(Directory.GetDirectories(folder, ".dvd-*"));
    }

    [Fact]
    public async Task IsoOnlyWithoutMenuLeavesNoFolder()
    {
        var folder = TestEnvironment.NewFolder();
        var service = new DiscAuthoringService(Locator, ConfigureTools());
        var options = new DiscAuthoringOptions { DiscTitle = "Plain", OutputDirectory = folder, Standard = DiscStandard.Pal, Widescreen = false, MenuTheme = DiscMenuTheme.None, CreateFolder = false };

        var result = await service.AuthorAsync(await TwoTitlesAsync(folder), options, CancellationToken.None);

        // With CreateFolder false only the ISO is kept, so no DVD folder is returned and no
        // subfolder remains.
        Assert.Null(result.DvdFolder);
        Assert.True(File.Exists(result.IsoPath));
        Assert.Empty(Directory.GetDirectories(folder));
    }

    [Fact]
    public async Task BluRayThroughTheStandInHoldsTheTitlesStreams()
    {
        var folder = TestEnvironment.NewFolder();
        var service = new DiscAuthoringService(Locator, ConfigureTools());

        var bdmv = await service.AuthorBluRayAsync(await TwoTitlesAsync(folder), folder, CancellationToken.None);

        // The stubs' output is one transport stream holding both titles.
        var stream = await new MediaProbeService(Locator).ProbeMetadataOnlyAsync(Path.Combine(bdmv, "BDMV", "STREAM", "00000.m2ts"), CancellationToken.None);
        // The 320x240 clips come out as 1920-wide H.264 with AC-3 audio, and the 2 s and 3 s
        // titles add up to about 5 s.
        Assert.Equal(("h264", "ac3", 1920), (stream.VideoCodec, stream.AudioCodec, stream.Width));
        Assert.InRange(stream.Duration.TotalSeconds, 4.5, 5.5);
    }

    [Fact]
    public async Task UnconfiguredToolFolderIsRefusedUntilTheFoldersAreSaved()
    {
        var tools = ConfigureTools(dvd: false);
        var folder = TestEnvironment.NewFolder();

        Assert.False(tools.IsDvdConfigured);
        // While the tools are unconfigured, authoring throws InvalidOperationException, even with
        // an empty item list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DiscAuthoringService(Locator, tools).AuthorAsync([], new DiscAuthoringOptions { OutputDirectory = folder }, CancellationToken.None));
        // Saving a full configuration changes the answer of the locator made earlier.
        ConfigureTools();
        Assert.True(tools.IsDvdConfigured);
    }
}
