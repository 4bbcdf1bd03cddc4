/*
 * Builds a real DVD folder with dvdauthor from three NTSC MPEG-2 clips, scans it, and checks how
 * the titles are split into kept and filtered ones and which title is the main feature, along with
 * its chapters and durations. It then imports one title as a prepared file and checks that
 * releasing it deletes that file.
 */
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class DiscImportTests
{
    [Fact]
    public async Task ScanListsEachProgramChainAsATitleAndImportsJustItsCells()
    {
        var folder = TestEnvironment.NewFolder();
        string Title(string name, int seconds) => TestEnvironment.MakeClip(Path.Combine(folder, name), "-f", "lavfi", "-i", $"testsrc=size=352x240:rate=30000/1001:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=duration={seconds}", "-target", "ntsc-dvd", "-b:v", "1000k");
        // The clips last 40 s, 33 s and 4 s.
        var (feature, extra, trailer) = (Title("feature.mpg", 40), Title("extra.mpg", 33), Title("trailer.mpg", 4));
        var disc = Path.Combine(folder, "HOLIDAY");
        // One title set holds every title; the extra comes twice, so its second chain is a duplicate.
        var chains = string.Concat(new[] { (feature, " chapters=\"0,20\""), (extra, ""), (extra, ""), (trailer, "") }.Select(chain => $"<pgc><vob file=\"{chain.Item1}\"{chain.Item2}/></pgc>"));
        var project = Path.Combine(folder, "dvd.xml");
        File.WriteAllText(project, $"<dvdauthor dest=\"{disc}\"><vmgm><menus><video format=\"ntsc\"/></menus></vmgm><titleset><titles><video format=\"ntsc\"/>{chains}</titles></titleset></dvdauthor>");
        await ProAiUpscaleService.RunAsync("dvdauthor", ["-x", project], CancellationToken.None);

        var scan = await new DiscSourceImportService().ScanAsync(disc, CancellationToken.None);

        // Of the four chains, the feature and the first extra are listed; the repeated extra
        // (VTS_01_3) and the 4 s trailer (VTS_01_4) are filtered out.
        Assert.Equal(["VTS_01_1", "VTS_01_2"], scan.Titles.Select(title => title.Id));
        Assert.Equal(["VTS_01_3", "VTS_01_4"], scan.FilteredTitles.Select(title => title.Id));
        Assert.True(scan.Titles[0].IsMainFeature);
        Assert.Equal([0d, 20d], scan.Titles[0].Chapters.Select(chapter => Math.Round(chapter.TotalSeconds)));
        Assert.Equal((40d, 33d), (Math.Round(scan.Titles[0].Duration.TotalSeconds), Math.Round(scan.Titles[1].Duration.TotalSeconds)));

        var adapter = new DiscTitleMediaItemAdapter(new FfmpegLocator());
        // Selecting only VTS_01_2 yields exactly one queue item, which the adapter turns into a
        // media item backed by a prepared file of about 33 s.
        var item = Assert.Single(await adapter.CreateMediaItemsAsync(DiscSourceSelection.CreateQueueItems(scan, ["VTS_01_2"]), CancellationToken.None));
        Assert.True(item.HasVideo && item.HasAudio && item.IsPreparedDiscTitle);
        Assert.InRange(item.Duration.TotalSeconds, 32, 34);

        // Releasing the prepared title deletes its file from disk.
        adapter.ReleasePreparedDiscTitles([item]);
        Assert.False(File.Exists(item.FilePath));
    }
}
