/*
 * Provides a JavaScript runtime executable and downloads it on demand. RequiredForUrl reports
 * whether a URL's host is youtu.be, youtube.com or a subdomain of youtube.com. A path counts as
 * ready only when its SHA-256 matches, first at the instance's folder and, for the default folder
 * only, at a copy shipped beside the application. EnsureAsync runs one install at a time across
 * all instances through a static semaphore. It fetches the fixed release archive through a
 * redirect loop limited to listed HTTPS hosts, checks the size and hash of both the archive and
 * the extracted program, then moves the program into place and removes its temporary files.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace FreeVideoConverter.Services;

/// <summary>Downloads and integrity-verifies the official yt-dlp JavaScript runtime only when needed.</summary>
public sealed partial class DenoRuntimeService
{
    public const string Version = "2.9.5";
    /// <summary>
    /// The exact archive length. It is enforced against Content-Length, while streaming, and after
    /// the download.
    /// </summary>
    public const long ArchiveBytes = 42_691_248;
    /// <summary>
    /// The expected uncompressed size of the executable entry.
    /// </summary>
    public const long ExecutableBytes = 97_408_288;
    public const string ArchiveSha256 = "171efab55ac6b9881fd53ee4c20f8bf3bb1340ffc618483746909014db12216a";
    public const string DownloadUrl = "https://github.com/denoland/deno/releases/download/v2.9.5/deno-x86_64-pc-windows-msvc.zip";
    /// <summary>
    /// Hash of the extracted executable; ArchiveSha256 covers the zip instead.
    /// </summary>
    private const string ExpectedSha256 = "98f8c2a2d470e4ccb04c935c86ff8050817d877762aec5eaeeb9e409ccb3b9fd";
    private readonly HttpClient _client;
    private readonly string _target;
    /// <summary>
    /// True only when no folder was passed in; this is what enables the packaged-copy fallback in
    /// ReadyPath.
    /// </summary>
    private readonly bool _defaultFolder;

    public DenoRuntimeService(HttpClient? client = null, string? installationDirectory = null)
    {
        _client = client ?? DefaultClient;
        _defaultFolder = installationDirectory is null;
        var versionDirectory = installationDirectory ?? AppDataPaths.UnderProduct("Tools", "Deno", Version);
        if (!Path.IsPathFullyQualified(versionDirectory)) throw new ArgumentException("The component folder must be absolute.");
        _target = Path.Combine(Path.GetFullPath(versionDirectory), "deno.exe");
    }

    public static string ResolvePath()
    {
        // The packaged copy takes precedence whenever it exists. If it exists but fails the hash,
        // IsAvailable is false rather than falling back to the app-data copy.
        var packaged = Path.Combine(AppContext.BaseDirectory, "Tools", "deno.exe");
        return File.Exists(packaged) ? packaged : AppDataPaths.UnderProduct("Tools", "Deno", Version, "deno.exe");
    }

    public static bool IsAvailable =>
        ToolIntegrityVerifier.VerifyFile(ResolvePath(), ExpectedSha256);

    // A verified packaged runtime serves only the default folder; a custom folder holds its own.
    private string? ReadyPath =>
        ToolIntegrityVerifier.VerifyFile(_target, ExpectedSha256) ? _target : _defaultFolder && IsAvailable ? ResolvePath() : null;

    public static bool RequiredForUrl(string value)
    {
        // Unparseable or relative input returns false.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        var host = uri.IdnHost;
        return host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<string> EnsureAsync(IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // This fast path returns without taking the lock.
        if (ReadyPath is { } ready) return ready;
        await InstallGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the gate because another caller may have finished the install
            // while this one waited.
            if (ReadyPath is { } installed) return installed;
            var directory = Path.GetDirectoryName(_target)!;
            // Any existing folder in the chain that is a link or other reparse point stops the
            // install before anything is created.
            AssertSafeDirectory(directory);
            Directory.CreateDirectory(directory);
            var archive = _target + ".download.zip";
            // The process id and tick count keep concurrent or leftover extraction folders from
            // colliding.
            var extractionDirectory = Path.Combine(directory, $".install-{Environment.ProcessId}-{Environment.TickCount64}");
            var extracted = Path.Combine(extractionDirectory, Path.GetFileName(_target));
            try
            {
                long read = 0;
                using (var response = await GetOfficialArchiveAsync(cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    // A mismatched Content-Length fails before any body is read. A missing length
                    // is allowed, because the byte count below still enforces the size.
                    if (response.Content.Headers.ContentLength is { } length && length != ArchiveBytes) throw new IOException("The component size is not the expected release size.");
                    await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                    var buffer = new byte[65536];
                    while (true)
                    {
                        var count = await input.ReadAsync(buffer, cancellationToken);
                        if (count == 0) break;
                        read += count;
                        if (read > ArchiveBytes) throw new IOException("The component archive exceeds the expected size.");
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                        // Reports a fraction from 0 to 1; for example, 21,345,624 bytes read
                        // reports 0.5.
                        progress?.Report((double)read / ArchiveBytes);
                    }
                }
                // The equality check also catches a stream that ended early.
                if (read != ArchiveBytes || !await VerifyAsync(archive, ArchiveSha256, cancellationToken)) throw new IOException("The component archive hash is invalid.");
                using (var zip = ZipFile.OpenRead(archive))
                {
                    // Only an entry at the archive root named exactly "deno.exe" is accepted, and
                    // its declared size must match before extraction.
                    var entry = zip.Entries.FirstOrDefault(item => item.FullName == "deno.exe");
                    if (entry is null || entry.Length != ExecutableBytes || entry.ExternalAttributes < 0) throw new InvalidDataException("The component archive layout is invalid.");
                    Directory.CreateDirectory(extractionDirectory);
                    // 42,691,248 + 97,408,288 + 134,217,728 = 274,317,264 bytes must be free on
                    // the target drive.
                    const long minimumFreeSpace = ArchiveBytes + ExecutableBytes + 128L * 1024 * 1024;
                    if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace < minimumFreeSpace)
                        throw new IOException("There is not enough free disk space for the component.");
                    await using (var input = entry.Open())
                    await using (var output = new FileStream(extracted, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await input.CopyToAsync(output, 65536, cancellationToken);
                }
                // The extracted file is hashed before it replaces anything, so a bad extraction
                // never reaches the target path.
                if (new FileInfo(extracted).Length != ExecutableBytes || !await VerifyAsync(extracted, ExpectedSha256, cancellationToken)) throw new IOException("The component program hash is invalid.");
                // At this point a file already at the target has failed the hash check, so
                // File.Replace swaps it out; otherwise the program is simply moved in.
                if (File.Exists(_target))
                    File.Replace(extracted, _target, null);
                else
                    File.Move(extracted, _target);
                return _target;
            }
            finally
            {
                // Runs on success, failure and cancellation, so no archive or extraction folder is
                // left behind.
                TryDelete(archive);
                TryDeleteDirectory(extractionDirectory);
            }
        }
        finally
        {
            // Released in the outer finally so a failed install cannot leave the gate held.
            InstallGate.Release();
        }
    }

    /// <summary>Follows only explicit HTTPS redirects on GitHub release origins.</summary>
    private async Task<HttpResponseMessage> GetOfficialArchiveAsync(CancellationToken token)
    {
        var uri = new Uri(DownloadUrl);
        // Allows six requests, the first one included, so at most five redirects are followed.
        for (var redirects = 0; redirects < 6; redirects++)
        {
            // Every hop, including the starting address, must use HTTPS, carry no user info and
            // name one of the three listed hosts.
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || uri.IdnHost is not ("github.com" or "release-assets.githubusercontent.com" or "objects.githubusercontent.com")) throw new InvalidDataException("The component server redirected to an unexpected address.");
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // The User-Agent is the assembly name and app version.
            request.Headers.UserAgent.ParseAdd($"{typeof(DenoRuntimeService).Assembly.GetName().Name}/{BrandingService.Current.AppVersion}");
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Non-redirect responses, error statuses included, go back to the caller, which calls
            // EnsureSuccessStatusCode.
            if (response.StatusCode is not (HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)) return response;
            var next = response.Headers.Location;
            response.Dispose();
            if (next is null) throw new InvalidDataException("The component server returned an invalid redirect.");
            // A relative Location header is resolved against the current address.
            uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
        }
        throw new InvalidDataException("The component server returned too many redirects.");
    }

    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    /// <summary>
    /// With automatic redirects off, the manual loop sees and checks each hop.
    /// </summary>
    private static readonly HttpClient DefaultClient = new(new HttpClientHandler { AllowAutoRedirect = false });

    private static async Task<bool> VerifyAsync(string path, string expected, CancellationToken token)
    {
        await using var input = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(input, token);
        // The hex digest is compared ignoring case, so the expected value may be in either case.
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
    private static void AssertSafeDirectory(string directory)
    {
        // Walks from the given folder up to the drive root, checking only the folders that already
        // exist.
        for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The component folder must not contain a link.");
    }
}
