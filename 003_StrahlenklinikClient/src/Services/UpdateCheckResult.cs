/*
 * Carries the data of an update check: the result record handed back to callers, and the shape of
 * the manifest read from a channel's latest.json.
 */
using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Services;

/// <summary>Outcome of <see cref="UpdateService.CheckAsync"/>.</summary>
public sealed record UpdateCheckResult(
    UpdateStatus Status,
    string CurrentVersion,
    string? LatestVersion,
    string? Url,
    string? Notes,
    bool Mandatory);

/// <summary>A channel's latest.json.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Stays false when the manifest leaves the field out.
    /// </summary>
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }
}
