using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVideoConverter.Services;

/// <summary>Output preset recommended for a target device.</summary>
/// <param name="DeviceName">Display name of the target device.</param>
/// <param name="PresetId">Stable output preset identifier.</param>
/// <param name="PresetName">Stable output preset name.</param>
public sealed record ProDeviceRecommendation(string DeviceName, string PresetId, string PresetName)
{
    /// <summary>User-visible label; includes the localized preset name when one is available.</summary>
    public string Description => DeviceName + " — " + LocalizationService.Current.PresetName(FreeVideoConverter.Models.PresetCatalog.All.FirstOrDefault(p => p.Id == PresetId)?.Name ?? PresetName);
}
