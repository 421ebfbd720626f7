using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GarneLia.Tracks;

/// <summary>One line of assets.jsonl.</summary>
public sealed class AssetEntry
{
    /// <summary>Timeline time in ms.</summary>
    [JsonPropertyName("t")]
    public long T { get; set; }

    /// <summary>What the asset is, e.g. "pdf-loaded" or "api-response".</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    /// <summary>Original file name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Path relative to the recording folder (assets/…); null when the content was not copied.</summary>
    [JsonPropertyName("file")]
    public string? File { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>Lower-case hex SHA-256 of the content.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string? ContentType { get; set; }

    /// <summary>Where the content came from on disk, when it was a file.</summary>
    [JsonPropertyName("sourcePath")]
    public string? SourcePath { get; set; }
}

/// <summary>
/// Stores documents and large bodies under assets/ in the recording folder and indexes them in
/// assets.jsonl.
/// </summary>
public sealed class AssetStore : IDisposable
{
    private const string AssetsDir = "assets";
    private readonly string _directory;
    private readonly bool _copyContents;
    private readonly JsonlWriter _index;
    private int _sequence;

    /// <param name="directory">The recording folder.</param>
    /// <param name="indexPath">The assets.jsonl file.</param>
    /// <param name="copyContents">Whether <see cref="AddFile"/> copies the file into assets/.</param>
    public AssetStore(string directory, string indexPath, bool copyContents)
    {
        _directory = directory;
        _copyContents = copyContents;
        _index = new JsonlWriter(indexPath);
    }

    /// <summary>Entries written.</summary>
    public int EntryCount => _index.Count;

    /// <summary>Records a file on disk, copying it into assets/ unless contents are not copied.</summary>
    public AssetEntry AddFile(long t, string kind, string path, string? contentType)
    {
        if (!_copyContents)
        {
            using var stream = System.IO.File.OpenRead(path);
            var entry = new AssetEntry
            {
                T = t, Kind = kind, Name = Path.GetFileName(path), Size = stream.Length,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                ContentType = contentType, SourcePath = Path.GetFullPath(path),
            };
            _index.Write(entry);
            return entry;
        }
        return Add(t, kind, Path.GetFileName(path), System.IO.File.ReadAllBytes(path), contentType, Path.GetFullPath(path));
    }

    /// <summary>Stores the content under assets/ and records it.</summary>
    public AssetEntry Add(long t, string kind, string name, byte[] content, string? contentType, string? sourcePath)
    {
        var number = Interlocked.Increment(ref _sequence);
        var safeName = string.Concat(Path.GetFileName(name).Split(Path.GetInvalidFileNameChars()));
        var relative = $"{AssetsDir}/{number:D4}-{(safeName.Length == 0 ? "asset" : safeName)}";
        Directory.CreateDirectory(Path.Combine(_directory, AssetsDir));
        System.IO.File.WriteAllBytes(Path.Combine(_directory, relative), content);
        var entry = new AssetEntry
        {
            T = t, Kind = kind, Name = name, File = relative, Size = content.Length,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
            ContentType = contentType, SourcePath = sourcePath,
        };
        _index.Write(entry);
        return entry;
    }

    public void Dispose() => _index.Dispose();
}
