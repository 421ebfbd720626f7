/*
 * Assembles a reproduction folder for a recorded session next to the recording folder, and returns
 * its path plus a set of summary headers. Build copies the recording tree and writes a snapshot of
 * the diagnostic log and the app metadata. When a DebugContext is given, it also adds the analysed
 * PDF, the raw field JSON, the FHIR JSON and the generated document, hashing copied files with
 * SHA-256. Each file added goes into one artifacts list, which feeds the debug manifest written
 * last and the artifact-count header. Copy failures of the optional files are logged and skipped,
 * while failures elsewhere propagate to the caller.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using GarneLia;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// Zusatzkomponenten fuer das Debug-Paket, die nicht Teil des abspielbaren Aufzeichnungspakets sind.
/// </summary>
/// <param name="AnalyzedPdfPath">Das PDF, auf dem die Analyse gelaufen ist.</param>
/// <param name="PaceFieldsJson">Roh-Ausgabe der PACE-Feldextraktion.</param>
/// <param name="FhirJson">Das an den Server gesendete FHIR-Bundle.</param>
/// <param name="GeneratedWordPath">Optionales erzeugtes Word-Dokument.</param>
public sealed record DebugContext(
    string? AnalyzedPdfPath,
    string? PaceFieldsJson,
    string? FhirJson,
    string? GeneratedWordPath);

/// <summary>
/// Ergebnis des Bundlings: das zusammengestellte Verzeichnis plus die Header, mit denen der
/// Server es einordnet, ohne es zu oeffnen.
/// </summary>
public sealed record DebugBundleResult(string StagingDir, IReadOnlyDictionary<string, string> Headers);

/// <summary>
/// Baut ein Fehler-Reproduktionspaket: die Aufzeichnung, das Diagnose-Log, App-Metadaten
/// und - falls vorhanden - das analysierte PDF, die PACE-Roh-Ausgabe, das FHIR-Bundle
/// und das erzeugte Dokument samt Hashes.
/// </summary>
public sealed class DebugBundleBuilder
{
    private readonly string _informationalVersion;
    private readonly string _channel;

    /// <summary>
    /// A null version becomes an empty string and a blank channel falls back to "staging", so the
    /// version and channel values written later are never null.
    /// </summary>
    public DebugBundleBuilder(string informationalVersion, string channel = "staging")
    {
        _informationalVersion = informationalVersion ?? string.Empty;
        _channel = string.IsNullOrWhiteSpace(channel) ? "staging" : channel;
    }

    /// <summary>
    /// Baut das Debug-Verzeichnis neben dem Aufzeichnungs-Ordner; nur ohne
    /// Elternverzeichnis wird auf %TEMP% ausgewichen.
    /// </summary>
    public DebugBundleResult Build(RecordingResult recording, DebugContext? context)
    {
        if (recording == null) throw new ArgumentNullException(nameof(recording));

        var manifest = recording.Manifest;
        // The bundle is named after the manifest's recording ID. When that is blank, the recording
        // folder's own name is used, so a folder "rec-17" gives a staging folder "rec-17-debug".
        var bundleId = !string.IsNullOrWhiteSpace(manifest.RecordingId)
            ? manifest.RecordingId
            : new DirectoryInfo(recording.Directory).Name;
        // The staging folder sits beside the recording folder. Only when the recording folder has
        // no parent, such as a filesystem root, does it go under the temp path.
        var stagingDir = Path.Combine(
            Directory.GetParent(recording.Directory)?.FullName ?? Path.GetTempPath(),
            $"{bundleId}-debug");
        // An earlier bundle with the same name is removed first, so files from a previous run
        // cannot end up in this one.
        if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true);
        Directory.CreateDirectory(stagingDir);

        var artifacts = new List<string>();

        // 1) Die eigentliche Aufzeichnung.
        CopyDirectory(recording.Directory, Path.Combine(stagingDir, "recording"));
        // Only the manifest path is listed for the whole copied tree, so the recording counts as
        // one artifact however many files it holds.
        artifacts.Add("recording/manifest.json");

        // 2) Der Inhalt des Diagnose-Ringspeichers als Sitzungs-Log.
        var logDir = Path.Combine(stagingDir, "logs");
        Directory.CreateDirectory(logDir);
        // Flush returns the buffer contents without clearing it. Warnings logged later in this
        // method, such as those from TryCopyWithHash, come after this snapshot and do not appear
        // in session.log.
        File.WriteAllText(Path.Combine(logDir, "session.log"), DiagnosticLog.Flush());
        artifacts.Add("logs/session.log");

        // 3) App- und Systemmetadaten.
        var appMetadata = new
        {
            app = "RABEA",
            version = _informationalVersion,
            channel = _channel,
            os = Environment.OSVersion.VersionString,
            arch = RuntimeInformation.OSArchitecture.ToString(),
            machine = manifest.User.Machine,
            windowWidth = manifest.Client.WindowWidth,
            windowHeight = manifest.Client.WindowHeight,
            startedAtUtc = manifest.StartedAtUtc,
            endedAtUtc = manifest.StoppedAtUtc
        };
        File.WriteAllText(Path.Combine(stagingDir, "app-metadata.json"), JsonSerializer.Serialize(appMetadata, JsonOpts));
        artifacts.Add("app-metadata.json");

        // 4) Analyse-Kette + Provenienz.
        if (context is not null)
        {
            var analysisDir = Path.Combine(stagingDir, "analysis");
            Directory.CreateDirectory(analysisDir);

            // pdfName is set only when the copy and the hash both succeeded, so a missing or
            // unreadable PDF leaves no artifact entry and no provenance file.
            string? pdfHash = TryCopyWithHash(context.AnalyzedPdfPath, analysisDir, out var pdfName);
            if (pdfName is not null) artifacts.Add($"analysis/{pdfName}");

            // The JSON strings are written as given, without parsing. Null or blank strings
            // produce no file.
            if (!string.IsNullOrWhiteSpace(context.PaceFieldsJson))
            {
                File.WriteAllText(Path.Combine(analysisDir, "pace-fields.json"), context.PaceFieldsJson);
                artifacts.Add("analysis/pace-fields.json");
            }

            if (!string.IsNullOrWhiteSpace(context.FhirJson))
            {
                File.WriteAllText(Path.Combine(analysisDir, "fhir-bundle.json"), context.FhirJson);
                artifacts.Add("analysis/fhir-bundle.json");
            }

            var wordHash = TryCopyWithHash(context.GeneratedWordPath, analysisDir, out var wordName);
            if (wordHash is not null && wordName is not null) artifacts.Add($"analysis/{wordName}");

            // Hash ueber die kopierten Bytes - nicht ueber den Pfad, aus dem sie kommen.
            if (pdfHash is not null && pdfName is not null)
            {
                // Links the copied PDF's name and hash to the path it was read from. It is written
                // only when the PDF copy succeeded.
                var provenanceDoc = new
                {
                    pdfName,
                    pdfSha256 = pdfHash,
                    paceAnalyzePdfRequestFile = context.AnalyzedPdfPath
                };
                File.WriteAllText(Path.Combine(analysisDir, "provenance.json"), JsonSerializer.Serialize(provenanceDoc, JsonOpts));
                artifacts.Add("analysis/provenance.json");
            }
        }

        // 5) Eigenes Paket-Manifest; die Header fassen es fuer den Server zusammen.
        var capturedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // LastError outlives eviction from the ring buffer, so it can report an error older than
        // anything left in session.log. Null means no error has been recorded since startup.
        var lastError = DiagnosticLog.LastError;
        // The int casts drop any fractional part of the window size; a width of 1280.5 and a
        // height of 720 give "1280x720".
        var debugManifest = new
        {
            bundleId,
            version = _informationalVersion,
            capturedAtUtc,
            os = Environment.OSVersion.VersionString,
            arch = RuntimeInformation.OSArchitecture.ToString(),
            channel = _channel,
            window = $"{(int)manifest.Client.WindowWidth}x{(int)manifest.Client.WindowHeight}",
            stats = new
            {
                durationMs = manifest.DurationMs,
                hasVoice = manifest.Tracks.Voice.File is not null,
                frames = manifest.Tracks.Frames.EntryCount,
                masked = manifest.Privacy.MaskedEntries,
                maskedImages = manifest.Privacy.MaskedImageRegions
            },
            artifacts,
            lastError
        };
        // Written after all other files so its artifacts list is complete. The manifest file
        // itself is not counted among the artifacts.
        File.WriteAllText(Path.Combine(stagingDir, "debug-manifest.json"), JsonSerializer.Serialize(debugManifest, JsonOpts));

        // Booleans are written as lowercase "true" or "false". x-debug-artifacts is the list
        // count, so recording, log and metadata alone give "3".
        var headers = new Dictionary<string, string>
        {
            ["x-client-version"] = _informationalVersion,
            ["x-started-at"] = manifest.StartedAtUtc,
            ["x-capture-utc"] = capturedAtUtc,
            ["x-has-voice"] = (manifest.Tracks.Voice.File is not null).ToString().ToLowerInvariant(),
            ["x-debug-bundle"] = "true",
            ["x-debug-artifacts"] = artifacts.Count.ToString(CultureInfo.InvariantCulture),
            ["x-debug-has-error"] = (lastError is not null).ToString().ToLowerInvariant()
        };

        return new DebugBundleResult(stagingDir, headers);
    }

    /// <summary>
    /// Copies one optional file into destDir under its original name and returns the lowercase hex
    /// SHA-256 of the copied file, not of the source. A blank path or a missing source returns null
    /// without logging. Any copy or read error is logged as a warning and also returns null.
    /// copiedName is set only on success.
    /// </summary>
    private static string? TryCopyWithHash(string? sourcePath, string destDir, out string? copiedName)
    {
        copiedName = null;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;

        try
        {
            var name = Path.GetFileName(sourcePath);
            var destPath = Path.Combine(destDir, name);
            File.Copy(sourcePath, destPath, overwrite: true);
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(destPath);
            var hex = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            copiedName = name;
            return hex;
        }
        catch (Exception ex)
        {
            // Ein nicht beschaffbares Artefakt soll das Paket nicht scheitern lassen;
            // es fehlt dann in "artifacts".
            DiagnosticLog.Warn($"DebugBundle: could not copy {sourcePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Mirrors every file under sourceDir and its subfolders, keeping relative paths. Empty
    /// subfolders are not recreated, since only files are enumerated. Exceptions propagate and
    /// abort Build.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var dest = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>
    /// Indented output shared by all three JSON files written in Build.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
