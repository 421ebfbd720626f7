using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneLia.Tracks;

/// <summary>
/// Appends one camelCase JSON object a line to a track file and counts the lines. Safe to call
/// from several threads; every line is flushed at once so a crash keeps what was written.
/// </summary>
internal sealed class JsonlWriter : IDisposable
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly StreamWriter _writer;
    private readonly object _gate = new();
    private bool _disposed;

    public JsonlWriter(string path)
    {
        _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };
    }

    /// <summary>Lines written so far.</summary>
    public int Count { get; private set; }

    public void Write<T>(T entry)
    {
        var line = JsonSerializer.Serialize(entry, Options);
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(JsonlWriter));
            _writer.WriteLine(line);
            Count++;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _writer.Dispose();
        }
    }
}
