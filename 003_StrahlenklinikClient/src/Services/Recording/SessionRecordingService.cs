/*
 * Switches session recording on and off from one toggle. Start opens a session in the shared
 * RecordingHub, starts a frame capture and subscribes to the window's interactions.
 * StopAndUploadAsync undoes these steps, then builds a debug bundle and passes it to the uploader.
 * _frames holds the running capture between the two calls and is null while no capture runs. Both
 * paths catch every exception, log it and show a message, so Toggle's caller never sees one.
 */
using System.Text.Json;
using GarneLia;

namespace StrahlenklinikClient.Services.Recording;

/// <summary>
/// The main window's recording switch: starts a session recording with frame capture and the
/// window's interactions, and on stop builds the debug bundle and uploads it. Errors are logged and
/// shown, never thrown into the click.
/// </summary>
public sealed class SessionRecordingService
{
    private readonly MainWindow _window;
    private readonly IMessageService _messages;
    /// <summary>
    /// Capture passed in by the constructor. When it is null, each Start creates its own capture,
    /// which the stop path disposes. A passed-in capture is stopped but not disposed, so the next
    /// recording can reuse it.
    /// </summary>
    private readonly WindowFrameCapture? _framePump;
    private readonly RecordingUploader _uploader;
    private readonly DebugBundleBuilder _bundleBuilder;
    private readonly Func<DebugContext?> _getDebugContext;
    private WindowFrameCapture? _frames;

    public SessionRecordingService(MainWindow window, IMessageService messageService, WindowFrameCapture? screenshotFramePump,
        RecordingUploader uploader, DebugBundleBuilder bundleBuilder, Func<DebugContext?> getDebugContext)
    {
        _window = window;
        _messages = messageService;
        _framePump = screenshotFramePump;
        _uploader = uploader;
        _bundleBuilder = bundleBuilder;
        _getDebugContext = getDebugContext;
    }

    /// <summary>Starts a recording when none runs, otherwise stops it and uploads its debug bundle.</summary>
    public void Toggle()
    {
        // The stop task is discarded because StopAndUploadAsync catches and reports its own
        // errors.
        if (RecordingHub.Instance.IsRecording)
            _ = StopAndUploadAsync();
        else
            Start();
    }

    /// <summary>Asks the frame capture for a frame now.</summary>
    public void CaptureFrameNow() => _frames?.CaptureNow();

    private void Start()
    {
        try
        {
            var options = new RecordingOptions
            {
                ClientVersion = UpdateService.CurrentVersion(),
                WindowWidth = _window.ActualWidth,
                WindowHeight = _window.ActualHeight,
                Log = DiagnosticLog.Info,
            };
            RecordingHub.Instance.Start(options);
            _frames = _framePump ?? new WindowFrameCapture(null, DiagnosticLog.Info);
            _frames.Start(options.FrameFps);
            // Subscribed only after the hub session and the capture have started, so interactions
            // arrive once the session exists.
            _window.InteractionOccurred += OnInteraction;
            DiagnosticLog.Info("Aufnahme gestartet");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("Aufnahme konnte nicht gestartet werden", ex);
            _messages.ShowError("Aufnahme", $"Die Aufnahme konnte nicht gestartet werden.\n\n{ex.Message}");
        }
    }

    private async Task StopAndUploadAsync()
    {
        DebugBundleResult? bundle = null;
        try
        {
            // Unsubscribing first keeps interactions from being recorded while the session is
            // being closed.
            _window.InteractionOccurred -= OnInteraction;
            _frames?.Stop();
            // Only a capture created by Start is disposed; the constructor's capture stays usable.
            if (!ReferenceEquals(_frames, _framePump)) _frames?.Dispose();
            _frames = null;
            var recording = RecordingHub.Instance.Stop();
            // A null result means no session was running, so there is nothing to bundle or upload.
            if (recording is null) return;
            DiagnosticLog.Info($"Aufnahme beendet: {recording.Directory}");

            // bundle is declared outside the try so the catch can point the user to the local
            // folder when a later step throws.
            bundle = _bundleBuilder.Build(recording, _getDebugContext());
            var status = await _uploader.UploadAsync(bundle);
            DiagnosticLog.Info($"Aufnahme-Upload: {status}");
            if (status == RecordingUploadStatus.Failed)
            {
                _messages.ShowError("Aufnahme",
                    $"Die Aufnahme konnte nicht hochgeladen werden. Sie liegt lokal unter:\n{bundle.StagingDir}");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("Aufnahme konnte nicht abgeschlossen werden", ex);
            _messages.ShowError("Aufnahme", $"Die Aufnahme konnte nicht abgeschlossen werden.\n\n{ex.Message}"
                + (bundle is null ? string.Empty : $"\n\nLokaler Ordner: {bundle.StagingDir}"));
        }
    }

    private void OnInteraction(object? sender, TestHookInteraction interaction)
    {
        try
        {
            // The payload dictionary is stored as JSON text in the entry's value, and the test
            // hook's replay parses it back from there. Current?. drops the interaction when no
            // session is open. A failure here is only warned about, so it cannot disturb the
            // window.
            RecordingHub.Instance.Current?.RecordUi(interaction.Type, value: JsonSerializer.Serialize(interaction.Payload));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warn($"Aufnahme: Interaktion '{interaction.Type}' nicht erfasst: {ex.Message}");
        }
    }
}
