using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using GarneLia.Audio;
using GarneLia.Tracks;
using GarneLia.Viewer;

namespace GarneLia;

/// <summary>
/// Orchestrator of one session recording. All public methods are
/// no-throw: UI/API/audio/IO failures are logged via the Log sink
/// and the user keeps working.
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    private readonly RecordingOptions _options;
    private readonly Action<string>? _log;
    private readonly RecordingClock _clock = new RecordingClock();

    private UiEventTrack? _ui;
    private ApiCallTrack? _api;
    private AssetStore? _assets;
    private FrameTrack? _frames;
    private int _maskedRegionsTotal;
    private WaveVoiceTrack? _voice;
    private IVoiceCaptureSource? _voiceSource;
    private long _firstVoiceBufferAtMs;
    private bool _voiceStarted;
    /// <summary>
    /// Once set, this stays true. IsRecording is then false and every Record* call returns early.
    /// </summary>
    private bool _stopped;

    /// <summary>The recording directory (empty until started).</summary>
    public string Directory { get; private set; } = string.Empty;

    /// <summary>The recording id (empty until started).</summary>
    public string RecordingId { get; private set; } = string.Empty;

    private SessionRecorder(RecordingOptions options)
    {
        _options = options;
        _log = options.Log;
    }

    /// <summary>Whether the recording is running.</summary>
    public bool IsRecording => _clock.IsRunning && !_stopped;

    /// <summary>Milliseconds elapsed on the recording timeline.</summary>
    public long ElapsedMs => _clock.ElapsedMs;

    /// <summary>Whether any voice buffer was captured (sticky until stop).</summary>
    public bool HasVoiceData => (_voice?.DataBytes ?? 0) > 0;

    /// <summary>
    /// Starts a recording: creates the directory, opens the tracks and starts
    /// the file-backed voice recording. A nonexistent/dead microphone does
    /// not prevent the UI, API and asset tracks from running.
    /// </summary>
    /// <param name="options">Recording options.</param>
    /// <param name="voiceSource">
    /// Optional voice source (see <see cref="IVoiceCaptureSource"/>); when
    /// omitted no voice WAV is written. A source that fails to start is
    /// disposed here so it releases the microphone instead of leaking behind
    /// a null fallback.
    /// </param>
    public static SessionRecorder Start(RecordingOptions options, IVoiceCaptureSource? voiceSource = null)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        var recorder = new SessionRecorder(options);
        // Failures while creating the directory or opening the track files propagate to the caller,
        // after the track files already opened are closed again.
        try { recorder.Initialise(voiceSource); }
        catch
        {
            recorder._ui?.Dispose();
            recorder._api?.Dispose();
            recorder._assets?.Dispose();
            recorder._frames?.Dispose();
            throw;
        }
        return recorder;
    }

    /// <summary>
    /// Root directory under which recordings are stored:
    /// %LOCALAPPDATA%\RENNOTIX\Aufnahmen (not synced across machines).
    /// </summary>
    public static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENNOTIX", "Aufnahmen");

    private void Initialise(IVoiceCaptureSource? voiceSource)
    {
        var root = string.IsNullOrWhiteSpace(_options.RootDirectory)
            ? DefaultRootDirectory
            : _options.RootDirectory!;

        var now = DateTimeOffset.Now;
        // Local time to the second plus four hex characters of a new GUID. Two recordings started
        // in the same second still get distinct folders.
        RecordingId = $"rec-{now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 4)}";
        Directory = Path.Combine(root, RecordingId);
        System.IO.Directory.CreateDirectory(Directory);

        // These file names must match the TrackSet defaults, because the viewer finds each track
        // through the manifest entry.
        _ui = new UiEventTrack(Path.Combine(Directory, "ui.jsonl"), _options.MouseMoveHz);
        _api = new ApiCallTrack(Path.Combine(Directory, "api.jsonl"));
        _assets = new AssetStore(Directory, Path.Combine(Directory, "assets.jsonl"), _options.CopyAssetContents);
        if (_options.CaptureFrames)
            _frames = new FrameTrack(Directory, Path.Combine(Directory, "frames.jsonl"), "jpg");

        _clock.Start();

        // Written at timestamp 0, so the viewer knows the window size before any other event.
        SafeUi(() => _ui!.Write(0, "window-bounds", null, null, null,
            null, null, null, null, null, false, _options.WindowWidth, _options.WindowHeight));

        // Voice starts after the clock, so the first-buffer offset is measured on the running
        // timeline.
        if (voiceSource != null)
            TryStartVoice(voiceSource);
    }

    private void TryStartVoice(IVoiceCaptureSource source)
    {
        try
        {
            // 16 bits per sample, matching the "wav-pcm16" format reported in the manifest.
            _voice = new WaveVoiceTrack(
                Path.Combine(Directory, "voice.wav"),
                source.SampleRate,
                source.Channels,
                16);
            // Handlers are attached before Start so the first buffer the source delivers is not
            // missed.
            source.BufferCaptured += OnVoiceBuffer;
            source.Failed += OnVoiceFailed;
            source.Start();
            // Assigned only after Start returns, so StopVoice stops and disposes only a source
            // that started.
            _voiceSource = source;
        }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: Sprachspur konnte nicht gestartet werden: " + ex.Message);
            // The path is kept before Dispose so the half-written file can be deleted. With _voice
            // null, the manifest then reports no voice.
            var partialPath = _voice?.Path;
            _voice?.Dispose();
            _voice = null;
            if (partialPath != null)
            {
                try { File.Delete(partialPath); }
                catch (Exception deleteEx) { _log?.Invoke("Aufnahme: leere Sprachdatei konnte nicht entfernt werden: " + deleteEx.Message); }
            }
            _voiceSource = null;
            try { source.Dispose(); }
            catch (Exception stopEx) { _log?.Invoke("Aufnahme: Mikrofon-Freigabe fehlgeschlagen: " + stopEx.Message); }
        }
    }

    private void OnVoiceBuffer(object? sender, VoiceBuffer buffer)
    {
        try
        {
            // Only the first buffer sets the offset; later buffers just append.
            if (!_voiceStarted)
            {
                _voiceStarted = true;
                _firstVoiceBufferAtMs = _clock.ElapsedMs;
            }
            _voice?.Write(buffer.Data, buffer.Offset, buffer.Count);
        }
        catch (Exception ex)
        {
            // Logged instead of thrown back into the capture source that raised the event.
            _log?.Invoke("Aufnahme: Audio-Schreibfehler: " + ex.Message);
        }
    }

    private void OnVoiceFailed(object? sender, string message)
    {
        _log?.Invoke("Aufnahme: Mikrofon meldet Fehler: " + message);
    }

    // ---- track writers -----------------------------------------------------

    /// <summary>Records a mouse move; returns whether the sample was kept.</summary>
    public bool RecordMouseMove(double x, double y, string? target = null, string? targetType = null)
    {
        if (!IsRecording) return false;
        var kept = false;
        // The flag leaves SafeUi through the closure. If the write throws, it stays false.
        SafeUi(() => kept = _ui!.WriteMouseMove(_clock.ElapsedMs, x, y, target, targetType));
        return kept;
    }

    /// <summary>Records a UI event (marker, button press, dialog close, ...).</summary>
    public void RecordUi(string type, string? target = null, string? targetType = null,
        string? targetText = null, double? x = null, double? y = null, string? button = null,
        string? key = null, string? value = null, bool forceMask = false,
        double? width = null, double? height = null)
    {
        if (!IsRecording) return;
        SafeUi(() => _ui!.Write(_clock.ElapsedMs, type, target, targetType, targetText,
            x, y, button, key, value, forceMask, width, height));
    }

    /// <summary>Records a high-value app action (e.g. "chat-send").</summary>
    public void RecordAppAction(string action, string? description = null)
    {
        // The action is stored as the target and the description as the target text.
        RecordUi("app-action", action, null, description);
    }

    /// <summary>Copies a referenced PDF into the recording's assets.</summary>
    public AssetEntry? RecordPdf(string path, string kind = "pdf-loaded")
    {
        if (!IsRecording) return null;
        try
        {
            return _assets!.AddFile(_clock.ElapsedMs, kind, path, "application/pdf");
        }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: PDF '" + path + "' konnte nicht erfasst werden: " + ex.Message);
            return null;
        }
    }

    /// <summary>Stores a generated PDF or inline byte artifact in the recording.</summary>
    public AssetEntry? RecordAsset(string kind, string name, byte[] content, string? contentType = null)
    {
        if (!IsRecording) return null;
        try
        {
            return _assets!.Add(_clock.ElapsedMs, kind, name, content, contentType, null);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: Artefakt '" + name + "' konnte nicht erfasst werden: " + ex.Message);
            return null;
        }
    }

    /// <summary>Writes one API call entry; failures are logged, never thrown.</summary>
    public void RecordApiCall(ApiCallEntry entry)
    {
        if (!IsRecording) return;
        try
        {
            _api!.Write(entry);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: API-Eintrag fehlgeschlagen: " + ex.Message);
        }
    }

    // ---- frame track -------------------------------------------------------

    /// <summary>Bodies up to this many bytes are kept inline; larger ones as assets.</summary>
    public int MaxInlineBodyBytes => _options.MaxInlineBodyBytes;

    /// <summary>JPEG quality used for stored frames (1..100).</summary>
    public int FrameJpegQuality => _options.FrameJpegQuality;

    /// <summary>Whether the sampled frame track is active.</summary>
    public bool CapturesFrames => _frames != null;

    /// <summary>
    /// Whether a sample of the named window should be rendered+encoded at
    /// all (rate + pixel-hash check). Cheap; the frame-timer tick calls it
    /// before spending time on a snapshot.
    /// </summary>
    public bool ShouldStoreFrame(string window, string pixelHash)
    {
        if (!IsRecording || _frames == null) return false;
        try { return _frames.ShouldStore(window, pixelHash, _clock.ElapsedMs); }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: Bildprüfung fehlgeschlagen: " + ex.Message);
            return false;
        }
    }

    /// <summary>Appends one frame entry; the caller encoded and masked the picture.</summary>
    public FrameEntry? RecordFrame(string window, string? windowTitle, byte[] encodedImage,
        string pixelHash, int width, int height, int maskedRegions, string? incomplete = null)
    {
        if (!IsRecording || _frames == null) return null;
        try
        {
            // Added before Write, so the regions are counted even when storing the frame then
            // fails.
            _maskedRegionsTotal += maskedRegions;
            return _frames.Write(_clock.ElapsedMs, window, windowTitle, encodedImage,
                pixelHash, width, height, maskedRegions, incomplete);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: Bild für '" + window + "' konnte nicht gespeichert werden: " + ex.Message);
            return null;
        }
    }

    // ---- finalisation ------------------------------------------------------

    /// <summary>
    /// Stops tracks, finalises the WAV, writes manifest.json + viewer.html and
    /// returns the result. Calling Stop twice is a no-op.
    /// </summary>
    public RecordingResult Stop()
    {
        // A repeat call rebuilds the result from disk. If manifest.json is missing or unreadable,
        // it returns a default manifest rather than throwing.
        if (_stopped)
        {
            var existing = Path.Combine(Directory, "manifest.json");
            return new RecordingResult(Directory, existing, Path.Combine(Directory, "viewer.html"),
                ReadManifest(existing));
        }

        // Set first so Record* calls that arrive during finalisation are rejected.
        _stopped = true;
        var stoppedAt = DateTimeOffset.UtcNow;
        // Read before the clock stops. The same value feeds DurationMs and the voice alignment.
        var duration = _clock.ElapsedMs;
        _clock.Stop();

        // Voice is stopped and the WAV writer disposed before the manifest is built, so DataBytes
        // and DurationMs are final.
        StopVoice();

        // Entry counts are read from the track writers before they are disposed.
        var manifest = BuildManifest(stoppedAt, duration);

        // Track writers are closed before ViewerBuilder reads their JSONL files back from disk.
        _ui?.Dispose();
        _api?.Dispose();
        _assets?.Dispose();
        _frames?.Dispose();

        var manifestPath = Path.Combine(Directory, "manifest.json");
        // Not wrapped in try: a failure here propagates out of Stop, unlike the viewer step below.
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest,
            new JsonSerializerOptions { WriteIndented = true }));

        var viewerPath = Path.Combine(Directory, "viewer.html");
        try
        {
            // Failure is only logged; the returned viewerPath may then point to a file that was
            // not written.
            ViewerBuilder.Write(Directory, manifest, viewerPath);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Aufnahme: Betrachter konnte nicht erzeugt werden: " + ex.Message);
        }

        return new RecordingResult(Directory, manifestPath, viewerPath, manifest);
    }

    private void StopVoice()
    {
        // Voice is best-effort like the other tracks: a stop failure is logged
        // and recording continues. The source is disposed so the capture
        // device is released; the WAV writer is disposed afterwards.
        try { _voiceSource?.Stop(); }
        catch (Exception ex) { _log?.Invoke("Aufnahme: Mikrofon-Stopp fehlgeschlagen: " + ex.Message); }

        // Detached so buffers arriving late no longer reach the WAV writer that is disposed below.
        if (_voiceSource != null)
        {
            _voiceSource.BufferCaptured -= OnVoiceBuffer;
            _voiceSource.Failed -= OnVoiceFailed;
            try { _voiceSource.Dispose(); }
            catch (Exception ex) { _log?.Invoke("Aufnahme: Mikrofon-Freigabe fehlgeschlagen: " + ex.Message); }
            _voiceSource = null;
        }

        // Disposed last, after the source has stopped and been detached.
        _voice?.Dispose();
    }

    private RecordingManifest BuildManifest(DateTimeOffset stoppedAt, long durationMs)
    {
        var manifest = new RecordingManifest
        {
            RecordingId = RecordingId,
            StartedAtUtc = _clock.StartedAtUtc.ToString("o"),
            StoppedAtUtc = stoppedAt.ToString("o"),
            DurationMs = durationMs,
            Client = new ClientInfo
            {
                Version = _options.ClientVersion,
                Os = RuntimeInformation.OSDescription.Trim(),
                WindowWidth = _options.WindowWidth,
                WindowHeight = _options.WindowHeight,
            },
            User = new UserInfo
            {
                Name = _options.UserName ?? Environment.UserName,
                Machine = _options.MachineName ?? Environment.MachineName,
            },
        };

        manifest.Tracks.Ui.EntryCount = _ui?.EntryCount ?? 0;
        manifest.Tracks.Api.EntryCount = _api?.EntryCount ?? 0;
        manifest.Tracks.Assets.EntryCount = _assets?.EntryCount ?? 0;
        // MaskedEntries counts masked UI entries only.
        manifest.Privacy.MaskedEntries = _ui?.MaskedCount ?? 0;

        // The frames block is replaced as a whole, so File, Dir and Format keep their defaults.
        manifest.Tracks.Frames = new FrameTrackInfo
        {
            TargetFps = _options.FrameFps,
            EntryCount = _frames?.EntryCount ?? 0,
            SkippedUnchanged = _frames?.SkippedUnchanged ?? 0,
            BytesTotal = _frames?.BytesTotal ?? 0,
            MaskedRegionsTotal = _maskedRegionsTotal,
        };
        manifest.Privacy.MaskedImageRegions = _maskedRegionsTotal;

        // A source that started but never delivered a buffer yields File = null, the same as
        // having no microphone.
        if (_voice != null && _voice.DataBytes > 0)
        {
            // For example, durationMs 60000 with 57500 ms of audio gives StartOffsetMs 2500. Audio
            // longer than the recording is clamped to 0.
            var voiceMs = _voice.DurationMs;
            manifest.Tracks.Voice = new VoiceTrack
            {
                File = "voice.wav",
                SampleRate = _voice.SampleRate,
                Channels = _voice.Channels,
                DurationMs = voiceMs,
                // Align voice to the recording end (audio is captured until stop).
                StartOffsetMs = Math.Max(0, durationMs - voiceMs),
                FirstBufferAtMs = _firstVoiceBufferAtMs,
            };
        }
        else
        {
            manifest.Tracks.Voice = new VoiceTrack { File = null };
        }

        return manifest;
    }

    private static RecordingManifest ReadManifest(string path)
    {
        try
        {
            // Default options match names case-sensitively. The JsonPropertyName attributes keep
            // reading consistent with what Stop wrote.
            return JsonSerializer.Deserialize<RecordingManifest>(File.ReadAllText(path)) ?? new RecordingManifest();
        }
        catch (Exception)
        {
            return new RecordingManifest();
        }
    }

    private void SafeUi(Action action)
    {
        try { action(); }
        catch (Exception ex) { _log?.Invoke("Aufnahme: UI-Eintrag fehlgeschlagen: " + ex.Message); }
    }

    /// <summary>Stops the recording if still active (safe to call more than once).</summary>
    public void Dispose()
    {
        if (!_stopped) Stop();
    }
}
