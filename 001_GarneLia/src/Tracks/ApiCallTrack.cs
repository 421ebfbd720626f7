using System.Text.Json.Serialization;

namespace GarneLia.Tracks;

/// <summary>
/// One HTTP call (a line of api.jsonl). A body is kept inline when it is small enough, as text, or
/// as base64 when it is not text (<c>…BodyEncoding</c> "base64"); a larger body is stored as an
/// asset and referenced by its file name under assets/.
/// </summary>
public sealed class ApiCallEntry
{
    /// <summary>Timeline time in ms when the request was sent.</summary>
    [JsonPropertyName("t")]
    public long T { get; set; }

    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }

    [JsonPropertyName("method")]
    public string Method { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>HTTP status code; null when no answer arrived.</summary>
    [JsonPropertyName("status")]
    public int? Status { get; set; }

    [JsonPropertyName("requestContentType")]
    public string? RequestContentType { get; set; }

    [JsonPropertyName("requestBody")]
    public string? RequestBody { get; set; }

    [JsonPropertyName("requestBodyEncoding")]
    public string? RequestBodyEncoding { get; set; }

    [JsonPropertyName("requestBodyAsset")]
    public string? RequestBodyAsset { get; set; }

    [JsonPropertyName("responseContentType")]
    public string? ResponseContentType { get; set; }

    [JsonPropertyName("responseBody")]
    public string? ResponseBody { get; set; }

    [JsonPropertyName("responseBodyEncoding")]
    public string? ResponseBodyEncoding { get; set; }

    [JsonPropertyName("responseBodyAsset")]
    public string? ResponseBodyAsset { get; set; }

    /// <summary>Exception type and message of a failed call.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>API call track (api.jsonl).</summary>
public sealed class ApiCallTrack : IDisposable
{
    private readonly JsonlWriter _writer;

    public ApiCallTrack(string path) => _writer = new JsonlWriter(path);

    /// <summary>Entries written.</summary>
    public int EntryCount => _writer.Count;

    public void Write(ApiCallEntry entry) => _writer.Write(entry);

    public void Dispose() => _writer.Dispose();
}
