/*
 * Tests the custom preset service: an exported profile imports under a fresh Id with its values,
 * the name filter trims and ignores case, and a truncated JSON file is refused with
 * InvalidDataException.
 */
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class CustomPresetTests
{
    [Fact]
    public void ExportedProfileImportsUnderANewIdWithItsValues()
    {
        var folder = TestEnvironment.NewFolder();
        var profile = new CustomPresetProfile { Name = "Phone", BasePresetId = "mp4-hevc", Resolution = "1280x720", Quality = 28, TwoPass = true, EncodingOptions = new() { AudioChannels = 2 } };
        var file = Path.Combine(folder, "phone.json");

        CustomPresetService.Export(file, profile);
        // The import goes into a library file in the same folder, which is separate from the
        // exported file.
        var imported = new CustomPresetService(Path.Combine(folder, "library.json")).Import(file);

        // Only the Id changes; every value checked on the next line survives the round trip.
        Assert.NotEqual(profile.Id, imported.Id);
        Assert.Equal(("Phone", "mp4-hevc", "1280x720", 28, true, 2), (imported.Name, imported.BasePresetId, imported.Resolution, imported.Quality, imported.TwoPass, imported.EncodingOptions.AudioChannels));
    }

    [Fact]
    public void FilterReturnsMatchingProfilesWithFavouritesFirst()
    {
        CustomPresetProfile[] profiles = [new() { Name = "Web small" }, new() { Name = "Web large", IsFavorite = true }, new() { Name = "Archive", IsFavorite = true }, new() { Name = "Web medium", IsFavorite = true }];

        // " web " matches after trimming and "WEB" matches regardless of case; "Archive" is always
        // left out, and favourites come before "Web small".
        Assert.Equal(["Web large", "Web medium"], CustomPresetService.Filter(profiles, " web ", favoritesOnly: true).Select(profile => profile.Name));
        Assert.Equal(["Web large", "Web medium", "Web small"], CustomPresetService.Filter(profiles, "WEB", favoritesOnly: false).Select(profile => profile.Name));
    }

    [Fact]
    public void DamagedImportThrows()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "damaged.json");
        // A JSON text cut off in the middle of a string value.
        File.WriteAllText(file, "{ \"Name\": \"Half");

        Assert.Throws<InvalidDataException>(() => new CustomPresetService(Path.Combine(TestEnvironment.NewFolder(), "library.json")).Import(file));
    }
}
