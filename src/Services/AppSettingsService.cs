/*
 * Stores the general app settings and a separate preferences object as JSON files under the
 * product's data folder. Loading falls back to a fresh default object when the file is absent,
 * unparsable or unreadable. Saving writes a sibling .tmp file and then moves it over the real
 * file, so an interrupted write leaves the old file in place instead of a half-written one. Each
 * service reads and writes only its own file.
 */
using System.IO;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Deserialization starts from these initializers and sets only the properties present in the file,
/// so any setting missing from an older file keeps the default shown here. The three mode
/// properties hold enum member names as text.
/// </summary>
public sealed class AppSettings
{
    public string RateMode { get; set; } = nameof(EncodingRateMode.MaximumQuality);
    public string JoinStrategy { get; set; } = nameof(Models.JoinStrategy.FastConcat);
    public string HdrHandling { get; set; } = nameof(Models.HdrHandling.Preserve);
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }
    public ProEncodingOptions? EncodingOptions { get; set; }
    public string Language { get; set; } = "en";
    public bool CheckYtDlpUpdatesOnStartup { get; set; } = true;
    public string LastPresetId { get; set; } = "mp4-h264";
    public string OutputDirectory { get; set; } = string.Empty;
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    public int AudioBitrate { get; set; } = 192;
    public int Quality { get; set; } = 22;
    public bool UseHardwareAcceleration { get; set; } = true;
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; } = true;
    public string DvdToolsDirectory { get; set; } = string.Empty;
    public string BluRayToolsDirectory { get; set; } = string.Empty;
    public bool DarkTheme { get; set; }
}

public sealed class AppSettingsService
{
    /// <summary>
    /// WriteIndented only shapes the saved file; reading accepts indented or compact JSON alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string SettingsPath => AppDataPaths.UnderProduct("settings.json");

    /// <summary>Defaults when the file is missing or damaged, so a bad file never stops the start.</summary>
    public AppSettings Load()
    {
        try
        {
            // A first run with no file yields defaults without touching the disk.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            // Deserialize returns null when the file holds the JSON literal null; that case also
            // becomes defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(SettingsPath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only parse, I/O and access errors fall back to defaults; any other exception still
            // propagates to the caller.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // Creates the data folder on first save; GetDirectoryName cannot be null here because the
        // path always names a file inside a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var temporary = SettingsPath + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions));
        // The move overwrites the existing settings file in one step, after the full content is
        // already on disk.
        File.Move(temporary, SettingsPath, true);
    }
}

/// <summary>
/// Follows the same load and save pattern with one shared instance in Current, but uses default
/// serializer options, so this file is written without indentation.
/// </summary>
public sealed class ProPreferencesService
{
    public static ProPreferencesService Current { get; } = new();
    private static string PreferencesPath => AppDataPaths.UnderProduct("preferences.json");

    public ProPreferences Load()
    {
        try
        {
            return File.Exists(PreferencesPath) ? JsonSerializer.Deserialize<ProPreferences>(File.ReadAllBytes(PreferencesPath)) ?? new() : new();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(ProPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
        var temporary = PreferencesPath + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(preferences));
        File.Move(temporary, PreferencesPath, true);
    }
}
