/*
 * Upscales a BGRA frame four times with an ONNX model that takes fixed 128×128 RGB tiles. The
 * constructor builds one session, trying DirectML first and falling back to the CPU. It then binds
 * two reusable float buffers as the model's single input and output. Upscale4Frame steps through
 * the image in 96-pixel strides, fills each tile with a 16-pixel mirrored margin and runs the
 * model. It keeps only the central 384×384 output of each tile. A semaphore serializes frame runs
 * and Dispose, because they share the buffers and the session.
 */
using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FreeVideoConverter.Services;

/// <summary>Runs the Real-ESRGAN x4 model tile by tile through DirectML, falling back to the CPU when no GPU session can be created.</summary>
public sealed class ProAiInference : IDisposable
{
    private readonly InferenceSession _session;
    private readonly float[] _input = new float[Tile * Tile * 3];
    private readonly float[] _output = new float[OutputTile * OutputTile * 3];
    private readonly OrtValue[] _inputs = Array.Empty<OrtValue>();
    private readonly OrtValue[] _outputs = Array.Empty<OrtValue>();
    private readonly RunOptions _run = new();
    private readonly string[] _inputNames;
    private readonly string[] _outputNames;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;
    public bool FellBackToCpu { get; }
    public string Provider { get; } = "CPU";
    public string DeviceName { get; } = "CPU";
    public string CacheIdentity { get; } = "CPU";
    public int AdapterIndex { get; } = -1;
    /// <summary>
    /// Core = 128 − 2×16 = 96 source pixels kept per tile, and OutputTile = 128 × 4 = 512.
    /// </summary>
    private const int Tile = 128, Border = 16, Core = Tile - 2 * Border, OutputTile = Tile * 4;

    public ProAiInference(string model, bool cpu = false, int adapter = -1)
    {
        if (!cpu)
        {
            var selected = adapter < 0 ? ProAiDeviceService.PreferredDevice() : ProAiDeviceService.GetDevices().FirstOrDefault(d => d.AdapterIndex == adapter);
            // If a requested adapter was not enumerated, selected is null but its index still goes
            // to DirectML. With no request and no devices, index 0 is used.
            var index = adapter < 0 ? selected?.AdapterIndex ?? 0 : adapter;
            try
            {
                using var options = new SessionOptions { ExecutionMode = ExecutionMode.ORT_SEQUENTIAL, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, EnableMemoryPattern = false };
                options.AppendExecutionProvider_DML(index);
                _session = new(model, options);
                Provider = "GPU (DirectML)";
                AdapterIndex = index;
                DeviceName = selected?.Name ?? $"DirectML adapter {index}";
                CacheIdentity = "DML:" + (selected?.Identity ?? index.ToString());
            }
            catch (Exception ex) when (ex is OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException) { }
        }
        // This branch runs when the CPU was requested or any DirectML setup threw. FellBackToCpu
        // is true only in the second case.
        if (_session is null)
        {
            // Uses half the logical processors, clamped to 1..8: 12 processors give 6 threads, and
            // 32 give 8.
            using var options = new SessionOptions { IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8), GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            _session = new(model, options);
            FellBackToCpu = !cpu;
        }
        try
        {
            _inputNames = _session.InputNames.ToArray();
            _outputNames = _session.OutputNames.ToArray();
            if (_inputNames.Length != 1 || _outputNames.Length != 1)
                throw new InvalidDataException("The AI model has unexpected inputs or outputs.");
            // Tensor views share the inference buffers, so every run reuses them without allocating.
            _inputs = [OrtValue.CreateTensorValueFromMemory(_input, [1, 3, Tile, Tile])];
            _outputs = [OrtValue.CreateTensorValueFromMemory(_output, [1, 3, OutputTile, OutputTile])];
        }
        catch
        {
            // _inputs and _outputs start empty, so these loops do nothing if the failure came
            // before they were assigned.
            foreach (var value in _inputs) value.Dispose();
            foreach (var value in _outputs) value.Dispose();
            _session.Dispose();
            _run.Dispose();
            throw;
        }
    }

    public void Upscale4(string input, string output, IProgress<double>? progress, CancellationToken token) => Upscale4Frame(ProAiFrame.Load(input), progress, token).Save(output);

