/*
 * Tests the custom preset library file and the settings loader: a save and load round trip puts
 * favourites first; a bad frame rate or an unknown base preset is refused without writing the
 * file; and a damaged settings file loads as defaults.
 */
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class SettingsAndPresetTests
{
    [Fact]
    public void CustomPresetLibraryRoundTripsWithFavouritesFirst()
    {
        var service = new CustomPresetService(Path.Combine(TestEnvironment.NewFolder(), "presets.json"));
        service.Save([new CustomPresetProfile { Name = "Archive", Quality = 18 }, new CustomPresetProfile { Name = "Web", BasePresetId = "webm-vp9", IsFavorite = true, FrameRate = "30000/1001" }]);

        var loaded = service.Load();

        // "Web" was saved second but loads first because it is a favourite.
        Assert.Equal(["Web", "Archive"], loaded.Select(profile => profile.Name));
        Assert.Equal("webm-vp9", loaded[0].BasePresetId);
        Assert.Equal("30000/1001", loaded[0].FrameRate);
        Assert.Equal(18, loaded[1].Quality);
    }

    [Theory]
    [InlineData("mp4-h264", "fast")]
    [InlineData("mp4-h264", "0")]
    [InlineData("no-such-preset", "25")]
    public void CustomPresetLibraryRefusesInvalidFrameRateOrBasePreset(string basePreset, string frameRate)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "presets.json");

        Assert.Throws<InvalidDataException>(() => new CustomPresetService(path).Save([new CustomPresetProfile { Name = "Bad", BasePresetId = basePreset, FrameRate = frameRate }]));
        // A refused save leaves no file behind.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void DamagedSettingsFileGivesDefaults()
    {
        // AppData points at the test folder, so this writes the settings file the service will
        // read.
        var path = AppDataPaths.UnderProduct("settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ \"Quality\": 12, ");

        var settings = new AppSettingsService().Load();

        // A cut-off JSON gives the default Quality and preset, not the 12 in the file.
        Assert.Equal(new AppSettings().Quality, settings.Quality);
        Assert.Equal("mp4-h264", settings.LastPresetId);
        // Deleting the file means later tests start without it.
        File.Delete(path);
    }
}
