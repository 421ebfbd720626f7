using System.IO;
using System.Text.Json;

namespace StrahlenklinikClient.Services;

/// <summary>
/// Client configuration from appsettings.json beside the program: the backend's base address
/// (<c>BackendBaseUrl</c>, an absolute http or https URI).
/// </summary>
public sealed class AppConfig
{
    private const string FileName = "appsettings.json";

    private AppConfig(Uri baseUri)
    {
        BaseUri = baseUri;
    }

    /// <summary>The backend's base address, always ending in "/" so relative API paths append to it.</summary>
    public Uri BaseUri { get; }

    /// <summary>Reads appsettings.json beside the program.</summary>
    public static AppConfig Load() => Load(Path.Combine(AppContext.BaseDirectory, FileName));

    /// <summary>
    /// Reads the given settings file. A missing file, unreadable JSON or an address that is not an
    /// absolute http or https URI throws with a German message.
    /// </summary>
    public static AppConfig Load(string path)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException($"Die Konfigurationsdatei '{path}' wurde nicht gefunden.");

        string? url;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            url = document.RootElement.TryGetProperty("BackendBaseUrl", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Die Konfigurationsdatei '{path}' ist kein gültiges JSON: {ex.Message}");
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException(
                $"BackendBaseUrl in '{path}' muss eine absolute http- oder https-Adresse sein (gefunden: '{url}').");

        return new AppConfig(uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/"));
    }
}
