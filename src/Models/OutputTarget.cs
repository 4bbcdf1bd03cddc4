using System.ComponentModel;

namespace FreeVideoConverter.Models;

public enum OutputMediaRequirement { Video, Audio }

public sealed record OutputTargetDefinition(string Id, string Label, string Icon, string Accent, string Category, OutputMediaRequirement Requirement);

public sealed class OutputTargetViewModel : INotifyPropertyChanged
{
    private bool _isEnabled;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required OutputTargetDefinition Definition { get; init; }
    public required string Label { get; init; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set { if (_isEnabled == value) return; _isEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled))); }
    }
}
