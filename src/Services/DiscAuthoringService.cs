/*
 * Builds DVD-Video and Blu-ray output from queue items by driving external tools. Both entry
 * points expand items into titles and encode each title with ffmpeg into a scratch folder inside
 * the output directory. They then hand the files to the authoring tools: dvdauthor and optionally
 * mkisofs, or tsMuxeR through a meta file. The scratch folder is removed afterwards, and partial
 * results are removed on failure. For the length of a run, a linked cancellation source sits in
 * _active so CancelActive can stop it, while _phase and _detail keep the last reported text.
 * Progress runs in fixed bands: DVD titles 0 to 80, menu 82, authoring 85, ISO 92; Blu-ray titles
 * 0 to 90, muxing 92.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>Authors DVD-Video (ffmpeg, spumux, dvdauthor, mkisofs) and Blu-ray (ffmpeg, tsMuxeR) from queue items.</summary>
public sealed class DiscAuthoringService(FfmpegLocator locator, DiscToolLocator tools)
{
    /// <summary>
    /// Used both to reserve room in the DVD bitrate budget and as the encoded audio bitrate, so the
    /// two stay in step.
    /// </summary>
    private const int AudioKbps = 192;
    private const int MinimumVideoKbps = 1500;
    /// <summary>
    /// Set only while a run is active and cleared in its finally block; between runs CancelActive
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _active;
    private string _phase = string.Empty;
    private string _detail = string.Empty;

    private sealed record Title(MediaItem Item, string Name, TimeSpan? Start, TimeSpan? End)
    {
        /// <summary>
        /// A missing end means the item's end and a missing start means zero, as in the conversion
        /// parts.
        /// </summary>
        public TimeSpan Duration => (End ?? Item.Duration) - (Start ?? TimeSpan.Zero);
    }

    public event EventHandler<DiscAuthoringProgress>? ProgressChanged;

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);

    /// <summary>The titles as the authoring dialog lists them: one per kept segment, else one per item with its trim.</summary>
    private static List<Title> Titles(IReadOnlyList<MediaItem> items) => items.SelectMany(item => item.Segments.Count > 0
        ? item.Segments.Select(segment => new Title(item, string.IsNullOrWhiteSpace(segment.Name) ? item.Title : segment.Name, segment.Start, segment.End))
        : [new Title(item, item.Title, item.TrimStart, item.TrimEnd)]).ToList();

    /// <summary>Stops the tool that is running now; the run then ends as cancelled.</summary>
    public void CancelActive() => _active?.Cancel();

    public async Task<DiscAuthoringResult> AuthorAsync(IReadOnlyList<MediaItem> items, DiscAuthoringOptions options, CancellationToken token)
    {
        if (!tools.IsDvdConfigured) throw new InvalidOperationException(T("The DVD tools are not configured."));
        if (!options.CreateFolder && !options.CreateIso) throw new InvalidDataException(T("Choose a DVD folder, an ISO image or both."));
        locator.EnsureAvailable();
        var titles = Titles(items);
        // A single bitrate is chosen over the combined running time of all titles, so every title
        // is encoded at the same rate.
        var videoKbps = DvdVideoBitrate(options, titles.Sum(title => title.Duration.TotalSeconds));
        var ntsc = options.Standard == DiscStandard.Ntsc;
        var name = string.IsNullOrWhiteSpace(options.DiscTitle) ? "DVD" : options.DiscTitle.Trim();
        Directory.CreateDirectory(options.OutputDirectory);
        // Folder and ISO names are taken as free names beside each other, so an existing disc of
        // the same title is not overwritten.
        var folder = OutputPathService.CreateAvailableNamedPath(options.OutputDirectory, name, string.Empty);
        var iso = options.CreateIso ? OutputPathService.CreateAvailableNamedPath(options.OutputDirectory, name, ".iso") : null;
        // The dot-prefixed GUID folder sits in the output directory, so intermediate files stay on
        // the same drive as the result.
        var work = Path.Combine(options.OutputDirectory, $".dvd-{Guid.NewGuid():N}");
        // The linked source also fires on the caller's token, and it is disposed when the method
        // returns.
        using var active = _active = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            Directory.CreateDirectory(work);
            var files = new List<string>();
            foreach (var (title, index) in titles.Select((title, index) => (title, index)))
            {
                // Title i of n covers i*80/n to (i+1)*80/n. With four titles, the third starts at
                // 40 and spans 20.
                Report(index * 80d / titles.Count, T("Encoding title {0} of {1}", index + 1, titles.Count), title.Name);
                var file = Path.Combine(work, $"title{index + 1:00}.mpg");
                await EncodeDvdTitleAsync(title, options, videoKbps, file, index * 80d / titles.Count, 80d / titles.Count, active.Token);
                files.Add(file);
            }
            // The menu is built after the titles, and only when a theme is chosen; without it the
            // project chains the titles.
            var menu = options.MenuTheme == DiscMenuTheme.None ? null : await CreateMenuAsync(name, titles, options, work, active.Token);
            Report(85, T("Authoring DVD-Video"), folder);
            var projectFile = Path.Combine(work, "dvdauthor.xml");
            DvdAuthorProject(folder, files, menu, ntsc, options.Widescreen).Save(projectFile);
            await ProAiUpscaleService.RunAsync(tools.DvdTool("dvdauthor.exe"), ["-x", projectFile], active.Token);
            if (iso is not null)
            {
                Report(92, T("Creating ISO image"), iso);
                await ProAiUpscaleService.RunAsync(tools.DvdTool("mkisofs.exe"), ["-quiet", "-dvd-video", "-V", VolumeLabel(name), "-o", iso, folder], active.Token);
            }
            // When only an ISO is wanted, the folder served as the mkisofs input and is removed
            // afterwards.
            if (!options.CreateFolder) Directory.Delete(folder, true);
            Report(100, T("DVD creation completed"), iso ?? folder);
            // A null folder tells the caller that none was kept.
            return new DiscAuthoringResult(options.CreateFolder ? folder : null, iso);
        }
        catch
        {
            // Any failure, including cancellation, removes both outputs before rethrowing.
            TryDelete(folder);
            if (iso is not null) TryDelete(iso);
            throw;
        }
        finally
        {
            // Cleared before the scratch folder is deleted, so a late CancelActive call no longer
            // reaches a disposed source.
            _active = null;
            TryDelete(work);
        }
    }

    /// <summary>Encodes the titles to Blu-ray H.264 and AC-3 and lets tsMuxeR write a BDMV folder; returns that folder.</summary>
    public async Task<string> AuthorBluRayAsync(IReadOnlyList<MediaItem> items, string outputDirectory, CancellationToken token)
    {
        if (!tools.IsBluRayConfigured) throw new InvalidOperationException(T("The Blu-ray tool is not configured."));
        locator.EnsureAvailable();
        var titles = Titles(items);
        Directory.CreateDirectory(outputDirectory);
        // Named after the first title, so at least one item is required.
        var folder = OutputPathService.CreateAvailableNamedPath(outputDirectory, T("{0} (Blu-ray)", titles[0].Name), string.Empty);
        var work = Path.Combine(outputDirectory, $".bluray-{Guid.NewGuid():N}");
        using var active = _active = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            Directory.CreateDirectory(work);
            var files = new List<string>();
            foreach (var (title, index) in titles.Select((title, index) => (title, index)))
            {
                Report(index * 90d / titles.Count, T("Encoding title {0} of {1}", index + 1, titles.Count), title.Name);
                var file = Path.Combine(work, $"title{index + 1:00}.mkv");
                // Each title is fitted into 1920x1080 with bars, set to square pixels and
                // 24000/1001 fps. The video is x264 within Blu-ray limits at level 4.1, and the
                // audio is stereo AC-3 at 448 kbps and 48 kHz, written to an MKV intermediate.
                await RunFfmpegAsync(title, ["-vf", "scale=1920:1080:force_original_aspect_ratio=decrease,pad=1920:1080:(ow-iw)/2:(oh-ih)/2,setsar=1,fps=24000/1001",
                    "-c:v", "libx264", "-preset", "medium", "-crf", "20", "-pix_fmt", "yuv420p", "-profile:v", "high", "-level:v", "4.1",
                    "-x264-params", "bluray-compat=1:vbv-maxrate=35000:vbv-bufsize=30000:keyint=24", "-c:a", "ac3", "-b:a", "448k", "-ar", "48000", "-ac", "2", file],
                    title.Duration.TotalSeconds, index * 90d / titles.Count, 90d / titles.Count, active.Token);
                files.Add(file);
            }
            // One playlist of the joined titles, with a chapter where each title starts.
            var starts = titles.Select((_, index) => TimeSpan.FromSeconds(titles.Take(index).Sum(title => title.Duration.TotalSeconds)).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture));
            // The quoted paths joined with + form one source list, used for both the video track
            // and the audio track.
            var joined = string.Join("+", files.Select(file => $"\"{file}\""));
            var meta = Path.Combine(work, "project.meta");
            await File.WriteAllLinesAsync(meta, [$"MUXOPT --blu-ray --vbr --vbv-len=500 --custom-chapters={string.Join(";", starts)}",
                $"V_MPEG4/ISO/AVC, {joined}, insertSEI, contSPS, track=1", $"A_AC3, {joined}, track=2"], active.Token);
            Report(92, T("Writing the Blu-ray folder"), folder);
            // The tool receives the meta file and the destination folder as its two arguments.
            await ProAiUpscaleService.RunAsync(Path.Combine(tools.BluRayToolDirectory, DiscToolLocator.BluRayTool), [meta, folder], active.Token);
            Report(100, T("Blu-ray creation completed"), folder);
            return folder;
        }
        catch
        {
            TryDelete(folder);
            throw;
        }
        finally
        {
            _active = null;
            TryDelete(work);
        }
    }

    /// <summary>
    /// The disc's room for video, in kbps over the whole running time, capped by the chosen quality. A running time
    /// that leaves less than a watchable bitrate is refused rather than authored as a bad disc.
    /// </summary>
    private static int DvdVideoBitrate(DiscAuthoringOptions options, double seconds)
    {
        // Four percent stays free for the menu, the file system and multiplexing.
        var capacityKbits = (options.Capacity == DiscCapacity.Dvd9 ? 8_500_000_000d : 4_700_000_000d) * 8 * 0.96 / 1000;
        // Dividing by at least one second keeps an empty title list from dividing by zero.
        var fitted = (int)(capacityKbits / Math.Max(1, seconds)) - AudioKbps;
        if (fitted < MinimumVideoKbps)
            throw new InvalidDataException(T("The titles run {0:0} minutes, too long for this disc. Choose a larger disc or fewer titles.", seconds / 60));
        // Quality caps are 9000 for High, 5000 for Standard and 8000 for any other choice.
        return Math.Min(fitted, options.Quality switch { DiscQuality.High => 9000, DiscQuality.Standard => 5000, _ => 8000 });
    }

    private async Task EncodeDvdTitleAsync(Title title, DiscAuthoringOptions options, int videoKbps, string output, double progressStart, double progressSpan, CancellationToken token)
    {
        var (height, dar) = (options.Standard == DiscStandard.Ntsc ? 480 : 576, options.Widescreen ? "16/9" : "4/3");
        // Fitted with square pixels on a canvas of the display shape, then squeezed to the DVD's 720 columns.
        var canvas = (int)Math.Round(height * (options.Widescreen ? 16d / 9 : 4d / 3) / 2) * 2;
        // -target applies the DVD format settings, and the -b:v that follows sets the fitted
        // bitrate for this disc.
        await RunFfmpegAsync(title, ["-vf", $"scale={canvas}:{height}:force_original_aspect_ratio=decrease,pad={canvas}:{height}:(ow-iw)/2:(oh-ih)/2,scale=720:{height},setdar={dar}",
            "-target", options.Standard == DiscStandard.Ntsc ? "ntsc-dvd" : "pal-dvd", "-aspect", dar.Replace('/', ':'), "-b:v", $"{videoKbps}k", "-ac", "2", "-b:a", $"{AudioKbps}k", output],
            title.Duration.TotalSeconds, progressStart, progressSpan, token);
    }

    /// <summary>One title's range with its first kept audio track; a silent track stands in when it has none.</summary>
    private Task RunFfmpegAsync(Title title, string[] encoding, double seconds, double progressStart, double progressSpan, CancellationToken token)
    {
        // Each title is cut from its source, with audio taken from a kept track or else from
        // generated silence.
        var arguments = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-progress", "pipe:1", "-nostats", "-y" };
        // Placed before -i, so the seek applies to the source input.
        if (title.Start is { } start) arguments.AddRange(["-ss", FfmpegCommandBuilder.Seconds(start)]);
        // Input 1 is endless silence; -t comes after the last input, so it bounds the output to
        // the title length. The capital V selects video that is not an attached picture.
        arguments.AddRange(["-i", title.Item.FilePath, "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo", "-t", FfmpegCommandBuilder.Seconds(title.Duration), "-map", "0:V:0"]);
        // An index beyond the known track list counts as kept, and -1 means no audio, which
        // selects the silent input.
        var audio = Enumerable.Range(0, title.Item.AudioTrackCount).FirstOrDefault(index => index >= title.Item.AudioTracks.Count || title.Item.AudioTracks[index].IsSelected, -1);
        arguments.AddRange(audio >= 0 ? ["-map", $"0:a:{audio}"] : ["-map", "1:a:0"]);
        arguments.AddRange(encoding);
        return ProAiUpscaleService.RunAsync(locator.FfmpegPath, arguments, token, line =>
        {
            // Progress is mapped into this title's band. A title starting at 40 with span 20
            // reports 50 when half encoded. The null text keeps the current phase.
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), out var microseconds))
                Report(progressStart + progressSpan * Math.Clamp(microseconds / 1e6 / Math.Max(1, seconds), 0, 1), null, null);
        });
    }

    /// <summary>A still menu with one button per title: background and highlight drawn by ffmpeg, buttons added by spumux.</summary>
    private async Task<string> CreateMenuAsync(string discTitle, List<Title> titles, DiscAuthoringOptions options, string work, CancellationToken token)
    {
        Report(82, T("Creating the disc menu"), discTitle);
        var ntsc = options.Standard == DiscStandard.Ntsc;
        var (height, dar) = (ntsc ? 480 : 576, options.Widescreen ? "16/9" : "4/3");
        // Uses the same square-pixel canvas as the titles, so the menu is squeezed to 720 columns
        // the same way.
        var canvas = (int)Math.Round(height * (options.Widescreen ? 16d / 9 : 4d / 3) / 2) * 2;
        var (background, text, accent) = options.MenuTheme == DiscMenuTheme.Dark ? ("#101014", "#E6E6EA", "#8C8CFF") : ("#1F3A60", "#FFFFFF", "#FFD54A");
        // Up to eight titles fit one column, and beyond that there are two. With 11 titles there
        // are 2 columns and 6 rows.
        var columns = titles.Count > 8 ? 2 : 1;
        var rows = (titles.Count + columns - 1) / columns;
        // Row height is at most 40 px and shrinks so the rows fit between the 120 px top and the
        // bottom margin.
        var line = Math.Min(40, (height - 160) / rows);
        // Windows builds of ffmpeg often have no fontconfig default font, so the menu names one there.
        var font = OperatingSystem.IsWindows() ? ":fontfile=" + Escape(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "segoeui.ttf")) : string.Empty;
        var labels = new List<string> { $"drawtext=text={Escape(discTitle)}{font}:expansion=none:fontsize=36:fontcolor={text}:x=60:y=50" };
        var bars = new List<string>();
        for (var index = 0; index < titles.Count; index++)
        {
            // Column by column, so spumux's column order numbers the buttons like the titles.
            var (x, y) = (70 + index / rows * (canvas - 100) / columns, 120 + index % rows * line);
            // The font size is 60% of the row height, but at least 12.
            labels.Add($"drawtext=text={Escape($"{index + 1}. {titles[index].Name}")}{font}:expansion=none:fontsize={Math.Max(12, line * 6 / 10)}:fontcolor={text}:x={x}:y={y}");
            // The bar lies under its label at 70% of the row height, one column wide less margins
            // and 4 px tall; it is the shape spumux turns into the button.
            bars.Add($"drawbox=x={x}:y={y + line * 7 / 10}:w={(canvas - 140) / columns}:h=4:color={accent}@1:t=fill");
        }
        string background_ = Path.Combine(work, "menu.png"), highlight = Path.Combine(work, "highlight.png"), still = Path.Combine(work, "menu-background.mpg"), menu = Path.Combine(work, "menu.mpg");
        // The text is drawn on the square-pixel canvas, then the image is scaled to 720 columns.
        await Ffmpeg(["-f", "lavfi", "-i", $"color=c={background}:s={canvas}x{height}", "-vf", string.Join(",", labels) + $",scale=720:{height}", "-frames:v", "1", background_], token);
        // Nearest-neighbour scaling keeps the highlight to the few colours a DVD subpicture may use.
        await Ffmpeg(["-f", "lavfi", "-i", $"color=c=black@0.0:s={canvas}x{height},format=rgba", "-vf", string.Join(",", bars) + $",scale=720:{height}:flags=neighbor", "-frames:v", "1", highlight], token);
        // The background image is looped for 2 seconds with silent stereo audio to form a
        // DVD-compliant menu MPEG.
        await Ffmpeg(["-loop", "1", "-i", background_, "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo", "-t", "2", "-vf", $"setdar={dar}",
            "-target", ntsc ? "ntsc-dvd" : "pal-dvd", "-aspect", dar.Replace('/', ':'), still], token);
        var spumuxProject = Path.Combine(work, "spumux.xml");
        // The buttons are inferred from the drawn bars in the highlight image, and the same image
        // serves as the selected state.
        new XElement("subpictures", new XElement("stream", new XElement("spu", new XAttribute("start", "00:00:00.00"), new XAttribute("force", "yes"),
            new XAttribute("highlight", highlight), new XAttribute("select", highlight), new XAttribute("autooutline", "infer"),
            new XAttribute("outlinewidth", "12"), new XAttribute("autoorder", columns > 1 ? "columns" : "rows")))).Save(spumuxProject);
        // spumux takes the TV standard from the VIDEO_FORMAT environment variable.
        await RunSpumuxAsync(spumuxProject, still, menu, ntsc ? "NTSC" : "PAL", token);
        return menu;
    }

    private Task Ffmpeg(string[] arguments, CancellationToken token) =>
        ProAiUpscaleService.RunAsync(locator.FfmpegPath, ["-hide_banner", "-nostdin", "-loglevel", "error", "-y", .. arguments], token);

    /// <summary>spumux reads the menu video on standard input and writes it with its buttons on standard output.</summary>
    private async Task RunSpumuxAsync(string project, string input, string output, string videoFormat, CancellationToken token)
    {
        // All three streams are redirected, because the menu video flows through standard input
        // and output and errors are read back.
        var startInfo = new ProcessStartInfo(tools.DvdTool("spumux.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(project);
        startInfo.Environment["VIDEO_FORMAT"] = videoFormat;
        using var process = Process.Start(startInfo) ?? throw new IOException(T("The media process could not start."));
        // Killing the tool on cancel unblocks the pipe copies; any error while killing is ignored.
        using var _ = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch { } });
        // Standard error is drained concurrently so that a full error pipe cannot stall the tool.
        var error = process.StandardError.ReadToEndAsync(token);
        await using (var target = File.Create(output))
        {
            // The output copy starts before any input is fed, so both pipes move at once and
            // neither fills up.
            var copyOut = process.StandardOutput.BaseStream.CopyToAsync(target, token);
            await using (var source = File.OpenRead(input))
                await source.CopyToAsync(process.StandardInput.BaseStream, token);
            // Closing standard input marks the end of the video, which lets spumux finish its
            // output.
            process.StandardInput.Close();
            await copyOut;
        }
        await process.WaitForExitAsync(token);
        var text = await error;
        // Only the last 1400 characters of the error text at most go into the message.
        if (process.ExitCode != 0) throw new IOException(T("Media processing failed. {0}", text[^Math.Min(1400, text.Length)..]));
    }

    private static XDocument DvdAuthorProject(string folder, List<string> titles, string? menu, bool ntsc, bool widescreen)
    {
        // A factory builds a fresh video element for each place it is used. For 4:3 the widescreen
        // attribute is null, which XElement skips.
        var video = () => new XElement("video", new XAttribute("format", ntsc ? "ntsc" : "pal"), new XAttribute("aspect", widescreen ? "16:9" : "4:3"),
            widescreen ? new XAttribute("widescreen", "nopanscan") : null);
        var titleset = new XElement("titleset");
        // The root menu has one button per title that jumps to that title's number, and the still
        // menu pauses without end.
        if (menu is not null)
            titleset.Add(new XElement("menus", video(), new XElement("pgc", new XAttribute("entry", "root"),
                titles.Select((_, index) => new XElement("button", $"jump title {index + 1};")), new XElement("vob", new XAttribute("file", menu), new XAttribute("pause", "inf")))));
        // Without a menu the titles play one after another.
        titleset.Add(new XElement("titles", video(), titles.Select((file, index) => new XElement("pgc", new XElement("vob", new XAttribute("file", file)),
            new XElement("post", menu is not null ? "call menu;" : index + 1 < titles.Count ? $"jump title {index + 2};" : "exit;")))));
        // First play goes to the titleset menu when there is one, or else straight to title 1.
        return new XDocument(new XElement("dvdauthor", new XAttribute("dest", folder),
            new XElement("vmgm", new XElement("fpc", menu is not null ? "jump titleset 1 menu;" : "jump title 1;"), new XElement("menus", new XElement("video", new XAttribute("format", ntsc ? "ntsc" : "pal")))),
            titleset));
    }

    /// <summary>ISO 9660 volume labels take up to 32 capital letters, digits and underscores.</summary>
    private static string VolumeLabel(string name)
    {
        // "My Film 2!" becomes MY_FILM_2_; letters outside A to Z, such as accented ones, also
        // become underscores.
        var label = new string(name.ToUpperInvariant().Select(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9' ? character : '_').Take(32).ToArray());
        // The trim only tests for a label made entirely of underscores; the kept label retains its
        // underscores.
        return label.Trim('_').Length == 0 ? "DVD_VIDEO" : label;
    }

    /// <summary>Quoted for a filter option inside a filter graph: once for the option, once for the graph.</summary>
    private static string Escape(string text)
    {
        // Control characters are dropped first. Then "A:B, C" becomes A\:B, C at the option level
        // and A\\:B\, C at the graph level.
        var clean = new string(text.Where(character => !char.IsControl(character)).ToArray());
        var option = new StringBuilder();
        foreach (var character in clean) option.Append(character is '\\' or '\'' or ':' ? "\\" + character : character.ToString());
        var graph = new StringBuilder();
        foreach (var character in option.ToString()) graph.Append(character is '\\' or '\'' or ',' or ';' or '[' or ']' ? "\\" + character : character.ToString());
        return graph.ToString();
    }

    /// <summary>A report without a phase or detail keeps the last ones, so ffmpeg's progress lines only move the percentage.</summary>
    private void Report(double percent, string? phase, string? detail)
    {
        (_phase, _detail) = (phase ?? _phase, detail ?? _detail);
        // Listeners always receive the full current text along with the new percentage.
        ProgressChanged?.Invoke(this, new DiscAuthoringProgress(percent, _phase, _detail));
    }

    private static void TryDelete(string path)
    {
        try
        {
            // The path may be a folder or a file; failures to delete are ignored so that cleanup
            // never hides the original error.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
