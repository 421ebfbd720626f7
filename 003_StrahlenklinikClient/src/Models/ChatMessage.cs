using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace StrahlenklinikClient.Models;

/// <summary>
/// Ein Eintrag im KI-Chat.
///   - <c>role</c>  Chat-API <c>user</c> | <c>assistant</c>
///   - <c>content</c> Nutzertext oder KI-Antwort.
/// </summary>
public sealed class ChatMessage
{
    /// <summary>
    /// A missing role deserialises as "user".
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// <c>true</c> für Nachrichten des Nutzers (<c>user</c>).
    /// </summary>
    [JsonIgnore]
    public bool IsUser => Role == "user";

    /// <summary>
    /// Schlüssel des Formularfelds, aus dem die Antwort abgeleitet wurde.
    /// </summary>
    [JsonIgnore]
    public string? SourceFieldKey { get; set; }

    /// <summary>Antwort aus einem Feld.</summary>
    [JsonIgnore]
    public bool HasSource => !string.IsNullOrWhiteSpace(SourceFieldKey);

    /// <summary>
    /// Darstellungstaugliche Fassung (ohne Markdown-Auszeichnung).
    /// </summary>
    [JsonIgnore]
    public string DisplayContent => StripMarkdown(Content);

    /// <summary>
    /// Entfernt Markdown-Auszeichnung, da die Textfläche sie nicht darstellt.
    /// </summary>
    private static string StripMarkdown(string s)
    {
        // Null or empty content yields an empty string, never null.
        if (string.IsNullOrEmpty(s)) return string.Empty;

        // [text](url) → text
        s = Regex.Replace(s, @"\[([^\]]+)\]\([^)]*\)", "$1");
        // Überschriften, Zitate, Aufzählungen
        s = Regex.Replace(s, @"(?m)^\s{0,3}#{1,6}\s*", "");
        s = Regex.Replace(s, @"(?m)^\s{0,3}>\s?", "");
        // Only "-" or "*" list markers followed by whitespace become bullets; numbered lists are
        // left as they are. Bullets go first, so a list marker is not paired with a later asterisk.
        s = Regex.Replace(s, @"(?m)^\s{0,3}[-*]\s+", "• ");
        // Fett / Kursiv / Codespan
        s = Regex.Replace(s, @"(\*\*|\*|__|_|`)(.*?)\1", "$2");
        // Übrig gebliebene Zeichen ohne Gegenstück
        s = s.Replace("**", "").Replace("`", "");
        return s.Trim();
    }
}
