using System.Runtime.CompilerServices;
using FreeVideoConverter.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FreeVideoConverter.Tests;

/// <summary>Points AppData at a temporary folder before any test runs, so no real user's files are touched.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "fvc-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "appdata"));
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs ffmpeg with lavfi test sources to make a clip for a test.</summary>
    public static string MakeClip(string path, params string[] arguments)
    {
        ProAiUpscaleService.RunAsync(new FfmpegLocator().FfmpegPath, ["-hide_banner", "-loglevel", "error", "-y", .. arguments, path], CancellationToken.None).GetAwaiter().GetResult();
        return path;
    }
}
