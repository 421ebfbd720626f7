using System;

namespace GarneLia;

/// <summary>
/// Single ambient recording slot shared by all screens: production call sites
/// (button clicks, document upload) feed the recording that the dashboard
/// switch controls, without threading a recorder through every method.
/// </summary>
public sealed class RecordingHub
{
    /// <summary>Process-wide instance.</summary>
    public static RecordingHub Instance { get; } = new RecordingHub();

    private readonly object _lock = new object();
    private SessionRecorder? _current;

    /// <summary>The active recording, or <see langword="null"/> when off.</summary>
    public SessionRecorder? Current
    {
        get { lock (_lock) { return _current; } }
    }

    /// <summary>Whether a recording is active.</summary>
    public bool IsRecording => Current?.IsRecording == true;

    /// <summary>Fired after start/stop (may fire on a worker thread).</summary>
    public event EventHandler? StateChanged;

    /// <summary>Starts the session recording and returns it.</summary>
    public SessionRecorder Start(RecordingOptions options, Audio.IVoiceCaptureSource? voiceSource = null)
    {
        SessionRecorder recorder;
        lock (_lock)
        {
            // Only a running recorder blocks a new start. A stopped recorder left in the slot is
            // simply replaced.
            if (_current is { IsRecording: true })
                throw new InvalidOperationException("Es läuft bereits eine Aufnahme.");
            recorder = SessionRecorder.Start(options, voiceSource);
            _current = recorder;
        }

        // Raised outside the lock, so a handler that reads Current or calls Stop does not block on
        // it. The recorder started here is returned even if such a handler has cleared the slot.
        StateChanged?.Invoke(this, EventArgs.Empty);
        return recorder;
    }

    /// <summary>Stops the active recording (no-op when off).</summary>
    public RecordingResult? Stop()
    {
        SessionRecorder? recorder;
        lock (_lock)
        {
            recorder = _current;
            // The slot is cleared under the lock before stopping. A concurrent second Stop then
            // gets null, and only one caller finalises the recorder.
            _current = null;
        }

        if (recorder == null) return null;
        // Finalising writes files and can take a while, so it runs outside the lock and does not
        // hold up readers of Current.
        var result = recorder.Stop();
        StateChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }
}
