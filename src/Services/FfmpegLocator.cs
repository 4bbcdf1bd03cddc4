using System.IO;

namespace FreeVideoConverter.Services;

public sealed class FfmpegLocator
{
    public string FfmpegPath { get; } = Resolve("ffmpeg.exe");
    public string FfprobePath { get; } = Resolve("ffprobe.exe");

    public void EnsureAvailable()
    {
        foreach (var tool in new[] { FfmpegPath, FfprobePath })
            if (!File.Exists(tool)) throw new FileNotFoundException(LocalizationService.Current.Text("The media engine ({0}) was not found.", Path.GetFileName(tool)), tool);
    }

    /// <summary>
    /// The Tools folder beside the app, then the AppData copy, then PATH under the Windows name and the plain
    /// name. An unresolved tool comes back as its bare name, so starting it reports it missing.
    /// </summary>
    public static string Resolve(string windowsName)
    {
        var plainName = Path.GetFileNameWithoutExtension(windowsName);
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "Tools", windowsName), AppDataPaths.UnderProduct("Tools", windowsName) };
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.AddRange([Path.Combine(directory, windowsName), Path.Combine(directory, plainName)]);
        return candidates.FirstOrDefault(File.Exists) ?? plainName;
    }
}
