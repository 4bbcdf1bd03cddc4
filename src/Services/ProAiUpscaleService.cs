/*
 * Upscales a local video or picture with a neural model that enlarges by 4x, using ffmpeg to
 * extract frames and to rebuild the output. UpscaleAsync lets one run through a one-slot gate and
 * passes it to UpscaleCoreAsync. That method hashes the source into a job folder, so finished
 * frames persist and a rerun resumes. Frames are extracted in batches of 16, and EnhanceFrameAsync
 * combines the 4x model pass with an ffmpeg half-size scale to reach 2x or 8x. Dispose and
 * UpscaleAsync share the cached model and a dispose flag, so the model is freed only when no run
 * is using it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Models;
using System.Windows.Media.Imaging;
using static FreeVideoConverter.Services.LocalizationService;

namespace FreeVideoConverter.Services;

public sealed class ProAiUpscaleService : IDisposable
{
    private static string T(string text, params object[] values)
        => LocalizationService.Current.Text(text, values);
    private FfmpegLocator _locator;
    /// <summary>
    /// Lets one upscale run at a time; Dispose frees the model itself only when it can take this
    /// gate without waiting.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Model kept across runs; _inferenceCpu records which device choice built it, so a change of
    /// the cpu flag rebuilds it.
    /// </summary>
    private ProAiInference? _inference;
    private bool _inferenceCpu;
    /// <summary>
    /// Set by Dispose and read with Volatile because Dispose may run on another thread while a run
    /// holds the gate.
    /// </summary>
    private bool _disposeRequested;
    public ProAiUpscaleService(FfmpegLocator locator) { _locator = locator; }
    /// <summary>
    /// Decides by extension alone, case-insensitively; anything else is treated as video.
    /// </summary>
    public static bool IsImage(string path) => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".bmp" or ".tif" or ".jpeg" or ".tiff" or ".webp";
    public async Task<ProAiResult> UpscaleAsync(MediaItem source, int factor, bool cpu, string outputDirectory, string container, bool sample, IProgress<ProAiProgress>? progress, CancellationToken token)
    {
        await _operationGate.WaitAsync(token);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested), this);
            return await UpscaleCoreAsync(source, factor, cpu, outputDirectory, container, sample, progress, token);
        }
        finally
        {
            // If Dispose came in while this run held the gate, it returned early, so the model is
            // freed here instead.
            if (Volatile.Read(ref _disposeRequested))
            {
                _inference?.Dispose();
                _inference = null;
            }
            _operationGate.Release();
            // A Dispose call between the check above and the release also found the gate taken, so
            // it is repeated once the gate is free.
            if (Volatile.Read(ref _disposeRequested)) Dispose();
        }
    }

    private async Task<ProAiResult> UpscaleCoreAsync(MediaItem source, int factor, bool cpu, string outputDirectory, string container, bool sample, IProgress<ProAiProgress>? progress, CancellationToken token)
    {
        // 2, 4 and 8 are the only scales EnhanceFrameAsync can reach from its 4x model pass.
        _locator.EnsureAvailable(); if (factor is not (2 or 4 or 8)) throw new ArgumentOutOfRangeException(nameof(factor));
        if (!source.HasVideo || !File.Exists(source.FilePath)) throw new InvalidDataException(T("Choose a local video or picture. Download an online source before upscaling it."));
        // Computed in long to avoid int overflow: 1920x1080 at 4x is 33,177,600 pixels and passes,
        // while 8x is 132,710,400 and is rejected.
        if ((long)source.Width*source.Height*factor*factor>80_000_000L) throw new InvalidDataException(T("The selected scale would exceed 80 million pixels per frame. Choose a smaller scale or input."));
        const string expectedModelSha256 = "48D8425540F4D89650BF622ED4B059B705854A8CD108F41F8B339354C5042889";
        var model=await ProAiModelService.EnsureAsync(new Progress<double>(p=>progress?.Report(new(0,T("Downloading AI model: {0:0}%",p)))),token);
        // A model built for the other device choice is disposed, and a new one is built off the
        // calling thread.
        if(_inference==null||_inferenceCpu!=cpu)
        {
            progress?.Report(new(0,T("Preparing neural model…")));
            _inference?.Dispose();
            _inference=null;
            _inference=await Task.Run(()=>new ProAiInference(model, cpu), token);
            _inferenceCpu=cpu;
        }
        token.ThrowIfCancellationRequested();
        var inference=_inference;
        var device=inference.FellBackToCpu?T("CPU (GPU unavailable)"):inference.DeviceName;
        progress?.Report(new(0,T("Neural model ready · {0}",device)));
        await using var sourceStream=File.OpenRead(source.FilePath);
        string key=Convert.ToHexString(await SHA256.HashDataAsync(sourceStream,token));
        // Hashes source contents, scale, model hash and the inference cache identity, cut to 24
        // hex characters, so identical input and settings reuse earlier frames while any change
        // gets a fresh folder.
        string jobKey=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"v2|{key}|{factor}|{expectedModelSha256}|{inference.CacheIdentity}"))).Substring(0,24);
        string jobDir=AppDataPaths.UnderProduct("AI","jobs",jobKey); Directory.CreateDirectory(jobDir);
        string framesDir=Path.Combine(jobDir,"frames");
        Directory.CreateDirectory(framesDir);
        string inputDir=Path.Combine(jobDir,"input");
        Directory.CreateDirectory(inputDir);
        string originalPreview=Path.Combine(jobDir,"original.png");
        bool isImage=IsImage(source.FilePath);
        // A missing frame rate falls back to 25 and is clamped to 1–120; 10.5 s at 30 fps gives
        // 315 frames, and checked throws rather than wrap on a huge count.
        double rate=source.FrameRate>0?source.FrameRate:25;
        double fps=Math.Clamp(rate,1,120);
        int total=isImage||sample?1:checked((int)Math.Ceiling(source.Duration.TotalSeconds*fps));
        if(total<1) throw new InvalidDataException(T("The source has no readable video frames."));
        // Any finished frame already present marks this as a resumed run, which the result
        // reports.
        bool resume=Directory.EnumerateFiles(framesDir,"*.png").Any();
        // The first source frame is written under a unique temporary name and moved into place
        // only after ffmpeg succeeds, so the preview name only ever holds a complete frame.
        if(FrameDimensions(originalPreview) is not ( > 0, > 0))
        {
            string partialPreview=originalPreview+"."+Guid.NewGuid().ToString("N")+".work.png";
            try {await RunAsync(_locator.FfmpegPath,["-hide_banner","-loglevel","error","-i",source.FilePath,"-map","0:v:0","-frames:v","1","-y",partialPreview],token);token.ThrowIfCancellationRequested();File.Move(partialPreview,originalPreview,true);}
            finally { if(File.Exists(partialPreview)) File.Delete(partialPreview); }
        }
        // Upscaled frames are validated against these dimensions times the factor.
        var(frameWidth,frameHeight)=FrameDimensions(originalPreview);
        if(frameWidth<=0||frameHeight<=0) throw new InvalidDataException(T("The source preview frame could not be read."));
        int batchStart=0;
        while(batchStart<total)
        {
            token.ThrowIfCancellationRequested();
            int batchCount=Math.Min(16,total-batchStart);
            string inputPattern=Path.Combine(inputDir,"%09d.png");
            // ffmpeg runs only for a batch that still has a missing or wrong-size output; -ss
            // seeks to the batch's first timestamp and -start_number names files by global index,
            // so frame 32 at 25 fps starts at 1.28 s as 000000032.png.
            if(Enumerable.Range(batchStart,batchCount).Any(n=>!ValidFrame(Path.Combine(framesDir,$"{n:000000000}.png"),frameWidth*factor,frameHeight*factor)))
            {
                var ffmpegArgs=new List<string>{"-hide_banner","-loglevel","error"};
                if(batchStart>0) ffmpegArgs.AddRange(["-ss",(batchStart/fps).ToString("0.########",CultureInfo.InvariantCulture)]);
                ffmpegArgs.AddRange(["-i",source.FilePath,"-map","0:v:0","-vf",$"fps={fps.ToString("0.########",CultureInfo.InvariantCulture)},setsar=1","-frames:v",batchCount.ToString(CultureInfo.InvariantCulture),"-start_number",batchStart.ToString(CultureInfo.InvariantCulture),"-y",inputPattern]);
                await RunAsync(_locator.FfmpegPath,ffmpegArgs,token);
            }
            int enhanced=0;
            for(int n=batchStart;n<batchStart+batchCount;n++)
            {
                token.ThrowIfCancellationRequested();
                string finalPath=Path.Combine(framesDir,$"{n:000000000}.png");
                string input=Path.Combine(inputDir,$"{n:000000000}.png");
                if(!ValidFrame(finalPath,frameWidth*factor,frameHeight*factor))
                {
                    // No extracted input means the source ran out of frames before the estimated
                    // total, so the batch stops short.
                    if(!File.Exists(input)) break;
                    if(!File.Exists(originalPreview)) File.Copy(input,originalPreview);
                    int frame=n;
                    // Maps frame progress onto 0–95% of the whole job; frame 9 of 20 at 50%
                    // reports 95 × 9.5 / 20 = 45.125.
                    await EnhanceFrameAsync(inference,input,finalPath,factor,new Progress<double>(p=>progress?.Report(new(95.0*(frame+p/100.0)/total,T("{0} · Frame {1:N0} / {2:N0}",device,frame+1,total)))),token);
                }
                enhanced++;
                if(File.Exists(input))File.Delete(input);
                // Rewritten after every frame, whether reused or newly enhanced, with the count
                // done so far.
                await File.WriteAllTextAsync(Path.Combine(jobDir,"progress.json"),JsonSerializer.Serialize(new{sourceHash=key,factor,processedFrames=n+1,modelSha256=expectedModelSha256}),token);
            }
            // Only frames that were present advance the start, and a short batch ends the loop, so
            // batchStart ends as the count of usable frames.
            batchStart+=enhanced;
            if(enhanced<batchCount) break;
        }
        if(batchStart==0) throw new InvalidDataException(T("No video frame could be read."));
        string firstOutput=Path.Combine(framesDir,"000000000.png");
        // A sample returns the single enhanced frame without encoding an output file.
        if(sample) return new ProAiResult(firstOutput,originalPreview,firstOutput,inference.Provider,resume){DeviceName=inference.DeviceName,FellBackToCpu=inference.FellBackToCpu};
        Directory.CreateDirectory(outputDirectory);
        string extension=isImage?".png":(container=="MKV"?".mkv":".mp4");
        string final=OutputPathService.CreateAvailableNamedPath(outputDirectory,Path.GetFileNameWithoutExtension(source.FilePath)+$" ({factor}x AI)",extension);
        // Output goes to a temporary path that is moved to the final name only after validation;
        // the finally block deletes it on any failure.
        string partial=OutputPathService.CreateTemporaryPath(final);
        try
        {
            progress?.Report(new(96,T("Finalizing output and audio…")));
            if(isImage) File.Copy(firstOutput,partial);
            else
            {
                // -t caps the encode at the shorter of the source duration and the frames
                // produced, so 300 frames at 30 fps stop at 10 s; the optional ? maps accept a
                // source without audio.
                var finalArgs=new List<string>{
                    "-hide_banner","-loglevel","error","-framerate",fps.ToString("0.########",CultureInfo.InvariantCulture),"-start_number","0",
                    "-i",Path.Combine(framesDir,"%09d.png"),"-i",source.FilePath,
                    "-map","0:v:0","-map","1:a?","-map_metadata","1","-map_chapters","1","-c:v","libx264","-preset","medium","-crf","18","-pix_fmt","yuv420p","-t",Math.Min(source.Duration.TotalSeconds,batchStart/fps).ToString("0.########",CultureInfo.InvariantCulture)
                };
                // MKV copies audio, subtitle and attachment streams unchanged; MP4 re-encodes
                // audio to AAC and moves the index to the front for progressive playback.
                if(container=="MKV")
                    finalArgs.AddRange(["-map","1:s?","-map","1:t?","-c:a","copy","-c:s","copy","-c:t","copy"]);
                else
                    finalArgs.AddRange(["-c:a","aac","-b:a","192k","-movflags","+faststart"]);
                finalArgs.AddRange(["-y",partial]);
                await RunAsync(_locator.FfmpegPath,finalArgs,token);
            }
            token.ThrowIfCancellationRequested();
            var rebuilt=await new MediaProbeService(_locator).ProbeMetadataOnlyAsync(partial,token);
            // Probing the written file confirms it holds video at the expected upscaled size
            // before it is published.
            if(!rebuilt.HasVideo||rebuilt.Width!=frameWidth*factor||rebuilt.Height!=frameHeight*factor) throw new InvalidDataException(T("AI output dimensions did not pass validation."));
            File.Move(partial,final);progress?.Report(new(100,T("AI upscaling completed")));return new(final,originalPreview,firstOutput,inference.Provider,resume){DeviceName=inference.DeviceName,FellBackToCpu=inference.FellBackToCpu};
        } finally { if(File.Exists(partial)) File.Delete(partial); }
    }
    /// <summary>
    /// Reaches each scale from the 4x pass: 4x keeps it, 2x halves it with Lanczos, and 8x halves
    /// it then runs the model again, so 100x50 becomes 400x200, then 200x100, then 800x400. The
    /// output name is replaced only once the frame is complete, and intermediates are removed in
    /// the finally block.
    /// </summary>
    private async Task EnhanceFrameAsync(ProAiInference inference,string input,string output,int factor,IProgress<double>? progress,CancellationToken token)
    {
        string partial=output+".work.png",high=output+".4x.png",two=output+".2x.png";
        try
        {
            await Task.Run(()=>inference.Upscale4(input,high,progress,token),token);
            if(factor==4) File.Move(high,partial,true);
            else { await RunAsync(_locator.FfmpegPath,["-hide_banner","-loglevel","error","-i",high,"-vf","scale=iw/2:ih/2:flags=lanczos","-frames:v","1","-y",factor==2?partial:two],token); if(factor==8)await Task.Run(()=>inference.Upscale4(two,partial,progress,token),token); }
            token.ThrowIfCancellationRequested();File.Move(partial,output,true);
        } finally { foreach(var p in new[]{partial,high,two}) if(File.Exists(p))File.Delete(p); }
    }
    /// <summary>
    /// A missing or undecodable file reads as (0,0) and so never matches.
    /// </summary>
    private static bool ValidFrame(string path,int width,int height)=>FrameDimensions(path) is var(w,h)&&w==width&&h==height;
    private static (int Width,int Height) FrameDimensions(string path)
    {
        try{if(!File.Exists(path))return (0,0);var d=BitmapDecoder.Create(new Uri(path),BitmapCreateOptions.DelayCreation,BitmapCacheOption.OnLoad);return (d.Frames[0].PixelWidth,d.Frames[0].PixelHeight);}catch{return (0,0);}
    }
    /// <summary>
    /// Returns what the program wrote to standard output; outputLine, when given, sees each line as it comes.
    /// </summary>
    internal static async Task<string> RunAsync(string executable,IEnumerable<string>arguments,CancellationToken token,Action<string>? outputLine=null)
    {
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        var startInfo=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
        foreach(var a in arguments) startInfo.ArgumentList.Add(a);
        using var process=Process.Start(startInfo)??throw new IOException(T("The media process could not start."));
        // Cancellation kills the process and its children; an exited process or a race with exit
        // is ignored.
        using var _=token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch{}});
        // Both pipes are drained concurrently before waiting for exit, so a chatty process can't
        // stall on a full pipe; a nonzero exit raises an IOException carrying at most the last
        // 1400 characters of standard error.
        var error=process.StandardError.ReadToEndAsync(token);var output=outputLine is null?process.StandardOutput.ReadToEndAsync(token):ReadLinesAsync(process.StandardOutput,outputLine,token);await process.WaitForExitAsync(token);string text=await error;string result=await output;token.ThrowIfCancellationRequested();if(process.ExitCode!=0)throw new IOException(T("Media processing failed. {0}",text[^Math.Min(1400,text.Length)..]));return result;
    }
    private static async Task<string> ReadLinesAsync(StreamReader reader,Action<string> outputLine,CancellationToken token)
    {
        var all=new StringBuilder();
        // Reads to end of stream, handing each line to the callback as it arrives and keeping all
        // of it for the return value.
        while(await reader.ReadLineAsync(token) is { } line){all.AppendLine(line);outputLine(line);}
        return all.ToString();
    }

    public void Dispose()
    {
        // The flag is set first so a running UpscaleAsync sees it in its finally block.
        Volatile.Write(ref _disposeRequested, true);
        // If a run holds the gate, that run frees the model when it finishes; Dispose does not
        // wait.
        if (!_operationGate.Wait(0))
            return;
        try
        {
            _inference?.Dispose();
            _inference = null;
        }
        finally
        {
            _operationGate.Release();
        }
    }
}
