using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private ProAiUpscaleService? _aiService;
    private CancellationTokenSource? _aiCancellation;

    private async void AiPreview_Click(object sender, RoutedEventArgs e) => await RunAiUpscaleAsync(sample: true);

    private async void AiUpscale_Click(object sender, RoutedEventArgs e) => await RunAiUpscaleAsync(sample: false);

    private void AiCancel_Click(object sender, RoutedEventArgs e) => _aiCancellation?.Cancel();

    private async Task RunAiUpscaleAsync(bool sample)
    {
        if (_aiCancellation is not null) return;
        if (QueueList.SelectedItem is not MediaItem item)
        {
            AiStatusText.Text = T("Select a video or picture in the queue first.");
            return;
        }
        _aiCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        AiPreviewButton.IsEnabled = AiUpscaleButton.IsEnabled = false;
        AiCancelButton.IsEnabled = true;
        try
        {
            // Created on first use and kept, so the loaded model is reused; disposed when the window closes.
            if (_aiService is null)
            {
                _aiService = new ProAiUpscaleService(_locator);
                Closed += (_, _) => _aiService.Dispose();
            }
            var output = OutputFolderText.Text.Trim() is { Length: > 0 } folder ? folder : Path.GetDirectoryName(item.FilePath) ?? string.Empty;
            var result = await _aiService.UpscaleAsync(item, int.Parse(ComboValue(AiFactorCombo)), cpu: false, output, ComboValue(AiContainerCombo), sample,
                new Progress<ProAiProgress>(progress => { AiProgress.Value = progress.Percent; AiStatusText.Text = progress.Message; }), _aiCancellation.Token);
            AiOriginalImage.Source = LoadPreview(result.OriginalFrame);
            AiEnhancedImage.Source = LoadPreview(result.EnhancedFrame);
            var parts = new List<string> { result.Provider, result.DeviceName };
            if (result.FellBackToCpu) parts.Add(T("GPU unavailable, the processor was used"));
            if (result.Resumed) parts.Add(T("resumed from earlier frames"));
            if (!sample) parts.Add(result.OutputPath);
            AiStatusText.Text = string.Join(" · ", parts.Where(part => part.Length > 0));
        }
        catch (OperationCanceledException)
        {
            AiStatusText.Text = T("AI upscaling cancelled");
        }
        catch (Exception exception)
        {
            AiStatusText.Text = exception.Message;
        }
        finally
        {
            _aiCancellation.Dispose();
            _aiCancellation = null;
            AiPreviewButton.IsEnabled = AiUpscaleButton.IsEnabled = true;
            AiCancelButton.IsEnabled = false;
            AiProgress.Value = 0;
        }
    }

    /// <summary>Loaded fully and scaled down for display, so the frame file stays free to be moved or deleted.</summary>
    private static BitmapImage LoadPreview(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 640;
        image.UriSource = new Uri(path);
        image.EndInit();
        return image;
    }
}
