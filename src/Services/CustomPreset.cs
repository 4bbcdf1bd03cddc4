/*
 * Stores user-named conversion profiles as JSON and turns them back into conversion settings.
 * CustomPresetProfile copies its fields to and from ConversionSettings. CustomPresetService reads
 * and writes the whole library file, imports and exports single profiles, and filters lists for
 * display. Load, Save, Import and Export all run the same profile validation, so a stored or
 * imported profile must name a base preset that PresetCatalog lists. Loaded libraries and filter
 * results both put favorites first, then sort by name, ignoring case in the current culture.
 */
using System.IO;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Serializable named conversion profile.</summary>
public sealed class CustomPresetProfile
{
    /// <summary>
    /// A GUID in the "N" form, which is 32 hex digits without hyphens. ValidateProfile rejects any
    /// other form, and Import replaces this value with a fresh one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string BasePresetId { get; set; } = "mp4-h264";
    public string Resolution { get; set; } = "Same as source";
    public string FrameRate { get; set; } = "Same as source";
    /// <summary>
    /// Validation accepts 1 to 51.
    /// </summary>
    public int Quality { get; set; } = 22;
    /// <summary>
    /// Validation accepts 0 to 10,000.
    /// </summary>
    public int AudioBitrate { get; set; } = 192;
    public bool UseHardwareAcceleration { get; set; } = true;
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; } = true;
    public HdrHandling HdrHandling { get; set; }
    public EncodingRateMode RateMode { get; set; }
    /// <summary>
    /// Validation accepts 100 to 200,000 kbps for the bitrate and 1 to 1,000,000 MB for the target
    /// size.
    /// </summary>
    public int VideoBitrateKbps { get; set; } = 4000;
    public int TargetSizeMb { get; set; } = 700;
    public bool TwoPass { get; set; }

    // Flags are optional so custom presets saved by older builds continue to load.
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Set when the object is built and reset on Import; Save leaves it unchanged.
    /// </summary>
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    public ProEncodingOptions EncodingOptions { get; set; } = new();
    /// <summary>
    /// Uses the catalog display name for the base preset, or the raw id when the catalog has no
    /// match. For example, an unknown id "x" gives "x · Same as source · Same as source". Filter
    /// also searches this text.
    /// </summary>
    public string Summary => $"{PresetCatalog.All.FirstOrDefault(preset => preset.Id == BasePresetId)?.Name ?? BasePresetId} · {Resolution} · {FrameRate}";
    public string FavoriteMark => IsFavorite ? "★" : string.Empty;
    /// <summary>
    /// For favorites the text goes through the localization format string; for other profiles it is
    /// joined directly with "; ".
    /// </summary>
    public string AccessibleSummary => IsFavorite ? LocalizationService.Current.Text("{0}; {1}; favorite", Name, Summary) : $"{Name}; {Summary}";

    /// <summary>
    /// The Id and ModifiedUtc initializers give the copy a new identifier and the current time, and
    /// IsFavorite starts false. The output directory and join settings are not kept in the profile.
    /// </summary>
    public static CustomPresetProfile FromSettings(string name, ConversionSettings settings) => new()
    {
        Name = name,
        BasePresetId = settings.Preset.Id,
        Resolution = settings.Resolution,
        FrameRate = settings.FrameRate,
        Quality = settings.Quality,
        AudioBitrate = settings.AudioBitrate,
        UseHardwareAcceleration = settings.UseHardwareAcceleration,
        PreserveMetadata = settings.PreserveMetadata,
        PreserveAllTracks = settings.PreserveAllTracks,
        HdrHandling = settings.HdrHandling,
        RateMode = settings.RateMode,
        VideoBitrateKbps = settings.VideoBitrateKbps,
        TargetSizeMb = settings.TargetSizeMb,
        TwoPass = settings.TwoPass,
        EncodingOptions = settings.EncodingOptions
    };

    /// <summary>
    /// First throws when BasePresetId is not in the catalog. Joining is always off, and the output
    /// folder and join strategy come from the caller, not the profile.
    /// </summary>
    public ConversionSettings ToSettings(string outputDirectory, JoinStrategy joinStrategy) => new()
    {
        Preset = PresetCatalog.All.First(preset => preset.Id == BasePresetId),
        OutputDirectory = outputDirectory,
        Resolution = Resolution,
        FrameRate = FrameRate,
        Quality = Quality,
        AudioBitrate = AudioBitrate,
        UseHardwareAcceleration = UseHardwareAcceleration,
        PreserveMetadata = PreserveMetadata,
        PreserveAllTracks = PreserveAllTracks,
        HdrHandling = HdrHandling,
        RateMode = RateMode,
        VideoBitrateKbps = VideoBitrateKbps,
        TargetSizeMb = TargetSizeMb,
        TwoPass = TwoPass,
        JoinFiles = false,
        JoinStrategy = joinStrategy,
        EncodingOptions = EncodingOptions
    };
}

