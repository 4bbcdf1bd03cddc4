/*
 * Turns an online address into a local, probed queue item. OnlineMediaService runs yt-dlp into a
 * new per-call folder under the work root and feeds its output lines into a log and into progress
 * reports. It then moves the largest resulting file into the downloads folder and deletes the work
 * folder. OnlineSourcePreparationService calls it, probes the file, copies the media facts into
 * the item and keeps the item's OnlineFailed flag in step. It wraps non-cancellation errors as
 * OnlineDownloadException, so callers see one failure type that carries a log.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Carries yt-dlp's own output, so a failed import can show why.</summary>
public sealed class OnlineDownloadException(string message, string diagnosticLog) : Exception(message)
{
    public string DiagnosticLog { get; } = diagnosticLog;
}

/// <summary>Downloads online media with yt-dlp into a work folder of its own, then moves the result to the downloads folder.</summary>
public sealed partial class OnlineMediaService(FfmpegLocator locator)
{
    private static string WorkRoot => AppDataPaths.UnderProduct("Online", "Work");
    private static string DownloadRoot => AppDataPaths.UnderProduct("Online", "Downloads");

    public async Task<string> DownloadAsync(string url, IProgress<double>? progress, CancellationToken token)
    {
        // A new GUID folder per call keeps the files of separate downloads apart and lets the
        // finally block delete the whole folder.
        var work = Path.Combine(WorkRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var log = new StringBuilder();
        try
        {
            // The output template caps the title at 120 bytes and appends the id in brackets.
            // --newline puts each progress update on its own line for the callback below.
            var arguments = new List<string> { "--no-playlist", "--newline", "--no-mtime", "-o", Path.Combine(work, "%(title).120B [%(id)s].%(ext)s") };
            // Passes the ffmpeg path only when that file actually exists.
            if (File.Exists(locator.FfmpegPath)) arguments.AddRange(["--ffmpeg-location", locator.FfmpegPath]);
            // YouTube needs a JavaScript runtime; it is installed only when such an address is used.
            if (DenoRuntimeService.RequiredForUrl(url))
                arguments.AddRange(["--js-runtimes", "deno:" + await new DenoRuntimeService().EnsureAsync(null, token)]);
            // "--" ends the options, so an address that starts with a dash is still read as the
            // address.
            arguments.AddRange(["--", url]);
            await ProAiUpscaleService.RunAsync(FfmpegLocator.Resolve("yt-dlp.exe"), arguments, token, line =>
            {
                log.AppendLine(line);
                // A line such as "[download]  42.5% of ..." reports 42.5; all other lines are only
                // logged.
                if (ProgressPattern().Match(line) is { Success: true } match)
                    progress?.Report(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
            });
            // A merged download leaves one file behind; the largest is the media.
            var file = new DirectoryInfo(work).EnumerateFiles().OrderByDescending(info => info.Length).FirstOrDefault()
                ?? throw new OnlineDownloadException(LocalizationService.Current.Text("The online source produced no media file."), log.ToString());
            Directory.CreateDirectory(DownloadRoot);
            var final = OutputPathService.CreateAvailableNamedPath(DownloadRoot, Path.GetFileNameWithoutExtension(file.Name), file.Extension);
            file.MoveTo(final);
            return final;
        }
        catch (Exception exception) when (exception is not (OperationCanceledException or OnlineDownloadException))
        {
            throw new OnlineDownloadException(LocalizationService.Current.Text("The online media could not be downloaded."), log.AppendLine(exception.Message).ToString());
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike. A folder that cannot be
            // deleted stays behind for RecoverPendingCleanupAsync.
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    /// <summary>Removes the work folders a previous run left behind when it ended mid-download.</summary>
    public Task RecoverPendingCleanupAsync() => Task.Run(() =>
    {
        if (!Directory.Exists(WorkRoot)) return;
        foreach (var directory in Directory.EnumerateDirectories(WorkRoot))
        {
            try { Directory.Delete(directory, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    });

    /// <summary>
    /// Captures the percentage from yt-dlp's progress lines.
    /// </summary>
    [GeneratedRegex(@"^\[download\]\s+(\d+(?:\.\d+)?)%")]
    private static partial Regex ProgressPattern();
}

public sealed record OnlinePreparationProgress(double Percent, string Message, MediaItem Item);

/// <summary>Makes an online queue item local before it is converted or authored: download, then probe.</summary>
public sealed class OnlineSourcePreparationService(FfmpegLocator locator)
{
    private readonly OnlineMediaService _online = new(locator);
    private readonly MediaProbeService _probe = new(locator);

    /// <summary>Message is an English key that the listener translates.</summary>
    public event EventHandler<OnlinePreparationProgress>? ProgressChanged;

    public async Task PrepareAsync(MediaItem item, CancellationToken token)
    {
        // Nothing to do for a local item, or for an online item whose FilePath already exists.
        if (item.SourceUrl is null || File.Exists(item.FilePath)) return;
        try
        {
            ProgressChanged?.Invoke(this, new(0, "Downloading online media", item));
            // yt-dlp's percentages are forwarded under the same message; Progress<T> posts them to
            // the context that was captured when it was created.
            var path = await _online.DownloadAsync(item.SourceUrl, new Progress<double>(percent => ProgressChanged?.Invoke(this, new(percent, "Downloading online media", item))), token);
            ProgressChanged?.Invoke(this, new(100, "Reading downloaded media", item));
            item.CopyMediaFrom(await _probe.ProbeMetadataOnlyAsync(path, token));
            // Cleared only after both the download and the probe have succeeded.
            item.OnlineFailed = false;
        }
        catch (OnlineDownloadException)
        {
            item.OnlineFailed = true;
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            item.OnlineFailed = true;
            // Probe errors and any other failures also become OnlineDownloadException, with the
            // full exception text as the log.
            throw new OnlineDownloadException(exception.Message, exception.ToString());
        }
    }
}
