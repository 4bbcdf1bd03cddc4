using System.IO;
using System.Windows;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private readonly DiscTitleMediaItemAdapter _discTitleAdapter;
    private CancellationTokenSource? _discImportCancellation;

    /// <summary>Video items and online items still to be downloaded; the disc paths prepare the latter themselves.</summary>
    private List<MediaItem> DiscItems => IncludedItems.Where(item => item.HasVideo || item.SourceUrl is not null && !item.HasAudio).ToList();

    private void UpdateDvdImportLabel() =>
        DvdImportButton.Content = _discImportCancellation is null ? T("Import disc…") : T("Cancel disc import");

    private void ReleasePreparedDiscTitles(IEnumerable<MediaItem> items) => _discTitleAdapter.ReleasePreparedDiscTitles(items.ToList());

    private void CreateDvd()
    {
        var items = DiscItems;
        if (_isConverting || items.Count == 0) return;
        var dialog = new DiscAuthoringDialog(items, OutputFolderText.Text.Trim()) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is { } result)
        {
            OverallStatusText.Text = T("DVD creation completed");
            DetailStatusText.Text = result.IsoPath ?? result.DvdFolder ?? string.Empty;
        }
    }

    private async Task CreateBluRayAsync()
    {
        var items = DiscItems;
        if (_isConverting || items.Count == 0) return;
        var tools = new DiscToolLocator();
        if (!tools.IsBluRayConfigured)
        {
            new DiscComponentsWindow { Owner = this }.ShowDialog();
            return;
        }
        var token = BeginBusy();
        var service = new DiscAuthoringService(_locator, tools);
        service.ProgressChanged += (_, progress) => Dispatcher.BeginInvoke(() =>
        {
            OverallProgress.Value = progress.Percent;
            OverallStatusText.Text = progress.Phase;
            DetailStatusText.Text = progress.Detail;
        });
        var retry = false;
        try
        {
            foreach (var item in items) await _onlineSourcePreparationService.PrepareAsync(item, token);
            var output = OutputFolderText.Text.Trim() is { Length: > 0 } folder ? folder : Path.GetDirectoryName(items[0].FilePath)!;
            var bdmv = await service.AuthorBluRayAsync(items, output, token);
            OverallStatusText.Text = T("Blu-ray creation completed");
            DetailStatusText.Text = bdmv;
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Blu-ray creation cancelled");
            DetailStatusText.Text = T("Temporary files were cleaned up.");
        }
        catch (OnlineDownloadException exception)
        {
            OverallStatusText.Text = T("Online input download failed");
            DetailStatusText.Text = exception.Message;
            retry = ShowOnlineFailure(exception);
        }
        catch (Exception exception)
        {
            OverallStatusText.Text = T("Blu-ray creation failed");
            DetailStatusText.Text = exception.Message;
        }
        finally
        {
            EndBusy();
        }
        if (retry) await CreateBluRayAsync();
    }

    private async void DvdImport_Click(object sender, RoutedEventArgs e)
    {
        if (_discImportCancellation is not null)
        {
            _discImportCancellation.Cancel();
            return;
        }
        var folderDialog = new OpenFolderDialog { Title = T("Choose a DVD or Blu-ray folder") };
        if (folderDialog.ShowDialog(this) != true) return;
        _discImportCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _discImportCancellation.Token;
        UpdateDvdImportLabel();
        try
        {
            OverallStatusText.Text = T("Scanning disc…");
            DetailStatusText.Text = folderDialog.FolderName;
            var scan = await _discSourceImportService.ScanAsync(folderDialog.FolderName, token);
            if (scan.Titles.Count == 0)
            {
                OverallStatusText.Text = T("No playable titles were found in this folder.");
                return;
            }
            var picker = new DiscTitlePickerDialog(scan) { Owner = this };
            if (picker.ShowDialog() != true) return;
            OverallStatusText.Text = T("Preparing disc titles…");
            var added = 0;
            foreach (var item in await _discTitleAdapter.CreateMediaItemsAsync(picker.SelectedQueueItems, token))
            {
                if (!_knownPaths.Add(item.FilePath)) continue;
                item.JobOptions = _proPreferences.DefaultJobOptions;
                _mediaItems.Add(item);
                added++;
            }
            OverallStatusText.Text = T("{0} file(s) added", added);
        }
        catch (OperationCanceledException)
        {
            OverallStatusText.Text = T("Disc import cancelled");
        }
        catch (Exception exception)
        {
            OverallStatusText.Text = T("Disc import failed");
            DetailStatusText.Text = exception.Message;
        }
        finally
        {
            _discImportCancellation.Dispose();
            _discImportCancellation = null;
            UpdateDvdImportLabel();
            UpdateQueueState();
        }
    }
}
