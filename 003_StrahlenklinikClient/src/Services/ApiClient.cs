using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using StrahlenklinikClient.Models;

namespace StrahlenklinikClient.Services;

/// <summary>The backend's answer was not a success; the message is the server's own where it sent one.</summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Typed client of the analysis backend. Every call sends one request relative to the HttpClient's
/// BaseAddress: a PDF as multipart form data, everything else as camelCase JSON. The paths are listed
/// in the README.
/// </summary>
public sealed class ApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ApiClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>Sends a PDF for analysis (<c>POST api/medical/analyze</c>).</summary>
    public async Task<StructuredResult> AnalyzeStructuredAsync(string pdfPath, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        form.Add(PdfPart(pdfPath), "file", Path.GetFileName(pdfPath));
        return await ReadAsync<StructuredResult>(await _http.PostAsync("api/medical/analyze", form, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Adds a document to an earlier analysis (<c>POST api/medical/analyze/append</c>): the PDF, the
    /// previous extraction and the keys of the fields the doctor or Docky corrected, which the server keeps.
    /// </summary>
    public async Task<StructuredResult> AppendStructuredAsync(string pdfPath, string extractionJson,
        IReadOnlyList<string> correctedFieldKeys, string fileName, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        form.Add(PdfPart(pdfPath), "file", fileName);
        form.Add(new StringContent(extractionJson), "extraction");
        form.Add(new StringContent(JsonSerializer.Serialize(correctedFieldKeys, Json)), "correctedFieldKeys");
        return await ReadAsync<StructuredResult>(await _http.PostAsync("api/medical/analyze/append", form, cancellationToken), cancellationToken);
    }

    /// <summary>Sends the chat with the document and the PACE fields to Docky (<c>POST api/medical/chat</c>).</summary>
    public async Task<ChatReply> ChatAsync(IEnumerable<ChatMessage> messages, string documentText, string? extractionJson,
        CancellationToken cancellationToken, IEnumerable<PaceField>? paceFields = null)
    {
        var request = new
        {
            // A snapshot: the body is written later, off the UI thread, and again on a retry.
            messages = messages.Select(m => new { role = m.Role, content = m.Content }).ToList(),
            documentText,
            extraction = extractionJson,
            paceFields = PaceFieldsPayload(paceFields ?? Enumerable.Empty<PaceField>()),
        };
        return await PostJsonAsync<ChatReply>("api/medical/chat", request, cancellationToken);
    }

    /// <summary>Similar historical patients for the staging (<c>POST api/medical/similar-patients</c>).</summary>
    public async Task<List<SimilarPatient>> GetSimilarCasesAsync(string t, string n, string m, string stage, int? age,
        int? gleason, string grading, string histology, string icdCodes, CancellationToken cancellationToken)
    {
        var request = new { t, n, m, stage, age, gleason, grading, histology, icdCodes };
        return await PostJsonAsync<List<SimilarPatient>>("api/medical/similar-patients", request, cancellationToken);
    }

    /// <summary>The PACE sheet as PDF (<c>POST api/medical/pace/pdf</c>).</summary>
    public Task<byte[]> DownloadPacePdfAsync(IEnumerable<PaceField> fields, AnalysisPatientInfo? patient, CancellationToken cancellationToken) =>
        PostForBytesAsync("api/medical/pace/pdf", new { fields = PaceFieldsPayload(fields), patient }, cancellationToken);

    /// <summary>The original PACE template filled in, as PDF (<c>POST api/medical/pace/template-pdf</c>).</summary>
    public Task<byte[]> DownloadPaceTemplatePdfAsync(IEnumerable<PaceField> fields, AnalysisPatientInfo? patient, CancellationToken cancellationToken) =>
        PostForBytesAsync("api/medical/pace/template-pdf", new { fields = PaceFieldsPayload(fields), patient }, cancellationToken);

    /// <summary>The PACE template as Word file (<c>POST api/medical/pace/template-docx</c>), with the placed regions if any.</summary>
    public Task<byte[]> DownloadPaceTemplateDocxAsync(IEnumerable<PaceField> fields, AnalysisPatientInfo? patient,
        IReadOnlyList<WordRegion>? regions, CancellationToken cancellationToken) =>
        PostForBytesAsync("api/medical/pace/template-docx", new { fields = PaceFieldsPayload(fields), patient, regions }, cancellationToken);

    /// <summary>Stores field corrections for fine-tuning (<c>POST api/medical/field-corrections</c>); returns how many the server says it saved.</summary>
    public async Task<int> SubmitFieldCorrectionsAsync(IReadOnlyList<FieldCorrection> corrections, CancellationToken cancellationToken)
    {
        var answer = await PostJsonAsync<JsonElement>("api/medical/field-corrections", new { corrections }, cancellationToken);
        return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("saved", out var saved) && saved.TryGetInt32(out var count)
            ? count
            : throw new InvalidDataException("Die Antwort des Servers nennt keine Zahl gespeicherter Korrekturen.");
    }

    /// <summary>Patients whose name matches the query (<c>GET api/medical/patients?query=…</c>).</summary>
    public async Task<List<Patient>> SearchPatientsAsync(string query, CancellationToken cancellationToken)
    {
        var response = await _http.GetAsync("api/medical/patients?query=" + Uri.EscapeDataString(query), cancellationToken);
        return await ReadAsync<List<Patient>>(response, cancellationToken);
    }

    private static object PaceFieldsPayload(IEnumerable<PaceField> fields) =>
        fields.Select(f => new { key = f.Key, section = f.Section, label = f.Label, value = f.Value, @checked = f.Checked, isCheckbox = f.IsCheckbox }).ToList();

    private static ByteArrayContent PdfPart(string pdfPath)
    {
        var content = new ByteArrayContent(File.ReadAllBytes(pdfPath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        return content;
    }

    private async Task<T> PostJsonAsync<T>(string path, object request, CancellationToken cancellationToken)
    {
        var response = await _http.PostAsJsonAsync(path, request, Json, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<byte[]> PostForBytesAsync(string path, object request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(path, request, Json, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using (response)
        {
            await EnsureSuccessAsync(response, cancellationToken);
            var result = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
            return result ?? throw new ApiException(response.StatusCode, "Der Server hat eine leere Antwort geliefert.");
        }
    }

    /// <summary>
    /// Throws <see cref="ApiException"/> for a non-success answer, with the server's message from a JSON
    /// body (detail, message or error), its plain text, or else the status.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        string? message = null;
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var name in new[] { "detail", "message", "error" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    message = value.GetString();
                    break;
                }
            }
        }
        catch (JsonException)
        {
            message = body.Length > 0 ? body : null;
        }
        throw new ApiException(response.StatusCode,
            string.IsNullOrWhiteSpace(message) ? $"Der Server antwortete mit {(int)response.StatusCode} {response.ReasonPhrase}." : message);
    }
}
