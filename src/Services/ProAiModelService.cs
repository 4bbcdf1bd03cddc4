/*
 * Keeps one model file at a fixed path and downloads it only when that file is missing or fails
 * the pinned SHA-256 check. EnsureAsync is serialized by a static semaphore. It streams the
 * download into a uniquely named side file with a 16 MiB cap, verifies it with ValidAsync, and
 * only then moves it onto the model path. A cancelled, oversized or mismatched download therefore
 * never replaces the model.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace FreeVideoConverter.Services;

/// <summary>Manages the pinned Real-ESRGAN x4 model. The URL is immutable and verified before use.</summary>
public static class ProAiModelService
{
    public const string ModelUrl = "https://huggingface.co/amd/ryzenai-realesrgan/resolve/8216bc22cd556dc073df761ca673fe70677dbf65/onnx-models/realesrgan_nchw_128x128_fp32.onnx";
    public const string ModelSha256 = "48D8425540F4D89650BF622ED4B059B705854A8CD108F41F8B339354C5042889";
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public static string ModelPath => AppDataPaths.UnderProduct("AI", "models", "realesrgan-128-fp32.onnx");
    public static async Task<string> EnsureAsync(IProgress<double>? progress, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            if (await ValidAsync(ModelPath, token)) return ModelPath;
            Directory.CreateDirectory(Path.GetDirectoryName(ModelPath)!);
            // A new GUID per attempt keeps leftover side files from colliding. CreateNew fails
            // rather than overwrite an existing file.
            var partial = ModelPath + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                using var response = await http.GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                // When Content-Length is absent, a fixed figure serves as the progress
                // denominator. Progress is capped at 100 in case the real size is larger.
                var total = response.Content.Headers.ContentLength ?? 7_495_660L;
                if (total > 16L * 1024 * 1024) throw new InvalidDataException("Unexpected AI model size.");
                await using (var input = await response.Content.ReadAsStreamAsync(token))
                await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536]; long done = 0; int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        done += read;
                        // The cap is checked per chunk as well, since the header may be absent or
                        // understate the size.
                        if (done > 16L * 1024 * 1024) throw new InvalidDataException("AI model download exceeded its size limit.");
                        await output.WriteAsync(buffer.AsMemory(0, read), token); progress?.Report(Math.Min(100, done * 100.0 / total));
                    }
                }
                if (!await ValidAsync(partial, token)) throw new InvalidDataException("The AI model failed its SHA-256 check. Please try downloading again.");
                // overwrite replaces a stale or mismatched file. After the move, the finally block
                // finds no side file to delete.
                File.Move(partial, ModelPath, overwrite: true);
                return ModelPath;
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        finally { Gate.Release(); }
    }
    public static async Task<bool> ValidAsync(string path, CancellationToken token)
    {
        if (!File.Exists(path)) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Convert.ToHexString returns uppercase hex, matching the uppercase constant in this
        // ordinal comparison.
        return Convert.ToHexString(hash) == ModelSha256;
    }
}

public sealed record ProAiProgress(double Percent, string Message);