/// <summary>Bounded, atomic persistence for user-authored conversion profiles.</summary>
public sealed class CustomPresetService
{
    /// <summary>
    /// ValidateLibrary enforces this count on both Load and Save.
    /// </summary>
    public const int MaximumProfiles = 200;
    /// <summary>
    /// 1 MiB, which is 1,048,576 bytes. Load and Import check it on the file before reading, and
    /// Save checks it on the serialized bytes.
    /// </summary>
    public const long MaximumFileBytes = 1L * 1024 * 1024;
    /// <summary>
    /// MaxDepth makes JSON nested deeper than 32 levels raise a JsonException, which Load and
    /// Import turn into InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        MaxDepth = 32
    };
    private readonly string _path;

    public CustomPresetService(string? storagePath = null) => _path = storagePath ?? AppDataPaths.UnderProduct("custom-presets.json");

    public List<CustomPresetProfile> Load()
    {
        // A missing file means an empty library, not an error.
        if (!File.Exists(_path)) return [];
        // The size is checked before the file is opened, so an oversized file is never parsed.
        if (new FileInfo(_path).Length > MaximumFileBytes) throw new InvalidDataException("The custom preset library exceeds the safe size limit.");
        try
        {
            using var stream = File.OpenRead(_path);
            // A literal JSON null gives an empty list.
            var profiles = JsonSerializer.Deserialize<List<CustomPresetProfile>>(stream, JsonOptions) ?? [];
            ValidateLibrary(profiles);
            // Example: a favorite "Zoom" with the non-favorites "beta" and "Alpha" loads as Zoom,
            // Alpha, beta.
            return profiles.OrderByDescending(profile => profile.IsFavorite).ThenBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (JsonException exception)
        {
            // Only JSON parse errors are wrapped here. Validation errors are already
            // InvalidDataException, and I/O errors pass through unchanged.
            throw new InvalidDataException("The custom preset library is damaged.", exception);
        }
    }

    public void Save(IReadOnlyCollection<CustomPresetProfile> profiles)
    {
        // Validation runs before serializing, so a library that fails it is never written.
        ValidateLibrary(profiles);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(profiles, JsonOptions);
        if (bytes.Length > MaximumFileBytes) throw new InvalidDataException("The custom preset library exceeds the safe size limit.");
        // GetFullPath makes sure a relative storage path still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // The bytes go to a sibling .tmp file that then overwrites the target in a single move. If
        // writing fails, the old library stays intact instead of being left half-written.
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, _path, true);
    }

    public CustomPresetProfile Import(string path)
    {
        var information = new FileInfo(path);
        // Missing, zero-length and larger-than-1 MiB files are all rejected before any read.
        if (!information.Exists || information.Length <= 0 || information.Length > MaximumFileBytes) throw new InvalidDataException("The preset file is empty or too large.");
        try
        {
            using var stream = information.OpenRead();
            // A file holding only the JSON null value is reported as empty.
            var profile = JsonSerializer.Deserialize<CustomPresetProfile>(stream, JsonOptions) ?? throw new InvalidDataException("The preset file is empty.");
            // The Id is replaced before validation, so the file's own Id never matters. Importing
            // the same file twice or re-importing an export therefore never produces a duplicate
            // identifier.
            profile.Id = Guid.NewGuid().ToString("N");
            profile.ModifiedUtc = DateTimeOffset.UtcNow;
            ValidateProfile(profile);
            return profile;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The preset file is damaged.", exception);
        }
    }

    public static void Export(string path, CustomPresetProfile profile)
    {
        ValidateProfile(profile);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(profile, JsonOptions);
        // Uses the same temporary-file-then-move write as Save.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, true);
    }

    /// <summary>Filters profiles by name or summary, optionally constrained to user favorites.</summary>
    public static IReadOnlyList<CustomPresetProfile> Filter(IEnumerable<CustomPresetProfile> profiles, string? query, bool favoritesOnly)
    {
        // A null or blank query becomes empty, which matches every profile.
        query = query?.Trim() ?? string.Empty;
        // Name and Summary are both matched as substrings ignoring case. For example, the query "
        // zoom " matches a profile named "Zoom Call", and the result is ordered the same way Load
        // orders it.
        return profiles.Where(profile => (!favoritesOnly || profile.IsFavorite) && (query.Length == 0 || profile.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || profile.Summary.Contains(query, StringComparison.CurrentCultureIgnoreCase))).OrderByDescending(profile => profile.IsFavorite).ThenBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void ValidateLibrary(IReadOnlyCollection<CustomPresetProfile> profiles)
    {
        // The count is checked before the per-profile loop, so an oversized library fails without
        // validating each entry.
        if (profiles.Count > MaximumProfiles) throw new InvalidDataException($"At most {MaximumProfiles} custom presets are supported.");
        // Identifiers are compared ignoring case because a GUID parses the same in upper or lower
        // hex, so "AB…" and "ab…" count as one identifier.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            ValidateProfile(profile);
            if (!ids.Add(profile.Id)) throw new InvalidDataException("The preset library contains a duplicate identifier.");
        }
    }

    private static void ValidateProfile(CustomPresetProfile profile)
    {
        // A null entry, such as a JSON null inside the array, raises ArgumentNullException rather
        // than InvalidDataException.
        ArgumentNullException.ThrowIfNull(profile);
        (profile.EncodingOptions ?? throw new InvalidDataException("The preset encoding options are missing.")).Validate();
        if (!Guid.TryParseExact(profile.Id, "N", out _)) throw new InvalidDataException("The preset identifier is invalid.");
        // Names must be 1 to 80 characters, not only whitespace, and free of control characters.
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 80 || profile.Name.Any(char.IsControl)) throw new InvalidDataException("Preset names must contain 1 to 80 printable characters.");
        if (!PresetCatalog.All.Any(preset => preset.Id == profile.BasePresetId)) throw new InvalidDataException("The base output preset is unknown.");
        // The null checks come first so the later Length and character checks cannot dereference
        // null.
        if (profile.Resolution is null || profile.FrameRate is null || profile.Resolution.Length > 64 || profile.FrameRate.Length > 64 || profile.Resolution.Any(char.IsControl) || profile.FrameRate.Any(char.IsControl)) throw new InvalidDataException("Preset text values are invalid.");
        FrameRateValue.ValidateSetting(profile.FrameRate);
        // Enum.IsDefined rejects numeric enum values from JSON that have no named member.
        if (!Enum.IsDefined(profile.HdrHandling) || !Enum.IsDefined(profile.RateMode) ||
            profile.Quality is < 1 or > 51 || profile.AudioBitrate is < 0 or > 10_000 ||
            profile.VideoBitrateKbps is < 100 or > 200_000 || profile.TargetSizeMb is < 1 or > 1_000_000)
            throw new InvalidDataException("Preset encoding values are outside the supported range.");
    }
}
