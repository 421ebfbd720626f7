/*
 * Checks an HTTP update feed for a newer client build on a chosen channel. CheckAsync reads the
 * running assembly's version, downloads the channel's latest.json manifest and compares the two
 * with IsUpdateAvailable. That method compares numeric version cores and falls back to string
 * inequality. Every failure becomes an Error result rather than an exception.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace StrahlenklinikClient.Services;

public static class UpdateService
{
    public const string FeedBaseUrl = "https://rabea.telnovan.digital";

    public static string ManifestUrl(UpdateChannel channel) => $"{FeedBaseUrl}/{ChannelSlug(channel)}/latest.json";

    /// <summary>
    /// Staging and Live map to their own paths. Every other channel value, Prod included, uses
    /// "prod".
    /// </summary>
    public static string ChannelSlug(UpdateChannel channel) => channel switch
    {
        UpdateChannel.Staging => "staging",
        UpdateChannel.Live => "live",
        _ => "prod"
    };

    /// <summary>
    /// Prefers the entry assembly's informational version, then its numeric assembly version, then
    /// a fixed placeholder text.
    /// </summary>
    public static string CurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            return info;
        }

        return assembly.GetName().Version?.ToString() ?? "unbekannt";
    }

    public static bool IsUpdateAvailable(string currentVersion, string? manifestVersion)
    {
        if (string.IsNullOrWhiteSpace(manifestVersion))
        {
            return false;
        }

        // Both sides are cut to a numeric core: build metadata after "+" and a pre-release suffix
        // after "-" are dropped, and a leading "v" is removed. Current "1.4.2-beta+abc" becomes
        // 1.4.2 and manifest "v1.5.0" becomes 1.5.0, so an update is reported. "1.4.2-beta"
        // against "1.4.2" compares equal and reports none.
        var current = ParseCoreVersion(currentVersion);
        var manifest = ParseCoreVersion(manifestVersion);
        if (current is not null && manifest is not null)
        {
            return manifest > current;
        }

        // Fallback: ohne parsebare Versionskerne zaehlt die Ungleichheit ohne Build-Metadaten.
        var currentCore = StripBuildMetadata(currentVersion);
        var manifestCore = StripBuildMetadata(manifestVersion);
        return !string.Equals(currentCore, manifestCore, StringComparison.OrdinalIgnoreCase);
    }

    private static string StripBuildMetadata(string? version)
    {
        var trimmed = (version ?? string.Empty).Trim();
        var plus = trimmed.IndexOf('+');
        if (plus >= 0)
        {
            trimmed = trimmed[..plus];
        }

        return trimmed.Trim();
    }

    private static Version? ParseCoreVersion(string? version)
    {
        var core = StripBuildMetadata(version);
        var preRelease = core.IndexOf('-');
        if (preRelease >= 0)
        {
            core = core[..preRelease];
        }

        core = core.TrimStart('v', 'V').Trim();
        return Version.TryParse(core, out var parsed) ? parsed : null;
    }

    public static async Task<UpdateCheckResult> CheckAsync(UpdateChannel channel, HttpClient http, CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl(channel));
            // No-cache asks caches along the way not to serve a stale manifest.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(UpdateStatus.Error, current, null, null, null, false);
            }

            var json = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return new UpdateCheckResult(UpdateStatus.Error, current, null, null, null, false);
            }

            var available = IsUpdateAvailable(current, manifest.Version);
            return new UpdateCheckResult(available ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate, current, manifest.Version, manifest.Url, manifest.Notes, manifest.Mandatory);
        }
        catch (Exception)
        {
            // Network errors, bad JSON and cancellation all land here, so the caller gets an Error
            // result instead of an exception.
            return new UpdateCheckResult(UpdateStatus.Error, current, null, null, null, false);
        }
    }
}