    internal ProAiFrame Upscale4Frame(ProAiFrame source, IProgress<double>? progress, CancellationToken token)
    {
        // Only one frame can use the shared buffers at a time. The wait honours cancellation.
        _gate.Wait(token);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            token.ThrowIfCancellationRequested();
            var width = source.Width; var height = source.Height;
            // Caps the output at 100 million pixels. A 2560×1440 frame gives about 59 million and
            // passes, while 3840×2160 gives about 133 million and is rejected.
            if ((long)width * height * 16 > 100_000_000) throw new InvalidDataException("This frame is too large for 4x inference. Use a smaller source or the 2x option.");
            var sourcePixels = source.Pixels;
            var resultPixels = new byte[checked(width * height * 64)];
            // Uses ceiling division per axis, so a 200×100 frame needs 3 × 2 = 6 tiles.
            var totalTiles = ((width + Core - 1) / Core) * ((height + Core - 1) / Core);
            int completedTiles = 0;
            const int planeTile = Tile * Tile, planeOutput = OutputTile * OutputTile;
            var reflectedColumns = new int[Tile];
            var reflectedRows = new int[Tile];
            _run.Terminate = false;
            // Setting Terminate aborts a native run already in progress. The flag is reset first
            // because the RunOptions object is reused across frames.
            using var cancellation = token.Register(() => _run.Terminate = true);
            for (int y = 0; y < height; y += Core)
            {
                // Stores the byte offset of each reflected source row, shifted by Border so that
                // tile row 16 is image row y.
                for (int row = 0; row < Tile; row++) reflectedRows[row] = Reflect(y + row - Border, height) * width * 4;
                for (int x = 0; x < width; x += Core)
                {
                    token.ThrowIfCancellationRequested();
                    for (int column = 0; column < Tile; column++) reflectedColumns[column] = Reflect(x + column - Border, width) * 4;
                    // Channel-planar NCHW input in one pass, with the OpenCV BGR to RGB swap.
                    for (int tileY = 0; tileY < Tile; tileY++)
                    {
                        int plane = tileY * Tile, row = reflectedRows[tileY];
                        for (int tileX = 0; tileX < Tile; tileX++)
                        {
                            int source4 = row + reflectedColumns[tileX], destination = plane + tileX;
                            // Scales values to 0..1. Plane 0 takes red from byte 2 of each pixel,
                            // and plane 2 takes blue from byte 0.
                            _input[destination] = sourcePixels[source4 + 2] / 255f;
                            _input[planeTile + destination] = sourcePixels[source4 + 1] / 255f;
                            _input[2 * planeTile + destination] = sourcePixels[source4] / 255f;
                        }
                    }
                    try { _session.Run(_run, _inputNames, _inputs, _outputNames, _outputs); }
                    catch (OnnxRuntimeException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                    // Crops edge tiles. For a width of 200 at x = 192, min(96, 8) × 4 = 32 output
                    // columns are copied.
                    var tileWidth = Math.Min(Core, width - x) * 4; var tileHeight = Math.Min(Core, height - y) * 4;
                    for (int rowOffset = 0; rowOffset < tileHeight; rowOffset++)
                    {
                        int destinationY = y * 4 + rowOffset;
                        int destinationBase = destinationY * width * 16 + x * 16;
                        // Output rows start Border × 4 = 64 in, skipping the upscaled margin.
                        // sourceY maps each output row back to its source row for alpha.
                        int tileY = rowOffset + Border * 4, sourceY = y + rowOffset / 4, sourceBase = sourceY * width * 4 + x * 4;
                        for (int column = 0; column < tileWidth; column++)
                        {
                            int destination = destinationBase + column * 4; int tileIndex = tileY * OutputTile + column + Border * 4;
                            resultPixels[destination] = Byte(_output[2 * planeOutput + tileIndex]);
                            resultPixels[destination + 1] = Byte(_output[planeOutput + tileIndex]);
                            resultPixels[destination + 2] = Byte(_output[tileIndex]);
                            // Alpha never goes through the model; each source alpha value is
                            // repeated across its 4×4 output block.
                            resultPixels[destination + 3] = sourcePixels[sourceBase + column / 4 * 4 + 3];
                        }
                    }
                    progress?.Report(++completedTiles * 100d / totalTiles);
                }
            }
            token.ThrowIfCancellationRequested();
            return new(width * 4, height * 4, resultPixels);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Rounds to 0..255, so model outputs below 0 or above 1 are clipped.
    /// </summary>
    private static byte Byte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
    /// <summary>
    /// Mirrors an out-of-range coordinate without repeating the edge pixel, and bounces again when
    /// the margin exceeds the image. For length 10, −3 becomes 3, 10 becomes 8, and −16 becomes 16
    /// and then 2. Lengths of 0 or 1 return 0 early, because for length 1 the loop would never
    /// settle.
    /// </summary>
    private static int Reflect(int value, int length)
    {
        if (length <= 1) return 0;
        while (value < 0 || value >= length) value = value < 0 ? -value : 2 * length - value - 2;
        return value;
    }
    public void Dispose()
    {
        // Waiting for an active run prevents the native session from being closed underneath DirectML.
        _gate.Wait();
        try
        {
            // A second Dispose returns here. After disposal, Upscale4Frame throws
            // ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            foreach (var value in _inputs) value.Dispose();
            foreach (var value in _outputs) value.Dispose();
            _run.Dispose();
            _session.Dispose();
        }
        finally { _gate.Release(); }
    }
}
