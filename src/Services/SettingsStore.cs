using System.Text.Json;
using WelsaRix.Models;

namespace WelsaRix.Services;

/// <summary>
/// Keeps the settings as JSON in WelsaRix/settings.json under the user's application-data folder.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelsaRix", "settings.json");

    /// <summary>
    /// A missing, empty or unreadable file gives the defaults instead of an exception.
    /// </summary>
    public RecorderSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<RecorderSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new RecorderSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
        return new RecorderSettings();
    }

    public void Save(RecorderSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
