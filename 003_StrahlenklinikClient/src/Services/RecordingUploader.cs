using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using StrahlenklinikClient.Services.Recording;

namespace StrahlenklinikClient.Services;

/// <summary>
/// Uploads a debug bundle to the backend: its folder as one zip, posted to
/// <c>api/debug/recordings</c> with the bundle's headers.
/// </summary>
public sealed class RecordingUploader
{
    private const string UploadPath = "api/debug/recordings";
    private readonly HttpClient _http;
    private readonly Action<string> _log;

    public RecordingUploader(HttpClient http, Action<string> log)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Skipped when the bundle's folder does not exist; Failed, with a log line, when the client has
    /// no base address or the upload does not succeed; Uploaded otherwise.
    /// </summary>
    public async Task<RecordingUploadStatus> UploadAsync(DebugBundleResult bundle)
    {
        if (bundle is null || !Directory.Exists(bundle.StagingDir)) return RecordingUploadStatus.Skipped;
        if (_http.BaseAddress is null)
        {
            _log("Aufnahme-Upload: keine Serveradresse konfiguriert.");
            return RecordingUploadStatus.Failed;
        }

        var zipPath = Path.Combine(Path.GetTempPath(), $"{Path.GetFileName(bundle.StagingDir.TrimEnd(Path.DirectorySeparatorChar))}-{Guid.NewGuid():N}.zip");
        try
        {
            ZipFile.CreateFromDirectory(bundle.StagingDir, zipPath);
            await using var zip = File.OpenRead(zipPath);
            using var request = new HttpRequestMessage(HttpMethod.Post, UploadPath) { Content = new StreamContent(zip) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            foreach (var (name, value) in bundle.Headers) request.Headers.TryAddWithoutValidation(name, value);

            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log($"Aufnahme-Upload abgelehnt: {(int)response.StatusCode} {response.ReasonPhrase}");
                return RecordingUploadStatus.Failed;
            }
            return RecordingUploadStatus.Uploaded;
        }
        catch (Exception ex)
        {
            _log($"Aufnahme-Upload fehlgeschlagen: {ex.Message}");
            return RecordingUploadStatus.Failed;
        }
        finally
        {
            try { File.Delete(zipPath); } catch (IOException) { }
        }
    }
}
