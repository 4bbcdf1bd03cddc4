using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class DiscImportTests
{
    [Fact]
    public async Task ScanKeepsTheMainFeatureAndImportsItAsAPreparedFile()
    {
        var folder = TestEnvironment.NewFolder();
        string Title(string name, int seconds) => TestEnvironment.MakeClip(Path.Combine(folder, name), "-f", "lavfi", "-i", $"testsrc=size=352x240:rate=30000/1001:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=duration={seconds}", "-target", "ntsc-dvd", "-b:v", "1000k");
        var (feature, trailer) = (Title("feature.mpg", 32), Title("trailer.mpg", 4));
        var disc = Path.Combine(folder, "HOLIDAY");
        var titlesets = string.Concat(new[] { feature, feature, trailer }.Select(file => $"<titleset><titles><video format=\"ntsc\"/><pgc><vob file=\"{file}\"/></pgc></titles></titleset>"));
        var project = Path.Combine(folder, "dvd.xml");
        File.WriteAllText(project, $"<dvdauthor dest=\"{disc}\"><vmgm><menus><video format=\"ntsc\"/></menus></vmgm>{titlesets}</dvdauthor>");
        await ProAiUpscaleService.RunAsync("dvdauthor", ["-x", project], CancellationToken.None);

        var scan = await new DiscSourceImportService().ScanAsync(disc, CancellationToken.None);

        var title = Assert.Single(scan.Titles);
        Assert.True(title.IsMainFeature);
        Assert.Equal("VTS_01", title.Id);
        Assert.Equal(2, scan.FilteredTitles.Count);

        var adapter = new DiscTitleMediaItemAdapter(new FfmpegLocator());
        var item = Assert.Single(await adapter.CreateMediaItemsAsync(DiscSourceSelection.CreateQueueItems(scan, [title.Id]), CancellationToken.None));
        Assert.True(item.HasVideo && item.HasAudio && item.IsPreparedDiscTitle);
        Assert.InRange(item.Duration.TotalSeconds, 30, 34);

        adapter.ReleasePreparedDiscTitles([item]);
        Assert.False(File.Exists(item.FilePath));
    }
}
