/*
 * Runs a local HTTP listener through which end-to-end tests drive the client. TryStart reads the
 * port from the environment and starts listening. AcceptLoopAsync hands each request to
 * HandleAsync on the thread pool, and DispatchAsync maps method and path to one ITestHookHost
 * call. HandleAsync answers 200 with the host's result or {ok:true}, 400 for input errors, 500 for
 * anything else, always as JSON. /replay reads a recording's ui.jsonl and calls the same host
 * actions in order. Dispose closes the listener, which ends the accept loop.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using StrahlenklinikClient.Services.Recording;

namespace StrahlenklinikClient.Services;

/// <summary>
/// Automation entry point for end-to-end tests. Off unless the environment variable
/// <c>TESTHOOK_PORT</c> holds a port; then it listens on <c>http://localhost:PORT/</c> only and maps
/// each request to one <see cref="ITestHookHost"/> member, with JSON in and out (routes in the README).
/// A bad request answers 400, an unknown path 404.
/// </summary>
public sealed class TestHookServer : IDisposable
{
    public const string PortVariable = "TESTHOOK_PORT";
    /// <summary>
    /// Web defaults write camelCase property names for every answer.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each replayed step gets this long to reach a stable client, against 30000 ms for a /wait
    /// without timeoutMs.
    /// </summary>
    private static readonly TimeSpan ReplayStepTimeout = TimeSpan.FromMinutes(2);
    private readonly ITestHookHost _host;
    private HttpListener? _listener;

    public TestHookServer(ITestHookHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>Starts listening when TESTHOOK_PORT is set; false when it is not, or listening fails.</summary>
    public bool TryStart()
    {
        var value = Environment.GetEnvironmentVariable(PortVariable);
        // An unset or blank variable keeps the hook off silently; only a malformed value is
        // logged.
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Rejects values outside the TCP port range, e.g. "0" or "70000", as well as text that is
        // not an integer.
        if (!int.TryParse(value, out var port) || port is <= 0 or > 65535)
        {
            DiagnosticLog.Warn($"Test-Hook: {PortVariable}='{value}' ist kein gültiger Port.");
            return false;
        }

        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            // The field is set only after Start succeeds, so a failed start leaves nothing for
            // Dispose to close.
            _listener = listener;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warn($"Test-Hook: Port {port} kann nicht geöffnet werden: {ex.Message}");
            return false;
        }

        DiagnosticLog.Info($"Test-Hook lauscht auf http://localhost:{port}/");
        // The loop is not awaited, so TryStart returns at once while requests are served in the
        // background.
        _ = Task.Run(AcceptLoopAsync);
        return true;
    }

    private async Task AcceptLoopAsync()
    {
        // Local copy: Dispose sets the field to null, but the loop keeps checking the listener it
        // started with.
        var listener = _listener;
        while (listener is { IsListening: true })
        {
            HttpListenerContext context;
            // Once the listener is closed, GetContextAsync throws, and that ends the loop.
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            // Each request runs on its own task, so a long host call such as /wait does not hold
            // up the next request.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        int status;
        object? answer;
        try
        {
            var request = context.Request;
            // The body is read as UTF-8 whatever charset the request declares. An empty body
            // becomes "", which Parse treats as {}.
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            (status, answer) = await DispatchAsync(request.HttpMethod, request.Url?.AbsolutePath ?? "/", body).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or BadRequestException or FormatException or InvalidOperationException)
        {
            (status, answer) = (400, new { error = ex.Message });
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged; input errors answer 400 without a log line.
            DiagnosticLog.Error("Test-Hook: Anfrage fehlgeschlagen", ex);
            (status, answer) = (500, new { error = ex.Message });
        }

        try
        {
            // Serializing first means nothing is written to the response when serialization
            // throws.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, Json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            context.Response.Close();
        }
        catch (Exception ex)
        {
            // A failed send, e.g. to a client that has gone away, is only warned about because the
            // request is over.
            DiagnosticLog.Warn($"Test-Hook: Antwort konnte nicht gesendet werden: {ex.Message}");
        }
    }

    private async Task<(int Status, object? Answer)> DispatchAsync(string method, string path, string body)
    {
        var ok = new { ok = true };
        // Trailing slashes are removed, so "/state/" matches "/state". Method and path otherwise
        // have to match exactly, case included.
        switch (method, path.TrimEnd('/'))
        {
            case ("GET", "/state"):
                return (200, await _host.GetStateAsync().ConfigureAwait(false));
            case ("POST", "/open"):
                // Text throws BadRequestException for a missing or non-string field before the
                // host is called, giving a 400.
                await _host.OpenAsync(Text(Parse(body), "path")).ConfigureAwait(false);
                return (200, ok);
            case ("POST", "/analyze"):
                await _host.AnalyzeAsync().ConfigureAwait(false);
                return (200, ok);
            case ("POST", "/field"):
            {
                var json = Parse(body);
                await _host.SetFieldAsync(Text(json, "key"), Text(json, "value")).ConfigureAwait(false);
                return (200, ok);
            }
            case ("POST", "/checkbox"):
            {
                var json = Parse(body);
                await _host.SetCheckboxAsync(Text(json, "key"), Flag(json, "checked")).ConfigureAwait(false);
                return (200, ok);
            }
            case ("POST", "/tab"):
                await _host.SwitchTabAsync(Text(Parse(body), "tab")).ConfigureAwait(false);
                return (200, ok);
            case ("POST", "/docky"):
                await _host.DockyAsync(Text(Parse(body), "action")).ConfigureAwait(false);
                return (200, ok);
            case ("POST", "/wait"):
            {
                // timeoutMs is optional. A non-number, or a number that does not fit an int, makes
                // GetInt32 throw, which HandleAsync answers with 400.
                var timeout = Parse(body).TryGetProperty("timeoutMs", out var ms) ? ms.GetInt32() : 30000;
                // The token cancels the host's wait after the timeout. The source is disposed when
                // the case returns.
                using var cts = new CancellationTokenSource(timeout);
                await _host.WaitForStableAsync(cts.Token).ConfigureAwait(false);
                return (200, ok);
            }
            case ("POST", "/reset"):
                await _host.ResetAsync().ConfigureAwait(false);
                return (200, ok);
            case ("POST", "/replay"):
                // The answer carries the number of replayed actions, e.g. {"replayed":5}.
                return (200, new { replayed = await ReplayAsync(Text(Parse(body), "recording")).ConfigureAwait(false) });
            default:
                return (404, new { error = $"Unbekannter Pfad: {method} {path}" });
        }
    }

    /// <summary>
    /// Replays a recording's ui.jsonl: every entry whose type is one of <see cref="RecordEventTypes"/>
    /// calls the host action its type names with the entry's value (the payload JSON), waiting for a
    /// stable client after each. Other entries, whose value is plain text, and a checkbox entry back to
    /// unset are passed over. Returns the number of actions replayed.
    /// </summary>
    private async Task<int> ReplayAsync(string recordingDirectory)
    {
        var uiPath = Path.Combine(recordingDirectory, "ui.jsonl");
        // A missing ui.jsonl is an input error and answers 400, not 500.
        if (!File.Exists(uiPath)) throw new BadRequestException($"Keine Aufnahme unter '{recordingDirectory}' (ui.jsonl fehlt).");

        var replayed = 0;
        // The whole file is read before the first step, so lines appended during the replay are
        // not seen.
        foreach (var line in await File.ReadAllLinesAsync(uiPath).ConfigureAwait(false))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Each non-blank line has to be one JSON document. A malformed line throws
            // JsonException, giving a 400, after the earlier steps have already run.
            using var entry = JsonDocument.Parse(line);
            var type = entry.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
            // Other entries (key-down, text-input, app-action, ...) hold plain text in their value slot.
            if (type is not (RecordEventTypes.PdfSelected or RecordEventTypes.Analyze or RecordEventTypes.FieldSet
                or RecordEventTypes.Checkbox or RecordEventTypes.TabSwitch or RecordEventTypes.Docky)) continue;
            // The value slot holds the payload as a JSON string, so it is parsed a second time.
            // When it is missing or not a string, payload stays default, and Text then throws for
            // every action that needs fields.
            var payload = entry.RootElement.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String
                ? Parse(v.GetString()!)
                : default;
            // A checkbox recorded back to unset (checked: null) has no state to set.
            if (type == RecordEventTypes.Checkbox && payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("checked", out var c) && c.ValueKind == JsonValueKind.Null) continue;
            // Maps each recorded type to the same host call its HTTP route uses, with the
            // payload's fields in place of a request body.
            Task? action = type switch
            {
                RecordEventTypes.PdfSelected => _host.OpenAsync(Text(payload, "path")),
                RecordEventTypes.Analyze => _host.AnalyzeAsync(),
                RecordEventTypes.FieldSet => _host.SetFieldAsync(Text(payload, "key"), Text(payload, "value")),
                RecordEventTypes.Checkbox => _host.SetCheckboxAsync(Text(payload, "key"), Flag(payload, "checked")),
                RecordEventTypes.TabSwitch => _host.SwitchTabAsync(Text(payload, "tab")),
                RecordEventTypes.Docky => _host.DockyAsync(Text(payload, "action")),
                _ => null,
            };
            if (action is null) continue;
            // The action and the wait for a stable client both finish before the next line, so
            // steps never overlap.
            await action.ConfigureAwait(false);
            using var cts = new CancellationTokenSource(ReplayStepTimeout);
            await _host.WaitForStableAsync(cts.Token).ConfigureAwait(false);
            // Counted only after the wait, so the result is the number of steps that ran to
            // completion.
            replayed++;
        }
        return replayed;
    }

    private static JsonElement Parse(string body) =>
        JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body).RootElement.Clone();

    /// <summary>
    /// Any other shape, including a non-object root or a JSON null, throws BadRequestException.
    /// </summary>
    private static string Text(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new BadRequestException($"Feld '{name}' (Text) fehlt.");

    private static bool Flag(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new BadRequestException($"Feld '{name}' (true/false) fehlt.");

    /// <summary>
    /// Marks input errors, which HandleAsync's exception filter answers with 400.
    /// </summary>
    private sealed class BadRequestException(string message) : Exception(message);

    public void Dispose()
    {
        var listener = _listener;
        // Clearing the field first makes a second Dispose do nothing.
        _listener = null;
        if (listener is null) return;
        try { listener.Close(); }
        catch (Exception ex) { DiagnosticLog.Warn($"Test-Hook: Beenden fehlgeschlagen: {ex.Message}"); }
    }
}
