/*
 * Holds one light-or-dark flag and six brush colours for each theme. SetTheme changes the flag and
 * raises ThemeChanged, and each listener then calls Apply on its own resource dictionary to get
 * fresh brushes under the same keys.
 */
using System.Windows;
using System.Windows.Media;

namespace FreeVideoConverter.Services;

/// <summary>Light and dark colours as text, turned into brushes only where a window applies them.</summary>
public sealed class ThemeService
{
    private static readonly Dictionary<string, string> Light = new()
    {
        ["WindowBackgroundBrush"] = "#F5F6FA", ["PanelBackgroundBrush"] = "#FFFFFF", ["ForegroundBrush"] = "#1E2030",
        ["SecondaryForegroundBrush"] = "#5C6070", ["BorderBrush"] = "#D5D8E2", ["AccentBrush"] = "#4B5BD6"
    };
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["WindowBackgroundBrush"] = "#181A22", ["PanelBackgroundBrush"] = "#232631", ["ForegroundBrush"] = "#E8E9F0",
        ["SecondaryForegroundBrush"] = "#A4A8B8", ["BorderBrush"] = "#3A3E4E", ["AccentBrush"] = "#989BFF"
    };

    public static ThemeService Current { get; } = new();

    public event EventHandler? ThemeChanged;

    public bool IsDark { get; private set; }

    public void SetTheme(bool dark)
    {
        // Setting the theme that is already active raises no event.
        if (IsDark == dark) return;
        IsDark = dark;
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Apply(ResourceDictionary resources)
    {
        foreach (var (key, color) in IsDark ? Dark : Light)
            resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
