namespace GarneLia.Audio;

/// <summary>
/// A source of PCM voice samples (16 bits per sample). The caller hands one in to
/// <see cref="SessionRecorder.Start"/>; the recorder subscribes, starts it, and stops and disposes
/// it when the recording ends.
/// </summary>
public interface IVoiceCaptureSource : IDisposable
{
    /// <summary>Samples per second.</summary>
    int SampleRate { get; }

    /// <summary>Channel count (1 = mono).</summary>
    int Channels { get; }

    /// <summary>Raised for every captured block of PCM bytes.</summary>
    event EventHandler<VoiceBuffer> BufferCaptured;

    /// <summary>Raised when the device reports an error; the message is logged.</summary>
    event EventHandler<string> Failed;

    /// <summary>Starts delivering buffers.</summary>
    void Start();

    /// <summary>Stops delivering buffers.</summary>
    void Stop();
}

/// <summary>One block of captured PCM bytes: <see cref="Count"/> bytes of <see cref="Data"/> from <see cref="Offset"/>.</summary>
public sealed record VoiceBuffer(byte[] Data, int Offset, int Count);
