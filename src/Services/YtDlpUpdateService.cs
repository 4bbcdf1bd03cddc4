/*
 * Finds and updates the yt-dlp program. YtDlpResolver runs the resolved program once with
 * --version and caches the answer. YtDlpUpdateService reads the latest release record, picks the
 * asset for this system and the checksum list, and compares versions. To install, it downloads to
 * a uniquely named partial file, checks its size and SHA-256 sum, marks it executable outside
 * Windows and moves it over the installed copy.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace FreeVideoConverter.Services;

public sealed record YtDlpRelease(string LatestVersion, bool IsUpdateAvailable, string DownloadUrl, string ChecksumsUrl);

/// <summary>The yt-dlp that downloads use, and the version it reports.</summary>
public sealed record YtDlpResolver(string Path)
{
    /// <summary>
    /// Cached after the first successful run. A failure throws and leaves the cache unset, so the
    /// next read tries again.
    /// </summary>
    private string? _version;

    /// <summary>Runs the program once; off the calling thread, so a window thread that waits cannot deadlock it.</summary>
    public string Version => _version ??= Task.Run(async () =>
    {
        // The 20-second timeout cancels a program that never answers.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return (await ProAiUpscaleService.RunAsync(Path, ["--version"], timeout.Token)).Trim();
    }).GetAwaiter().GetResult();
}

/// <summary>Checks the official yt-dlp releases and installs a newer build after checking it against the release's SHA-256 sums.</summary>
public sealed class YtDlpUpdateService(HttpClient? client = null)
{
    public const string LatestReleaseUrl = "https://api.github.com/repos/yt-dlp/yt-dlp/releases/latest";
    /// <summary>
    /// A 256 MiB cap on the download, checked as bytes arrive, so a missing or wrong Content-Length
    /// cannot stretch it.
    /// </summary>
    private const long MaximumBytes = 256L * 1024 * 1024;
    /// <summary>
    /// One shared client serves the default case; ten minutes allows for a slow full download.
    /// </summary>
    private static readonly HttpClient DefaultClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly HttpClient _client = client ?? DefaultClient;

    /// <summary>
    /// Windows gets the .exe asset, other systems the plain one.
    /// </summary>
    private static string AssetName => OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";

    /// <summary>The AppData copy, which FfmpegLocator.Resolve finds before one on PATH.</summary>
    public static string InstallPath => AppDataPaths.UnderProduct("Tools", "yt-dlp.exe");

    public YtDlpResolver GetResolver() => new(FfmpegLocator.Resolve("yt-dlp.exe"));

    public async Task<YtDlpRelease> CheckForUpdateAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, LatestReleaseUrl);
        // The release API expects a User-Agent; the app version goes into it.
        request.Headers.UserAgent.ParseAdd($"FreeVideoConverter/{BrandingService.Current.AppVersion}");
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await _client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
        var root = document.RootElement;
        var latest = root.GetProperty("tag_name").GetString() ?? throw new InvalidDataException("The release has no version.");
        // Maps asset names to download links; a release that lists the same name twice throws from
        // ToDictionary.
        var assets = root.GetProperty("assets").EnumerateArray()
            .ToDictionary(asset => asset.GetProperty("name").GetString() ?? "", asset => asset.GetProperty("browser_download_url").GetString() ?? "");
        if (!assets.TryGetValue(AssetName, out var download) || !assets.TryGetValue("SHA2-256SUMS", out var sums))
            throw new InvalidDataException("The release does not offer yt-dlp for this system.");
        string installed;
        try { installed = GetResolver().Version; }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or OperationCanceledException) { installed = string.Empty; }
        // Ordinal comparison of the version strings: an installed version equal to or above the
        // tag reports no update.
        return new YtDlpRelease(latest, string.CompareOrdinal(installed, latest) < 0, download, sums);
    }

    public async Task InstallAsync(YtDlpRelease release, IProgress<double>? progress, CancellationToken token)
    {
        var sums = await _client.GetStringAsync(release.ChecksumsUrl, token);
        // Each sums line is a hash, a space, then a name that may start with '*'; the hash on the
        // line naming this asset is the expected one.
        var expected = sums.Split('\n').Select(line => line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries))
            .FirstOrDefault(parts => parts.Length == 2 && parts[1].TrimStart('*') == AssetName)?[0]
            ?? throw new InvalidDataException("The release's checksums do not list yt-dlp.");
        Directory.CreateDirectory(Path.GetDirectoryName(InstallPath)!);
        // A unique partial name keeps two installs from writing the same file, and CreateNew
        // refuses a file that already exists.
        var partial = InstallPath + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            using (var response = await _client.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // Without a content length, no progress is reported but the download still
                // proceeds.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[65536];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    done += read;
                    // Counted before the write, so no bytes beyond the cap reach disk.
                    if (done > MaximumBytes) throw new InvalidDataException("The yt-dlp download exceeded its size limit.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // For example, 30 MiB of 60 MiB reports 50; Min keeps the value at 100 if the
                    // body runs longer than its header says.
                    if (total > 0) progress?.Report(Math.Min(100, done * 100d / total));
                }
            }
            // Verified after the using block has closed both the response and the file.
            if (!ToolIntegrityVerifier.VerifyFile(partial, expected))
                throw new InvalidDataException("The downloaded yt-dlp failed its SHA-256 check.");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(partial, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            // Only a file that passed the hash check replaces the installed one.
            File.Move(partial, InstallPath, true);
        }
        finally
        {
            // Removes a partial file left by a failed download, a failed check or cancellation;
            // after a successful move the file no longer exists.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
