namespace FreeVideoConverter.Models;

public enum DiscStandard { Ntsc, Pal }

public enum DiscCapacity { Dvd5, Dvd9 }

public enum DiscQuality { Automatic, High, Standard }

public enum DiscMenuTheme { Simple, Dark, None }

public sealed class DiscAuthoringOptions
{
    public string DiscTitle { get; init; } = string.Empty;
    public required string OutputDirectory { get; init; }
    public DiscStandard Standard { get; init; }
    public DiscCapacity Capacity { get; init; }
    public DiscQuality Quality { get; init; }
    public DiscMenuTheme MenuTheme { get; init; }
    public bool Widescreen { get; init; } = true;
    public bool CreateFolder { get; init; } = true;
    public bool CreateIso { get; init; } = true;
}

public sealed record DiscAuthoringResult(string? DvdFolder, string? IsoPath);

public sealed record DiscAuthoringProgress(double Percent, string Phase, string Detail);

/// <summary>A title found in an unencrypted DVD or Blu-ray folder, with the files that hold it in play order.</summary>
public sealed record DiscSourceTitle(string Id, string Name, TimeSpan Duration, bool IsMainFeature, IReadOnlyList<TimeSpan> Chapters,
    IReadOnlyList<MediaTrackMetadata> AudioTracks, IReadOnlyList<MediaTrackMetadata> SubtitleTracks, IReadOnlyList<string> SourceFiles)
{
    /// <summary>A DVD title's cells as inclusive 2048-byte sector ranges across its title set's VOB parts; empty for a Blu-ray clip.</summary>
    public IReadOnlyList<(long First, long Last)> Sectors { get; init; } = [];
}

public sealed record DiscSourceScanResult(IReadOnlyList<DiscSourceTitle> Titles, IReadOnlyList<DiscSourceTitle> FilteredTitles);

public sealed record DiscSourceQueueItem(DiscSourceTitle Title);
