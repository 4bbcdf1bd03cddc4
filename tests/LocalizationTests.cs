/*
 * Switches the shared localization service to German, then checks a translation, a formatted
 * translation, the English fallback and a preset name; finally it switches back to English so
 * later tests see English text.
 */
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class LocalizationTests
{
    [Fact]
    public void GermanTranslatesFormatsAndFallsBackToEnglish()
    {
        var localization = LocalizationService.Current;
        try
        {
            localization.SetLanguage("de");

            Assert.Equal("de", localization.LanguageCode);
            Assert.Equal("Vorheriges Projekt fortsetzen", localization.Text("Resume previous project"));
            // The {0} placeholder is filled in after translation; here 3 becomes "3
            // Eintrag/Einträge".
            Assert.Equal("Eine frühere Warteschlange wurde wiederhergestellt. 3 Eintrag/Einträge fortsetzen?", localization.Text("A previous queue was recovered. Resume {0} item(s)?", 3));
            // Text with no German entry stays in English but is still formatted.
            Assert.Equal("Not a known text 7", localization.Text("Not a known text {0}", 7));
            Assert.Equal("MP3-Audio", localization.PresetName(PresetCatalog.All.First(preset => preset.Id == "mp3").Name));
        }
        finally
        {
            localization.SetLanguage("en");
        }
    }
}
