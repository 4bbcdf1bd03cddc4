using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace FreeVideoConverter.Services;

public static class AppDataPaths
{
    public static string UnderProduct(params string[] parts) =>
        Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "FreeVideoConverter", .. parts]);
}

public static class ToolIntegrityVerifier
{
    public static bool VerifyFile(string path, string sha256)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class BrandingService
{
    public static BrandingService Current { get; } = new();

    public string AppVersion { get; } = typeof(BrandingService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";
}

public sealed partial class DenoRuntimeService
{
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

public static class OutputPathService
{
    /// <summary>"name.ext", or "name (2).ext" and upwards when a file or folder already has that name.</summary>
    public static string CreateAvailableNamedPath(string directory, string name, string extension)
    {
        name = string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();
        if (name.Length == 0) name = "output";
        var path = Path.Combine(directory, name + extension);
        for (var number = 2; File.Exists(path) || Directory.Exists(path); number++)
            path = Path.Combine(directory, $"{name} ({number}){extension}");
        return path;
    }

    /// <summary>Beside the final file with its extension, since ffmpeg picks the format from it.</summary>
    public static string CreateTemporaryPath(string finalPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(finalPath))!, $".{Path.GetFileNameWithoutExtension(finalPath)}.{Guid.NewGuid():N}.partial{Path.GetExtension(finalPath)}");
}

public static class FrameRateValue
{
    public static void ValidateSetting(string text)
    {
        if (text == "Same as source") return;
        var parts = text.Split('/');
        var valid = parts.Length switch
        {
            1 => double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rate) && rate > 0 && rate <= 1000,
            2 => int.TryParse(parts[0], out var numerator) && int.TryParse(parts[1], out var denominator) && numerator > 0 && denominator > 0,
            _ => false
        };
        if (!valid) throw new InvalidDataException("The frame rate must be \"Same as source\", a positive number or a ratio such as 30000/1001.");
    }
}

/// <summary>Created by the main window; kept for the conversion log it will hold.</summary>
public sealed class ConversionHistoryService;

/// <summary>Created by the main window; the catalog itself is <see cref="Models.PresetCatalog"/>.</summary>
public sealed class PresetCatalogService;
