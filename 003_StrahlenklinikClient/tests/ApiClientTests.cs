/*
 * Tests ApiClient against a stub HttpMessageHandler instead of a network. Each test builds a
 * client whose HttpClient has a fixed base address and whose handler answers with one canned
 * status and body. The test then checks two things: the request the handler captured (method,
 * address, body) and what the client made of the response. The cases cover the PDF analysis
 * upload, chat, field corrections, the PACE template download and how error answers become an
 * ApiException.
 */
using System.Net;
using System.Text;
using StrahlenklinikClient.Models;
using StrahlenklinikClient.Services;
using Xunit;

namespace StrahlenklinikClient.Tests;

public sealed class ApiClientTests
{
    /// <summary>Answers every request with a fixed response and keeps the request and its body.</summary>
    internal sealed class StubHandler(HttpStatusCode status, string body, string contentType = "application/json") : HttpMessageHandler
    {
        /// <summary>
        /// The last request passed to the handler; each call replaces it, so a handler shared by
        /// several calls only holds the latest.
        /// </summary>
        public HttpRequestMessage? Request { get; private set; }
        public string RequestBody { get; private set; } = string.Empty;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // Reading the body inside SendAsync keeps it for assertions after the call has
            // returned. A request without content stores an empty string instead of null, so
            // Contains checks still work.
            RequestBody = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            // A new response is built per call, so one handler can answer any number of requests
            // with the same status and body.
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, contentType) };
        }
    }

    private static (ApiClient Client, StubHandler Handler) Client(HttpStatusCode status, string body)
    {
        var handler = new StubHandler(status, body);
        return (new ApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://backend.test/") }), handler);
    }

    [Fact]
    public async Task Analyze_SendsThePdfAsMultipartAndReadsTheResult()
    {
        // A random name keeps concurrent runs from sharing the file; the finally block removes it
        // even when an assertion fails.
        var pdf = Path.Combine(Path.GetTempPath(), $"befund-{Guid.NewGuid():N}.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 Befund");
        var (client, handler) = Client(HttpStatusCode.OK, """
            {"patientInfo":{"name":"Erika Muster","birthDate":"01.02.1950"},
             "icd10":[{"code":"C61","description":"Prostatakarzinom","page":2,"confident":true}],
             "maskFields":[{"key":"tnmT","label":"T","value":"pT2"}],
             "pace":[{"key":"dose","label":"Dosis","value":"60 Gy","sources":[{"page":3}]}]}
            """);
        try
        {
            var result = await client.AnalyzeStructuredAsync(pdf, CancellationToken.None);

            // The upload is checked on the wire: a POST to the analyze route as multipart form
            // data whose raw body carries both the file's text and the part's application/pdf
            // content type.
            Assert.Equal(HttpMethod.Post, handler.Request!.Method);
            Assert.Equal("http://backend.test/api/medical/analyze", handler.Request.RequestUri!.ToString());
            Assert.StartsWith("multipart/form-data", handler.Request.Content!.Headers.ContentType!.ToString());
            Assert.Contains("%PDF-1.4 Befund", handler.RequestBody);
            Assert.Contains("application/pdf", handler.RequestBody);
            // Name and birth date are joined with two spaces, a bar and two spaces.
            Assert.Equal("Erika Muster  |  01.02.1950", result.PatientSummary);
            Assert.True(result.Icd10[0].HasPage);
            Assert.Equal("pT2", result.MaskFields[0].Value);
            // With a single source at page 3, PrimarySource yields that source.
            Assert.Equal(3, result.Pace[0].PrimarySource!.Page);
            // A field straight from the server counts as unedited.
            Assert.False(result.Pace[0].IsEdited);
        }
        finally
        {
            File.Delete(pdf);
        }
    }

    [Fact]
    public async Task Chat_SendsMessagesAndFieldsAndReadsTheAction()
    {
        var (client, handler) = Client(HttpStatusCode.OK, """
            {"reply":"Erledigt.","action":{"type":"set_field","fieldKey":"dose","label":"Dosis","value":"66 Gy"},
             "searchHits":[{"kind":"field","ref":"dose","excerpt":"60 Gy"}]}
            """);
        var field = new PaceField { Key = "dose", Label = "Dosis", Value = "60 Gy" };

        // Both the chat history and the passed PACE fields must end up in the JSON body, with
        // camelCase property names as the two Contains checks expect.
        var reply = await client.ChatAsync(new[] { new ChatMessage { Content = "Dosis auf 66 Gy" } }, "Text", null,
            CancellationToken.None, new[] { field });

        Assert.EndsWith("api/medical/chat", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Contains("\"content\":\"Dosis auf 66 Gy\"", handler.RequestBody);
        Assert.Contains("\"key\":\"dose\"", handler.RequestBody);
        Assert.Equal("Erledigt.", reply.Reply);
        Assert.Equal("set_field", reply.Action!.Type);
        Assert.Equal("66 Gy", reply.Action.Value);
        Assert.Equal("dose", reply.SearchHits![0].Ref);
    }

    [Fact]
    public async Task FieldCorrections_ReportOnlyWhatTheServerSaved()
    {
        var corrections = new[] { new FieldCorrection("mask", "tnmN", "N1", null, false) };
        var (client, handler) = Client(HttpStatusCode.OK, """{"saved":0}""");

        // The count comes from the server's "saved" value, so sending one correction can still
        // report 0.
        Assert.Equal(0, await client.SubmitFieldCorrectionsAsync(corrections, CancellationToken.None));
        Assert.Contains("\"fieldKey\":\"tnmN\"", handler.RequestBody);
        // An OK answer without a "saved" value raises InvalidDataException instead of passing for
        // zero saved corrections.
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(HttpStatusCode.OK, "{}").Client.SubmitFieldCorrectionsAsync(corrections, CancellationToken.None));
    }

    [Fact]
    public async Task PaceDownload_ReturnsTheDocumentBytes()
    {
        var (client, handler) = Client(HttpStatusCode.OK, "DOCX-BYTES");

        var bytes = await client.DownloadPaceTemplateDocxAsync(new[] { new PaceField { Key = "dose", Value = "60 Gy" } },
            new AnalysisPatientInfo { Name = "Erika" }, null, CancellationToken.None);

        // The response body is returned as raw bytes, unchanged.
        Assert.Equal("DOCX-BYTES", Encoding.UTF8.GetString(bytes));
        Assert.EndsWith("api/medical/pace/template-docx", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Contains("\"name\":\"Erika\"", handler.RequestBody);
    }

    /// <summary>
    /// Three error bodies: a JSON "detail" value is used as the message, plain text is used as it
    /// stands, and an empty body falls back to a message built from the status code and reason
    /// phrase, here 422 Unprocessable Entity.
    /// </summary>
    [Theory]
    [InlineData("{\"detail\":\"PDF ist verschlüsselt\"}", "PDF ist verschlüsselt")]
    [InlineData("Interner Fehler", "Interner Fehler")]
    [InlineData("", "Der Server antwortete mit 422 Unprocessable Entity.")]
    public async Task ErrorAnswer_ThrowsApiExceptionWithTheServersMessage(string body, string message)
    {
        var (client, _) = Client(HttpStatusCode.UnprocessableEntity, body);

        // The patient search stands in for any call; each case expects the status code kept on the
        // exception.
        var error = await Assert.ThrowsAsync<ApiException>(() => client.SearchPatientsAsync("Mu", CancellationToken.None));

        Assert.Equal(HttpStatusCode.UnprocessableEntity, error.StatusCode);
        Assert.Equal(message, error.Message);
    }
}
