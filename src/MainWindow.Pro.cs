/*
 * Builds the Pro queue's per-row summaries and runs the yt-dlp update prompts. RefreshProRows
 * resolves each item's settings, through its own job options or the window's current controls, and
 * derives several display values from them: the output name, the format/codec label, the audio
 * description and an estimated size. It also sums the estimates of included items into the
 * total-size line. The startup update check runs in the background and only stores a pending
 * release. TryPromptToolUpdate shows it later, once the window is idle and active, and records the
 * version so the same release is offered once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

public partial class MainWindow
{
    /// <summary>
    /// Settings are saved only after load and outside a conversion, while the destination help is
    /// refreshed on every edit.
    /// </summary>
    private void ProOutputFolder_Changed(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded && !_isConverting)
            SaveSettings();
        UpdateProDestinationHelp();
    }

    /// <summary>
    /// An item's own job options win unless Join is checked; joined output, or an item without
    /// options, uses the window's current preset and folder.
    /// </summary>
    private ConversionSettings ProSettingsFor(MediaItem item)
    {
        if (JoinCheck.IsChecked != true && item.JobOptions is not null)
            return item.JobOptions.ToSettings(_joinStrategy);

        return CreateCurrentSettings(
            (ConversionPreset)PresetCombo.SelectedItem,
            OutputFolderText.Text.Trim(),
            false
        );
    }

    /// <summary>
    /// The `||` binds tighter than `?:`, so a preset whose required hardware encoder is unsupported
    /// is incompatible. Otherwise video presets need an item with video and audio-only presets need
    /// audio.
    /// </summary>
    private bool ProItemCompatible(MediaItem item, ConversionPreset preset)
    {
        return preset.RequiredHardwareEncoder is null
            || _hardware.Supports(preset.RequiredHardwareEncoder)
            ? preset.SupportsVideo ? item.HasVideo : item.HasAudio
            : false;
    }

    /// <summary>
    /// Marshals onto the UI thread; calls from other threads are dropped once dispatcher shutdown
    /// has begun.
    /// </summary>
    private void RefreshProRows()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(RefreshProRows);
            return;
        }
        // The _proRefreshing flag stops reentrant refreshes triggered by the row updates below,
        // and nothing runs until a preset is selected.
        if (_proRefreshing || PresetCombo?.SelectedItem is not ConversionPreset)
            return;
        _proRefreshing = true;
        try
        {
            var total = 0d;
            var unavailable = false;
            foreach (var item in _mediaItems)
            {
                var itemSettings = ProSettingsFor(item);
                var preset = ProEffectivePreset(itemSettings);
                // Collapses software and hardware encoder names into one family label; other
                // encoders are upper-cased, and a null encoder leaves codec null so the label
                // omits it.
                var codec = preset.VideoEncoder switch
                {
                    "libx264" or "h264_nvenc" or "h264_qsv" or "h264_amf" => "H.264",
                    "libx265" or "hevc_nvenc" or "hevc_qsv" or "hevc_amf" => "HEVC",
                    "libaom-av1" or "av1_nvenc" => "AV1",
                    "libvpx-vp9" => "VP9",
                    "copy" => T("Stream copy"),
                    _ => preset.VideoEncoder?.ToUpperInvariant()
                };
                var output = (item.OutputNameOverride ?? item.Title) + preset.Extension;
                var size = ProOutputDimensions(item, itemSettings);
                // Segments win over trimming. With no segments, a 120 s item trimmed from 10 s
                // with no end trim gives 110 s.
                var duration = item.Segments.Count > 0
                    ? item.Segments.Sum(segment => segment.Duration.TotalSeconds)
                    : ((item.TrimEnd ?? item.Duration) - (item.TrimStart ?? TimeSpan.Zero)).TotalSeconds;
                double? estimate = null;
                // Variable audio makes the size unknowable. For average bitrate, bytes = (video +
                // audio kbps) × 1000 × seconds / 8, so 4000 + 128 kbps over 60 s gives 30,960,000
                // bytes, shown as "29.5 MB". Target size uses MiB × 1024 × 1024.
                if (itemSettings.EncodingOptions.AudioBitrateType == "Variable") estimate = null;
                else if (itemSettings.RateMode == EncodingRateMode.AverageBitrate)
                    estimate = ((preset.SupportsVideo ? ProVideoBitrate(item, itemSettings, ProTotalAudioBitrate(item, itemSettings, preset)) : 0) + ProTotalAudioBitrate(item, itemSettings, preset)) * 1000 * Math.Max(0, duration) / 8;
                else if (itemSettings.RateMode == EncodingRateMode.TargetSize)
                    estimate = itemSettings.TargetSizeMb * 1024d * 1024d;
                else if (!preset.SupportsVideo && preset.AudioEncoder != "flac" && itemSettings.AudioBitrate > 0)
                    estimate = ProTotalAudioBitrate(item, itemSettings, preset) * 1000 * Math.Max(0, duration) / 8;
                // A compatible fast copy overrides any estimate with the source file size.
                if (FfmpegCommandBuilder.EvaluateProFastCopy(item, itemSettings).Compatible)
                    estimate = item.FileSize;
                // Track indices beyond the AudioTracks list count as selected. With 3 tracks and a
                // list holding a selected and an unselected entry, the count is 2.
                var selectedTracks = Enumerable.Range(0, item.AudioTrackCount).Count(i => i >= item.AudioTracks.Count || item.AudioTracks[i].IsSelected);
                // Without track preservation, or in a container that holds one audio track, at
                // most one track is reported.
                if (!itemSettings.PreserveAllTracks || !itemSettings.Preset.CanContainMultipleAudioTracks)
                    selectedTracks = Math.Min(1, selectedTracks);
                // A positive channel override wins over the source channel count.
                var channels = itemSettings.EncodingOptions.AudioChannels is > 0 ? itemSettings.EncodingOptions.AudioChannels : item.AudioChannels;
                var audioKbps = ProAudioBitrate(item, itemSettings, preset);
                var audioRate = itemSettings.EncodingOptions.AudioBitrateType == "Variable" ? T("VBR · quality {0}/10", itemSettings.EncodingOptions.AudioQuality)
                    : audioKbps > 0 ? $"{audioKbps} Kbps" : preset.AudioEncoder is "flac" or "alac" ? T("Lossless") : "";
                // Reports "No audio" when the source has none, the preset has no audio encoder, or
                // no track is selected. Copy shows the source codec, and other encoders drop
                // "lib", so libopus reads OPUS.
                var audio = !item.HasAudio || preset.AudioEncoder is null || selectedTracks == 0 ? T("No audio")
                    : $"{(preset.AudioEncoder == "libmp3lame" ? "MP3" : preset.AudioEncoder == "copy" ? item.AudioCodec.ToUpperInvariant() : preset.AudioEncoder.Replace("lib", "").ToUpperInvariant())} {audioRate} {(channels == 1 ? T("Mono") : channels == 2 ? T("Stereo") : T("{0} channels", channels))}" + (selectedTracks > 1 ? $" · {T("{0} tracks", selectedTracks)}" : "");
                var fastCopy = FfmpegCommandBuilder.EvaluateProFastCopy(item, itemSettings);
                // A fast copy keeps the source audio, so the computed Kbps text is swapped for the
                // source bitrate with an exact ordinal match.
                if (fastCopy.Compatible && item.HasAudio && item.AudioBitrateKbps > 0)
                    audio = audio.Replace($"{ProAudioBitrate(item, itemSettings, preset)} Kbps", $"{item.AudioBitrateKbps} Kbps", StringComparison.Ordinal);
                item.UpdateProPresentation(output, $"{preset.Extension.TrimStart('.').ToUpperInvariant()}{(codec is null ? "" : $" · {codec}")}{(fastCopy.Compatible ? $" · {T("Fast")}" : "")}", size, audio,
                    estimate is null ? preset.IsRemux ? T("Stream copy") : preset.SupportsVideo ? T("Compress file") : T("Audio settings")
                    : $"{T(preset.SupportsVideo ? "Compress file" : "Audio settings")} (~{FormatProBytes(estimate.Value)})");
                // Only included items count; one included item without an estimate turns the total
                // into "varies with quality".
                if (item.IsIncluded) { if (estimate is { } amount) total += amount; else unavailable = true; }
            }
            TotalOutputSizeText.Text = $"{T("Total size:")} {(IncludedItems.Count == 0 ? "—" : unavailable ? T("varies with quality") : $"~{FormatProBytes(total)}")}";
        }
        finally { _proRefreshing = false; }
    }

    /// <summary>
    /// Uses binary units: 1536 gives "1.5 KB" and 1,610,612,736 gives "1.5 GB". Negative input
    /// prints as "0 B".
    /// </summary>
    private static string FormatProBytes(double bytes) => bytes switch
    {
        >= 1073741824d => $"{bytes / 1073741824d:0.##} GB",
        >= 1048576d => $"{bytes / 1048576d:0.#} MB",
        >= 1024d => $"{bytes / 1024d:0.#} KB",
        _ => $"{Math.Max(0, bytes):0} B"
    };

    /// <summary>
    /// The slider applies only to re-encoding video presets: listed software encoders or any NVENC,
    /// QSV or AMF hardware encoder.
    /// </summary>
    private static bool SupportsProQualitySlider(ConversionPreset preset) =>
        preset.SupportsVideo && !preset.IsRemux && (preset.VideoEncoder is "libx264" or "libx265" or "libaom-av1" or "libvpx-vp9" or "mpeg2video" or "mpeg1video" or "mpeg4" or "h263" or "flv1" or "libtheora" || preset.VideoEncoder?.EndsWith("_nvenc", StringComparison.Ordinal) == true || preset.VideoEncoder?.EndsWith("_qsv", StringComparison.Ordinal) == true || preset.VideoEncoder?.EndsWith("_amf", StringComparison.Ordinal) == true);

    /// <summary>
    /// Builds a throwaway Button whose Tag carries a DVD target, so OutputTarget_Click runs as if
    /// that target tile had been clicked.
    /// </summary>
    private void ProCreateDvd_Click(object sender, RoutedEventArgs e) =>
        OutputTarget_Click(new Button { Tag = new OutputTargetViewModel { Definition = new OutputTargetDefinition("DVD", "DVD", "disc-dvd", "#989BFF", "DVD", OutputMediaRequirement.Video), Label = "DVD", IsEnabled = true } }, e);

    private void ProCreateBluray_Click(object sender, RoutedEventArgs e) =>
        OutputTarget_Click(new Button { Tag = new OutputTargetViewModel { Definition = new OutputTargetDefinition("Blu-ray", "Blu-ray", "disc-bluray", "#989BFF", "Blu-ray", OutputMediaRequirement.Video), Label = "Blu-ray", IsEnabled = true } }, e);

    // Tool-update check on startup + manual trigger.

    private async Task CheckForToolUpdatesOnStartupAsync(YtDlpUpdateService? service = null)
    {
        // Read-only availability probe — never downloads silently; the user
        // confirms each update. The check is bounded by the window's _lifetime
        // token and a short timeout.
        if (!_appSettings.CheckYtDlpUpdatesOnStartup || _isClosing) return;
        try
        {
            // Linked to the window lifetime, so closing the window or 15 seconds elapsing cancels
            // the probe.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // A caller may pass a service; otherwise a new one is created on a pool thread.
            var release = await Task.Run(() => (service ?? new YtDlpUpdateService()).CheckForUpdateAsync(timeout.Token), timeout.Token);
            if (!release.IsUpdateAvailable || _isClosing) return;
            _pendingToolUpdate = release;
            // Never interrupt work: prompting while converting/downloading (or while
            // another window/prompt is open) would swap yt-dlp.exe or start a modal
            // on top of an active operation. Queue it to surface when the user
            // returns idle (on activation).
            Dispatcher.BeginInvoke(TryPromptToolUpdate, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch
        {
            // Silent background check — a failed check never stops startup.
        }
    }

    /// <summary>
    /// Called after the startup check and on every activation, so a prompt blocked by busy work,
    /// inactivity or an open owned window is retried later.
    /// </summary>
    private void TryPromptToolUpdate()
    {
        if (_pendingToolUpdate is null || _isClosing || !_appSettings.CheckYtDlpUpdatesOnStartup
            || _isConverting || _onlineDownloadCancellation is not null || _discImportCancellation is not null
            || !IsActive || !IsEnabled
            || OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) return;
        var release = _pendingToolUpdate;
        // Cleared before the checks below, so a release skipped here is not retried.
        _pendingToolUpdate = null;
        // Never re-nag about a version the user was already told about.
        if (_notifiedToolVersion == release.LatestVersion) return;
        // Re-check against the resolver's now-current version: a startup install or
        // self-heal can complete between detection and this deferred prompt, so
        // never offer an update that is already installed.
        try
        {
            // Versions are compared as ordinal strings; an installed version sorting at or after
            // the latest one suppresses the prompt.
            if (string.CompareOrdinal(new YtDlpUpdateService().GetResolver().Version, release.LatestVersion) >= 0) return;
        }
        catch
        {
            return; // Can't confirm it's still needed — stay quiet rather than nag.
        }
        // The version is recorded before the modal opens, so later activations skip it.
        _notifiedToolVersion = release.LatestVersion;
        var window = new YtDlpUpdateWindow(release) { Owner = this };
        window.ShowDialog();
    }

    private void CheckToolUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Without a release argument, the dialog performs its own check.
        var window = new YtDlpUpdateWindow { Owner = this };
        window.ShowDialog();
        if (window.Updated)
            _pendingToolUpdate = null; // just updated — nothing pending.
    }

    private void StartupToolUpdates_Click(object sender, RoutedEventArgs e)
    {
        _appSettings.CheckYtDlpUpdatesOnStartup = StartupToolUpdatesMenu.IsChecked;
        SaveSettings();
    }

    /// <summary>
    /// The async void handler forwards to the awaitable retry so the exception flow stays in one
    /// method.
    /// </summary>
    private async void RetryOnlineImport_Click(object sender, RoutedEventArgs e) => await RetryFailedOnlineSourceAsync(sender, e);
}
