using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>The user-chosen folders of the optional DVD (dvdauthor, spumux, mkisofs) and Blu-ray (tsMuxeR) tools.</summary>
public sealed class DiscToolLocator
{
    public static readonly string[] DvdTools = ["dvdauthor.exe", "spumux.exe", "mkisofs.exe"];
    public const string BluRayTool = "tsMuxeR.exe";

    // Read when asked, so a locator made before the components window saves sees the new folders.
    public string ToolDirectory => new AppSettingsService().Load().DvdToolsDirectory;
    public string BluRayToolDirectory => new AppSettingsService().Load().BluRayToolsDirectory;
    public bool IsDvdConfigured => IsConfigured(ToolDirectory, DvdTools);
    public bool IsBluRayConfigured => IsConfigured(BluRayToolDirectory, BluRayTool);

    public static bool IsConfigured(string directory, params string[] files) =>
        !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) && files.All(file => File.Exists(Path.Combine(directory, file)));

    public string DvdTool(string name) => Path.Combine(ToolDirectory, name);
}
