/*
 * Checks that a saved project keeps an item's edits: per-track selection and title, trim range,
 * inclusion flag and job options, together with the default preferences. The project is saved,
 * loaded, the file is probed again, and the stored edits are applied to that fresh probe. A
 * truncated project file must throw InvalidDataException.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class ProjectTests
{
    [Fact]
    public async Task SavedProjectKeepsAnItemsEdits()
    {
        var folder = TestEnvironment.NewFolder();
        // Three inputs, all mapped, give one video and two audio tracks.
        var source = TestEnvironment.MakeClip(Path.Combine(folder, "clip.mkv"), "-f", "lavfi", "-i", "testsrc=size=160x120:duration=2",
            "-f", "lavfi", "-i", "sine=duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-map", "0", "-map", "1", "-map", "2", "-c:v", "mpeg4", "-c:a", "mp2");
        var probe = new MediaProbeService(new FfmpegLocator());
        var item = await probe.ProbeMetadataOnlyAsync(source, CancellationToken.None);
        item.AudioTracks[1] = item.AudioTracks[1] with { IsSelected = false, Title = "Commentary" };
        (item.TrimStart, item.TrimEnd, item.IsIncluded) = (TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.5), false);
        item.JobOptions = new MediaJobOptions(new CustomPresetProfile { Name = "Small", BasePresetId = "webm-vp9", Quality = 30 }, folder);
        var path = Path.Combine(folder, "project" + ProjectService.Extension);
        ProjectService.Save(path, ProjectService.Create([item], new ProPreferences { DefaultJobOptions = item.JobOptions }));

        var project = ProjectService.Load(path);
        var restored = await probe.ProbeMetadataOnlyAsync(project.Items[0].FilePath, CancellationToken.None);
        // The loaded project stores edits rather than a probed item; ApplyTo lays them over a
        // fresh probe of the same file.
        project.Items[0].ApplyTo(restored);

        Assert.False(restored.AudioTracks[1].IsSelected);
        Assert.Equal("Commentary", restored.AudioTracks[1].Title);
        Assert.Equal((TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.5), false), (restored.TrimStart!.Value, restored.TrimEnd!.Value, restored.IsIncluded));
        Assert.Equal(("webm-vp9", 30, folder), (restored.JobOptions!.Profile.BasePresetId, restored.JobOptions.Profile.Quality, restored.JobOptions.OutputDirectory));
        Assert.Equal("Small", project.Preferences!.DefaultJobOptions!.Profile.Name);
    }

    [Fact]
    public void DamagedProjectFileThrows()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "broken" + ProjectService.Extension);
        // The JSON stops before the first item's FilePath value.
        File.WriteAllText(path, "{\"Items\": [ {\"FilePath\": ");

        Assert.Throws<InvalidDataException>(() => ProjectService.Load(path));
    }
}
