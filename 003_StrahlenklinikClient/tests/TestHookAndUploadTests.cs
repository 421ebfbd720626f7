/*
 * Tests the test hook server and the debug bundle path built on GarneLia's SessionRecorder. The
 * first test starts TestHookServer on a port given through an environment variable. It drives
 * every route with a stub host that logs its calls, then replays a recorded ui.jsonl through the
 * same host. The bundle tests record a short session, build a debug bundle from it and upload it
 * through RecordingUploader, with a handler that captures the zipped body. xUnit makes a new
 * instance per test, so each test gets its own temporary directory, which Dispose removes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GarneLia;
using StrahlenklinikClient.Services;
using StrahlenklinikClient.Services.Recording;
using Xunit;

namespace StrahlenklinikClient.Tests;

public sealed class TestHookAndUploadTests : IDisposable
{
    /// <summary>
    /// Created per test instance and deleted recursively in Dispose, so recordings and bundles
    /// never outlive their test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("client-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Records which host member was called with what.</summary>
    private sealed class RecordingHost : ITestHookHost
    {
        public List<string> Calls { get; } = new();
        /// <summary>
        /// Empty accessors drop every handler, so this host never raises interactions.
        /// </summary>
        public event EventHandler<TestHookInteraction>? InteractionOccurred { add { } remove { } }
        /// <summary>
        /// The fixed state carries one PACE field so the state route's JSON shape can be checked.
        /// </summary>
        public Task<TestHookState> GetStateAsync() => Task.FromResult(new TestHookState
        {
            PaceFields = { new TestHookPaceField { Key = "dose", Value = "60 Gy" } }, OnScreen = true,
        });
        public Task OpenAsync(string pdfPath) => Add($"open {pdfPath}");
        public Task AnalyzeAsync() => Add("analyze");
        public Task SetFieldAsync(string key, string value) => Add($"field {key}={value}");
        public Task SetCheckboxAsync(string key, bool isChecked) => Add($"checkbox {key}={isChecked}");
        public Task SwitchTabAsync(string tab) => Add($"tab {tab}");
        public Task DockyAsync(string action) => Add($"docky {action}");
        /// <summary>
        /// Logging CanBeCanceled lets the test see whether the server hands the host a cancellable
        /// token; "wait True" expects one.
        /// </summary>
        public Task WaitForStableAsync(CancellationToken cancellationToken) => Add($"wait {cancellationToken.CanBeCanceled}");
        public Task ResetAsync() => Add("reset");
        /// <summary>
        /// Additions are made under a lock on the list so that calls arriving on different threads
        /// cannot corrupt it.
        /// </summary>
        private Task Add(string call) { lock (Calls) Calls.Add(call); return Task.CompletedTask; }
    }

    [Fact]
    public async Task TestHookServer_MapsRoutesToTheHostAndReplaysARecording()
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var host = new RecordingHost();
        // The port is read from the environment during TryStart and cleared right after. Otherwise
        // TestHookServer_IsOffWithoutPort, which expects no port, could see it.
        Environment.SetEnvironmentVariable(TestHookServer.PortVariable, port.ToString());
        using var server = new TestHookServer(host);
        try { Assert.True(server.TryStart()); }
        finally { Environment.SetEnvironmentVariable(TestHookServer.PortVariable, null); }
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        async Task<HttpStatusCode> Post(string path, string json) =>
            (await http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"))).StatusCode;

        // State is served as camelCase JSON.
        var state = JsonDocument.Parse(await http.GetStringAsync("state")).RootElement;
        Assert.Equal("60 Gy", state.GetProperty("paceFields")[0].GetProperty("value").GetString());
        Assert.True(state.GetProperty("onScreen").GetBoolean());
        // Each route takes a small JSON body; analyze accepts an empty one.
        Assert.Equal(HttpStatusCode.OK, await Post("open", """{"path":"/tmp/a.pdf"}"""));
        Assert.Equal(HttpStatusCode.OK, await Post("analyze", ""));
        Assert.Equal(HttpStatusCode.OK, await Post("field", """{"key":"dose","value":"66 Gy"}"""));
        Assert.Equal(HttpStatusCode.OK, await Post("checkbox", """{"key":"boost","checked":true}"""));
        Assert.Equal(HttpStatusCode.OK, await Post("tab", """{"tab":"pdf"}"""));
        Assert.Equal(HttpStatusCode.OK, await Post("docky", """{"action":"open"}"""));
        Assert.Equal(HttpStatusCode.OK, await Post("wait", """{"timeoutMs":500}"""));
        Assert.Equal(HttpStatusCode.OK, await Post("reset", "{}"));
        // The host is called in request order, one call per route, with the JSON values passed
        // through.
        Assert.Equal(new[] { "open /tmp/a.pdf", "analyze", "field dose=66 Gy", "checkbox boost=True", "tab pdf", "docky open", "wait True", "reset" }, host.Calls);

        // Malformed JSON and a checkbox without "checked" answer 400, and an unknown route answers
        // 404.
        Assert.Equal(HttpStatusCode.BadRequest, await Post("field", "{kein json"));
        Assert.Equal(HttpStatusCode.BadRequest, await Post("checkbox", """{"key":"boost"}"""));
        Assert.Equal(HttpStatusCode.NotFound, await Post("unbekannt", "{}"));

        // Replay of a ui.jsonl as the client writes it: only the RecordEventTypes entries call the host,
        // each followed by a wait; plain-text values and a checkbox back to unset are passed over.
        host.Calls.Clear();
        var recorder = SessionRecorder.Start(new RecordingOptions { RootDirectory = _dir, ClientVersion = "1.2.3" });
        // Builds the JSON object that the recorder stores as an interaction's value from key and
        // value pairs.
        void Interaction(string type, params (string Key, object? Value)[] payload) =>
            recorder.RecordUi(type, value: JsonSerializer.Serialize(payload.ToDictionary(p => p.Key, p => p.Value)));
        // Among these, window bounds, the key press and both record-toggle actions are not
        // replayed.
        recorder.RecordUi("window-bounds", width: 800, height: 600);
        Interaction(RecordEventTypes.PdfSelected, ("name", "a.pdf"), ("path", "/tmp/a.pdf"));
        recorder.RecordUi("key-down", "MainWindow/PatientSearch", "TextBox", key: "G", value: "G");
        Interaction(RecordEventTypes.Analyze, ("path", "/tmp/a.pdf"));
        Interaction(RecordEventTypes.FieldSet, ("key", "dose"), ("value", "70 Gy"));
        Interaction(RecordEventTypes.Checkbox, ("key", "boost"), ("checked", false));
        Interaction(RecordEventTypes.Checkbox, ("key", "boost"), ("checked", null));
        recorder.RecordUi("app-action", "MainWindow/RecordToggle", "ToggleButton", value: "unchecked");
        Interaction(RecordEventTypes.Docky, ("action", "close"));
        recorder.RecordUi("app-action", "MainWindow/RecordToggle", "ToggleButton", value: "unchecked");
        var recording = recorder.Stop().Directory;
        var replay = await http.PostAsync("replay", new StringContent(JsonSerializer.Serialize(new { recording })));
        // Five of the recorded entries call the host: the PDF selection, analysis, field set, the
        // checkbox set to false and Docky. The checkbox entry with a null value is among those
        // skipped.
        Assert.Equal(5, JsonDocument.Parse(await replay.Content.ReadAsStringAsync()).RootElement.GetProperty("replayed").GetInt32());
        Assert.Equal(new[] { "open /tmp/a.pdf", "wait True", "analyze", "wait True", "field dose=70 Gy", "wait True",
            "checkbox boost=False", "wait True", "docky close", "wait True" }, host.Calls);
        // A recording directory that does not exist answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Post("replay", JsonSerializer.Serialize(new { recording = Path.Combine(_dir, "fehlt") })));
    }

    [Fact]
    public void TestHookServer_IsOffWithoutPort()
    {
        using var server = new TestHookServer(new RecordingHost());
        // Without the port variable the server does not start.
        Assert.False(server.TryStart());
    }

    /// <summary>Records a small session with GarneLia and builds its debug bundle.</summary>
    private DebugBundleResult Bundle(DebugContext? context)
    {
        // The fractional window width shows up as 1366 in the bundle manifest's window string.
        var recorder = SessionRecorder.Start(new RecordingOptions { RootDirectory = _dir, ClientVersion = "1.2.3", WindowWidth = 1366.5, WindowHeight = 768 });
        recorder.RecordUi("mouse-down", "MainWindow/Analyze");
        var recording = recorder.Stop();
        // The version string passed here is what the bundle reports in its x-client-version
        // header.
        return new DebugBundleBuilder("1.2.3+abc", "staging").Build(recording, context);
    }

    [Fact]
    public void DebugBundle_CollectsTheRecordingAndTheAnalysis()
    {
        var pdf = Path.Combine(_dir, "befund.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        // Text logged through DiagnosticLog is expected to reach the bundle's logs/session.log.
        DiagnosticLog.Info("Testlauf");

        // FHIR JSON and the Word path are null, so no artifacts for them are expected in the list
        // below.
        var bundle = Bundle(new DebugContext(AnalyzedPdfPath: pdf, PaceFieldsJson: "[{\"key\":\"dose\"}]", FhirJson: null, GeneratedWordPath: null));

        Assert.True(File.Exists(Path.Combine(bundle.StagingDir, "recording", "ui.jsonl")));
        Assert.True(File.Exists(Path.Combine(bundle.StagingDir, "analysis", "befund.pdf")));
        Assert.Contains("Testlauf", File.ReadAllText(Path.Combine(bundle.StagingDir, "logs", "session.log")));
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(bundle.StagingDir, "debug-manifest.json"))).RootElement;
        // Artifacts are listed in this order, as paths relative to the staging directory with
        // forward slashes. Provenance appears although the context gives none directly.
        Assert.Equal(new[] { "recording/manifest.json", "logs/session.log", "app-metadata.json", "analysis/befund.pdf",
            "analysis/pace-fields.json", "analysis/provenance.json" }, manifest.GetProperty("artifacts").EnumerateArray().Select(a => a.GetString()));
        Assert.Equal("1366x768", manifest.GetProperty("window").GetString());
        // The artifact header counts the six listed artifacts; the voice header reads false for
        // this session.
        Assert.Equal("6", bundle.Headers["x-debug-artifacts"]);
        Assert.Equal("false", bundle.Headers["x-has-voice"]);
        Assert.Equal("1.2.3+abc", bundle.Headers["x-client-version"]);
    }

    /// <summary>
    /// Keeps the request body as bytes because the uploaded bundle is a zip, and answers with an
    /// empty response of the given status.
    /// </summary>
    private sealed class CapturingHandler(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public byte[] Body { get; private set; } = Array.Empty<byte>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            return new HttpResponseMessage(status);
        }
    }

    [Fact]
    public async Task Uploader_PostsTheZippedBundleWithItsHeaders()
    {
        var bundle = Bundle(null);
        var handler = new CapturingHandler(HttpStatusCode.OK);
        var log = new List<string>();
        // Each failed upload is reported through the callback passed here.
        var uploader = new RecordingUploader(new HttpClient(handler) { BaseAddress = new Uri("http://backend.test/") }, log.Add);

        Assert.Equal(RecordingUploadStatus.Uploaded, await uploader.UploadAsync(bundle));
        Assert.Equal("http://backend.test/api/debug/recordings", handler.Request!.RequestUri!.ToString());
        Assert.Equal("true", handler.Request.Headers.GetValues("x-debug-bundle").Single());
        // The upload goes to api/debug/recordings as a zip body, marked by the x-debug-bundle
        // header.
        Assert.Equal("application/zip", handler.Request.Content!.Headers.ContentType!.MediaType);
        using var zip = new ZipArchive(new MemoryStream(handler.Body));
        // Entry separators are normalised because the zip may hold backslashes.
        Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "recording/manifest.json");
        Assert.Contains(zip.Entries, e => e.FullName == "debug-manifest.json");

        // A 500 answer and a client without a base address both give Failed. Exactly two log lines
        // are expected, so the successful upload logged nothing.
        var refused = new RecordingUploader(new HttpClient(new CapturingHandler(HttpStatusCode.InternalServerError)) { BaseAddress = new Uri("http://backend.test/") }, log.Add);
        Assert.Equal(RecordingUploadStatus.Failed, await refused.UploadAsync(bundle));
        var noAddress = new RecordingUploader(new HttpClient(new CapturingHandler(HttpStatusCode.OK)), log.Add);
        Assert.Equal(RecordingUploadStatus.Failed, await noAddress.UploadAsync(bundle));
        Assert.Equal(2, log.Count);
        // A bundle whose staging directory is gone is Skipped rather than Failed.
        Assert.Equal(RecordingUploadStatus.Skipped, await uploader.UploadAsync(bundle with { StagingDir = Path.Combine(_dir, "fehlt") }));
    }
}
