using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using GarneLia.Tracks;

namespace GarneLia.Net;

/// <summary>
/// Records every HTTP call of the client while <see cref="RecordingHub.Instance"/> has a running
/// recording: one <see cref="ApiCallEntry"/> per call, with bodies up to the recorder's
/// <see cref="SessionRecorder.MaxInlineBodyBytes"/> inline and larger ones stored as assets. Without
/// a recording the call is only passed on. A failed call is recorded with its error and the
/// exception still reaches the caller; bodies are buffered, so the caller can still read them.
/// </summary>
public sealed class RecordingHttpHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var recorder = RecordingHub.Instance.Current;
        if (recorder is not { IsRecording: true })
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var entry = new ApiCallEntry
        {
            T = recorder.ElapsedMs,
            Method = request.Method.Method,
            Url = request.RequestUri?.ToString() ?? string.Empty,
        };
        var stopwatch = Stopwatch.StartNew();
        try
        {
            if (request.Content is { } requestContent)
            {
                // Buffered, so the same bytes are still sent (and re-sent by a retry handler).
                await requestContent.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
                var body = await requestContent.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                entry.RequestContentType = requestContent.Headers.ContentType?.ToString();
                (entry.RequestBody, entry.RequestBodyEncoding, entry.RequestBodyAsset) =
                    Capture(recorder, "api-request", body, requestContent.Headers.ContentType);
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            entry.Status = (int)response.StatusCode;
            var responseContent = response.Content;
            await responseContent.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            var responseBody = await responseContent.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            entry.ResponseContentType = responseContent.Headers.ContentType?.ToString();
            if (responseBody.Length > 0)
            {
                (entry.ResponseBody, entry.ResponseBodyEncoding, entry.ResponseBodyAsset) =
                    Capture(recorder, "api-response", responseBody, responseContent.Headers.ContentType);
            }
            return response;
        }
        catch (Exception ex)
        {
            entry.Error = ex.GetType().Name + ": " + ex.Message;
            throw;
        }
        finally
        {
            entry.DurationMs = stopwatch.ElapsedMilliseconds;
            recorder.RecordApiCall(entry);
        }
    }

    /// <summary>
    /// Returns the inline body (text, or base64 for binary content) or, above the inline limit, the
    /// asset file that holds it.
    /// </summary>
    private static (string? Body, string? Encoding, string? Asset) Capture(
        SessionRecorder recorder, string kind, byte[] body, MediaTypeHeaderValue? contentType)
    {
        if (body.Length > recorder.MaxInlineBodyBytes)
        {
            var asset = recorder.RecordAsset(kind, kind + ExtensionFor(contentType), body, contentType?.MediaType);
            return (null, null, asset?.File);
        }
        return IsText(contentType)
            ? (Encoding.UTF8.GetString(body), null, null)
            : (Convert.ToBase64String(body), "base64", null);
    }

    private static bool IsText(MediaTypeHeaderValue? contentType)
    {
        var mediaType = contentType?.MediaType ?? string.Empty;
        return mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || mediaType.Contains("json", StringComparison.OrdinalIgnoreCase)
            || mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase)
            || mediaType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
    }

    private static string ExtensionFor(MediaTypeHeaderValue? contentType) => contentType?.MediaType switch
    {
        "application/pdf" => ".pdf",
        "application/json" => ".json",
        { } type when type.StartsWith("text/", StringComparison.OrdinalIgnoreCase) => ".txt",
        _ => ".bin",
    };
}
