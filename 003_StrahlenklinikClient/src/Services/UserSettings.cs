/*
 * Persists per-user settings as one indented JSON file in the roaming application data folder.
 * Every getter reads the file anew, and every setter loads it, changes one group of fields and
 * saves, so other values are kept and nothing is cached in memory. Read and write errors are
 * swallowed: a missing or unreadable file yields defaults, and a failed save is silently lost.
 */
using System.IO;
using System.Text.Json;

namespace StrahlenklinikClient.Services;

public readonly record struct TabVisibility(
    bool ShowIcdCodes,
    bool ShowMosaiqInput,
    bool ShowSimilarPatients);

public static class UserSettings
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>
    /// Defaults apply when the file or a field is absent: an empty license key, all Show flags
    /// false and the Prod channel.
    /// </summary>
    private sealed class SettingsData
    {
        public string LicenseKey { get; set; } = string.Empty;
        public bool ShowIcdCodes { get; set; }
        public bool ShowMosaiqInput { get; set; }
        public bool ShowSimilarPatients { get; set; }
        public string UpdateChannel { get; set; } = "Prod";
    }

    public static string LicenseKey
    {
        // The null check covers a file that stores the key as JSON null.
        get => Load().LicenseKey ?? string.Empty;
        set
        {
            var settings = Load();
            settings.LicenseKey = value ?? string.Empty;
            Save(settings);
        }
    }

    public static TabVisibility Tabs
    {
        get
        {
            var settings = Load();
            return new TabVisibility(settings.ShowIcdCodes, settings.ShowMosaiqInput, settings.ShowSimilarPatients);
        }
        set
        {
            var settings = Load();
            settings.ShowIcdCodes = value.ShowIcdCodes;
            settings.ShowMosaiqInput = value.ShowMosaiqInput;
            settings.ShowSimilarPatients = value.ShowSimilarPatients;
            Save(settings);
        }
    }

    public static UpdateChannel UpdateChannel
    {
        // The channel is stored by enum name and parsed case-insensitively. An unknown or blank
        // name falls back to Prod.
        get => Enum.TryParse<UpdateChannel>(Load().UpdateChannel, ignoreCase: true, out var channel)
            ? channel
            : UpdateChannel.Prod;
        set
        {
            var settings = Load();
            settings.UpdateChannel = value.ToString();
            Save(settings);
        }
    }

    private static void Save(SettingsData settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(settings, SerializerOptions);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // ignore settings write errors
        }
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RABEA", "settings.json");

    private static SettingsData Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new SettingsData();
            }

            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<SettingsData>(json) ?? new SettingsData();
        }
        catch
        {
            return new SettingsData();
        }
    }
}
