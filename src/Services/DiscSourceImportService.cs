using System.IO;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class DiscSourceImportService(FfmpegLocator? locator = null)
{
    public Task<DiscSourceScanResult> ScanAsync(string folder, CancellationToken token) => throw new NotImplementedException("[disc-import] scan");
}

public static class DiscSourceSelection
{
    public static IReadOnlyList<DiscSourceQueueItem> CreateQueueItems(DiscSourceScanResult scan, IEnumerable<string> titleIds) =>
        throw new NotImplementedException("[disc-import] selection");
}

public sealed class DiscTitleMediaItemAdapter(FfmpegLocator locator)
{
    public Task<List<MediaItem>> CreateMediaItemsAsync(IReadOnlyList<DiscSourceQueueItem> titles, CancellationToken token) =>
        throw new NotImplementedException("[disc-import] adapter");

    /// <summary>Deletes the joined files of prepared disc titles among the given items.</summary>
    public void ReleasePreparedDiscTitles(IEnumerable<MediaItem> items)
    {
        foreach (var item in items.Where(item => item.IsPreparedDiscTitle))
        {
            try { if (File.Exists(item.FilePath)) File.Delete(item.FilePath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
