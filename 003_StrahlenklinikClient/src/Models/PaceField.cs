using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using StrahlenklinikClient.ViewModels;

namespace StrahlenklinikClient.Models;

/// <summary>
/// One field of the PACE form (an item of StructuredResult's <c>pace</c>). The values the server
/// sent are remembered, so <see cref="IsEdited"/> tells whether the doctor or Docky changed them.
/// </summary>
public sealed class PaceField : ObservableObject, IJsonOnDeserialized
{
    private string? _value;
    private bool? _checked;
    private bool _isDockyEdited;
    private string? _serverValue;
    private bool? _serverChecked;

    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("section")]
    public string? Section { get; set; }

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value
    {
        get => _value;
        set
        {
            if (!SetProperty(ref _value, value)) return;
            IsDockyEdited = false;
            OnPropertyChanged(nameof(HasValue));
            OnPropertyChanged(nameof(IsEdited));
        }
    }

    /// <summary>State of a checkbox field; null while unset.</summary>
    [JsonPropertyName("checked")]
    public bool? Checked
    {
        get => _checked;
        set
        {
            if (!SetProperty(ref _checked, value)) return;
            IsDockyEdited = false;
            OnPropertyChanged(nameof(IsEdited));
        }
    }

    [JsonPropertyName("isCheckbox")]
    public bool IsCheckbox { get; set; }

    /// <summary>1-based page of the field's location in the document.</summary>
    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("box")]
    public BoundingBox? Box { get; set; }

    /// <summary>Places in the document that the value was taken from.</summary>
    [JsonPropertyName("sources")]
    public List<PaceFieldEntry> Sources { get; set; } = new();

    [JsonIgnore]
    [MemberNotNullWhen(true, nameof(Value))]
    public bool HasValue => !string.IsNullOrWhiteSpace(Value);

    [JsonIgnore]
    public bool HasPage => Page is > 0;

    /// <summary>The only source entry, or null when there are none or several.</summary>
    [JsonIgnore]
    public PaceFieldEntry? SingleSource => Sources.Count == 1 ? Sources[0] : null;

    /// <summary>The first source entry with a page.</summary>
    [JsonIgnore]
    public PaceFieldEntry? PrimarySource => Sources.FirstOrDefault(s => s.HasPage);

    /// <summary>Whether the value or the check differs from what the server sent.</summary>
    [JsonIgnore]
    public bool IsEdited => !string.Equals(Value ?? string.Empty, _serverValue ?? string.Empty, StringComparison.Ordinal)
        || Checked != _serverChecked;

    /// <summary>The value the server sent.</summary>
    internal string? ServerValue => _serverValue;

    /// <summary>The check the server sent.</summary>
    internal bool? ServerChecked => _serverChecked;

    /// <summary>Whether Docky's chat last set this field; a change of the value or the check clears it.</summary>
    [JsonIgnore]
    public bool IsDockyEdited
    {
        get => _isDockyEdited;
        set => SetProperty(ref _isDockyEdited, value);
    }

    /// <summary>Sets the value on Docky's behalf.</summary>
    public void ApplyDockyValue(string? value)
    {
        Value = value;
        IsDockyEdited = true;
    }

    /// <summary>Sets the check on Docky's behalf.</summary>
    public void ApplyDockyChecked(bool? value)
    {
        Checked = value;
        IsDockyEdited = true;
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        _serverValue = _value;
        _serverChecked = _checked;
    }
}

/// <summary>One place in the document that a PACE value was taken from.</summary>
public sealed class PaceFieldEntry
{
    /// <summary>1-based page.</summary>
    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("box")]
    public BoundingBox? Box { get; set; }

    [JsonIgnore]
    public bool HasPage => Page is > 0;
}
