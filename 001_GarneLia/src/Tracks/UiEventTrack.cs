using System.Text.Json.Serialization;

namespace GarneLia.Tracks;

/// <summary>One line of ui.jsonl.</summary>
public sealed class UiEventEntry
{
    /// <summary>Timeline time in ms.</summary>
    [JsonPropertyName("t")]
    public long T { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonPropertyName("targetType")]
    public string? TargetType { get; set; }

    [JsonPropertyName("targetText")]
    public string? TargetText { get; set; }

    [JsonPropertyName("x")]
    public double? X { get; set; }

    [JsonPropertyName("y")]
    public double? Y { get; set; }

    [JsonPropertyName("button")]
    public string? Button { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>True when text, key and value were withheld because the target holds personal data.</summary>
    [JsonPropertyName("masked")]
    public bool? Masked { get; set; }

    [JsonPropertyName("width")]
    public double? Width { get; set; }

    [JsonPropertyName("height")]
    public double? Height { get; set; }
}

/// <summary>
/// UI event track (ui.jsonl): clicks, keys, text input, app actions and rate-limited mouse moves.
/// </summary>
public sealed class UiEventTrack : IDisposable
{
    private readonly JsonlWriter _writer;
    private readonly int _mouseMoveHz;
    private readonly object _gate = new();
    private long? _lastMouseMoveT;
    private int _maskedCount;

    /// <param name="path">The ui.jsonl file.</param>
    /// <param name="mouseMoveHz">Mouse-move samples kept per second at most; 0 keeps none.</param>
    public UiEventTrack(string path, int mouseMoveHz)
    {
        _writer = new JsonlWriter(path);
        _mouseMoveHz = mouseMoveHz;
    }

    /// <summary>Entries written.</summary>
    public int EntryCount => _writer.Count;

    /// <summary>Entries written with their text, key and value masked.</summary>
    public int MaskedCount => _maskedCount;

    /// <summary>
    /// Writes one UI event. With <paramref name="forceMask"/> the entry keeps no target text, key or
    /// value and is marked masked.
    /// </summary>
    public void Write(long t, string type, string? target, string? targetType, string? targetText,
        double? x, double? y, string? button, string? key, string? value, bool forceMask,
        double? width, double? height)
    {
        var entry = new UiEventEntry
        {
            T = t, Type = type, Target = target, TargetType = targetType,
            TargetText = forceMask ? null : targetText,
            X = x, Y = y, Button = button,
            Key = forceMask ? null : key,
            Value = forceMask ? null : value,
            Masked = forceMask ? true : null,
            Width = width, Height = height,
        };
        _writer.Write(entry);
        if (forceMask) Interlocked.Increment(ref _maskedCount);
    }

    /// <summary>
    /// Writes a mouse move unless one was kept less than 1/mouseMoveHz seconds before; returns
    /// whether this sample was kept.
    /// </summary>
    public bool WriteMouseMove(long t, double x, double y, string? target, string? targetType)
    {
        if (_mouseMoveHz <= 0) return false;
        lock (_gate)
        {
            if (_lastMouseMoveT is { } last && (t - last) * _mouseMoveHz < 1000) return false;
            _lastMouseMoveT = t;
        }
        Write(t, "mouse-move", target, targetType, null, x, y, null, null, null, false, null, null);
        return true;
    }

    public void Dispose() => _writer.Dispose();
}
