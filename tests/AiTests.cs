using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public class AiTests
{
    // A 4x nearest-neighbour resize with the real model's 1x3x128x128 to 1x3x512x512 shape.
    private static readonly string Model = Path.Combine(AppContext.BaseDirectory, "Data", "nearest4x.onnx");

    [Fact]
    public void UpscalesAFrameLargerThanOneTileTileByTile()
    {
        var (width, height) = (203, 150);
        var pixels = new byte[width * height * 4];
        new Random(7).NextBytes(pixels);
        // The GPU is asked for first, as the AI panel does; with no DirectML here the processor takes over.
        using var inference = new ProAiInference(Model, cpu: false);

        var result = inference.Upscale4Frame(new ProAiFrame(width, height, pixels), null, CancellationToken.None);

        Assert.True(inference.FellBackToCpu);
        Assert.Equal((width * 4, height * 4), (result.Width, result.Height));
        for (var y = 0; y < result.Height; y++)
            for (var x = 0; x < result.Width; x++)
                for (var channel = 0; channel < 4; channel++)
                    if (result.Pixels[(y * result.Width + x) * 4 + channel] != pixels[(y / 4 * width + x / 4) * 4 + channel])
                        Assert.Fail($"Pixel {x},{y} channel {channel} differs from its source pixel.");
    }

    [Fact]
    public async Task ModelWithAnotherHashIsRefused() => Assert.False(await ProAiModelService.ValidAsync(Model, CancellationToken.None));
}
