namespace StrahlenklinikClient.Models;

/// <summary>Docky's answer to a chat message (<c>POST api/medical/chat</c>).</summary>
public sealed class ChatReply
{
    public string? Reply { get; set; }
    public ChatAction? Action { get; set; }
    public List<ChatSearchHit>? SearchHits { get; set; }
    public InsertIntoWordAction? InsertIntoWord { get; set; }
}

/// <summary>A structured field change from the chat; Type "set_field" sets one PACE field.</summary>
public sealed class ChatAction
{
    public string? Type { get; set; }
    public string? FieldKey { get; set; }
    public string? Label { get; set; }
    public string? Value { get; set; }
    public bool? Checked { get; set; }
}

/// <summary>A place the chat found: Kind "field" refers to a PACE field by key in Ref.</summary>
public sealed class ChatSearchHit
{
    public string? Kind { get; set; }
    public string? Ref { get; set; }
    public string Excerpt { get; set; } = string.Empty;
}

/// <summary>Free text from the chat for one section of the Word template (Type "insert_into_word").</summary>
public sealed class InsertIntoWordAction
{
    public string? Type { get; set; }
    public string? FieldKey { get; set; }
    public string? Section { get; set; }
    public string? Content { get; set; }
}

/// <summary>
/// One field correction for fine-tuning: a rated mask field (Correct = rated good) or a PACE field
/// changed by hand (Correct = false, with the server's and the doctor's value).
/// </summary>
public sealed record FieldCorrection(string Source, string FieldKey, string? ExtractedValue, string? CorrectedValue, bool Correct);
