using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Models;

/// <summary>One factor of a similar patient's score and how well it matched.</summary>
public sealed class SimilarFactor
{
    /// <summary>Factor name as shown, e.g. "Tumorart".</summary>
    [JsonPropertyName("label")]
    public string DisplayLabel { get; set; } = string.Empty;

    /// <summary>"full", "partial" or anything else for no match.</summary>
    [JsonPropertyName("match")]
    public string Match { get; set; } = string.Empty;
}
