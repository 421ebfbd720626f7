namespace GarneLia.Tracks;

/// <summary>
/// One HTTP call (a line of api.jsonl). A body is kept inline when it is small enough, as text, or
/// as base64 when it is not text (<c>…BodyEncoding</c> "base64"); a larger body is stored as an
/// asset and referenced by its file name under assets/.
/// </summary>
public sealed class ApiCallEntry
{
    /// <summary>Timeline time in ms when the request was sent.</summary>
    public long T { get; set; }
    public long DurationMs { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>HTTP status code; null when no answer arrived.</summary>
    public int? Status { get; set; }
    public string? RequestContentType { get; set; }
    public string? RequestBody { get; set; }
    public string? RequestBodyEncoding { get; set; }
    public string? RequestBodyAsset { get; set; }
    public string? ResponseContentType { get; set; }
    public string? ResponseBody { get; set; }
    public string? ResponseBodyEncoding { get; set; }
    public string? ResponseBodyAsset { get; set; }
    /// <summary>Exception type and message of a failed call.</summary>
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
