using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Models;

/// <summary>A patient suggested by the patient search.</summary>
public sealed class Patient
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("birthDate")]
    public string? BirthDate { get; set; }

    /// <summary>"Name (birth date)", or the name alone when the birth date is unknown.</summary>
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(BirthDate) ? Name : $"{Name} ({BirthDate.Trim()})";
}
