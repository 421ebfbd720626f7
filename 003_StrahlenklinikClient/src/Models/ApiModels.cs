using System.Text.Json.Serialization;

namespace StrahlenklinikClient.Models;

/// <summary>Docky's answer to a chat message (<c>POST api/medical/chat</c>).</summary>
public sealed class ChatReply
{
    [JsonPropertyName("reply")]
    public string? Reply { get; set; }

    [JsonPropertyName("action")]
    public ChatAction? Action { get; set; }

    [JsonPropertyName("searchHits")]
    public List<ChatSearchHit>? SearchHits { get; set; }

    [JsonPropertyName("insertIntoWord")]
    public InsertIntoWordAction? InsertIntoWord { get; set; }
}

/// <summary>A structured field change from the chat; Type "set_field" sets one PACE field.</summary>
public sealed class ChatAction
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("fieldKey")]
    public string? FieldKey { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("checked")]
    public bool? Checked { get; set; }
}

/// <summary>A place the chat found: Kind "field" refers to a PACE field by key in Ref.</summary>
public sealed class ChatSearchHit
{
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("ref")]
    public string? Ref { get; set; }

    [JsonPropertyName("excerpt")]
    public string Excerpt { get; set; } = string.Empty;
}

/// <summary>Free text from the chat for one section of the Word template (Type "insert_into_word").</summary>
public sealed class InsertIntoWordAction
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("fieldKey")]
    public string? FieldKey { get; set; }

    [JsonPropertyName("section")]
    public string? Section { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }
}

/// <summary>
/// One field correction for fine-tuning: a rated mask field (Correct = rated good) or a PACE field
/// changed by hand (Correct = false, with the server's and the doctor's value).
/// </summary>
public sealed record FieldCorrection(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("fieldKey")] string FieldKey,
    [property: JsonPropertyName("extractedValue")] string? ExtractedValue,
    [property: JsonPropertyName("correctedValue")] string? CorrectedValue,
    [property: JsonPropertyName("correct")] bool Correct);
