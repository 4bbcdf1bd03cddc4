/*
 * Tests online sources and the downloader updates without leaving the machine. Serve hosts one
 * clip from a local HttpListener for the preparation service, whose failure must carry the 404 in
 * its diagnostic log. Responder answers every HttpClient request from a function, so the yt-dlp
 * update and Deno install tests can serve made-up release data, wrong sizes and a redirect.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class OnlineTests
{
    private sealed class Responder(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// The response is built right away from the request, with no network traffic.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(respond(request));
    }

    /// <summary>Serves one file at /clip.mp4 on this machine; every other path answers 404.</summary>
    private static (HttpListener Listener, string Address) Serve(string file)
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop serves one request at a time on a background task while the listener is
        // listening.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/clip.mp4")
                {
                    var bytes = await File.ReadAllBytesAsync(file);
                    (context.Response.ContentType, context.Response.ContentLength64) = ("video/mp4", bytes.Length);
                    // A HEAD request gets the headers and length but no body.
                    if (context.Request.HttpMethod != "HEAD") await context.Response.OutputStream.WriteAsync(bytes);
                }
                else context.Response.StatusCode = 404;
                // Closing the response sends it, the 404s included.
                context.Response.Close();
            }
        });
        return (listener, $"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task PreparesAnOnlineItemAndReportsAFailedOneWithYtDlpsLog()
    {
        var clip = TestEnvironment.MakeClip(Path.Combine(TestEnvironment.NewFolder(), "clip.mp4"), "-f", "lavfi", "-i", "testsrc=size=160x120:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "libx264", "-c:a", "aac");
        var (listener, address) = Serve(clip);
        // Disposing the listener at the end of the test stops the background loop's server.
        using var _ = listener;
        var service = new OnlineSourcePreparationService(new FfmpegLocator());
        var item = new MediaItem { SourceUrl = address + "/clip.mp4", Title = "link" };

        await service.PrepareAsync(item, CancellationToken.None);

        // After PrepareAsync the item points at a downloaded local file and carries its probed
        // codecs and duration.
        Assert.True(File.Exists(item.FilePath));
        Assert.Equal(("h264", "aac"), (item.VideoCodec, item.AudioCodec));
        Assert.InRange(item.Duration.TotalSeconds, 1.8, 2.2);

        var missing = new MediaItem { SourceUrl = address + "/gone.mp4" };
        var failure = await Assert.ThrowsAsync<OnlineDownloadException>(() => service.PrepareAsync(missing, CancellationToken.None));
        Assert.Contains("404", failure.DiagnosticLog);
        // A failed download also marks the item as failed, besides throwing.
        Assert.True(missing.OnlineFailed);
    }

    [Fact]
    public async Task UpdateCheckReadsTheReleaseAndRefusesAnInstallWithAWrongHash()
    {
        // The release asset's name depends on the operating system, and the fake release and
        // checksum list use the same name.
        var asset = OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";
        // The release path returns tag 2099.01.01 with the program and checksum assets; /sums
        // lists 64 zeros for the asset; every other path, the program download included, returns a
        // short text body.
        var client = new HttpClient(new Responder(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(request.RequestUri!.AbsolutePath switch
            {
                "/repos/yt-dlp/yt-dlp/releases/latest" => $$"""{"tag_name":"2099.01.01","assets":[{"name":"{{asset}}","browser_download_url":"https://example.test/bin"},{"name":"SHA2-256SUMS","browser_download_url":"https://example.test/sums"}]}""",
                "/sums" => $"{new string('0', 64)}  {asset}\n",
                _ => "not the published program"
            }, Encoding.UTF8)
        }));
        var service = new YtDlpUpdateService(client);

        var release = await service.CheckForUpdateAsync(CancellationToken.None);

        Assert.Equal("2099.01.01", release.LatestVersion);
        // A far-future tag makes the release count as newer.
        Assert.True(release.IsUpdateAvailable);
        // The install is refused because the downloaded text's hash differs from the listed one,
        // and no program file is left at the install path.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(release, null, CancellationToken.None));
        Assert.False(File.Exists(YtDlpUpdateService.InstallPath));
    }

    [Fact]
    public async Task DenoInstallRefusesAWrongSizeAndAForeignRedirect()
    {
        var wrongSize = new HttpClient(new Responder(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1024]) }));
        // Every response is 1024 bytes, which EnsureAsync refuses with an IOException.
        await Assert.ThrowsAsync<IOException>(() => new DenoRuntimeService(wrongSize, TestEnvironment.NewFolder()).EnsureAsync(null, CancellationToken.None));

        // A download with no declared length goes into a version folder that does not exist yet.
        var undeclared = new HttpClient(new Responder(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1024]) { Headers = { ContentLength = null } } }));
        // Even with no declared length and a version folder that does not exist yet, the wrong
        // download still ends in an IOException.
        await Assert.ThrowsAsync<IOException>(() => new DenoRuntimeService(undeclared, Path.Combine(TestEnvironment.NewFolder(), DenoRuntimeService.Version)).EnsureAsync(null, CancellationToken.None));

        var redirect = new HttpClient(new Responder(_ => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://downloads.example.test/deno.zip") } }));
        var folder = TestEnvironment.NewFolder();
        // A 302 to another host is refused with InvalidDataException, and the target folder stays
        // empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => new DenoRuntimeService(redirect, folder).EnsureAsync(null, CancellationToken.None));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }
}
