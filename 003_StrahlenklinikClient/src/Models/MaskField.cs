using System.Text.Json.Serialization;
using StrahlenklinikClient.ViewModels;

namespace StrahlenklinikClient.Models;

/// <summary>
/// One field of the Mosaiq input mask (an item of StructuredResult's <c>maskFields</c>), which the
/// doctor can rate as good or bad.
/// </summary>
public sealed class MaskField : ObservableObject
{
    private string _rating = string.Empty;

    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>1-based page of the value's location in the document.</summary>
    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("box")]
    public BoundingBox? Box { get; set; }

    [JsonIgnore]
    public bool HasPage => Page is > 0;

    /// <summary>"good", "bad" or "" (unrated).</summary>
    [JsonIgnore]
    public string Rating
    {
        get => _rating;
        set
        {
            if (!SetProperty(ref _rating, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(IsGood));
            OnPropertyChanged(nameof(IsBad));
        }
    }

    [JsonIgnore]
    public bool IsGood => Rating == "good";

    [JsonIgnore]
    public bool IsBad => Rating == "bad";
}
