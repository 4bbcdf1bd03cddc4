using System.IO;
using System.Text.RegularExpressions;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class HardwareEncoderService(FfmpegLocator locator)
{
    /// <summary>The hardware encoders ffmpeg lists that also encode one test frame on this computer.</summary>
    public async Task<HardwareCapabilities> DetectAsync(CancellationToken token)
    {
        var listing = await ProAiUpscaleService.RunAsync(locator.FfmpegPath, ["-hide_banner", "-encoders"], token);
        var working = new List<string>();
        foreach (var encoder in FfmpegCommandBuilder.HardwareEncoders.Where(encoder => Regex.IsMatch(listing, $@"^\s*V\S*\s+{encoder}\s", RegexOptions.Multiline)))
        {
            try
            {
                await ProAiUpscaleService.RunAsync(locator.FfmpegPath, ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=black:s=256x256:r=25:d=0.2",
                    "-frames:v", "1", "-c:v", encoder, "-f", "null", "-"], token);
                working.Add(encoder);
            }
            // Listed but unusable: no device or driver for it here.
            catch (IOException) { }
        }
        return new HardwareCapabilities(working);
    }
}
