/*
 * Holds a decoded image as a tightly packed BGRA byte array, so inference can index pixels
 * directly. Load decodes the first frame into that layout, and Save writes it back as a 96-DPI
 * PNG.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FreeVideoConverter.Services;

/// <summary>An in-memory BGRA8 image. File I/O happens only at the start and end of a Pro AI run.</summary>
internal sealed record ProAiFrame(int Width, int Height, byte[] Pixels)
{
    public static ProAiFrame Load(string path)
    {
        using var input = File.OpenRead(path);
        // OnLoad decodes everything before the using declaration closes the stream.
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
        // checked turns an oversized image into an OverflowException instead of an undersized
        // buffer.
        var pixels = new byte[checked(converted.PixelWidth * converted.PixelHeight * 4)];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
        return new(converted.PixelWidth, converted.PixelHeight, pixels);
    }

    public void Save(string path)
    {
        var source = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, Pixels, checked(Width * 4));
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(source));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var output = File.Create(path); encoder.Save(output);
    }
}
