using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class DiscAuthoringService(FfmpegLocator locator, DiscToolLocator tools)
{
    public event EventHandler<DiscAuthoringProgress>? ProgressChanged;

    public Task<DiscAuthoringResult> AuthorAsync(IReadOnlyList<MediaItem> items, DiscAuthoringOptions options, CancellationToken token) =>
        throw new NotImplementedException("[discs] DVD authoring");

    public Task<string> AuthorBluRayAsync(IReadOnlyList<MediaItem> items, string outputDirectory, CancellationToken token) =>
        throw new NotImplementedException("[discs] Blu-ray authoring");

    public void CancelActive() => throw new NotImplementedException("[discs] cancel");
}
