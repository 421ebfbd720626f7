using System.Text;

namespace GarneLia.Audio;

/// <summary>
/// Writes PCM samples to a RIFF/WAVE file. The header is written with zero sizes first;
/// <see cref="Dispose"/> fills in the final RIFF and data sizes so the file plays.
/// </summary>
public sealed class WaveVoiceTrack : IDisposable
{
    private const int HeaderBytes = 44;
    private readonly FileStream _stream;
    private readonly object _gate = new();
    private readonly int _bitsPerSample;
    private bool _disposed;

    public WaveVoiceTrack(string path, int sampleRate, int channels, int bitsPerSample)
    {
        Path = path;
        SampleRate = sampleRate;
        Channels = channels;
        _bitsPerSample = bitsPerSample;
        _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        WriteHeader(0);
    }

    /// <summary>Full path of the WAV file.</summary>
    public string Path { get; }

    /// <summary>Samples per second.</summary>
    public int SampleRate { get; }

    /// <summary>Channel count.</summary>
    public int Channels { get; }

    /// <summary>Bytes of sample data written so far.</summary>
    public long DataBytes { get; private set; }

    /// <summary>Length of the written audio in milliseconds.</summary>
    public long DurationMs
    {
        get
        {
            var bytesPerSecond = (long)SampleRate * Channels * _bitsPerSample / 8;
            return bytesPerSecond <= 0 ? 0 : DataBytes * 1000 / bytesPerSecond;
        }
    }

    /// <summary>Appends sample bytes.</summary>
    public void Write(byte[] data, int offset, int count)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WaveVoiceTrack));
            _stream.Write(data, offset, count);
            DataBytes += count;
        }
    }

    private void WriteHeader(long dataBytes)
    {
        var blockAlign = (short)(Channels * _bitsPerSample / 8);
        using var writer = new BinaryWriter(_stream, Encoding.ASCII, leaveOpen: true);
        _stream.Position = 0;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write((uint)(HeaderBytes - 8 + dataBytes));
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)Channels);
        writer.Write(SampleRate);
        writer.Write(SampleRate * blockAlign);
        writer.Write(blockAlign);
        writer.Write((short)_bitsPerSample);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write((uint)dataBytes);
        writer.Flush();
        _stream.Position = HeaderBytes + dataBytes;
    }

    /// <summary>Writes the final sizes into the header and closes the file (safe to call twice).</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            WriteHeader(DataBytes);
            _stream.Dispose();
        }
    }
}
