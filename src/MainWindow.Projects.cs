using System.ComponentModel;
using System.IO;
using System.Windows;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow
{
    private readonly RecoveryAutosaveController _recoveryAutosave;
    private bool _isDirty;
    private string? _currentProjectPath;
    private bool _proKeepUnrestoredRecovery;

    private void SaveRecovery()
    {
        // A recovery file that was not restored is kept for a later run, never overwritten.
        if (_proKeepUnrestoredRecovery || _isClosing) return;
        try
        {
            if (_mediaItems.Count == 0)
            {
                if (File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath);
            }
            else ProjectService.Save(ProjectService.RecoveryPath, ProjectService.Create(_mediaItems, _proPreferences));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Probes each file again and restores its edits; false when nothing of a non-empty project could be loaded.</summary>
    private async Task<bool> LoadProjectAsync(ConversionProject project, bool restorePreferences)
    {
        _recoveryAutosave.Suspended = true;
        var loaded = 0;
        var missing = new List<string>();
        try
        {
            if (restorePreferences && project.Preferences is not null)
            {
                _proPreferences = project.Preferences;
                ProPreferencesService.Current.Save(_proPreferences);
                InitializeProPreferences();
            }
            foreach (var saved in project.Items)
            {
                var key = saved.SourceUrl ?? saved.FilePath;
                if (!_knownPaths.Add(key)) continue;
                try
                {
                    // An online source whose download is gone is fetched again when it is converted.
                    var item = File.Exists(saved.FilePath) ? await _probeService.ProbeMetadataOnlyAsync(saved.FilePath, _lifetime.Token)
                        : saved.SourceUrl is not null ? new MediaItem { Title = saved.SourceUrl }
                        : throw new FileNotFoundException(saved.FilePath);
                    saved.ApplyTo(item);
                    _mediaItems.Add(item);
                    loaded++;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _knownPaths.Remove(key);
                    missing.Add(Path.GetFileName(saved.FilePath));
                }
            }
        }
        finally
        {
            _recoveryAutosave.Suspended = false;
        }
        // A loaded queue that no project file holds is unsaved work.
        _isDirty = _currentProjectPath is null && loaded > 0;
        UpdateQueueState();
        OverallStatusText.Text = T("{0} item(s) loaded", loaded);
        if (missing.Count > 0) DetailStatusText.Text = T("{0} file(s) from the project could not be found: {1}", missing.Count, string.Join(", ", missing.Take(5)));
        return loaded > 0 || project.Items.Count == 0;
    }

    private async Task OpenProjectFileAsync(string path)
    {
        if (_isConverting || !ConfirmDiscardOrSaveCurrentProject()) return;
        ConversionProject project;
        try { project = ProjectService.Load(path); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            OverallStatusText.Text = T("The project could not be opened");
            DetailStatusText.Text = exception.Message;
            return;
        }
        _recoveryAutosave.Suspended = true;
        ReleasePreparedDiscTitles(_mediaItems);
        _mediaItems.Clear();
        _knownPaths.Clear();
        _currentProjectPath = path;
        await LoadProjectAsync(project, restorePreferences: true);
        _isDirty = false;
    }

    /// <summary>True when the current project may be replaced: nothing unsaved, saved now, or discarded.</summary>
    private bool ConfirmDiscardOrSaveCurrentProject()
    {
        if (!_isDirty || _mediaItems.Count == 0) return true;
        return MessageBox.Show(this, T("Save changes to the current project?"), T("Unsaved project"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => SaveProject(saveAs: _currentProjectPath is null),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e) => SaveProject(saveAs: _currentProjectPath is null);

    private bool SaveProject(bool saveAs)
    {
        var path = _currentProjectPath;
        if (saveAs || path is null)
        {
            var dialog = new SaveFileDialog { Title = T("Save project"), Filter = $"{T("Project files")}|*{ProjectService.Extension}", DefaultExt = ProjectService.Extension };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            ProjectService.Save(path, ProjectService.Create(_mediaItems, _proPreferences));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, exception.Message, T("Save project"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        (_currentProjectPath, _isDirty) = (path, false);
        OverallStatusText.Text = T("Project saved");
        DetailStatusText.Text = path;
        return true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_isClosing) return;
        if (!ConfirmDiscardOrSaveCurrentProject())
        {
            e.Cancel = true;
            return;
        }
        _isClosing = true;
        _recoveryAutosave.Suspended = true;
        _lifetime.Cancel();
        try
        {
            if (!_proKeepUnrestoredRecovery && File.Exists(ProjectService.RecoveryPath)) File.Delete(ProjectService.RecoveryPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        ReleasePreparedDiscTitles(_mediaItems);
    }
}
