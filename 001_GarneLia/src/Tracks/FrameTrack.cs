using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GarneLia.Tracks;

/// <summary>One line of frames.jsonl.</summary>
public sealed class FrameEntry
{
    /// <summary>Timeline time in ms.</summary>
    [JsonPropertyName("t")]
    public long T { get; set; }

    /// <summary>Window id (the window's type name).</summary>
    [JsonPropertyName("window")]
    public string Window { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>Picture path relative to the recording folder (frames/…).</summary>
    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [JsonPropertyName("pixelHash")]
    public string PixelHash { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }

    [JsonPropertyName("maskedRegions")]
    public int MaskedRegions { get; set; }

    /// <summary>Why part of the picture is missing (e.g. an embedded browser not captured); null when complete.</summary>
    [JsonPropertyName("incomplete")]
    public string? Incomplete { get; set; }
}

/// <summary>
/// Sampled screenshot track: pictures under frames/, indexed in frames.jsonl. A sample whose pixels
/// equal the window's last stored frame is skipped.
/// </summary>
public sealed class FrameTrack : IDisposable
{
    private const string FramesDir = "frames";
    private readonly string _directory;
    private readonly string _extension;
    private readonly JsonlWriter _index;
    private readonly Dictionary<string, string> _lastHashByWindow = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private int _skippedUnchanged;
    private long _bytesTotal;

    /// <param name="directory">The recording folder.</param>
    /// <param name="indexPath">The frames.jsonl file.</param>
    /// <param name="extension">File extension of the stored pictures, e.g. "jpg".</param>
    public FrameTrack(string directory, string indexPath, string extension)
    {
        _directory = directory;
        _extension = extension.TrimStart('.');
        _index = new JsonlWriter(indexPath);
        Directory.CreateDirectory(Path.Combine(directory, FramesDir));
    }

    /// <summary>Frames stored.</summary>
    public int EntryCount => _index.Count;

    /// <summary>Samples skipped because the window's pixels had not changed.</summary>
    public int SkippedUnchanged { get { lock (_gate) return _skippedUnchanged; } }

    /// <summary>Bytes of all stored pictures.</summary>
    public long BytesTotal { get { lock (_gate) return _bytesTotal; } }

    /// <summary>Lower-case hex SHA-256 of raw pixel bytes.</summary>
    public static string HashPixels(ReadOnlySpan<byte> pixels) => Convert.ToHexStringLower(SHA256.HashData(pixels));

    /// <summary>
    /// False, counting one unchanged sample, when the window's last stored frame has the same hash.
    /// </summary>
    public bool ShouldStore(string window, string pixelHash, long t)
    {
        lock (_gate)
        {
            if (_lastHashByWindow.TryGetValue(window, out var last) && last == pixelHash)
            {
                _skippedUnchanged++;
                return false;
            }
            return true;
        }
    }

    /// <summary>Saves the encoded picture under frames/ and records it.</summary>
    public FrameEntry Write(long t, string window, string? title, byte[] image, string pixelHash,
        int width, int height, int maskedRegions, string? incomplete)
    {
        var safeWindow = string.Concat(window.Split(Path.GetInvalidFileNameChars()));
        string relative;
        lock (_gate)
        {
            relative = $"{FramesDir}/{safeWindow}-{EntryCount + 1:D5}.{_extension}";
            System.IO.File.WriteAllBytes(Path.Combine(_directory, relative), image);
            _lastHashByWindow[window] = pixelHash;
            _bytesTotal += image.Length;
            var entry = new FrameEntry
            {
                T = t, Window = window, Title = title, File = relative, PixelHash = pixelHash,
                Width = width, Height = height, Bytes = image.Length, MaskedRegions = maskedRegions,
                Incomplete = incomplete,
            };
            _index.Write(entry);
            return entry;
        }
    }

    public void Dispose() => _index.Dispose();
}
